/*
 * Lists the actions an installer can apply to a feature; Preserve is the first member, so it is
 * the enum's default value.
 */
namespace Intel.SCS.WizardUX.Model
{
    //--------------------------------------------------------
    public enum InstallerTask
    {
        /// <summary>
        /// Default value
        /// </summary>
        Preserve,
        Install,
        ReInstall,
        Remove,
        Change,
        Upgrade
    }
    //--------------------------------------------------------
}

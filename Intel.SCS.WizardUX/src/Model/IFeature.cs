/*
 * Defines one installable feature: its name and description, the installer task chosen for it,
 * whether it is installed, the modes it can take and its current mode, and methods that build
 * command-line parameter strings.
 */
using System.Collections.Generic;

namespace Intel.SCS.WizardUX.Model
{
    //---------------------------------------------
    public interface IFeature
    {
        string FeatureName
        {
            get;
        }

        string FeatureDescription
        {
            get;
        }

        InstallerTask Task
        {
            get;
            set;
        }

        bool IsInstalled
        {
            get;
            set;
        }

        List<FeatureMode> PossibleModes
        {
            get;
        }

        FeatureMode CurrentMode
        {
            get;
            set;
        }

        string GetCMDParameters();

        string GetUpgradeCMDParameters(int majorVersion);

        void SetDefaultMode();
    }
    //--------------------------------------------------------
}

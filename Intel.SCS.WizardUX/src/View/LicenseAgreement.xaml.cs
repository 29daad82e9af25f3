/*
 * Wizard step view that shows license text by putting the given string into its txtLicense text
 * box.
 */
namespace Intel.SCS.WizardUX.View
{
    public partial class LicenseAgreement : BaseStepView
    {
        public LicenseAgreement()
        {
            InitializeComponent();
        }

        public void LoadLicenseAgreement(string license)
        {
            txtLicense.Text = license;
        }
    }
}

/*
 * Code-behind for a wizard step that holds a browse button and two password fields, adding no
 * logic beyond loading its markup.
 */
using System.Windows.Controls;
using Intel.SCS.WizardUX.View;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for UserAccountSettingsView.xaml
    /// </summary>
    public partial class UserAccountSettingsView : BaseStepView
    {
        public UserAccountSettingsView()
        {
            InitializeComponent();
        }
    }
}

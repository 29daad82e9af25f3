/*
 * Copies the text box into the view model's RCSAddress; the cast requires DataContext to be an
 * RCSSettingsViewModel.
 */
using System.Windows.Controls;
using Intel.SCS.ACIWizard.ViewModel;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for RCSSettingsView.xaml
    /// </summary>
    public partial class RCSSettingsView : WizardUX.View.BaseStepView
    {
        public RCSSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on every text change, so the view model receives partial addresses while the user
        /// types.
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            (DataContext as RCSSettingsViewModel).RCSAddress = (sender as TextBox).Text;
        }
    }
}

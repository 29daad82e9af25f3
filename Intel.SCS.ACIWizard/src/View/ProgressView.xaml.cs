/*
 * Code-behind for the progress step: whenever the log text box changes, it scrolls to the end so
 * the newest entry stays visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for ProgressView.xaml
    /// </summary>
    public partial class ProgressView : WizardUX.View.BaseStepView
    {
        public ProgressView()
        {
            InitializeComponent();
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtLog.ScrollToEnd();
        }
    }
}

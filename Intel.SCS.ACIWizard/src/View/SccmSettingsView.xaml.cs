/*
 * Code-behind for the server settings step; it only loads its XAML layout, which holds a status
 * image.
 */
using System.Windows;
using System.Windows.Controls;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for SccmSettingsView.xaml
    /// </summary>
    public partial class SccmSettingsView : WizardUX.View.BaseStepView
    {
        public SccmSettingsView()
        {
            InitializeComponent();
        }
    }
}

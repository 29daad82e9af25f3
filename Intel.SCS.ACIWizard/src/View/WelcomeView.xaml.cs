/*
 * Code-behind for the wizard's empty welcome step; the constructor only loads its markup.
 */
using System.Windows.Controls;
using Intel.SCS.WizardUX.View;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for WelcomeView.xaml
    /// </summary>
    public partial class WelcomeView : BaseStepView
    {
        public WelcomeView()
        {
            InitializeComponent();
        }
    }
}

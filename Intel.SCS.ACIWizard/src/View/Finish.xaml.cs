/*
 * Code-behind for the final step; it only loads its XAML layout, an empty grid.
 */
using System.Windows;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for Finish.xaml
    /// </summary>
    public partial class Finish : WizardUX.View.BaseStepView
    {
        public Finish()
        {
            InitializeComponent();
        }
    }
}

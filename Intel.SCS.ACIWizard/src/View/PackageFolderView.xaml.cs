/*
 * Code-behind for the package folder step; it only loads the XAML layout with its browse button.
 */
using System.Windows.Controls;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for PackageFolderView.xaml
    /// </summary>
    public partial class PackageFolderView : WizardUX.View.BaseStepView
    {
        public PackageFolderView()
        {
            InitializeComponent();
        }
    }
}

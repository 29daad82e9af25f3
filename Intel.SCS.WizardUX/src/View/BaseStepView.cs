/*
 * Base for wizard step views: gives every step a 12-unit margin and merges the shared style
 * dictionary into its resources.
 */
using System.Windows;
using System.Windows.Controls;


namespace Intel.SCS.WizardUX.View
{
    public class BaseStepView : UserControl
    {

        public BaseStepView()
        {
            this.Margin = new Thickness(12);
            this.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new System.Uri(@"/Intel.SCS.WizardUX;component/SCSStylesDictionary.xaml", System.UriKind.Relative) });


        }



    }
}

/*
 * Code-behind for the feature list. After the first layout with a nonzero size, it binds the
 * helper grid's width to the viewport width of the list's scroll viewer, found by a depth-first
 * search of the visual tree. Clicking a feature path walks up from the clicked element to its list
 * item and passes that item to the view model's EditPathCommand.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Intel.SCS.ACIWizard.ViewModel;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for FeaturesView.xaml
    /// </summary>
    public partial class FeaturesView : WizardUX.View.BaseStepView
    {
        public FeaturesView()
        {
            InitializeComponent();

            // LayoutUpdated fires on every layout pass, and the new width binding causes more
            // passes, so this flag limits the binding to one time.
            bool loaded = false; //to prevent loop - Binding with Width

            LayoutUpdated += (o, e) =>
            {
                if (loaded) return;
                // Before the first sized layout, the list's template children, including its
                // scroll viewer, may not be in the visual tree yet.
                if (ActualHeight <= 0 || ActualWidth <= 0) return;

                loaded = true;
                var b = new Binding(ScrollViewer.ViewportWidthProperty.Name) { Source = GetScrollViewer(featuresContainer) };
                listviewHelper.SetBinding(WidthProperty, b);

            };
        }


        /// <summary>
        /// Returns the first ScrollViewer in depth-first order, which may be the element itself, or
        /// null if there is none.
        /// </summary>
        public static DependencyObject GetScrollViewer(DependencyObject depObj)
        {
            if (depObj is ScrollViewer) return depObj;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = GetScrollViewer(child);
                if (result != null) return result;
            }
            return null;
        }

        private void FeaturePath_MouseDown(object sender, MouseButtonEventArgs e)
        {
            (DataContext as FeaturesViewModel).EditPathCommand(GetListViewItemContainer(sender as DependencyObject) as ListViewItem);

        }

        /// <summary>
        /// Returns the nearest ListViewItem ancestor, or null when the walk reaches the root
        /// without finding one.
        /// </summary>
        public static DependencyObject GetListViewItemContainer(DependencyObject depObj)
        {
            if (depObj is ListViewItem) return depObj;

            var parent = VisualTreeHelper.GetParent(depObj);
            if (parent == null) return null;

            return GetListViewItemContainer(parent);
        }
    }
}

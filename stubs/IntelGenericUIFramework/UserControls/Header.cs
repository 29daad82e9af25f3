// Stand-in for the maker's own UI library header control (not served by any registry): a header band
// whose window close button shows or hides with MetroChromeButtonVisibility.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace IntelGenericUIFramework.UserControls
{
    public class Header : UserControl
    {
        public static readonly DependencyProperty MetroChromeButtonVisibilityProperty =
            DependencyProperty.Register("MetroChromeButtonVisibility", typeof(Visibility), typeof(Header), new PropertyMetadata(Visibility.Visible));

        public Visibility MetroChromeButtonVisibility
        {
            get { return (Visibility)GetValue(MetroChromeButtonVisibilityProperty); }
            set { SetValue(MetroChromeButtonVisibilityProperty, value); }
        }

        public Header()
        {
            var close = new Button { Content = "X", HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(8, 2, 8, 2) };
            close.SetBinding(VisibilityProperty, new Binding("MetroChromeButtonVisibility") { Source = this });
            close.Click += (s, e) => Window.GetWindow(this).Close();
            Content = close;
        }
    }
}

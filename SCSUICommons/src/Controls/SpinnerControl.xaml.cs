/*
 * Busy indicator whose content comes entirely from its markup, a grid holding two named paths; the
 * constructor only loads it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Intel.SCSUICommons.Controls
{
    public partial class SpinnerControl : UserControl
    {
        public SpinnerControl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a plug-in step view whose properties return fixed values: three feature modes,
 * all unselected; remote configuration integration on; host-based configuration off; and one fixed
 * profile file path.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.WizardUX.View;
using Intel.SCSUICommons.Controls;
using Path = System.IO.Path;

namespace Intel.SCS.ACIWizard.View
{
    /// <summary>
    /// Interaction logic for PlugInView.xaml
    /// </summary>
    public partial class PlugInView : BaseStepView
    {
        public ObservableCollection<string> Profiles { get; private set; }
        
        public PlugInView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A new list is built on each read, so any change made to the returned modes is lost on
        /// the next read.
        /// </summary>
        public List<FeatureMode> PossibleModes
        {
            get
            {
                return new List<FeatureMode>
                           {
                               new FeatureMode("DISCOVER", false){Description=Properties.Resources.FeatureModeDiscover},
                               new FeatureMode("CONFIGURE", false){Description=Properties.Resources.FeatureModeConfigure},
                               new FeatureMode("UNCONFIGURE", false){Description=Properties.Resources.FeatureModeUnconfigure},
                           };
            }
        }

        public bool RCSIntegration
        {
            get { return true; }
        }

        public bool HostBasedConfiguration
        {
            get { return false; }
        }

        /// <summary>
        /// Always returns the same path, whatever was chosen.
        /// </summary>
        public string PathToProfileFile
        {
            get { return @"C:\SCS\Profiles\Profile1.xml"; }
        }
    }
}

/*
 * Drives the wizard step where the user reviews features and adds or removes plugin packages. On
 * first initialization it builds one row per product feature, telling each row whether any feature
 * is being upgraded and checking its path against the executable's folder. When the user moves on,
 * it rejects any feature marked for install whose path fails to verify, then copies the framework,
 * platform discovery and plugin properties into the performer's SCSProperties. Adding or removing
 * a plugin updates both the product's feature dictionary and the visible rows; removal also drops
 * the plugin from the saved plugin list.
 */
using Intel.SCS.ACIWizard.Model;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.ACIWizard.View;
using Intel.SCSUICommons.Commands;
using Intel.SCSUICommons.Controls;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.WizardUX.ViewModel;
using Microsoft.Win32;
using SCCMConfig.Domain;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace Intel.SCS.ACIWizard.ViewModel
{
    internal class FeaturesViewModel : StepViewModel
    {
        public override string NextButtonText
        {
            get
            {
                return WizardUX.Properties.Resources.Next;
            }
        }

        private readonly ACICommonData _Data;
        private FeatureViewModel _selectedFeature;

        public ObservableCollection<FeatureViewModel> Features { get; private set; }

        public FeatureViewModel SelectedFeature
        {
            get { return _selectedFeature; }
            set
            {
                _selectedFeature = value;
                OnPropertyChanged("SelectedFeature");
            }
        }

        public ICommand AddPlugin { get { return new RelayCommand(AddPluginCommand); } }

        /// <summary>
        /// Enabled only while a row is selected and that row is marked Removable. Each read of the
        /// property creates a new command.
        /// </summary>
        public ICommand RemovePlugin { get { return new RelayCommand(RemovePluginCommand, o => SelectedFeature != null && SelectedFeature.Removable); } }

        public FeaturesViewModel(ACICommonData pData) : base(Resources.ScreenFeatures)
        {
            _Data = pData;
            Features = new ObservableCollection<FeatureViewModel>();
            StepUserControl = new FeaturesView() { DataContext = this };
        }

        public override bool InitilizeInfo(out string err)
        {
            // Rows are built only once, so returning to this step keeps added plugins and edited
            // paths.
            if (Features.Count == 0)
            {
                // True when any feature carries the Upgrade task, and the same flag is given to
                // every row.
                bool isUpgradeFlow = _Data.Product.Features.Values.Any(x => x.Task == InstallerTask.Upgrade);
                // The explicit foreach cast requires every feature to implement IFeatureEx; any
                // other type throws InvalidCastException.
                foreach (IFeatureEx feature in _Data.Product.Features.Values)
                {
                    var row = new FeatureViewModel(feature, isUpgradeFlow);
                    row.CheckPath(ACIProduct.SettingsFilePath);
                    Features.Add(row);
                }
            }
            return base.InitilizeInfo(out err);
        }

        public override void ValidateInfo(object param)
        {
            // Only features marked for install have their path verified. The first failing one is
            // named in the error, and the step is reported as not done.
            var invalid = Features.FirstOrDefault(f => f.Install && !f.VerifyPath());
            if (invalid != null)
            {
                OnPostActionDone(false, string.Format(Resources.FeatureFileNotValid, invalid.Name));
                return;
            }

            SCSProperties scs = _Data.ActionPerformer.SCSProperties;
            // Both the framework entry and the platform discovery entry must be present in the
            // dictionary under their Name keys.
            scs.Framework = (_Data.Product.Features[SCSFrameworkFeature.Name] as SCSFrameworkFeature).ToSCSProperties();
            scs.PlatformDiscovery = (_Data.Product.Features[PlatformDiscoveryFeature.Name] as PlatformDiscoveryFeature).ToSCSProperties();
            foreach (IFeatureEx feature in _Data.Product.Features.Values)
            {
                var props = feature.FeatureProperties as PluginProperties;
                if (props == null)
                    continue;
                // Plugins are matched by FeatureName. A new plugin is appended, while one already
                // saved is updated in place, so the list never gets a second entry for the same
                // name.
                FeatureProperties saved = scs.Plugins.FirstOrDefault(x => x.FeatureName == props.FeatureName);
                if (saved == null)
                    scs.Plugins.Add(props);
                else
                    feature.AddToFeatureProperties(ref saved);
            }
            base.ValidateInfo(param);
        }

        public void EditPathCommand(ListViewItem item)
        {
            var feature = (FeatureViewModel)item.Content;
            // The path dialog opens only for rows whose path is not disabled.
            if (!feature.PathDisabled)
                feature.AskUserForPath();
        }

        public void AddPluginCommand(object o)
        {
            OpenFileDialog ofd = new OpenFileDialog { Filter = Resources.PluginInstallationPackages + "|*.msi" };
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog both stop
            // here.
            if (ofd.ShowDialog() != true)
                return;

            PluginFeature plugin;
            try
            {
                // A package the PluginFeature constructor cannot read shows its message, and
                // nothing is added.
                plugin = new PluginFeature(ofd.FileName) { Task = InstallerTask.Install };
            }
            catch (Exception ex)
            {
                MessageBoxView.Error(ex.Message);
                return;
            }
            // The indexer overwrites any feature with the same name, and the old row is swapped
            // for a new one; when no row matches, Remove gets null and simply returns false.
            _Data.Product.Features[plugin.FeatureName] = plugin;
            Features.Remove(Features.FirstOrDefault(x => x.Name == plugin.FeatureName));
            Features.Add(new FeatureViewModel(plugin));
        }

        public void RemovePluginCommand(object o)
        {
            // The selected row's Name is the key in the product dictionary and is also matched
            // against FeatureName in the saved plugin list.
            _Data.Product.Features.Remove(SelectedFeature.Name);
            _Data.ActionPerformer.SCSProperties.Plugins.RemoveAll(x => x.FeatureName == SelectedFeature.Name);
            Features.Remove(SelectedFeature);
        }
    }
}

/*
 * Runs the wizard's first step. The view model decides whether this run will install, remove,
 * change the profile or upgrade, using flags bound to the welcome view. On the first
 * initialization, Init starts a worker thread that detects the server, checks its roles and site
 * layout, and reads the installed MOF versions. When those versions are older than 2.1, it marks
 * the features for upgrade; if no saved settings exist, it rebuilds them from the package folder
 * found through WMI. Any failure shows an error on the UI dispatcher, waits until the user
 * dismisses it, then shuts the dispatcher down so the wizard closes. ValidateInfo runs when the
 * user moves on; for removal it asks for confirmation and marks each installed feature for
 * removal.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.WizardUX.View;
using Intel.SCS.WizardUX.ViewModel;
using log4net;
using SCCMConfig.Actions;
using SCCMConfig.Actions.MofUpdater;
using SCCMConfig.Domain;
using SCSWMI;
using Intel.SCSUICommons.Controls;
using Intel.SCS.ACIWizard.Model.BLL;

namespace Intel.SCS.ACIWizard.ViewModel
{
    /// <summary>
    /// Holds the user's choice flags, which Result folds into a single step outcome; Init fills
    /// them in from what it finds on the server.
    /// </summary>
    internal class WelcomeViewModel : StepViewModel
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(WelcomeViewModel));

        /// <summary>
        /// Shared wizard data. Init writes the detected server properties, settings and feature
        /// tasks into it, so later steps see them.
        /// </summary>
        private readonly ACICommonData _Data;
        /// <summary>
        /// Set only at the end of a detection run that passes every check, so later InitilizeInfo
        /// calls skip Init; every failure path returns before it is set.
        /// </summary>
        private bool _initiated;

        private bool _removeSCCM;

        private bool _upgrade;

        private bool _isInstalled;

        internal enum WelcomeStepResult
        {
            Install,
            Remove,
            ChangeProfile,
            Upgrade
        }


        /// <summary>
        /// IsInstalled starts true when any product feature reports being installed. IsUpgrade
        /// starts false and is raised by Init only if older versions are found.
        /// </summary>
        public WelcomeViewModel(ACICommonData pData)
            : base(Resources.ScreenWelcome)
        {
            _Data = pData;

            StepUserControl = new View.WelcomeView {DataContext = this};

            IsInstalled = _Data.Product.Features.Values.Any(x => (x as IFeatureEx).IsInstalled);
            IsUpgrade = false;
            OnPropertyChanged("Name");
        }

        public override string NextButtonText
        {
            get
            {
                return Intel.SCS.WizardUX.Properties.Resources.Next;
            }
        }

        /// <summary>
        /// The order of checks matters: a not-installed product always gives Install, even if
        /// RemoveSCCM is set. For example, IsInstalled true, RemoveSCCM false and IsUpgrade false
        /// gives ChangeProfile.
        /// </summary>
        public WelcomeStepResult Result
        {
            get
            {
                if (!IsInstalled) return WelcomeStepResult.Install;
                if (RemoveSCCM) return WelcomeStepResult.Remove;
                if (!IsUpgrade) return WelcomeStepResult.ChangeProfile;
                return WelcomeStepResult.Upgrade;
            }
        }

        public bool RemoveSCCM
        {
            get { return _removeSCCM; }
            set
            {
                _removeSCCM = value;
                OnPropertyChanged("RemoveSCCM");
            }
        }

        public bool IsUpgrade
        {
            get { return _upgrade; }
            set
            {
                _upgrade = value;
                OnPropertyChanged("IsUpgrade");

                // An upgrade implies an installed product, so setting true also raises
                // IsInstalled; setting false leaves IsInstalled as it was.
                if (value) IsInstalled = value;

            }
        }

        public bool IsInstalled
        {
            get { return _isInstalled; }
            set
            {
                _isInstalled = value;
                // Both names are raised because IsNotInstalled is derived from this flag.
                OnPropertyChanged(new [] { "IsInstalled", "IsNotInstalled" });
            }
        }

        /// <summary>
        /// Negated form for bindings that need the opposite flag; setting it writes the inverse
        /// back to IsInstalled.
        /// </summary>
        public bool IsNotInstalled
        {
            get { return !IsInstalled; }
            set { IsInstalled = !value; }
        }

        /// <summary>
        /// Init only starts the worker thread and returns, so the base result is computed before
        /// detection has finished.
        /// </summary>
        public override bool InitilizeInfo(out string err)
        {
            Init();

            return base.InitilizeInfo(out err);
        }

        public override void ValidateInfo(object param)
        {
            if (RemoveSCCM)
            {
                bool result = false;
                // result is read right after Confirm, so only an answer delivered before Confirm
                // returns counts; a null answer leaves it false and counts as no.
                Intel.SCSUICommons.Controls.MessageBoxView.Confirm(Intel.SCS.ACIWizard.Properties.Resources.WelcomeAreYouSureRemoveTitle, Intel.SCS.ACIWizard.Properties.Resources.WelcomeAreYouSureRemove, (r) => {if(r.HasValue) result=r.Value;}, false);

                if (!result)
                {
                    // Reports the step as not done, so the user stays on this page and nothing is
                    // marked for removal.
                    OnPostActionDone(false, string.Empty);
                    return;
                }

                // Only features already installed get the Remove task; the others keep whatever
                // task they had.
                _Data.ActionPerformer.SCSProperties.AllFeatureProperties.ForEach(
                    delegate(FeatureProperties x)
                    {
                        if (x.IsInstalled) x.Task = FeatureProperties.FeatureTask.Remove;
                    });
            }

            base.ValidateInfo(param);
        }


        private void Init()
        {
            if (_initiated)
                return;

            // The modal covers the step while the worker runs. Only the success path clears it;
            // failure paths end the wizard instead.
            ShowModal(true, Intel.SCS.ACIWizard.Properties.Resources.DetectingSCCMProperties);

            var thread = new Thread(() =>
            {
                // Used by every failure path below: it shows the message on the UI thread, blocks
                // the worker until the box is closed, then stops the dispatcher.
                Action<string> error = x =>
                {
                    var mre = new ManualResetEvent(false);

                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Intel.SCSUICommons.Controls.MessageBoxView.Error(Intel.SCS.ACIWizard.Properties.Resources.Error, x, false);
                        mre.Set();
                    }));

                    //wait for message to be shown and ok received
                    mre.WaitOne();

                    // shut down dispatcher (so thread can end and wizard can close too)
                    System.Windows.Application.Current.Dispatcher.InvokeShutdown();
                };

                #region Detect SCCM

                try
                {
                    // Detect fills SCCMProperties. Any exception here is reported as a missing
                    // server, whatever its cause.
                    _Data.ActionPerformer.Detect();
                    _Log.Info(String.Format(Resources.InstallFolder2,
                                            _Data.ActionPerformer.SCCMProperties.InstallationFolder,
                                            _Data.ActionPerformer.SCCMProperties.Architecture));
                }
                catch (Exception ex)
                {
                    var strError = Resources.MissingSCCM;
                    _Log.Fatal(strError, ex);
                    error(strError);
                    return;
                }
                #endregion

                #region Prerequisite Check
                // Rejects null server properties. When Is2007 is set, it also rejects a server
                // that lacks either the distribution point or the management point capability.
                try
                {
                    //Distribution Point Check
                    if (_Data.ActionPerformer.SCCMProperties == null ||
                                                         (_Data.ActionPerformer.SCCMProperties.Is2007 &&
                            ( !_Data.ActionPerformer.SCCMProperties.Capabilities.Contains("SMS Distribution Point") || !_Data.ActionPerformer.SCCMProperties.Capabilities.Contains("SMS Management Point"))))

                    {
                        var strError = Resources.MissingMP;
                        _Log.Fatal(strError);
                        error(strError);
                        return;
                    }

                    // A 2012 site that is not the central administration site, while the hierarchy
                    // has one, is rejected.
                    if (_Data.ActionPerformer.SCCMProperties.Is2012 &&
                        _Data.ActionPerformer.SCCMProperties.SiteType != SCCM2012SiteType.CentralAdministrationSite &&
                        _Data.ActionPerformer.SCCMProperties.HasCAS)
                    {
                        var strError = Resources.MissingCAS;
                        _Log.Fatal(strError);
                        error(strError);
                        return;
                    }

                    #endregion Prerequisite Check

                    #region Detect previous version and settings

                    MofUpdaterBase mofUpdater;

                    // Every version other than SCCM2007 uses the 2012 updater.
                    if (_Data.ActionPerformer.SCCMProperties.Version != SCCM_Version.SCCM_2007)
                        mofUpdater = new MOFUpdater2012(_Data.ActionPerformer.SCSProperties,
                                                        _Data.ActionPerformer.SCCMProperties);
                    else
                        mofUpdater = new MOFUpdater2007(_Data.ActionPerformer.SCSProperties,
                                                        _Data.ActionPerformer.SCCMProperties);

                    // A null version means the updater found no readable version for that MOF,
                    // which is treated as corruption below.
                    var amtMofVersion = mofUpdater.AMTMofVersion;
                    var pdMofVersion = mofUpdater.DiscoveryMofVersion;
                    var productMofVersion = new Version(2, 1);

                    if (null == amtMofVersion || null == pdMofVersion)
                    {
                        // If both versions are null, the message names only the AMT integration
                        // feature.
                        var strError = string.Format(Resources.MOFCorruption1,
                                                    (null == amtMofVersion ? Resources.FeatureAMTIntegration : Resources.FeaturePlatformDiscovery));
                        _Log.Fatal(strError);
                        error(strError);
                        return;
                    }

                    // A major version of 1 on either MOF is refused outright as unsupported.
                    if (amtMofVersion.Major == 1 || pdMofVersion.Major == 1)
                    {
                        _Log.Fatal(Resources.UnsupportedVersionInstalled);
                        error(Resources.UnsupportedVersionInstalled);
                        return;
                    }

                    // Same major but a lower minor means upgrade. For example, 2.0 against 2.1
                    // upgrades, while 2.1 or 3.0 does not.
                    if (amtMofVersion.Major == productMofVersion.Major &&
                        amtMofVersion.Minor < productMofVersion.Minor)
                    {
                        IsUpgrade = true;

                        // FirstOrDefault returns a default pair with a null Key when nothing
                        // matches, hence the IsNullOrEmpty check on Key.
                        var amtIntegration = _Data.Product.Features.FirstOrDefault(
                            x => x.Value.FeatureName == AMTIntegrationFeature.Name);

                        if (string.IsNullOrEmpty(amtIntegration.Key))
                        {
                            _Data.Product.Features.Add(AMTIntegrationFeature.Name, new AMTIntegrationFeature {Task = InstallerTask.Upgrade});
                        }
                        else
                        {
                            // A feature that already reports installed keeps its task here; the
                            // loop further down sets it to Upgrade anyway.
                            if (!amtIntegration.Value.IsInstalled)
                            {
                                amtIntegration.Value.IsInstalled = true;
                                amtIntegration.Value.Task = InstallerTask.Upgrade;
                            }
                        }
                    }

                    if (pdMofVersion.Major == productMofVersion.Major &&
                        pdMofVersion.Minor < productMofVersion.Minor)
                    {
                        IsUpgrade = true;

                        var platformDiscovery = _Data.Product.Features.FirstOrDefault(
                            x => x.Value.FeatureName == PlatformDiscoveryFeature.Name);

                        if (string.IsNullOrEmpty(platformDiscovery.Key))
                        {
                            _Data.Product.Features.Add(PlatformDiscoveryFeature.Name, new PlatformDiscoveryFeature {Task = InstallerTask.Upgrade});
                        }
                        else
                        {
                            if (!platformDiscovery.Value.IsInstalled)
                            {
                                platformDiscovery.Value.IsInstalled = true;
                                platformDiscovery.Value.Task = InstallerTask.Upgrade;
                            }
                        }
                    }

                    // Compares the saved settings version major first, then minor. For example,
                    // 1.5 and 2.0 both set IsUpgrade, while 2.1 does not.
                    if (null != _Data.ActionPerformer.SCSProperties &&
                        _Data.ActionPerformer.SCSProperties.SettingVersion != null)
                    {
                        if ((_Data.ActionPerformer.SCSProperties.SettingVersion.Major < productMofVersion.Major) ||
                            (_Data.ActionPerformer.SCSProperties.SettingVersion.Major == productMofVersion.Major &&
                             _Data.ActionPerformer.SCSProperties.SettingVersion.Minor < productMofVersion.Minor))
                        {
                            IsUpgrade = true;

                        }
                    }


                    if (IsUpgrade)
                    {
                        // With no saved settings version, the settings are rebuilt from the files
                        // found in the existing package folder.
                        if (_Data.ActionPerformer.SCSProperties.SettingVersion == null)
                        {
                            try
                            {
                                _Data.ActionPerformer.SCSProperties.SCCMPackageFolderPath = GetPackageFolder();
                                // An empty path goes to the same error path as a failed query.
                                if (string.IsNullOrEmpty(_Data.ActionPerformer.SCSProperties.SCCMPackageFolderPath))
                                    throw new Exception();
                            }
                            catch (Exception ex)
                            {
                                var strMore = string.IsNullOrEmpty(ex.Message)
                                                  ? ""
                                                  : " Details: " + ex.Message;
                                error(Resources.CannotRetrievePackageFolder + strMore);
                                return;
                            }

                            var identifier = new InstallationIdentifierByFiles(
                                _Data.ActionPerformer.SCSProperties.SCCMPackageFolderPath);

                            foreach (var featureEx in identifier.GetInstalledFeatures())
                            {
                                // Every possible mode of each found feature is switched on, and
                                // the feature replaces any entry with the same name.
                                featureEx.PossibleModes.ForEach(x => x.Value = true);
                                _Data.Product.Features[featureEx.FeatureName] = featureEx;

                                // Framework and platform discovery properties go to their own
                                // slots, and other features with plugin properties are appended to
                                // Plugins. Anything else is kept only in the feature dictionary.
                                switch (featureEx.FeatureName)
                                {
                                    case "Solutions Framework":
                                        _Data.ActionPerformer.SCSProperties.Framework =
                                            featureEx.FeatureProperties as FrameworkProperties;
                                        break;
                                    case "Platform Discovery":
                                        _Data.ActionPerformer.SCSProperties.PlatformDiscovery = 
                                            featureEx.FeatureProperties as PlatformDiscoveryProperties;
                                        break;
                                    default:
                                        {
                                            if (featureEx.FeatureProperties is PluginProperties)
                                            {
                                                _Data.ActionPerformer.SCSProperties.Plugins.Add(
                                                    featureEx.FeatureProperties as PluginProperties);
                                                break;
                                            }
                                        }
                                        break;
                                }

                            }


                        }

                        #region Check installed and preserve others
                        // Each task now depends only on IsInstalled (Upgrade or Preserve),
                        // replacing any task set earlier in Init.
                        foreach (var keyValuePair in _Data.Product.Features)
                        {
                            if (keyValuePair.Value.IsInstalled)
                            {
                                keyValuePair.Value.Task = InstallerTask.Upgrade;
                            }
                            else
                            {
                                keyValuePair.Value.Task = InstallerTask.Preserve;
                            }
                        }
                        _Log.Info(Resources.UpgradeNote);
                        #endregion
                    }
                    #endregion
                }
                catch (Exception ex)
                {

                    // Any other exception raised during the checks or upgrade detection ends the
                    // wizard with its message.
                    _Log.Error(ex.Message, ex);
                    error(ex.Message);
                    return;
                }

                
                Dispatcher.CurrentDispatcher.Invoke(new Action(() => ShowModal(false, "")));
                _initiated = true;
            });
            // Init returns at once; the user interface stays covered by the modal until the worker
            // clears it.
            thread.Start();
        }

        /// <summary>
        /// Uses the source path of the first matching package and returns its parent folder, so
        /// C:\Pkgs\Discovery gives C:\Pkgs. Returns null when no package matches.
        /// </summary>
        private string GetPackageFolder()
        {
            string packagefolder = null;
            var wmi = new WMI_SCCM_Server_DAL();
            var mos = wmi.Query(
                "select PkgSourcePath from SMS_Package where Name='Intel SCS Platform Discovery Action' or Name='Intel AMT Add-on for SCCM'");

            foreach(System.Management.ManagementBaseObject mo in mos)
            {
                packagefolder = mo["PkgSourcePath"].ToString();
                packagefolder = System.IO.Path.GetDirectoryName(packagefolder);
                break;

            }

            return packagefolder;
        }
    }
}

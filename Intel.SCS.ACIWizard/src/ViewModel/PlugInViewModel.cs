/*
 * A wizard step that lets the user pick which modes of a plug-in feature to enable and, when
 * CONFIGURE or MAINTENANCE is on, which profile to use. That profile is either a named profile
 * fetched from the RCS server over WMI or a local XML profile file with an optional encryption
 * password. The constructor snapshots each mode's value, and InitilizeInfo forces INSTALL on and
 * restores the saved choice from the matching PluginProperties entry; in RCS mode it loads the
 * profile list on a background thread that hands results back through the UI dispatcher. Setters
 * and the checkbox command recompute ExecutionDone from CanContinue. ValidateInfo checks the
 * profile, writes the choices back and turns an Install task into Change when modes differ from
 * the snapshot.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.WizardUX.Model;
using Intel.SCSUICommons;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCSUICommons.Commands;
using Intel.SCSUICommons.Controls;
using Intel.SCS.WizardUX.ViewModel;
using Intel.SCS.ACIWizard.View;
using log4net;
using SCCMConfig.Domain;
using SCSWizardLogic.Utils;
using SCSWMI;

namespace Intel.SCS.ACIWizard.ViewModel
{
    class PlugInViewModel : StepViewModel
    {
        private readonly ACICommonData _Data;
        private readonly IFeatureEx _Feature;

        /// <summary>
        /// Replaced as a whole by LoadRCSProfiles on its worker thread; its keys are the names
        /// shown in Profiles.
        /// </summary>
        public Dictionary<string, string> RCSProfiles { get; private set; }

        public List<string> FileProfiles { get; private set; }

        string _selectedProfile;

        /// <summary>
        /// Rebuilt from the RCSProfiles keys on the UI thread, so the bound list is only touched
        /// there.
        /// </summary>
        public ObservableCollection<string> Profiles { get; private set; }

        public bool ShouldShowSpecifyProfile
        {
            get
            {
                // Path.GetExtension yields an empty string for a path such as "C:\p\profile" and
                // null for a null path, so the prompt shows until a file with an extension such as
                // "C:\p\a.xml" is chosen.
                if (RCSIntegration == false && String.IsNullOrEmpty(Path.GetExtension(Path.GetFileName(PathToProfileFile))))
                {
                    return _Feature.PossibleModes.Any(x => (x.Name == "CONFIGURE" && x.Value) || (x.Name == "MAINTENANCE" && x.Value));
                }
                return false;
            }
        }

        public string PluginActionPrompt
        {
            get
            {
                if (_Feature.FeatureName == AMTIntegrationFeature.Name)
                {
                    return Resources.AMTIntegrationCapabilitiesPrompt;
                }
                return Resources.PluginCapabilitiesPrompt;
            }
        }

        public System.Security.SecureString CurrentPassword { get; set; }

        public string SelectedProfile
        {
            get { return _selectedProfile; }

            set
            {
                _selectedProfile = value;
                // In RCS mode CanContinue needs a non-empty selection, so every change of
                // selection re-evaluates it.
                ExecutionDone = CanContinue;
                OnPropertyChanged("ProfileDescription");
                OnPropertyChanged("SelectedProfile");
                OnPropertyChanged("ExecutionDone");
            }
        }

        private List<FeatureMode> _PossibleModes;

        public List<FeatureMode> PossibleModes
        {
            get { return _PossibleModes; }
        }

        /// <summary>
        /// Keyed by mode name, so two modes with the same name would make the Add in the
        /// constructor throw; ValidateInfo compares current values against it.
        /// </summary>
        Dictionary<string, bool> PossibleModesOriginal = new Dictionary<string, bool>();

        public bool NeedProfile
        {
            get
            {
                return PossibleModes.Any(m => m.Value && (m.Name == "CONFIGURE" || m.Name == "MAINTENANCE"));
            }
        }

        public override string NextButtonText
        {
            get
            {
                return WizardUX.Properties.Resources.Next;
            }
        }

        /// <summary>
        /// RCSIntegration and HostBasedConfiguration exclude each other, and both are false when no
        /// profile is needed.
        /// </summary>
        public bool RCSIntegration
        {
            get
            {
                return NeedProfile && _Feature.RCSIntegration;
            }
        }

        public bool HostBasedConfiguration
        {
            get
            {
                return NeedProfile && _Feature.RCSIntegration == false;
            }
        }

        private string _pathToProfileFile;

        public string PathToProfileFile
        {
            get { return _pathToProfileFile; }

            set
            {
                _pathToProfileFile = value;
                ExecutionDone = CanContinue;
                OnPropertyChanged("PathToProfileFile");
                OnPropertyChanged("ExecutionDone");
                OnPropertyChanged("ShouldShowSpecifyProfile");
            }
        }

        public ICommand Browse { get { return new RelayCommand(BrowseCommand); } }

        /// <summary>
        /// The mode checkboxes change FeatureMode.Value directly, so this command only re-raises
        /// the properties that are derived from those values.
        /// </summary>
        public ICommand CheckboxChecked
        {
            get
            {
                return new RelayCommand((x) =>
                {
                    ExecutionDone = CanContinue;
                    OnPropertyChanged("NeedProfile");
                    OnPropertyChanged("ExecutionDone");
                    OnPropertyChanged("ShouldShowSpecifyProfile");
                    OnPropertyChanged("RCSIntegration");
                    OnPropertyChanged("HostBasedConfiguration");
                });
            }
        }

        public bool CanContinue
        {
            get
            {
                // For example, file mode with an existing file and CONFIGURE on passes the first
                // test, and then at least one enabled mode is still required before Next is
                // allowed.
                if ((RCSIntegration && !String.IsNullOrEmpty(_selectedProfile)) ||
                    (HostBasedConfiguration && File.Exists(_pathToProfileFile)) ||
                    !NeedProfile)
                {
                    return PossibleModes.Any(x => x.Value);
                }
                return false;
            }
        }

        // Loggers
        static readonly ILog _Log = LogManager.GetLogger(typeof (PlugInViewModel));

        #region Functions

        public PlugInViewModel(ACICommonData pData, IFeatureEx pFeature) : base(pFeature.FeatureName)
        {
            _Log.Debug("Entering PluginViewModel.ctor");
            _Data = pData;
            _Feature = pFeature;
            // Holds the feature's own list reference, so changes to mode values here are seen by
            // the feature as well.
            _PossibleModes = pFeature.PossibleModes;

            // The snapshot is taken before InitilizeInfo forces INSTALL on, so an INSTALL that was
            // false here counts as a change in ValidateInfo.
            foreach (var mode in PossibleModes)
            {
                PossibleModesOriginal.Add(mode.Name, mode.Value);
            }

            Profiles = new ObservableCollection<string>();
            RCSProfiles = new Dictionary<string, string>();
            FileProfiles = new List<string>();
            ExecutionDone = false;
            StepUserControl = new PlugInView { DataContext = this };
        }

        public override bool InitilizeInfo(out string err)
        {
            _Log.Info("Starting Settings Screen");
            var res = base.InitilizeInfo(out err);
            // First inside GetPluginProperties throws if no plug-in entry matches this feature's
            // name.
            var pluginProperties = GetPluginProperties();

            // Install mode is always on and cannot be changed
            foreach (var mode in PossibleModes.Where(x => x.Name == "INSTALL"))
            {
                mode.Value = true;
                mode.CanChooseThisMode = false;
            }

            if (_Feature.RCSIntegration)
            {
                // The saved name is set before loading, so LoadRCSProfiles can keep it selected if
                // the server still lists it.
                SelectedProfile = pluginProperties.ProfileName;
                LoadRCSProfiles();
            }
            else
            {
                PathToProfileFile = pluginProperties.ProfileName;
                // A null saved password becomes an empty SecureString; an empty password means the
                // profile file is read as plain text.
                CurrentPassword = pluginProperties.ProfileEncryptionPassword ?? new SecureString();
                // In file mode these modes are selectable at once; in RCS mode LoadRCSProfiles
                // decides once the profile list has loaded.
                foreach (var mode in PossibleModes.Where(x => x.Name == "CONFIGURE" || x.Name == "MAINTENANCE"))
                {
                    mode.CanChooseThisMode = true;
                }
            }
            OnPropertyChanged("CurrentPassword");
            OnPropertyChanged("PathToProfileFile");
            // In RCS mode the list is filled on another thread, so this count may not yet include
            // the fetched profiles.
            _Log.Info(String.Format("Number of profiles found: {0}", Profiles.Count));
            return res;
        }

        private void LoadRCSProfiles()
        {
            // The WMI query runs off the UI thread. Dispatcher.Invoke is synchronous, so the
            // loading modal is shown before the query starts.
            var t = new System.Threading.Thread((() =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    ShowModal(true, Resources.Loading_profiles_from_RCS);
                }), new object[0]);
                string error = "";
                try
                {
                    // Braces are trimmed from the UUID, so "{ABC}" becomes "ABC".
                    RCSProfiles = new WMI_RCS_DAL(_Data.ActionPerformer.SCSProperties.RCSServerAddress).GetRCSProfiles(_Feature.FeatureUUID.Trim('{', '}'));
                }
                catch (Exception ex)
                {
                    // The error is only recorded here and shown later on the UI thread.
                    error = Resources.SettingsProfileEnumFailed + ex.Message;
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    if (!String.IsNullOrEmpty(error))
                    {
                        MessageBoxView.Error(error);
                        // Without a profile list no profile can be chosen, so CONFIGURE and
                        // MAINTENANCE are unchecked and locked.
                        foreach (var mode in PossibleModes.Where(x => x.Name == "CONFIGURE" || x.Name == "MAINTENANCE"))
                        {
                            mode.CanChooseThisMode = false;
                            mode.Value = false;
                        }

                        Profiles.Clear();
                    }
                    else
                    {
                        // Update
                        var previousProfile = SelectedProfile;
                        Profiles.Clear();
                        foreach (var item in RCSProfiles)
                        {
                            Profiles.Add(item.Key);
                        }

                        if (Profiles.Count > 0)
                        {
                            if (string.IsNullOrEmpty(previousProfile) || !Profiles.Contains(previousProfile))
                            {
                                this.SelectedProfile = Profiles[0];
                            }
                            else
                            {
                                this.SelectedProfile = Profiles.FirstOrDefault(p => p.Equals(previousProfile));
                            }
                        }
                        else
                        {
                            MessageBoxView.Error(Resources.NoProfilesInRCS);
                        }

                        foreach (var mode in PossibleModes.Where(x => x.Name == "CONFIGURE" || x.Name == "MAINTENANCE"))
                        {
                            mode.CanChooseThisMode = Profiles.Count > 0;
                            // The &= can only turn a mode off when no profiles exist; it never
                            // turns an unchecked mode on.
                            mode.Value &= Profiles.Count > 0;
                        }

                        ExecutionDone = CanContinue;
                        OnPropertyChanged("Profiles");
                        OnPropertyChanged("SelectedProfile");
                        OnPropertyChanged("ExecutionDone");
                        OnPropertyChanged("PossibleModes");
                    }

                    // The modal is closed on both the error path and the success path.
                    ShowModal(false, "");
                }), new object[0]);
            }));
            t.Start();
        }

        public override void ValidateInfo(object param)
        {
            var pluginProperties = GetPluginProperties();
            var xml = pluginProperties.ProfileXML;

            try
            {
                // The checks short-circuit in order. VerifyHBCProfile loads xml before the
                // password is checked, and when no profile is needed xml keeps the stored
                // ProfileXML.
                if (NeedProfile == false || (HostBasedConfiguration && VerifyHBCProfile(ref xml) && VerifyProfilePassword()) || (RCSIntegration && VerifyRemoteFlow()))
                {
                    pluginProperties.ProfileName = RCSIntegration ? SelectedProfile : PathToProfileFile;
                    // The password is stored only for a file profile; an RCS profile clears it.
                    pluginProperties.ProfileEncryptionPassword = RCSIntegration ? null : CurrentPassword;
                    pluginProperties.EnabledFeatureModes = PossibleModes.Where((mode) => mode.Value).Select((mode) => mode.Name).ToList();
                    // For example, if CONFIGURE was false at construction and the user checked it,
                    // an Install task becomes Change.
                    if (_Feature.Task == InstallerTask.Install &&
                        PossibleModes.Count(p => PossibleModesOriginal[p.Name] != p.Value) > 0)
                    {
                        _Feature.Task = InstallerTask.Change;
                    }
                    pluginProperties.ProfileXML = xml;
                    // Base validation runs only when the checks pass; on failure the Verify
                    // methods have already reported through OnPostActionDone.
                    base.ValidateInfo(param);
                }
                ExecutionDone = CanContinue;
            }
            catch (Exception ex)
            {
                _Log.Error(Resources.ErrorValidatingProfile, ex);
                OnPostActionDone(false, Resources.ErrorValidatingProfile);
                return;
            }
            _Log.Info("Leaving Settings Screen");
        }

        public void BrowseCommand(object o)
        {
            var fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.Title = global::Intel.SCS.ACIWizard.Properties.Resources.SettingsSpecifyProfile;
            fileDialog.Filter = Resources.ProfileFiles + "|*.xml";

            // Try to set initial path if there was a path before
            if (!String.IsNullOrEmpty(PathToProfileFile) && File.Exists(PathToProfileFile))
            {
                fileDialog.InitialDirectory = Path.GetDirectoryName(PathToProfileFile);
            }

            if (fileDialog.ShowDialog() == true)
            {
                // The existence check is repeated because the dialog can return a name that is not
                // an existing file.
                if (File.Exists(fileDialog.FileName))
                {
                    PathToProfileFile = fileDialog.FileName;
                }
                else
                {
                    MessageBoxView.Error(Resources.InvalidPath);
                }
            }

        }

        private PluginProperties GetPluginProperties()
        {
            // Registered marks are stripped so a name such as "Foo® Bar" or "Foo(R) Bar" matches
            // the plug-in entry "Foo Bar".
            string featureNameWithoutReqSymbol = _Feature.FeatureName.Replace("®", "").Replace("(R)", "");
            return _Data.ActionPerformer.SCSProperties.Plugins.First(x => featureNameWithoutReqSymbol.Equals(x.FeatureName));
        }

        /// <summary>
        /// Fills xml with the profile text on success. For the AMT integration feature only the
        /// file's existence is checked and xml is left unchanged.
        /// </summary>
        private bool VerifyHBCProfile(ref string xml)
        {
            if (!File.Exists(PathToProfileFile))
            {
                OnPostActionDone(false, Resources.ACUProfileNotSelected);
                return false;
            }

            if (_Feature.FeatureName != AMTIntegrationFeature.Name)
            {
                if (CurrentPassword != null && CurrentPassword.Length > 0)
                {
                    try
                    {
                        // The decrypted bytes are decoded with Encoding.Default, the system's ANSI
                        // code page.
                        xml = Encoding.Default.GetString(SCSEncryption.ReadTextFromEncryptedFile(PathToProfileFile, CurrentPassword));
                    }
                    catch (Exception ex)
                    {
                        _Log.Error(String.Format(" - Failed loading encrypted XML profile({0}). {1}", PathToProfileFile, ex.Message));
                        OnPostActionDone(false, Resources.FailedLoadingEncryptedProfile);
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        xml = File.ReadAllText(PathToProfileFile);
                    }
                    catch (Exception ex)
                    {
                        _Log.Error(String.Format(" - Failed loading XML profile({0}). {1}", PathToProfileFile, ex.Message));
                        OnPostActionDone(false, Resources.FailedLoadingProfile);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// With a password, a failed decryption is caught below. Without one, a file lacking
        /// "&lt;/Profile&gt;" is taken as encrypted and reported as a bad password through the
        /// thrown CryptographicException; any other error reports its own message.
        /// </summary>
        private bool VerifyProfilePassword()
        {
            try
            {
                if (CurrentPassword != null && CurrentPassword.Length > 0)
                {
                    //this readtext throws exceptions when wrong password
                    SCSEncryption.ReadTextFromEncryptedFile(PathToProfileFile, CurrentPassword);
                }
                else
                if (!File.ReadAllText(PathToProfileFile).Contains("</Profile>"))
                {
                    throw new System.Security.Cryptography.CryptographicException();
                }
                return true;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                OnPostActionDone(false, ScsStrings.Properties.Localised.XML_PASSWORD_BAD);
            }
            catch (Exception ex)
            {
                OnPostActionDone(false, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// RCS mode only needs a non-empty selected name; the name is not checked against Profiles
        /// here.
        /// </summary>
        private bool VerifyRemoteFlow()
        {
            if (string.IsNullOrEmpty(SelectedProfile))
            {
                OnPostActionDone(false, Resources.ErrorNoRCSProfileSelected);
                return false;
            }
            return true;
        }

        #endregion Functions
    }
}

/*
 * A wizard step that shows the SCCM installation properties read from the shared action performer,
 * and allows the user to continue only when those properties are present.
 */
using System.Collections.ObjectModel;
using Intel.SCS.ACIWizard.View;
using Intel.SCS.WizardUX.ViewModel;
using SCCMConfig.Domain;
using Intel.SCS.ACIWizard.Properties;

namespace Intel.SCS.ACIWizard.ViewModel
{
    class SccmSettingsViewModel : StepViewModel
    {
        readonly ACICommonData _Data;

        public string WorkingFolder { get; set; }

        public ObservableCollection<string> Profiles { get; private set; }

        /// <summary>
        /// True once Profiles holds at least one name.
        /// </summary>
        public bool EnableSecondPart { get { return Profiles.Count > 0; } }

        public System.Security.SecureString CurrentPassword { get; set; }

        SCCMInstallationProperties _sccmInstallationProperties;
        public SCCMInstallationProperties SCCMInstallationProperties
        {
            get { return _sccmInstallationProperties; }
            // SCCMIsInstalled and SCCMIsNotInstalled are derived from this value, so the setter
            // raises change notifications for them too.
            private set
            {
                _sccmInstallationProperties = value;
                OnPropertyChanged("SCCMInstallationProperties");
                OnPropertyChanged("SCCMIsInstalled");
                OnPropertyChanged("SCCMIsNotInstalled");
            }
        }

        public bool SCCMIsInstalled { get { return SCCMInstallationProperties != null; } }

        public bool SCCMIsNotInstalled { get { return SCCMInstallationProperties == null; } }

        public SccmSettingsViewModel(ACICommonData pData)
            : base(Resources.SccmScreenSettings)
        {
            _Data = pData;
            CanClose = true;
            // Set to true here, but InitilizeInfo resets it from whether the SCCM properties
            // exist.
            ExecutionDone = true;
            Profiles = new ObservableCollection<string>();
            StepUserControl = new SccmSettingsView { DataContext = this };
        }

        public override bool InitilizeInfo(out string err)
        {
            SCCMInstallationProperties = _Data.ActionPerformer.SCCMProperties;
            // For example, null SCCM properties leave ExecutionDone false, so the step cannot move
            // forward.
            ExecutionDone = SCCMInstallationProperties != null;
            OnPropertyChanged("ExecutionDone");
            return base.InitilizeInfo(out err);
        }

        public override string NextButtonText
        {
            get
            {
                return WizardUX.Properties.Resources.Next;
            }
        }

        public override void ValidateInfo(object param)
        {
            // Adds no checks of its own and passes straight to the base step.
            base.ValidateInfo(param);
        }
    }
}

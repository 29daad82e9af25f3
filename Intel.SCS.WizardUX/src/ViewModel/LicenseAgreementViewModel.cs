/*
 * License-agreement step: loads the product's license text into its view, and ValidateInfo only
 * reports success once the user has agreed. ExecutionDone starts false and follows IsAgree each
 * time the RBChecked command runs. The Next tooltip is shown while agreement is missing and
 * cleared once it is given.
 */
using System.Windows;
using System.Windows.Input;
using Intel.SCS.WizardUX.Properties;
using Intel.SCS.WizardUX.View;
using Intel.SCSUICommons.Commands;
using Intel.SCSUICommons.Controls;

namespace Intel.SCS.WizardUX.ViewModel
{
    public class LicenseAgreementViewModel : StepViewModel
    {
        #region FIELDS
        private readonly string _license; 
        private bool _isAgree;
        #endregion

        #region PROPERTIES

        #region Buttons

        public bool IsAgree
        {
            get { return _isAgree; }
            set
            {
                _isAgree = value;
                OnPropertyChanged("IsAgree");
            }
        }
        
        #endregion

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseAgreementViewModel(ViewModelCommonData pData)
            : base("License Agreement")
        {
            // The license text is read once here and loaded into the view on every InitilizeInfo
            // call.
            this._license = pData.Product.License;
            StepUserControl = new LicenseAgreement { DataContext = this };
            NextTooltipText = Resources.ConfirmationNextToolTip;
            ExecutionDone = false;

        }

        /// <summary>
        /// The compiler removes calls to this method unless DEBUG is defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        void AgreeOnDebug()
        {
            IsAgree = true;
            ExecutionDone = true;
        }

        public ICommand RBChecked
        {
            get
            {
                return new RelayCommand(o =>
                {
                    // The agreement state is copied into ExecutionDone before the tooltip is
                    // updated, because setTooltipText reads ExecutionDone.
                    ExecutionDone = IsAgree;
                    setTooltipText();
                    OnPropertyChanged("Step", "ExecutionDone");
                });
            }
        }

        private void setTooltipText()
        {
            if (ExecutionDone)
            {
                NextTooltipText = null;
            }
            else
            {
                NextTooltipText = Resources.ConfirmationNextToolTip;
            }
            OnPropertyChanged("ShowNextTooltip");
        }

        public override bool InitilizeInfo(out string err)
        {
            
            var res = base.InitilizeInfo(out err);

            // The load is bracketed by showing and then hiding the modal loading text. The cast
            // relies on StepUserControl still being the LicenseAgreement set in the constructor.
            ShowModal(true, Resources.LoadingLicenseAgreement);
            (StepUserControl as LicenseAgreement).LoadLicenseAgreement(_license);
            ShowModal(false, "");

            setTooltipText();

            return res;
        }


        public override string NextButtonText
        {
            get { return Resources.Next; }
        }


        public override void ValidateInfo(object param)
        {
            // A failure with a message makes MainViewModel show an error box and stay on this
            // step.
            if (!IsAgree)
            {
                OnPostActionDone(false, Resources.You_must_accept_license_terms);
                return;
            }

            OnPostActionDone(true, string.Empty);
        }
    }
}

namespace Intel.SCS.ACIWizard.ViewModel
{
    using Intel.SCSUICommons.Commands;
    using Model.BLL.Features;
    using Properties;
    using SCSWMI;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Windows.Input;
    using View;
    using WizardUX.Model;
    using WizardUX.ViewModel;
    using Intel.SCSUICommons.Controls;

    class RCSSettingsViewModel : StepViewModel
    {
        readonly ACICommonData _Data;
        private bool _connectionChecked;

        public string RCSAddress
        {
            get { return _Data.ActionPerformer.SCSProperties.RCSServerAddress; }
            set
            {
                _Data.ActionPerformer.SCSProperties.RCSServerAddress = value;
                _connectionChecked = false; //set connection check to false whener the address is changed.
                OnPropertyChanged("RCSAddress");
            }
        }

        public ICommand TestConnection
        {
            get
            {
                return new RelayCommand(CheckRCSAddress);
            }
        }

        public RCSSettingsViewModel(ACICommonData pData)
            : base(Resources.RCSSettings)
        {
            _Data = pData;
            ExecutionDone = false;
            StepUserControl = new RCSSettingsView() { DataContext = this };
            PropertyChanged += (o, e) =>
                {
                    if (e.PropertyName == "RCSAddress")
                    {
                        ExecutionDone = !string.IsNullOrEmpty(RCSAddress);
                    }
                };

        }

        public override bool InitilizeInfo(out string err)
        {
            bool res = base.InitilizeInfo(out err);
            ExecutionDone = !string.IsNullOrEmpty(RCSAddress);
            return res;
        }

        public override void ValidateInfo(object param)
        {
            if (_connectionChecked)
            {
                base.ValidateInfo(param);
            }
            else
            {
                //Connection verification does async-tasks, does not validate the input immediately.
                //After the verification is done, the OnPostActionDone() will be called the do next step validation.
                CheckRCSAddress((ok, err) => OnPostActionDone(ok, err));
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
        /// Action triggered by Test Connection Button
        /// Check RCS connection and then prompt result to user
        /// </summary>
        public void CheckRCSAddress(object o)
        {
            //Connection verification does async-tasks, does not validate the input immediately.
            CheckRCSAddress((ok, err) =>
            {
                //After the verification is done, do following actions.
                if (ok)
                {
                    MessageBoxView.Inform(err);
                }
                else
                {
                    MessageBoxView.Warn(err);
                }
            });
        }

        /// <summary>
        /// Check RCS connection
        /// </summary>
        /// <param name="onAfterCheck">result handler. e.g. prompt the result before next step validation, display the result before exit.</param>
        public void CheckRCSAddress(Action<bool, string> onAfterCheck)
        {
            if (string.IsNullOrEmpty(RCSAddress))
            {
                onAfterCheck(false, Resources.ServerAddressEmpty);
                return;
            }
            if (RCSAddress.ToLower().Contains("localhost") || RCSAddress.Contains("127.0.0.1"))
            {
                RCSAddress = "";
                onAfterCheck(false, Resources.CannotUseLocalHost);
                return;
            }
            //show modal to wait for async-cheking to finish.
            this.ShowModal(true, Resources.SettingsConnectingToRCS);

            System.Windows.Threading.Dispatcher uiDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            //do async-task to check the connection.
            new Thread(() =>
            {
                bool connectSucceeded = false;
                bool removeRCSIntegration = false;

                try
                {
                    new WMI_RCS_DAL(RCSAddress).GetVersion();
                    connectSucceeded = true;
                    //connected, but only SCS DB mode need RCS now 
                    bool isDbMode = new WMI_RCS_DAL(RCSAddress).GetDBMode();
                    if (!isDbMode)
                        removeRCSIntegration = RemoveRCSIntegrationForNonAMTFeature();
                }
                catch (Exception)
                {
                }

                uiDispatcher.Invoke(new Action(() =>
                {
                    //close async-checking modal
                    this.ShowModal(false, "");

                    _connectionChecked = connectSucceeded;

                    if (removeRCSIntegration)
                    {
                        MessageBoxView.Warn(Resources.RCSNonDBMode);
                    }

                    onAfterCheck(connectSucceeded, connectSucceeded ? Resources.RCSConnectionSuccessful : Resources.RCSconnectionError);
                }));
            }) { IsBackground = true }.Start();
        }

        private bool RemoveRCSIntegrationForNonAMTFeature()
        {
            bool removed = false;
            foreach (KeyValuePair<string, IFeature> kv in _Data.Product.Features)
            {
                if (kv.Key == AMTIntegrationFeature.Name) continue;

                if ((_Data.Product.Features[kv.Key] as IFeatureEx).RCSIntegration)
                {
                    (_Data.Product.Features[kv.Key] as IFeatureEx).RCSIntegration = false;
                    removed = true;
                }
            }
            foreach (SCCMConfig.Domain.FeatureProperties props in _Data.ActionPerformer.SCSProperties.AllFeatureProperties)
                if (props.FeatureName != SCCMConfig.Domain.FeatureProperties.AMTPluginName)
                    props.RCSIntegration = false;
            return removed;
        }
    }
}

/*
 * Runs the wizard step that performs the installation work and shows its progress. Progress
 * reports from the action performer are appended to a Log string bound to the view. InitilizeInfo
 * starts the work through SequenceBackgroundWorker and returns before it finishes. The work either
 * deletes the stored settings or saves them and, on 2012 servers, records whether MOF queries are
 * still unimported. Status, ExecutionDone and CanClose are updated once the work ends, whether it
 * succeeded or threw.
 */
using System;
using System.IO;
using System.Linq;
using Intel.SCS.ACIWizard.Model;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.WizardUX.ViewModel;
using Intel.SCSUICommons.Operations;
using log4net;
using SCCMConfig.Domain;

namespace Intel.SCS.ACIWizard.ViewModel
{
    internal class ProgressViewModel : StepViewModel
    {
        private static readonly ILog _Log = LogManager.GetLogger(typeof(ProgressViewModel));

        private readonly ACICommonData _Data;

        public string Log { get; private set; }

        public string Status { get; private set; }

        public ProgressViewModel(ACICommonData pData)
            : base(Resources.ProgressTitle)
        {
            _Data = pData;
            StepUserControl = new View.ProgressView { DataContext = this };
            // Back and Cancel are hidden, so the user cannot leave the step while the work runs.
            ShowCancel = ShowBack = false;
            // Every progress report the performer raises becomes one line of the bound log.
            _Data.ActionPerformer.ReportActionsProgress += (o, e) => AddToLog(e.ProgressReport);
        }

        public override string NextButtonText
        {
            get
            {
                return WizardUX.Properties.Resources.Next;
            }
        }

        public override bool InitilizeInfo(out string err)
        {
            var res = base.InitilizeInfo(out err);
            // Both flags are cleared so the wizard cannot move on or close until the background
            // work sets them again.
            ExecutionDone = CanClose = false;
            Status = Resources.ProgressRunning;
            OnPropertyChanged("Status");

            SequenceBackgroundWorker.DoSequenceWork(() =>
            {
                var performer = _Data.ActionPerformer;
                var product = _Data.Product as ACIProduct;
                try
                {
                    product.SuccessfullyInstalled = performer.DoWork();
                    // Stored settings are dropped only when every feature ends removed, or
                    // preserved while not installed. For example, if all features are ToRemove,
                    // the key and file are deleted; if one preserved feature is still installed,
                    // the settings are saved instead.
                    if (product.SuccessfullyInstalled && performer.SCSProperties.AllFeatureProperties.All(x => x.ToRemove || (x.ToPreserve && !x.IsInstalled)))
                    {
                        product.DeleteRegKey();
                        // File.Delete does not throw when the file is already gone.
                        File.Delete(ACIProduct.SettingsFileFullPath);
                    }
                    else
                    {
                        product.SaveSettings(product.SuccessfullyInstalled, performer.SCSProperties, performer.SCCMProperties);
                        // BrokenQueries becomes true when an installed AMT plugin's MOF, or an
                        // installed platform discovery MOF, was not imported from the console UI.
                        if (performer.SCCMProperties.Is2012)
                            performer.BrokenQueries = (performer.SCSProperties.Plugins.Any(x => x.FeatureName == FeatureProperties.AMTPluginName && x.IsInstalled) && !performer.Are2012AMTMOFimportedFromUI())
                                || (performer.SCSProperties.PlatformDiscovery.IsInstalled && !performer.Are2012SCSDiscoveryMOFimportedFromUI());
                    }
                }
                catch (Exception e)
                {
                    // The inner exception, when present, is both logged and shown in the step's
                    // log, since it usually carries the real cause.
                    _Log.Error(e.InnerException ?? e);
                    AddToLog((e.InnerException ?? e).Message);
                }
                // If DoWork throws, SuccessfullyInstalled is never assigned and keeps its earlier
                // value, which decides the failure or success title shown here.
                Status = product.SuccessfullyInstalled ? Resources.FinishTitleSucceeded : Resources.FinishTitleFailed;
                ExecutionDone = CanClose = true;
                OnPropertyChanged("Status");
            });
            return res;
        }

        private void AddToLog(string report)
        {
            // Each report adds one line to the log string, and raising Log lets the bound view
            // refresh.
            Log += report + Environment.NewLine;
            OnPropertyChanged("Log");
        }
    }
}

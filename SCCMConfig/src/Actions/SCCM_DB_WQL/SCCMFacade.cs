/*
 * Worker that decides from the feature tasks whether to run the WQL install or uninstall actions,
 * and relays their progress through its own event. DoWork builds the actions object through
 * WQLActionsFactory, hooks its progress event, and then runs at most one of the two operations. An
 * exception becomes a reported failure message and a false result.
 */
using System;
using SCCMConfig.Domain;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    [ActionOrder(3)]
    public class SCCMFacade : IWorker
    {
        public event EventHandler<ProgressEventArgs> WorkerReportProgress;

        /// <summary>
        /// Install, Reinstall or Upgrade on any feature wins over Remove, whatever the order. For
        /// features [Remove, Install], isUninstall is set first, then isInstall, and Install runs.
        /// </summary>
        public bool DoWork(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps)
        {
            try
            {
                bool isInstall = false, isUninstall = false;
                foreach (var feature in pSCSProps.AllFeatureProperties)
                {
                    if (feature.Task == FeatureProperties.FeatureTask.Install
                        || feature.Task == FeatureProperties.FeatureTask.Reinstall
                        || feature.Task == FeatureProperties.FeatureTask.Upgrade)
                    {
                        isInstall = true;
                        // The scan stops at the first install-type task, because nothing later can
                        // change the outcome.
                        break;
                    }
                    else
                        isUninstall |= feature.Task == FeatureProperties.FeatureTask.Remove;
                }

                // The actions object is created and hooked even when no feature asks for install
                // or removal. In that case nothing runs and the method returns true.
                var mWQLActions = WQLActionsFactory.CreateInstance(pSCCMProps, pSCSProps);
                AddProgressEventListener(mWQLActions);

                if (isInstall)
                    mWQLActions.Install();
                else if (isUninstall)
                    mWQLActions.Uninstall();
            }
            catch (Exception e)
            {
                // The failure is reported only if a subscriber exists and the exception has a
                // message. A message of "A" with an inner message of "B" gives " - Failure: A
                // B.", and with no inner message it gives " - Failure: A .". False is returned in
                // either case.
                if (WorkerReportProgress != null && e != null && !String.IsNullOrEmpty(e.Message) )
                {
                    var message = String.Format(" - Failure: {0} {1}.", e.Message, (e.InnerException != null && !String.IsNullOrEmpty(e.InnerException.Message)) ? " " + e.InnerException.Message : String.Empty);
                    WorkerReportProgress(this, new ProgressEventArgs(message));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// The factory call is outside the try, so an exception from creating the actions object
        /// propagates to the caller. An exception from Uninstall itself returns false and reports
        /// nothing.
        /// </summary>
        public bool Uninstall(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps)
        {
            var mWQLActions = WQLActionsFactory.CreateInstance(pSCCMProps, pSCSProps);
            try
            {
                AddProgressEventListener(mWQLActions);

                mWQLActions.Uninstall();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The handler checks for WorkerReportProgress subscribers when each report arrives, not
        /// when it is hooked, so listeners added later still receive messages. It re-raises each
        /// report with this facade as the sender.
        /// </summary>
        private void AddProgressEventListener(WQLActionsBase pWQL)
        {
            pWQL.WQLReportProgress += (x, y) =>
                                          {
                                              if (WorkerReportProgress != null)
                                                  this.WorkerReportProgress(this,
                                                                            new ProgressEventArgs(y.ProgressReport));
                                          };
        }
    }
}

/*
 * Reports a progress message, then picks a 2007 or 2012 MOF updater from the SCCM version and
 * returns that updater's DoWork result; any other version throws NotImplementedException.
 */
using System;
using SCCMConfig.Actions.MofUpdater;
using SCCMConfig.Domain;
using SCSWMI;
namespace SCCMConfig.Actions
{
    [ActionOrder(1)]
    public class MofUpdaterFactory : IWorker
    {
        #region Events

        public event EventHandler<ProgressEventArgs> WorkerReportProgress;

        #endregion

        #region Implements IWorker
        public bool DoWork(SCCMInstallationProperties pSCCMProps, SCSProperties pCALLARELProps)
        {
            // With no subscribers the event is null, so this check keeps the progress report from
            // throwing.
            if (WorkerReportProgress != null)
                WorkerReportProgress(this, new ProgressEventArgs(" - Updating CALLAREL MOF files extension ..."));
            // A fresh updater is built on every call, so no state carries over between runs.
            return Create(pSCCMProps, pCALLARELProps).DoWork();
        }
        #endregion

        #region Private Functions

        private MofUpdaterBase Create(SCCMInstallationProperties pSCCMProps, SCSProperties props)
        {
            switch (pSCCMProps.Version)
            {
                case SCCM_Version.SCCM_2007:
                    return new MOFUpdater2007(props, pSCCMProps);
                case SCCM_Version.SCCM_2012:
                    return new MOFUpdater2012(props, pSCCMProps);
                default:
                    throw new NotImplementedException();

            }
        }
        #endregion

    }
}

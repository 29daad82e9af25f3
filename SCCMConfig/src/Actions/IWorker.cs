/*
 * Contracts for SCCM configuration actions. A worker does one step with the SCCM and SCS
 * properties and reports progress as text; an action performer detects the current state and then
 * runs the work. ActionOrderAttribute gives a class an integer ordinal, and ProgressEventArgs
 * carries one progress string.
 */
using System;
using SCCMConfig.Domain;

namespace SCCMConfig.Actions
{
    public interface IWorker
    {
        event EventHandler<ProgressEventArgs> WorkerReportProgress;

        bool DoWork(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps);
    }

    public interface IActionPerformer
    {
        event EventHandler<ProgressEventArgs> ReportActionsProgress;

        bool BrokenQueries { get; set; }
        SCSProperties SCSProperties { get; }
        SCCMInstallationProperties SCCMProperties { get; }

        void Detect();
        bool DoWork();
        bool Are2012AMTMOFimportedFromUI();
        bool Are2012SCSDiscoveryMOFimportedFromUI();
    }

    /// <summary>
    /// Can be placed on classes only.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ActionOrderAttribute : Attribute
    {
        public int Ordinal { get; private set; }

        public ActionOrderAttribute(int ordinal)
        {
            Ordinal = ordinal;
        }
    }

    public class ProgressEventArgs : EventArgs
    {
        public string ProgressReport { get; private set; }

        public ProgressEventArgs(string progressReport)
        {
            ProgressReport = progressReport;
        }
    }
}

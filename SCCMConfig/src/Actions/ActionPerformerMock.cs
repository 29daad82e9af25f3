/*
 * Stands in for the action performer with fixed answers. Detection and work do nothing, and DoWork
 * reports success. One MOF import check returns true, while the other two throw
 * NotSupportedException. The MOF versions, broken-query flag and SCS properties are plain settable
 * values.
 */
using System;
using SCCMConfig.Domain;
using SCSWMI;

namespace SCCMConfig.Actions
{
    public class ActionPerformerMock : IActionPerformer
    {
        public bool IsACIinstalled()
        {
            return false;
        }

        public event EventHandler<ProgressEventArgs> ReportActionsProgress;

        public void Detect()
        {
        }

        public bool DoWork()
        {
            return true;
        }

        public bool Are2012sms_defMOFImportedFromUI()
        {
            return true;
        }

        public bool Are2012AMTMOFimportedFromUI()
        {
            // Callers cannot use this check on the mock, because it throws instead of answering.
            throw new NotSupportedException();
        }

        public bool Are2012SCSDiscoveryMOFimportedFromUI()
        {
            throw new NotSupportedException();
        }

        public bool BrokenQueries
        {
            get;
            set;
        }

        public System.Version AMTMofVersion
        {
            get;
            set;
        }

        public System.Version DiscoveryMofVersion
        {
            get;
            set;
        }

        private SCCMInstallationProperties _sccmProperties = null;
        public SCCMInstallationProperties SCCMProperties
        {
            get
            {
                // The properties are built once, on first read, with fixed loopback values and
                // then cached, so the one-second sleep happens only on that first read.
                if (_sccmProperties == null)
                {
                    _sccmProperties = new SCCMInstallationProperties
                    {
                        InstallationFolder = "c:\\Users",
                        SiteCode = "123",
                        ServerName = "127.0.0.1",
                        Version = SCCM_Version.SCCM_2007
                    };
                    System.Threading.Thread.Sleep(1000);
                }
                return _sccmProperties;
            }
        }

        public SCSProperties SCSProperties
        {
            get;
            set;
        }
    }
}

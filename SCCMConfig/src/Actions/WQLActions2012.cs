/*
 * A release-specific action class that adds nothing of its own: both the constructor and Execute
 * hand straight to WQLActionsBase.
 */
using System.Net.NetworkInformation;
using SCCMConfig.Domain;

namespace SCCMConfig.Actions
{
    public class WQLActions2012 : WQLActionsBase
    {
        public WQLActions2012(SCCMInstallationProperties pSCCMProps, SCSProperties pCALLARELProps) : base(pSCCMProps, pCALLARELProps) { }

        public override void Execute()
        { 
            base.Execute();
        }
    }
}

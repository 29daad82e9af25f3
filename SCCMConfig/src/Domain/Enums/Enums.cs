/*
 * Enumerations for SCCM commands: advertisement flag bits, the solution a command belongs to, and
 * the kind of operation.
 */
using System;

namespace SCCMConfig.Domain.Enums
{
    [Flags]
    public enum AdvertFlags
    {
        Disable_Interaction = 0x02000000
    }

    public enum ACISolutions
    {
        Application,
        Framework,
        PlaformDiscovery,
        AMT,
        iAT,
        iSCT,
        SSDPro,
        Other
    }

    public enum ACICommand
    {
        Install,
        Configure,
        Unconfigure,
        Discover,
        Maintanance,
        Generic
    }
}

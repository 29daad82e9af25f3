/*
 * Contract for building SCCM command descriptions, one method per operation, with a flag selecting
 * the remote variant, plus the list of operation names that an implementation supports.
 */
using System.Collections.Generic;
using SCCMConfig.Domain;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    public interface ISCCMCommand
    {
        SCCMCommand Install(bool remote);
        SCCMCommand Configure(bool remote);
        SCCMCommand UnConfigure(bool remote);
        SCCMCommand Discover(bool remote);
        SCCMCommand Maintenance(bool remote);
        SCCMCommand GenericCommand(bool remote);
        List<string> AvailableCommands();
    }
}

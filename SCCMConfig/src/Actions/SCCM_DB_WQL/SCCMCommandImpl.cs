/*
 * Shared constants and static helpers for the command builders. They hold display names and
 * solution GUID strings, the action keywords, the exit codes each kind of task sequence accepts as
 * success, the msiexec command line for a package's MSI, two static queries, and a temporary
 * collection definition. The helper methods build a new list or string on each call. The static
 * Query and SCCMCommand fields are single instances shared by every caller.
 */
using System.Collections.Generic;
using System.IO;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    

    public class SCCMCommandImpl
    {
        public const string PLATFORM_DISCOVERY_NAME = "Platform Discovery";
        public const string FRAMEWORK_NAME = "Solutions Framework";
        
        public const string AMT_NAME = "Intel AMT";
        /// <summary>
        /// PluginsCommands compares these GUID constants with Guid.ToString() output, which is
        /// lowercase and hyphenated, so they must stay in that form to match.
        /// </summary>
        public const string AMT_GUID = "a5e80b51-5429-4904-b412-589470884e97";

        public const string SSDPRO_NAME = "Intel SSD Pro Series";
        public const string SSDPRO_GUID = "0b93a9cb-64b1-43ed-bc33-e5b0b8692694";

        public const string ISCT_NAME = "Intel Smart Connect Technology";
        public const string ISCT_GUID = "a543b148-407c-419d-ab91-6a26af664828";

        public const string AT_NAME = "Intel Anti-Theft Technology";
        public const string AT_GUID = "8f14b6c3-9981-4347-8f05-08582591f486";

        /// <summary>
        /// Action keywords. PluginsCommands.AvailableCommands returns INSTALL, CONFIGURE, DISCOVER
        /// and UNCONFIGURE.
        /// </summary>
        public const string INSTALL = "INSTALL";
        public const string CONFIGURE = "CONFIGURE";
        public const string UNCONFIGURE = "UNCONFIGURE";
        public const string DISCOVER = "DISCOVER";
        public const string MAINTENANCE = "MAINTENANCE";
        public const string GENERIC = "GENERIC";

        /// <summary>
        /// Stored as long because the value exceeds int.MaxValue; GetHSMSuccessCodes accepts it
        /// alongside 0.
        /// </summary>
        private const long MCFileWarningCode = 3221227479;
        /// <summary>
        /// These seven codes are accepted as success, together with 0, by GetACUSuccessCodes.
        /// </summary>
        private const long MACHINE_STATE_CONFIGURED = 1;
        private const long MACHINE_STATE_UNCONFIGURED = 2;
        private const long SYSTEM_IS_IN_AMT_MODE_ALLREADY = 25;
        private const long OPERATION_FINISHED_WITH_WARNING = 32;
        private const long CLOSED_AMT_INTEFACE = 40;
        private const long RCFG_FINISHED_WITH_WARNINGS = 101;
        private const long ACU_AMT_ALREADY_IN_DB = 108;

        /// <summary>
        /// Only the file name is kept, so the MSI must sit in the package's working folder.
        /// "C:\pkg\Plugin.msi" gives "\"msiexec.exe\" /i \"Plugin.msi\"  /qn", a quiet install with
        /// no UI. A null path gives an empty string instead of a command.
        /// </summary>
        public static string GetMSICommand(string msiPath)
        {
            return msiPath != null ? string.Format("\"msiexec.exe\" /i \"{0}\"  /qn", Path.GetFileName(msiPath)) : string.Empty;
        }

        /// <summary>
        /// Each success-code getter returns a new list, so a caller that edits its copy does not
        /// change what other commands receive.
        /// </summary>
        public static List<long> GetMSISuccessCodes()
        {
            return new List<long> { 0 };
        }

        /// <summary>
        /// Used by the PowerShell-based configure, discover and unconfigure commands in
        /// PluginsCommands.
        /// </summary>
        public static List<long> GetHSMSuccessCodes()
        {
            return new List<long> {0, MCFileWarningCode};
        }

        public static List<long> GetPDSuccessCodes()
        {
            return new List<long> { 0 };
        }

        /// <summary>
        /// Eight accepted codes: 0 plus each named constant above.
        /// </summary>
        public static List<long> GetACUSuccessCodes()
        {
            return new List<long> { 0, MACHINE_STATE_CONFIGURED, MACHINE_STATE_UNCONFIGURED, SYSTEM_IS_IN_AMT_MODE_ALLREADY, OPERATION_FINISHED_WITH_WARNING, CLOSED_AMT_INTEFACE, RCFG_FINISHED_WITH_WARNINGS, ACU_AMT_ALREADY_IN_DB };
        }

        /// <summary>
        /// A single shared instance that is also embedded in TemporaryCollection, so any change to
        /// it shows up there too.
        /// </summary>
        public static Query ALL_MACHINES = new Query
                                               {
                                                   Description = "Query for all machines ",
                                                   Rule = "select * from SMS_R_System"
                                               };

        /// <summary>
        /// Uses the WQL like wildcard % to match systems whose OS name-and-version text contains
        /// "Microsoft Windows" anywhere.
        /// </summary>
        public static Query ALL_MS_SYSTEMS = new Query
                                                 {
                                                     Description = "All Microsoft systems.",
                                                     Rule =
                                                         "select * from SMS_R_System where SMS_R_SYSTEM.OperatingSystemNameandVersion like '%Microsoft Windows%'"
                                                 };

        /// <summary>
        /// Static initializers run in textual order, so ALL_MACHINES is already set when this query
        /// list is built; declaring this field above it would put null in the list. The command
        /// carries only one collection covering all systems, with a null advertisement and no task
        /// sequence or package set.
        /// </summary>
        public static SCCMCommand TemporaryCollection = new SCCMCommand
                                                            {
                                                                Collections = new List<Collection>
                                                                                  {
                                                                                      (new Collection
                                                                                           {
                                                                                               Display =
                                                                                                   new DisplayData
                                                                                                       {
                                                                                                           Description =
                                                                                                               "Intel SCS SCCM extention temporary collection. ",
                                                                                                           Name = "Intel SCS SCCM extention temporary collection"
                                                                                                       },
                                                                                               Queries = new List<Query>
                                                                                                             {
                                                                                                                 ALL_MACHINES
                                                                                                             }
                                                                                           })
                                                                                  },
                                                                Advertisement = null,
                                                            };
    }
}

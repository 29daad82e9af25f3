/*
 * Builds the Intel AMT command definitions for Configuration Manager. Each command is an
 * SCCMCommand that ties together a task sequence, a shared package, a batch file with its argument
 * builder, a log file, target collections and an advertisement. Static WQL queries feed static
 * collections, and the public command methods pick those collections in either a local or a remote
 * form, chosen by their bool parameter. The remote forms take the RCS server address from the scs
 * argument at the time the arguments are built. Static fields are initialized in the order they
 * are written, so each query must be declared before any collection that lists it.
 */
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    /// <summary>
    /// Implements ISCCMCommand for Intel AMT. Configure, Discover, Maintenance and UnConfigure each
    /// return a new SCCMCommand on every call, while the package and the three named collections in
    /// them are static and shared. GenericCommand returns a command only when remote is true, and
    /// Install always throws.
    /// </summary>
    public class AMTCommands : ISCCMCommand
    {
        /// <summary>
        /// A PluginsCommands built from a fixed GUID, the display text "Intel AMT" and
        /// string.Empty. The GUID literal is the same one the constructor stores in _uuid, so the
        /// two must be changed together if either one changes.
        /// </summary>
        protected static PluginsCommands AMTPluginCommand = new PluginsCommands(
             new System.Guid("A5E80B51-5429-4904-B412-589470884E97"), "Intel AMT", string.Empty);

        /// <summary>
        /// Matches every system whose capabilities inventory row has IsAMTSupported = '1'. Because
        /// it uses an inner join, a system with no capabilities row at all is never matched. Unlike
        /// the queries below, it does not look at the management settings table.
        /// </summary>
        public static Query AMT_SUPPORTED = new Query()
        {
            Description = "All systems with Intel AMT.",
            Rule = "select * from SMS_R_System inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1'"
        };

        /// <summary>
        /// Matches systems that are both supported and configured. Both inventory classes are
        /// inner-joined, so a system must have a row in each table. A supported system with no
        /// management settings row is therefore left out of this query and also out of
        /// AMT_NOT_PROVISION.
        /// </summary>
        protected static Query AMT_PROVISIONED = new Query()
        {
            Description = "All configured Intel AMT systems.",
            Rule =
             "select * from SMS_R_System " +
               "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
               "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
           "where " +
               "SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' " +
               "and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1'"
        };

        /// <summary>
        /// The same filter as AMT_PROVISIONED, plus a check that SMS_R_System.AMTControlMode equals
        /// the exact text 'Client Control Mode'. This query is listed only by the collection that
        /// GenericCommand builds.
        /// </summary>
        protected static Query AMT_PROVISION_IN_CCM = new Query()
        {
            Description = "Intel AMT Ready Platforms Provisioned.",
            Rule = "select * from SMS_R_System " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                   "where " +
                   "SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' " +
                   "and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1' " +
                   "and SMS_R_System.AMTControlMode = 'Client Control Mode'"
        };

        /// <summary>
        /// The opposite of AMT_PROVISIONED on the configured flag: the system is supported, but
        /// IsAMTConfigured != '1'. It still inner-joins the management settings table, so only
        /// systems that report that table can be matched.
        /// </summary>
        protected static Query AMT_NOT_PROVISION = new Query()
        {
            Description = "All Intel AMT systems that are not configured.",
            Rule = "select * from SMS_R_System " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
            "where " +
                   "SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured != '1' " +
                   "and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1'"
        };

        /// <summary>
        /// Selects named SMS_R_System columns instead of *, for systems that are supported and
        /// configured and whose LastSyncClock is more than 30 days before today. For example, a
        /// system last synced 31 days ago gives DATEDIFF = 31 and matches, while one synced 30 days
        /// ago gives 30 and does not. A NULL LastSyncClock makes the DATEDIFF result NULL, so it
        /// fails this test and falls to AMT_NO_SYNC_CLOCK instead.
        /// </summary>
        protected static Query AMT_PAST_SYNC_CLOCK_DUE_DATE = new Query()
        {
            Description = "All Intel AMT systems that require maintenance.",
            Rule = "select SMS_R_System.ResourceId," +
                   "SMS_R_System.ResourceType," +
                   "SMS_R_System.Name," +
                   "SMS_R_System.SMSUniqueIdentifier," +
                   "SMS_R_System.ResourceDomainORWorkgroup," +
                   "SMS_R_System.Client " +
                   "from SMS_R_System " +
                   "inner join SMS_G_System_INTEL_AMT_CONFIGURATIONINFO on SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.ResourceID = SMS_R_System.ResourceId " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                   "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1' " +
                   "and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' " +
                   "and DATEDIFF(dd, SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.LastSyncClock, getdate()) > 30"
        };

        /// <summary>
        /// The other half of the maintenance check. It matches supported, configured systems that
        /// have a configuration-info row but a NULL LastSyncClock. It selects the same six columns
        /// as AMT_PAST_SYNC_CLOCK_DUE_DATE, and no system can match both queries.
        /// </summary>
        protected static Query AMT_NO_SYNC_CLOCK = new Query()
        {
            Description = "All Intel AMT systems where clock synchronization data is missing.",
            Rule = "select SMS_R_SYSTEM.ResourceID," +
                   "SMS_R_SYSTEM.ResourceType," +
                   "SMS_R_SYSTEM.Name," +
                   "SMS_R_SYSTEM.SMSUniqueIdentifier," +
                   "SMS_R_SYSTEM.ResourceDomainORWorkgroup," +
                   "SMS_R_SYSTEM.Client " +
                   "from SMS_R_System " +
                   "inner join SMS_G_System_INTEL_AMT_CONFIGURATIONINFO on SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.ResourceID = SMS_R_System.ResourceId " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                   "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                   "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1' " +
                   "and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' " +
                   "and SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.LastSyncClock IS NULL"
        };

        /// <summary>
        /// The single package instance that every command from this class points to, in both local
        /// and remote forms. Any change made to it at run time is seen by all of those commands.
        /// </summary>
        public static PackageData Package = new PackageData()
                                                {
                                                    Display =
                                                        new DisplayDataAndID()
                                                            {
                                                                Data = new DisplayData()
                                                                           {
                                                                               Description =
                                                                                   "This package is for task sequences that use Intel SCS components.",
                                                                               Name = "Intel AMT: Actions"
                                                                           },
                                                                DataID = string.Empty
                                                            },
                                                    FolderPath = "Intel AMT Actions"
                                                };

        /// <summary>
        /// The collection used to target systems that are not configured, built from
        /// AMT_NOT_PROVISION. Configure, Discover and UnConfigure all hold this one instance.
        /// PreviousVerKey is copied from the Display.Name of the field with the same name on
        /// AMTCommands20, so reading it starts that class's static initialization first.
        /// </summary>
        private static Collection colPlatformNotProvisioned = new Collection()
                                                              {
                                                                  Display =
                                                                      new DisplayData()
                                                                          {
                                                                              Description =
                                                                                  "All Intel AMT systems that are not configured.",
                                                                              Name = "Intel AMT: Not Configured"
                                                                          },
                                                                  Queries = new List<Query>() { AMT_NOT_PROVISION },
                                                                  PreviousVerKey = AMTCommands20.colPlatformNotProvisioned.Display.Name
                                                              };

        /// <summary>
        /// The collection used to target configured systems, built from AMT_PROVISIONED. Discover
        /// and UnConfigure both list it after colPlatformNotProvisioned. Its PreviousVerKey is
        /// linked to AMTCommands20 in the same way as the collection above.
        /// </summary>
        private static Collection colProvisionedWithConfigMgr = new Collection()
                                                                 {
                                                                     Display =
                                                                         new DisplayData()
                                                                             {
                                                                                 Description =
                                                                                     "All configured Intel AMT systems.",
                                                                                 Name = "Intel AMT: Configured"
                                                                             },
                                                                     Queries = new List<Query>() { AMT_PROVISIONED },
                                                                     PreviousVerKey = AMTCommands20.colProvisionedWithConfigMgr.Display.Name
                                                                 };

        /// <summary>
        /// Lists both clock-sync queries, so together they cover configured systems whose last sync
        /// is either older than 30 days or not recorded at all. Maintenance uses it in both its
        /// local and its remote form.
        /// </summary>
        private static Collection colMaintenance = new Collection()
                                                   {
                                                       Display =
                                                           new DisplayData()
                                                               {
                                                                   Description =
                                                                       "All Intel AMT systems that require maintenance.",
                                                                   Name = "Intel AMT: Require Maintenance"
                                                               },
                                                       Queries =
                                                           new List<Query>()
                                                               {
                                                                   AMT_PAST_SYNC_CLOCK_DUE_DATE,
                                                                   AMT_NO_SYNC_CLOCK
                                                               },
                                                       PreviousVerKey = AMTCommands20.colMaintenance.Display.Name
                                                   };

        /// <summary>
        /// Returns the configuration command. Both forms target colPlatformNotProvisioned and use
        /// the ACU success codes, but they differ in the batch file, the log file, the task
        /// sequence text and the arguments.
        /// </summary>
        public SCCMCommand Configure(bool remote)
        {
            // With remote false, the batch file runs on the target machine using a profile
            // expected in the package's working folder.
            if (!remote)
            {
                // The argument builder produces a leading space, then the quoted relative profile
                // path, then the quoted version string, then the literal tokens
                // %_SMSTSMachineName%, "%_SMSTSMP%" and %_SMSTSSiteCode%. string.Format leaves %
                // untouched, so these tokens reach the batch line unchanged. For example, a
                // ProfileName of C:\p\a.xml on a 2012 site gives  ".\a.xml" "SCCM2012"
                // %_SMSTSMachineName% "%_SMSTSMP%" %_SMSTSSiteCode%.
                return new SCCMCommand()
                                                {
                                                    Solution = ACISolutions.AMT,
                                                    CommandType = ACICommand.Configure,

                                                    TaskSequence =
                                                        new DisplayData()
                                                            {
                                                                Name = "Intel AMT: Configuration",
                                                                Description =
                                                                    "Configures Intel AMT with settings in a configuration profile."
                                                            },
                                                    TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                                    Package = Package,
                                                    BatchFilePath = "Configure.bat",
                                                    BatchFileArgsCreator =
                                                        (feature, scs, sccm) =>
                                                        string.Format(" \"{0}\" \"{1}\" %_SMSTSMachineName% \"%_SMSTSMP%\" %_SMSTSSiteCode%",
                                                                      getRelativePathToProfile(feature),
                                                                      getSCCMVersionString(sccm)),
                                                    LogFilePath = ".\\Configure.log",
                                                    Collections =
                                                        new List<Collection>() { colPlatformNotProvisioned },
                                                    Advertisement =
                                                        new Advertisement()
                                                            {
                                                                Display =
                                                                    new DisplayData()
                                                                        {
                                                                            Name = "Intel AMT: Configuration",
                                                                            Description =
                                                                                "Advertisement for the Intel AMT Configuration task sequence."
                                                                        },
                                                                ExistingProgramName = "*",
                                                                Flags =
                                                                    AdvertFlags.Disable_Interaction
                                                            }
                                                };
            }
            // The remote form passes scs.RCSServerAddress, the ProfileName exactly as stored (not
            // reduced to a relative path) and the version string, followed by the same three %
            // tokens. The feature argument must be a PluginProperties. Otherwise the as-cast
            // yields null and reading ProfileName throws when the arguments are built.
            return new SCCMCommand()
                                    {
                                        Solution = ACISolutions.AMT,
                                        CommandType = ACICommand.Configure,

                                        TaskSequence =
                                                        new DisplayData()
                                                        {
                                                            Name = "Intel AMT: Remote Configuration",
                                                            Description =
                                                                "Sends a configuration request to the Remote Configuration Service (RCS)."
                                                        },
                                        TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                        Package = Package,
                                        BatchFilePath = "Remote_Configure.bat",
                                        BatchFileArgsCreator =
                                                    (feature, scs, sccm) =>
                                                    string.Format(" \"{0}\" \"{1}\" \"{2}\" %_SMSTSMachineName% \"%_SMSTSMP%\" %_SMSTSSiteCode%",
                                                        scs.RCSServerAddress, (feature as PluginProperties).ProfileName,
                                                        getSCCMVersionString(sccm)),
                                        LogFilePath = ".\\Remote_Configure.log",
                                        Collections =
                                                    new List<Collection>() { colPlatformNotProvisioned },
                                        Advertisement =
                                                    new Advertisement()
                                                    {
                                                        Display =
                                                            new DisplayData()
                                                            {
                                                                Name = "Intel AMT: Remote Configuration",
                                                                Description =
                                                                    "Advertisement for the Intel AMT Remote Configuration task sequence."
                                                            },
                                                        ExistingProgramName = "*",
                                                        Flags =
                                                            AdvertFlags.Disable_Interaction
                                                    }
                                    };
        }

        /// <summary>
        /// Turns the profile name into a path relative to the current folder. It keeps only the
        /// file name and puts "." in front of it.
        /// </summary>
        private static string getRelativePathToProfile(FeatureProperties featureProps)
        {
            // Path.GetFileName drops any directory part, and Path.Combine then joins it to ".".
            // For example, C:\p\a.xml becomes .\a.xml on Windows. A feature that is not a
            // PluginProperties makes the as-cast null and throws here. A null ProfileName makes
            // GetFileName return null, which Path.Combine rejects with an ArgumentNullException.
            return System.IO.Path.Combine(".", System.IO.Path.GetFileName((featureProps as PluginProperties).ProfileName));
        }

        /// <summary>
        /// Maps the installation to one of two fixed version strings for the batch arguments.
        /// </summary>
        private static string getSCCMVersionString(SCCMInstallationProperties sccmProp)
        {
            // Any installation whose Is2012 is false is reported as "SCCM2007"; there is no third
            // value.
            return sccmProp.Is2012 ? "SCCM2012" : "SCCM2007";
        }

        /// <summary>
        /// Returns the discovery command. Both forms target the not-configured collection and the
        /// configured collection, in that order.
        /// </summary>
        public SCCMCommand Discover(bool remote)
        {
            // With remote false, the batch file runs with no arguments and writes to
            // Discovery.log.
            if (!remote)
            {
                // BatchFileArgsCreator returns an empty string, so none of feature, scs or sccm is
                // read, and a null value in any of them does no harm here.
                return new SCCMCommand()
                                                {
                                                    Solution = ACISolutions.AMT,
                                                    CommandType = ACICommand.Discover,
                                                    TaskSequence =
                                                        new DisplayData()
                                                            {
                                                                Name = "Intel AMT: Discovery",
                                                                Description =
                                                                    "Gets data from the Intel AMT device and the host platform of the system."
                                                            },
                                                    TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                                    Package = Package,
                                                    BatchFilePath = "Discover.bat",
                                                    BatchFileArgsCreator = (feature, scs, sccm) => "",
                                                    LogFilePath = ".\\Discovery.log",
                                                    Collections =
                                                        new List<Collection>()
                                                            { colPlatformNotProvisioned, colProvisionedWithConfigMgr },
                                                    Advertisement =
                                                        new Advertisement()
                                                            {
                                                                Display =
                                                                    new DisplayData()
                                                                        {
                                                                            Name = "Intel AMT: Discovery",
                                                                            Description =
                                                                                "Advertisement for the Intel AMT System Discovery task sequence."
                                                                        },
                                                                ExistingProgramName = "*",
                                                                Flags =
                                                                    AdvertFlags.Disable_Interaction
                                                            }
                                                };
            }
            // The remote form passes only the RCS address. The verbatim string @" ""{0}""" turns
            // each doubled quote into one quote character, so an address X becomes  "X". This form
            // also uses its own task sequence name and advertisement text.
            return new SCCMCommand()
                                    {
                                        Solution = ACISolutions.AMT,
                                        CommandType = ACICommand.Discover,

                                        TaskSequence =
                                            new DisplayData()
                                                {
                                                    Name = "Intel AMT: Discover and Report",
                                                    Description =
                                                        "Gets data from the Intel AMT device and the host platform of the system and sends it to the RCS."
                                                },
                                        TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                        Package = Package,
                                        BatchFilePath = "Remote_Discover.bat",
                                        BatchFileArgsCreator = (feature, scs, sccm) => string.Format(@" ""{0}""", scs.RCSServerAddress),
                                        LogFilePath = ".\\Remote_Discover.log",
                                        Collections =
                                            new List<Collection>()
                                                        { colPlatformNotProvisioned, colProvisionedWithConfigMgr },
                                        Advertisement =
                                            new Advertisement()
                                                {
                                                    Display =
                                                        new DisplayData()
                                                            {
                                                                Name =
                                                                    "Intel AMT: Discover and Report",
                                                                Description =
                                                                    "Advertisement for the Intel AMT Remote System Discovery task sequence."
                                                            },
                                                    ExistingProgramName = "*",
                                                    Flags =
                                                        AdvertFlags.Disable_Interaction

                                                }
                                    };
        }

        /// <summary>
        /// Returns the maintenance command. Both forms target colMaintenance and carry
        /// ACICommand.Maintanance as their command type.
        /// </summary>
        public SCCMCommand Maintenance(bool remote)
        {
            // With remote false, the only argument is the quoted relative profile path. No version
            // string or task sequence variables are added, unlike the local Configure form.
            if (!remote)
            {
                // For example, a ProfileName of C:\p\a.xml gives the argument string  ".\a.xml",
                // built through getRelativePathToProfile. That helper has the same
                // PluginProperties requirement described above.
                return new SCCMCommand()
                                            {
                                                Solution = ACISolutions.AMT,
                                                CommandType = ACICommand.Maintanance,
                                                TaskSequence =
                                                    new DisplayData()
                                                        {
                                                            Name = "Intel AMT: Maintenance",
                                                            Description =
                                                                "Runs maintenance tasks based on settings in the configuration profile."
                                                        },
                                                TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                                Package = Package,
                                                BatchFilePath = "Maintenance.bat",
                                                BatchFileArgsCreator = (feature, scs, sccm) => string.Format(@" ""{0}""", getRelativePathToProfile(feature)),
                                                LogFilePath = ".\\Maintenance.log",
                                                Collections = new List<Collection>() { colMaintenance },
                                                Advertisement =
                                                    new Advertisement()
                                                        {
                                                            Display =
                                                                new DisplayData()
                                                                    {
                                                                        Name = "Intel AMT: Maintenance",
                                                                        Description =
                                                                            "Advertisement for the Intel AMT Maintenance task sequence."
                                                                    },
                                                            ExistingProgramName = "*",
                                                            Flags =
                                                                AdvertFlags.Disable_Interaction
                                                        }
                                            };
            }
            // The remote form passes the quoted RCS address followed by the quoted ProfileName as
            // stored. For example, address X and profile P give  "X" "P". If feature is not a
            // PluginProperties, the as-cast fails when the arguments are built.
            return new SCCMCommand()
                                    {
                                        Solution = ACISolutions.AMT,
                                        CommandType = ACICommand.Maintanance,
                                        TaskSequence =
                                            new DisplayData()
                                                {
                                                    Name = "Intel AMT: Remote Maintenance",
                                                    Description =
                                                        "Runs maintenance tasks based on settings in the configuration profile remotely by the RCS."
                                                },
                                        TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                        Package = Package,
                                        BatchFilePath = "Remote_Maintenance.bat",
                                        BatchFileArgsCreator = (feature, scs, sccm) =>
                                                               string.Format(@" ""{0}"" ""{1}""", scs.RCSServerAddress, (feature as PluginProperties).ProfileName),
                                        LogFilePath = ".\\Remote_Maintenance.log",
                                        Collections = new List<Collection>() { colMaintenance },
                                        Advertisement =
                                            new Advertisement()
                                                {
                                                    Display =
                                                        new DisplayData()
                                                            {
                                                                Name = "Intel AMT: Remote Maintenance",
                                                                Description =
                                                                    "Advertisement for the Intel AMT Remote Maintenance task sequence."
                                                            },
                                                    ExistingProgramName = "*",
                                                    Flags =
                                                        AdvertFlags.Disable_Interaction
                                                }
                                    };
        }

        /// <summary>
        /// Returns the unconfigure command. Both forms target the not-configured collection and the
        /// configured collection.
        /// </summary>
        public SCCMCommand UnConfigure(bool remote)
        {
            // With remote false, the batch file runs with no arguments, so the argument builder
            // reads none of its inputs.
            if (!remote)
            {
                // The Advertisement here is created with no Display, ExistingProgramName or Flags
                // set, unlike the Configure, Discover and Maintenance forms. It keeps whatever
                // defaults the Advertisement type gives it.
                return new SCCMCommand()
                                                    {
                                                        Solution = ACISolutions.AMT,
                                                        CommandType = ACICommand.Unconfigure,
                                                        TaskSequence =
                                                            new DisplayData()
                                                                {
                                                                    Name = "Intel AMT: Unconfigure",
                                                                    Description =
                                                                        "Unconfigures Intel AMT on the system."
                                                                },
                                                        TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                                        Package = Package,
                                                        BatchFilePath = "Unconfigure.bat",
                                                        BatchFileArgsCreator = (feature, scs, sccm) => "",
                                                        LogFilePath = ".\\Unconfigure.log",
                                                        Collections =
                                                            new List<Collection>()
                                                                { colPlatformNotProvisioned,
                                                                colProvisionedWithConfigMgr },
                                                        Advertisement =
                                                            new Advertisement()
                                                        }
                                                    // This semicolon ends the return statement that
                                                    // began with new SCCMCommand above.
                                                    ;
            }
            // The remote form passes only the quoted RCS address. Like the local form, it uses a
            // bare new Advertisement() with no properties set.
            return new SCCMCommand()
                                    {
                                        Solution = ACISolutions.AMT,
                                        CommandType = ACICommand.Unconfigure,
                                        TaskSequence =
                                            new DisplayData()
                                                {
                                                    Name = "Intel AMT: Remote Unconfigure",
                                                    Description =
                                                        "Sends an unconfiguration request to the Remote Configuration Service (RCS)."
                                                },
                                        TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                                        Package = Package,
                                        BatchFilePath = "Remote_Unconfigure.bat",
                                        BatchFileArgsCreator = (feature, scs, sccm) => string.Format(@" ""{0}""", scs.RCSServerAddress),
                                        LogFilePath = ".\\Remote_Unconfigure.log",
                                        Collections =
                                            new List<Collection>()
                                                { colPlatformNotProvisioned, colProvisionedWithConfigMgr },
                                        Advertisement = new Advertisement()
                                    };
        }

        /// <summary>
        /// Returns the Move To ACM command. It is built only in the remote form and is the only
        /// command here that creates its collection on each call.
        /// </summary>
        public SCCMCommand GenericCommand(bool remote)
        {
            // Only the remote path builds a command. Callers must handle the null that comes back
            // when remote is false.
            if (remote)
            {
                // The task sequence description is built from _SCCMTaskSequencePackageDescription.
                // Formatting it with "Move To ACM" gives "Task Sequence to run the Move To ACM
                // Files using RunAs". The batch arguments are a space followed by the quoted RCS
                // address.
                return new SCCMCommand()
                {
                    Solution = ACISolutions.AMT,
                    CommandType = ACICommand.Generic,
                    TaskSequence =
                                    new DisplayData
                                        {
                                            Name = "Intel AMT Move To ACM",
                                            Description = string.Format(_SCCMTaskSequencePackageDescription, "Move To ACM")
                                        },
                    TSSuccessCodes = SCCMCommandImpl.GetACUSuccessCodes(),
                    Package = Package,
                    BatchFilePath = "Move_To_ACM.bat",
                    BatchFileArgsCreator =
                                (feature, scs, sccm) => string.Format(" \"{0}\"", scs.RCSServerAddress),
                    LogFilePath = ".\\Move_To_ACM.log",
                    Collections =
                                new List<Collection>() 
                                { 
                                    new Collection()
                                    {
                                        // This collection is new on every call and sets no
                                        // PreviousVerKey, unlike the three static collections
                                        // above. Its only query is AMT_PROVISION_IN_CCM.
                                        Display = new DisplayData()
                                        {
                                            Description = "All Systems that have Intel AMT with Intel ME drivers installed and are provisioned in Client Control Mode. ",
                                            Name = "Intel AMT Platforms Provisioned in CCM"

                                        },
                                         Queries = new List<Query>() { AMT_PROVISION_IN_CCM }
                                    }
                                },
                    Advertisement =
                            new Advertisement()
                            {
                                Display =
                                    new DisplayData()
                                    {
                                        Name =
                                            "Intel AMT System Move To ACM",
                                        Description =
                                            "Advertising System Move To ACM"
                                    },
                                ExistingProgramName = "*",
                                Flags =
                                                    AdvertFlags.Disable_Interaction

                            }
                };
            }
            // A non-remote request gets null instead of an exception.
            return null;
        }

        /// <summary>
        /// Always throws NotSupportedException, whatever the value of remote. "INSTALL" is not
        /// among the names that AvailableCommands returns.
        /// </summary>
        public SCCMCommand Install(bool remote) { throw new System.NotSupportedException(); }

        /// <summary>
        /// Returns a new list on each call, so a caller can change it without affecting later
        /// calls.
        /// </summary>
        public List<string> AvailableCommands()
        {
            // The five names match, in order, Configure, Discover, Maintenance, UnConfigure and
            // GenericCommand, which are the methods that return a command.
            return new List<string>() { "CONFIGURE", "DISCOVER", "MAINTENANCE", "UNCONFIGURE", "GENERIC" };
        }

        /// <summary>
        /// Set once in the constructor from the "Intel AMT" literal, after the trademark marks are
        /// removed.
        /// </summary>
        private readonly string _name;
        /// <summary>
        /// The executable path supplied to the constructor, stored as given without any checks.
        /// </summary>
        private readonly string _exePath;
        /// <summary>
        /// Holds the same GUID literal as AMTPluginCommand.
        /// </summary>
        private readonly System.Guid _uuid;

        /// <summary>
        /// A format string with one {0} slot that GenericCommand fills in. Because it is a const,
        /// it is available before any static initializer runs, even though it is declared below the
        /// methods that use it.
        /// </summary>
        protected const string _SCCMTaskSequencePackageDescription = "Task Sequence to run the {0} Files using RunAs";

        /// <summary>
        /// Fills in the three readonly instance fields. None of the SCCMCommand builders read them;
        /// those builders depend only on static state and their bool argument.
        /// </summary>
        public AMTCommands(string exePath) 
        {
            // This is the same literal as in AMTPluginCommand, but parsed again into a separate
            // Guid value.
            _uuid = new System.Guid("A5E80B51-5429-4904-B412-589470884E97");
            // Removes "®" and "(R)" from the literal. Since "Intel AMT" contains neither, _name
            // ends up as "Intel AMT".
            _name = "Intel AMT".Replace("®", "").Replace("(R)", "");
            // exePath is stored as passed; a null value is kept without any error.
            _exePath = exePath;
        }
    }
}

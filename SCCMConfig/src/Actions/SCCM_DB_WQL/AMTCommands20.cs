/*
 * Builds the ConfigMgr deployment definitions for managing Intel AMT. Static WQL queries select
 * systems by their AMT inventory flags, and static collections group those queries. Each command
 * method returns a new SCCMCommand for configure, discover, maintenance, unconfigure or the
 * generic move-to-ACM action. The bool argument picks either the local batch file or its "Remote_"
 * counterpart. Every command shares the single static Package object and the static collections,
 * so a change made through one returned command shows up in all of them.
 */
using System;
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    public class AMTCommands20 : ISCCMCommand
    {
        private readonly string _name;
        private readonly string _exePath;
        /// <summary>
        /// Holds the same GUID that PlatformDiscoveryCommand20.KnownSolutions pairs with "Intel
        /// AMT", which is the SolutionGUID its discovery queries match on.
        /// </summary>
        private readonly Guid _uuid = new Guid("a5e80b51-5429-4904-b412-589470884e97");

        #region Queries

        /// <summary>
        /// Both inner joins drop any system lacking either AMT inventory class, so only inventoried
        /// systems can match. This rule and AMT_NOT_PROVISION both require IsAMTSupported = '1' and
        /// differ only in IsAMTConfigured ('1' here, '0' there). A system with any other value, or
        /// with no inventory row, is in neither.
        /// </summary>
        protected static Query AMT_PROVISIONED = new Query
        {
            Description = "All configured Intel AMT systems.",
            Rule =
                "select * from SMS_R_System " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1'"
        };

        /// <summary>
        /// Uses the same filter as AMT_PROVISIONED plus AMTControlMode = 'Client Control Mode', so
        /// it selects a subset of the configured systems. GenericCommand is the only place it is
        /// used.
        /// </summary>
        protected static Query AMT_PROVISION_IN_CCM = new Query
        {
            Description = "Intel AMT Ready Platforms Provisioned.",
            Rule =
                "select * from SMS_R_System " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1' and SMS_R_System.AMTControlMode = 'Client Control Mode'"
        };

        /// <summary>
        /// Supported but unconfigured systems; Configure targets them, and so does Discover
        /// together with the configured set.
        /// </summary>
        protected static Query AMT_NOT_PROVISION = new Query
        {
            Description = "All Intel AMT systems that are not configured.",
            Rule =
                "select * from SMS_R_System " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '0' and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1'"
        };

        /// <summary>
        /// Unlike the select * rules, this one returns only six SMS_R_System columns. DATEDIFF
        /// counts whole days from LastSyncClock to now and requires more than 30. A sync 31 days
        /// ago matches, while one exactly 30 days ago does not.
        /// </summary>
        protected static Query AMT_PAST_SYNC_CLOCK_DUE_DATE = new Query
        {
            // Route all AMT systems where more than 30 days have passed since last sync
            Description = "All Intel AMT systems where more than 10 days have passed since last sync.",
            Rule =
                "select SMS_R_System.ResourceId,SMS_R_System.ResourceType,SMS_R_System.Name,SMS_R_System.SMSUniqueIdentifier,SMS_R_System.ResourceDomainORWorkgroup," +
                "SMS_R_System.Client from SMS_R_System " +
                "inner join SMS_G_System_INTEL_AMT_CONFIGURATIONINFO on SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.ResourceID = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1' and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' " +
                "and DATEDIFF(dd, SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.LastSyncClock, getdate()) > 30"
        };

        /// <summary>
        /// A system with no LastSyncClock value does not satisfy the DATEDIFF comparison in
        /// AMT_PAST_SYNC_CLOCK_DUE_DATE. This separate IS NULL rule covers those systems, and
        /// colMaintenance holds both rules.
        /// </summary>
        protected static Query AMT_NO_SYNC_CLOCK = new Query
        {
            // Route all AMT systems where clock data is missing
            Description = "All Intel AMT systems where clock synchronization data is missing.",
            Rule =
                "select SMS_R_SYSTEM.ResourceID,SMS_R_SYSTEM.ResourceType,SMS_R_SYSTEM.Name,SMS_R_SYSTEM.SMSUniqueIdentifier,SMS_R_SYSTEM.ResourceDomainORWorkgroup," +
                "SMS_R_SYSTEM.Client from SMS_R_System " +
                "inner join SMS_G_System_INTEL_AMT_CONFIGURATIONINFO on SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.ResourceID = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.ResourceId = SMS_R_System.ResourceId " +
                "inner join SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS on SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_CAPABILITIES.IsAMTSupported = '1' and SMS_G_System_INTEL_AMT_MANAGEABILITYINFO_MANAGEMENTSETTINGS.IsAMTConfigured = '1' and SMS_G_System_INTEL_AMT_CONFIGURATIONINFO.LastSyncClock IS NULL"
        };

        #endregion

        #region Package

        /// <summary>
        /// Every command from this class references this one instance rather than a copy. Because
        /// the field is public, static and not readonly, reassigning or mutating it changes the
        /// package of every command built afterwards.
        /// </summary>
        public static PackageData Package = new PackageData
        {
            Display = new DisplayDataAndID
            {
                Data = new DisplayData { Description = "This package is for task sequences that use Intel SCS components.", Name = "Intel AMT Add-on for SCCM" },
                DataID = string.Empty
            },
            FolderPath = "Intel AMT"
        };

        #endregion

        #region Collections

        /// <summary>
        /// C# runs static field initializers in textual order, so the queries above must stay
        /// declared before these collections. Moving a collection above its query would store null
        /// in its Queries list.
        /// </summary>
        public static Collection colPlatformNotProvisioned = new Collection
        {
            Display = new DisplayData { Description = "All Intel AMT systems that are not configured.", Name = "Intel AMT Systems: Not Configured" },
            Queries = new List<Query>
            {
                AMT_NOT_PROVISION
            }
        };
        /// <summary>
        /// Configure does not target this collection; Discover and UnConfigure both do.
        /// </summary>
        public static Collection colProvisionedWithConfigMgr = new Collection
        {
            Display = new DisplayData { Description = "All configured Intel AMT systems.", Name = "Intel AMT Systems: Configured" },
            Queries = new List<Query>
            {
                AMT_PROVISIONED
            }
        };
        /// <summary>
        /// Both clock rules are combined here, so maintenance targets overdue syncs as well as
        /// systems with no recorded sync.
        /// </summary>
        public static Collection colMaintenance = new Collection
        {
            Display = new DisplayData { Description = "All Intel AMT systems that require maintenance.", Name = "Intel AMT Systems: Require Maintenance" },
            Queries = new List<Query>
            {
                AMT_PAST_SYNC_CLOCK_DUE_DATE,
                AMT_NO_SYNC_CLOCK
            }
        };

        #endregion

        /// <summary>
        /// Format template with one placeholder. GenericCommand fills it to give "Task Sequence to
        /// run the Move To ACM Files using RunAs".
        /// </summary>
        protected const string _SCCMTaskSequencePackageDescription = "Task Sequence to run the {0} Files using RunAs";

        /// <summary>
        /// Each call returns a fresh SCCMCommand that targets colPlatformNotProvisioned.
        /// Configure(false) gives "Configure.bat" with ".\\Configure.log". Configure(true) gives
        /// "Remote_Configure.bat" with ".\\Remote_Configure.log" and a task sequence that describes
        /// a request to the RCS.
        /// </summary>
        public SCCMCommand Configure(bool remote)
        {
            if (!remote)
            {
                return new SCCMCommand
                {
                    Solution = ACISolutions.AMT,
                    CommandType = ACICommand.Configure,
                    TaskSequence =
                        new DisplayData
                        {
                            Name = "Intel AMT Configuration",
                            Description = "Configures Intel AMT with settings in a configuration profile."
                        },
                    Package = Package,
                    BatchFilePath = "Configure.bat",
                    LogFilePath = ".\\Configure.log",
                    Collections = new List<Collection> { colPlatformNotProvisioned },
                    Advertisement =
                        new Advertisement
                        {
                            Display = new DisplayData { Name = "Intel AMT Configuration", Description = "Advertisement for the Intel AMT Configuration task sequence." },
                            ExistingProgramName = "*",
                            Flags = AdvertFlags.Disable_Interaction
                        }
                };
            }

            return new SCCMCommand
            {
                Solution = ACISolutions.AMT,
                CommandType = ACICommand.Configure,
                TaskSequence =
                    new DisplayData
                    {
                        Name = "Intel AMT Remote Configuration",
                        Description = "Sends a configuration request to the Remote Configuration Service (RCS)."
                    },
                Package = Package,
                BatchFilePath = "Remote_Configure.bat",
                LogFilePath = ".\\Remote_Configure.log",
                Collections = new List<Collection> { colPlatformNotProvisioned },
                Advertisement =
                    new Advertisement
                    {
                        Display =
                            new DisplayData { Name = "Intel AMT Remote Configuration", Description = "Advertisement for the Intel AMT Remote Configuration task sequence." },
                        ExistingProgramName = "*",
                        Flags = AdvertFlags.Disable_Interaction
                    }
            };
        }
        /// <summary>
        /// Targets both the not-configured and the configured collections, so every supported
        /// system with AMT inventory is included. The local log name is ".\\Discovery.log", not the
        /// batch file's "Discover" stem. The remote variant's advertisement name also differs from
        /// its task sequence name.
        /// </summary>
        public SCCMCommand Discover(bool remote)
        {
            if (!remote)
            {
                return new SCCMCommand
                {
                    Solution = ACISolutions.AMT,
                    CommandType = ACICommand.Discover,
                    TaskSequence =
                        new DisplayData
                        {
                            Name = "Intel AMT Discovery",
                            Description = "Gets data from the Intel AMT device and the host platform of the system."
                        },
                    Package = Package,
                    BatchFilePath = "Discover.bat",
                    LogFilePath = ".\\Discovery.log",
                    Collections = new List<Collection> { colPlatformNotProvisioned, colProvisionedWithConfigMgr },
                    Advertisement =
                        new Advertisement
                        {
                            Display =
                                new DisplayData { Name = "Intel AMT System Discovery", Description = "Advertisement for the Intel AMT System Discovery task sequence." },
                            ExistingProgramName = "*",
                            Flags = AdvertFlags.Disable_Interaction
                        }
                };
            }

            return new SCCMCommand
            {
                Solution = ACISolutions.AMT,
                CommandType = ACICommand.Discover,
                TaskSequence =
                    new DisplayData
                    {
                        Name = "Intel AMT Remote Discovery and Reporting",
                        Description = "Gets data from the Intel AMT device and the host platform of the system and sends it to the RCS."
                    },
                Package = Package,
                BatchFilePath = "Remote_Discover.bat",
                LogFilePath = ".\\Remote_Discover.log",
                Collections = new List<Collection> { colPlatformNotProvisioned, colProvisionedWithConfigMgr },
                Advertisement =
                    new Advertisement
                    {
                        Display =
                            new DisplayData
                            {
                                Name = "Intel AMT Discovery and Report to RCS Server",
                                Description = "Advertisement for the Intel AMT Remote System Discovery task sequence."
                            },
                        ExistingProgramName = "*",
                        Flags = AdvertFlags.Disable_Interaction
                    }
            };
        }
        /// <summary>
        /// Targets only colMaintenance, which holds the overdue-sync and missing-sync rules. The
        /// remote flag switches between "Maintenance.bat" and "Remote_Maintenance.bat".
        /// </summary>
        public SCCMCommand Maintenance(bool remote)
        {
            if (!remote)
            {
                return new SCCMCommand
                {
                    Solution = ACISolutions.AMT,
                    CommandType = ACICommand.Maintanance,
                    TaskSequence =
                        new DisplayData
                        {
                            Name = "Intel AMT Maintenance",
                            Description = "Runs maintenance tasks based on settings in the configuration profile."
                        },
                    Package = Package,
                    BatchFilePath = "Maintenance.bat",
                    LogFilePath = ".\\Maintenance.log",
                    Collections = new List<Collection> { colMaintenance },
                    Advertisement =
                        new Advertisement
                        {
                            Display =
                                new DisplayData { Name = "Intel AMT Configuration Maintenance", Description = "Advertisement for the Intel AMT Maintenance task sequence." },
                            ExistingProgramName = "*",
                            Flags = AdvertFlags.Disable_Interaction
                        }
                };
            }

            return new SCCMCommand
            {
                Solution = ACISolutions.AMT,
                CommandType = ACICommand.Maintanance,
                TaskSequence =
                    new DisplayData
                    {
                        Name = "Intel AMT Remote Maintenance",
                        Description = "Runs maintenance tasks based on settings in the configuration profile remotely by the RCS."
                    },
                Package = Package,
                BatchFilePath = "Remote_Maintenance.bat",
                LogFilePath = ".\\Remote_Maintenance.log",
                Collections = new List<Collection> { colMaintenance },
                Advertisement =
                    new Advertisement
                    {
                        Display =
                            new DisplayData
                            {
                                Name = "Intel AMT Remote Configuration Maintenance",
                                Description = "Advertisement for the Intel AMT Remote Maintenance task sequence."
                            },
                        ExistingProgramName = "*",
                        Flags = AdvertFlags.Disable_Interaction
                    }
            };
        }
        /// <summary>
        /// Targets configured systems only, the opposite of Configure. Only the batch file, the log
        /// and the display texts depend on the remote flag.
        /// </summary>
        public SCCMCommand UnConfigure(bool remote)
        {
            if (!remote)
            {
                return new SCCMCommand
                {
                    Solution = ACISolutions.AMT,
                    CommandType = ACICommand.Unconfigure,
                    TaskSequence =
                        new DisplayData { Name = "Intel AMT Unconfigure", Description = "Unconfigures Intel AMT on the system." },
                    Package = Package,
                    BatchFilePath = "Unconfigure.bat",
                    LogFilePath = ".\\Unconfigure.log",
                    Collections = new List<Collection> { colProvisionedWithConfigMgr },
                    Advertisement =
                        new Advertisement { Display = new DisplayData { Name = "Intel AMT Unconfigure", Description = "Advertisement for the Intel AMT Unconfigure task sequence." }, ExistingProgramName = "*", Flags = AdvertFlags.Disable_Interaction }
                };
            }

            return new SCCMCommand
            {
                Solution = ACISolutions.AMT,
                CommandType = ACICommand.Unconfigure,
                TaskSequence =
                    new DisplayData
                    {
                        Name = "Intel AMT Remote Unconfigure",
                        Description = "Sends an unconfiguration request to the Remote Configuration Service (RCS)."
                    },
                Package = Package,
                BatchFilePath = "Remote_Unconfigure.bat",
                LogFilePath = ".\\Remote_Unconfigure.log",
                Collections = new List<Collection> { colProvisionedWithConfigMgr },
                Advertisement =
                    new Advertisement
                    {
                        Display = new DisplayData
                        {
                            Name = "Intel AMT Remote Unconfigure",
                            Description = "Advertisement for the Intel AMT Remote Unconfigure task sequence."
                        },
                        ExistingProgramName = "*",
                        Flags = AdvertFlags.Disable_Interaction
                    }
            };
        }
        /// <summary>
        /// Install always throws, and AvailableCommands accordingly leaves out "INSTALL".
        /// </summary>
        public SCCMCommand Install(bool remote) { throw new NotSupportedException(); }

        /// <summary>
        /// Only the remote form exists. It builds a new one-query collection on each call, around
        /// AMT_PROVISION_IN_CCM, instead of using a static collection.
        /// </summary>
        public SCCMCommand GenericCommand(bool remote)
        {
            if (remote)
            {
                return new SCCMCommand
                {
                    Solution = ACISolutions.AMT,
                    CommandType = ACICommand.Generic,
                    TaskSequence =
                        new DisplayData
                        {
                            Name = "Intel AMT Move To ACM",
                            Description = string.Format(_SCCMTaskSequencePackageDescription, "Move To ACM")
                        },
                    Package = Package,
                    BatchFilePath = "Move_To_ACM.bat",
                    LogFilePath = ".\\Move_To_ACM.log",
                    Collections = new List<Collection>
                    {
                        new Collection
                        {
                            // This collection object is created inside the command, so it is never
                            // shared with other commands the way the static collections are.
                            Display =
                                new DisplayData
                                {
                                    Description = "All Systems that have Intel AMT with Intel ME drivers installed and are provisioned in Client Control Mode. ",
                                    Name = "Intel AMT Platforms Provisioned in CCM"
                                },
                            Queries = new List<Query> { AMT_PROVISION_IN_CCM }
                        }
                    },
                    Advertisement =
                        new Advertisement
                        {
                            Display = new DisplayData { Name = "Intel AMT System Move To ACM", Description = "Advertising System Move To ACM" },
                            ExistingProgramName = "*",
                            Flags = AdvertFlags.Disable_Interaction
                        }
                };
            }
            // A local request yields null rather than an exception, so callers must check the
            // result before using it.
            return null;
        }

        /// <summary>
        /// Returns a new list on each call with the five command names whose methods do not throw.
        /// GENERIC is listed even though GenericCommand(false) returns null.
        /// </summary>
        public List<String> AvailableCommands()
        {
            List<String> commands = new List<string>();
            commands.Add("CONFIGURE");
            commands.Add("DISCOVER");
            commands.Add("MAINTENANCE");
            commands.Add("UNCONFIGURE");
            commands.Add("GENERIC");
                        
            return commands;
        }

        public AMTCommands20(string exePath)
        {
            // Removes any "®" character so the stored display name contains none.
            _name = "Intel AMT".Replace("®", "");
            _exePath = exePath;

        }
    }
}

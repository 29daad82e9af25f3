/*
 * Builds the Configuration Manager objects for one solution plugin, keyed by its solution GUID:
 * WQL membership queries, device collections that wrap them, a software package, and one
 * SCCMCommand per action that ties together a task sequence, its msiexec or PowerShell command
 * line, the accepted exit codes and an advertisement. The constructor normalizes the display name
 * and maps the GUID to an ACISolutions value. Every query, collection and package getter builds
 * new objects from those read-only fields on each read. Callers take action keywords from
 * AvailableCommands and call the matching method; its remote flag chooses the script arguments.
 */
using System;
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    public class PluginsCommands : ISCCMCommand
    {
        /// <summary>
        /// Display name used in every query description and in every collection, package, task
        /// sequence and advertisement name; the constructor caps it at 33 characters, strips "®"
        /// and "(R)", and never leaves it null.
        /// </summary>
        private readonly string _name;
        private readonly string _msiPath;
        /// <summary>
        /// Solution GUID. It is formatted into the WQL rules with the default Guid format
        /// (lowercase, hyphenated) and compared as text against SolutionGUID, and it is passed to
        /// the scripts as -Component.
        /// </summary>
        private readonly Guid _uuid;
        /// <summary>
        /// Set once in the constructor from _uuid and stamped on each command built here.
        /// </summary>
        private readonly ACISolutions _solution;

        public List<String> FilesToCopy { get; set; }

        /// <summary>
        /// Base filter shared by all five queries: join each system to its discovery rows by
        /// ResourceId and keep rows with Exists = '1' for this solution GUID. The other four
        /// queries add one more test on APIAvailable or Managed.
        /// </summary>
        public Query HardwareExists
        {
            get
            {
                return (new Query
                                {
                                    Description = String.Format("All systems with {0} capability.", _name),
                                    Rule = String.Format("select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '{0}'", _uuid),
                                    
                                });
            }
        }
        /// <summary>
        /// Adds APIAvailable = '1' to the base filter. PluginNotInstalled applies the opposite test
        /// to the same column.
        /// </summary>
        public Query PluginExists
        {
            get
            {
                return (new Query
                            {
                                Description = String.Format("The {0} plugin is installed.", _name),
                                Rule = String.Format("select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.APIAvailable = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '{0}'", _uuid)
                            });
            }
        }
        public Query PluginNotInstalled
        {
            get
            {
                return (new Query
                            {
                                Description = String.Format("The {0} plugin is not installed.", _name),
                                Rule = String.Format("select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.APIAvailable != '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '{0}'", _uuid)
                            });
            }
        }
        /// <summary>
        /// Same base filter with Managed != '1'; PluginManaged is its Managed = '1' counterpart.
        /// </summary>
        public Query PluginNotManaged
        {
            get
            {
                return ( new Query
                             {
                                 Description = String.Format("All unmanaged {0} systems.", _name),
                                 Rule = String.Format("select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Managed != '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '{0}'", _uuid)
                             });
            }
        }
        public Query PluginManaged
        {
            get
            {
                return (new Query
                            {
                                Description = String.Format("All managed {0} systems.", _name),
                                Rule = String.Format("select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Managed = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '{0}'", _uuid)
                            });
            }
        }

        /// <summary>
        /// The install flag picks the suffix. With _name "Foo", true gives the display name "Foo:
        /// Installation" and the folder "Foo Installation", and false gives "Foo: Actions" and "Foo
        /// Actions". As a result, Configure, Discover and UnConfigure all get the same package name
        /// and folder.
        /// </summary>
        protected PackageData Package(bool install)
        {
            return (new PackageData
                        {
                            Display = new DisplayDataAndID
                                          {
                                              Data =
                                                  (new DisplayData
                                                       {
                                                           Description =
                                                               "This package is for task sequences that use Intel SCS components.",
                                                           Name = String.Format("{0}: {1}", _name, install ? "Installation" : "Actions"),
                                                       }),
                                              DataID = String.Empty
                                          },
                            FolderPath = ("" + _name + ' ' + (install ? "Installation" : "Actions"))
                        });
        }

        /// <summary>
        /// Each collection getter wraps exactly one query. To fill PreviousVerKey it constructs a
        /// PluginsCommands20 from the same uuid, name and msi path and reads the display name of
        /// that object's matching collection, so every read also builds that object.
        /// </summary>
        private Collection ColHardwareExists
        {
            get
            {
                return (new Collection
                            {
                                Display = (new DisplayData
                                               {
                                                   Description = String.Format("All systems that has {0} hardware.", _name),
                                                   Name = String.Format("{0}: Exists", _name),
                                               }),
                                Queries = new List<Query> {HardwareExists},
                                PreviousVerKey = new PluginsCommands20(_uuid, _name, _msiPath).ColHardwareExists.Display.Name
                            });
            }
        }
        private Collection ColPluginExists
        {
            get
            {
                return (new Collection
                            {
                                Display = new DisplayData
                                              {
                                                  Description = String.Format("All systems that has {0} plugin.", _name),
                                                  Name = String.Format("{0}: Plugin Available", _name)
                                              },
                                Queries = new List<Query> { PluginExists },
                                PreviousVerKey = new PluginsCommands20(_uuid, _name, _msiPath).ColPluginExists.Display.Name
                            });
            }
        }
        private Collection ColPluginNotInstalled
        {
            get
            {
                return (new Collection
                            {
                                Display = new DisplayData
                                              {
                                                  Description = String.Format("All {0} systems not yet installed.", _name),
                                                  Name = String.Format("{0}: Plugin Not Installed", _name)
                                              },
                                Queries = new List<Query> { PluginNotInstalled },
                                PreviousVerKey = new PluginsCommands20(_uuid, _name, _msiPath).ColPluginNotInstalled.Display.Name
                            });
            }
        }
        private Collection ColPluginManaged
        {
            get
            {
                return (new Collection
                            {
                                Display = new DisplayData
                                              {
                                                  Description = String.Format("All managed {0} systems.", _name),
                                                  Name = String.Format("{0}: Managed", _name)
                                              },
                                Queries = new List<Query> { PluginManaged },
                                PreviousVerKey = new PluginsCommands20(_uuid, _name, _msiPath).ColPluginManaged.Display.Name
                            });
            }
        }

        /// <summary>
        /// The remote flag is not used here. The command line comes from GetMSICommand, which keeps
        /// only the file name of _msiPath, and a null path gives an empty command. The argument
        /// creator always returns an empty string. Only 0 counts as success. The command lists both
        /// the not-installed and plugin-available collections, but the advertisement targets only
        /// systems where the plugin is not yet installed.
        /// </summary>
        public SCCMCommand Install(bool remote)
        {
            return new SCCMCommand
                       {
                           Solution = _solution,
                           CommandType = ACICommand.Install,
                           TaskSequence = new DisplayData
                                              {
                                                  Name = _name + ": Installation",
                                                  Description = "Installs " + _name + " plugin."
                                              },
                           TSSuccessCodes = SCCMCommandImpl.GetMSISuccessCodes(),
                           Package = Package(true),
                           BatchFilePath = SCCMCommandImpl.GetMSICommand(_msiPath),
                           BatchFileArgsCreator = (feature, scs, sccm) => "",
                           Collections = new List<Collection> { ColPluginNotInstalled, ColPluginExists },
                           Advertisement = (new Advertisement
                                                {
                                                    Display =
                                                        new DisplayData
                                                            {
                                                                Name = _name + ": Installation",
                                                                Description = "Advertisement for the " + _name +
                                                                              " Installation task sequence."
                                                            },
                                                    ExistingProgramName = "*",
                                                    Flags = AdvertFlags.Disable_Interaction,
                                                    CollectionsToRunOn = new List<Collection> { ColPluginNotInstalled }
                                                })
                       };
        }

        /// <summary>
        /// Runs SCS-Configure.ps1 from the package folder and accepts the HSM exit codes. Both the
        /// plugin-available and managed collections are created, and the advertisement targets the
        /// plugin-available one.
        /// </summary>
        public SCCMCommand Configure(bool remote)
        {
            return new SCCMCommand
            {
                Solution = _solution,
                CommandType = ACICommand.Configure,
                TaskSequence = new DisplayData
                {
                    Name = _name + ": Configuration",
                    Description = "Configures " + _name + " with settings in a configuration profile."
                },
                TSSuccessCodes = SCCMCommandImpl.GetHSMSuccessCodes(),
                Package = Package(false),
                Collections = new List<Collection> { ColPluginExists, ColPluginManaged },

                BatchFilePath = "\"Powershell.exe\" -executionpolicy unrestricted -NonInteractive -File \".\\SCS-Configure.ps1\"",
                BatchFileArgsCreator = remote ? 
                                        ( feature, scs, sccm) => String.Format(" -Component {0} -RCS \"{1}\" -ProfileName \"{2}\" ", _uuid, scs.RCSServerAddress, (feature as PluginProperties).ProfileName)
                                        : (SCCMCommand.ScriptArgsCreator)(( feature, scs, sccm) => String.Format(" -Component {0}", _uuid)),

                Advertisement = (new Advertisement
                {
                    Display =
                        new DisplayData
                        {
                            Name = _name + ": Configuration",
                            Description = "Advertisement for " + _name + " Configuration task sequence."
                        },
                    ExistingProgramName = "*",
                    Flags = AdvertFlags.Disable_Interaction,
                    CollectionsToRunOn = new List<Collection> { ColPluginExists }
                })
            };
        }

        /// <summary>
        /// Runs SCS-SolutionDiscovery.ps1 against the plugin-available collection and accepts the
        /// HSM exit codes. This advertisement sets no CollectionsToRunOn, unlike the other three
        /// commands.
        /// </summary>
        public SCCMCommand Discover(bool remote)
        {
            return new SCCMCommand
                       {
                           Solution = _solution,
                           CommandType = ACICommand.Discover,
                           TaskSequence = new DisplayData
                                              {
                                                  Name = _name + ": Discovery",
                                                  Description = "Gets data from the " + _name + " device."
                                              },
                           TSSuccessCodes = SCCMCommandImpl.GetHSMSuccessCodes(),
                           Package = Package(false),
                           Collections = new List<Collection> {ColPluginExists},
                           BatchFilePath =
                               "\"Powershell.exe\" -executionpolicy unrestricted -NonInteractive -File \".\\SCS-SolutionDiscovery.ps1\"",
                           BatchFileArgsCreator = remote ? 
                                        ( feature, scs, sccm) => String.Format(" -Component {0} -Publish {1}", _uuid, scs.RCSServerAddress)
                                        : (SCCMCommand.ScriptArgsCreator)(( feature, scs, sccm) => String.Format(" -Component {0}", _uuid)),
                           Advertisement = (new Advertisement
                                                {
                                                    Display =
                                                        new DisplayData
                                                            {
                                                                Name = _name + ": Discovery",
                                                                Description = "Advertisement for the " + _name +
                                                                              " Discovery task sequence."
                                                            },
                                                    ExistingProgramName = "*",
                                                    Flags = AdvertFlags.Disable_Interaction
                                                })
                       };
        }

        /// <summary>
        /// The remote flag is not used: the script always gets only " -Component &lt;guid&gt;". The
        /// advertisement targets managed systems, while the command lists both the managed and
        /// plugin-available collections.
        /// </summary>
        public SCCMCommand UnConfigure(bool remote)
        {
            return new SCCMCommand
                       {
                           Solution = _solution,
                           CommandType = ACICommand.Unconfigure,
                           TaskSequence = new DisplayData
                                              {
                                                  Name = _name + ": Unconfigure",
                                                  Description = "Unconfigures " + _name + " on the system."
                                              },
                           TSSuccessCodes = SCCMCommandImpl.GetHSMSuccessCodes(),
                           Package = Package(false),
                           Collections = new List<Collection> {ColPluginManaged, ColPluginExists},
                           BatchFilePath = "\"Powershell.exe\" -executionpolicy unrestricted -NonInteractive -File \".\\SCS-Unconfigure.ps1\"",
                           BatchFileArgsCreator = (feature, scs, sccm) => String.Format(" -Component {0}", _uuid),
                           Advertisement = (new Advertisement
                                                {
                                                    Display =
                                                        new DisplayData
                                                            {
                                                                Name = _name + ": Unconfigure",
                                                                Description = "Advertisement for the " + _name +
                                                                              " Unconfigure task sequence."
                                                            },
                                                    ExistingProgramName = "*",
                                                    Flags = AdvertFlags.Disable_Interaction,
                                                    CollectionsToRunOn = new List<Collection> {ColPluginManaged}
                                                })
                       };
        }

        /// <summary>
        /// Returns the keywords for the four commands this class builds. MAINTENANCE and GENERIC
        /// from SCCMCommandImpl are not included.
        /// </summary>
        public List<String> AvailableCommands()
        {
            return new List<string>
                       {
                           SCCMCommandImpl.INSTALL, 
                           SCCMCommandImpl.CONFIGURE, 
                           SCCMCommandImpl.DISCOVER, 
                           SCCMCommandImpl.UNCONFIGURE,
                       };
        }

        /// <summary>
        /// Constructs nothing external; it only fixes the name, the MSI path, the GUID and the
        /// solution kind that every getter and command method reads afterwards.
        /// </summary>
        public PluginsCommands(Guid uuid, string name, string msiPath)
        {
            _uuid = uuid;

            // Null becomes an empty string, and names of up to 33 characters are kept as they are.
            // A 40-character name is cut to its first 33 characters.
            _name = (String.IsNullOrEmpty(name) || name.Length < 34) ? (name ?? String.Empty) : name.Substring(0,33);

            // Stripping runs after truncation, so the final name can be shorter than 33
            // characters. For example, "Foo(R) Bar" becomes "Foo Bar".
            _name = _name.Replace("®", "");
            _name = _name.Replace("(R)", "");

            _msiPath = msiPath;
            // Guid.ToString() yields lowercase hyphenated text, so the switch only matches because
            // the SCCMCommandImpl GUID constants are written in that same form.
            switch (uuid.ToString())
            {
                case SCCMCommandImpl.AMT_GUID:
                    _solution = ACISolutions.AMT;
                    break;
                case SCCMCommandImpl.AT_GUID:
                    _solution = ACISolutions.iAT;
                    break;
                case SCCMCommandImpl.ISCT_GUID:
                    _solution = ACISolutions.iSCT;
                    break;
                case SCCMCommandImpl.SSDPRO_GUID:
                    _solution = ACISolutions.SSDPro;
                    break;
                // Any GUID that is not one of the four known constants, including Guid.Empty, maps
                // to Other.
                default:
                    _solution = ACISolutions.Other;
                    break;
            }
        }

        public SCCMCommand Maintenance(bool remote)
        {
            throw new NotImplementedException();
        }

        public SCCMCommand GenericCommand(bool remote)
        {
            throw new NotImplementedException();
        }
    }
}

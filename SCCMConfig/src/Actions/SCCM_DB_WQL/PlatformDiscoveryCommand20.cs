/*
 * Builds one ConfigMgr command that runs a platform discovery script on every system in
 * colAllMSSystems. It also builds one "Exists" collection per known Intel solution, keyed by that
 * solution's SolutionGUID in discovery inventory. Install calls PluginHardwareExists, which merges
 * collections for the current names with RemoveOnly-flagged collections for older names. Only
 * Install is supported; the other interface methods throw.
 */
using System;
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    public class PlatformDiscoveryCommand20 : ISCCMCommand
    {
        private const string _name = "Intel SCS Platform Discovery";
        private readonly string _exePath;
        private readonly Guid _uuid;

        /// <summary>
        /// Each pair is a display name and the SolutionGUID that the generated WQL rule matches
        /// exactly. The "Intel AMT" GUID equals AMTCommands20._uuid.
        /// </summary>
        public List<KeyValuePair<string, string>> KnownSolutions = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<String, String>("Intel AMT", "a5e80b51-5429-4904-b412-589470884e97"),
            new KeyValuePair<String, String>("Intel SSD Pro Series", "0b93a9cb-64b1-43ed-bc33-e5b0b8692694"),
            new KeyValuePair<String, String>("Intel Smart Connect Technology", "a543b148-407c-419d-ab91-6a26af664828"),
            new KeyValuePair<String, String>("Intel Anti-Theft Technology", "8f14b6c3-9981-4347-8f05-08582591f486")
        };

        /// <summary>
        /// These older names reuse the GUIDs of two current entries. Their collections are named,
        /// for example, "Intel SSD Pro: Exists" instead of "Intel SSD Pro Series: Exists", and are
        /// built with RemoveOnly set to true.
        /// </summary>
        public List<KeyValuePair<string, string>> OldKnownSolutions = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<String, String>("Intel SSD Pro", "0b93a9cb-64b1-43ed-bc33-e5b0b8692694"),
            new KeyValuePair<String, String>("Intel Smart Connect", "a543b148-407c-419d-ab91-6a26af664828")
        };
        #region Packaging

        public static PackageData Package { get { return new PackageData { Display = new DisplayDataAndID { Data = new DisplayData { Description = "This package is for task sequences that use Intel SCS components.", Name = string.Format("{0} Action", _name) }, DataID = string.Empty }, FolderPath = _name }; } }

        #endregion

        #region Collections

        /// <summary>
        /// This single static instance is placed first by every CreateCollections call, and
        /// PluginHardwareExists relies on that identity to de-duplicate it.
        /// </summary>
        public static Collection colAllMSSystems = new Collection { Display = new DisplayData { Description = "All Systems with Microsoft OS.", Name = "Intel SCS Platform Discovery" }, Queries = new List<Query> { SCCMCommandImpl.ALL_MS_SYSTEMS } };

        /// <summary>
        /// With a null argument, as Install passes, the old list yields colAllMSSystems plus two
        /// RemoveOnly collections. The known list yields four more collections once its
        /// colAllMSSystems entry is filtered out, giving 7 in all.
        /// </summary>
        protected List<Collection> PluginHardwareExists(List<KeyValuePair<string, string>> otherPlugins)
        {
            // This is the KnownSolutions list itself, not a copy. Entries from otherPlugins are
            // therefore appended to the field and remain there for later calls on the same
            // instance.
            List<KeyValuePair<string, string>> localPlugins = KnownSolutions;
            if (otherPlugins != null)
            {
                localPlugins.AddRange(otherPlugins);
            }

            List<Collection> list = CreateCollections(OldKnownSolutions, true);
            // Drops the colAllMSSystems entry that the second CreateCollections call puts first,
            // so the combined list contains it only once.
            list.AddRange(CreateCollections(localPlugins, false).FindAll(x => x != colAllMSSystems));
            return list;
        }

        /// <summary>
        /// Always starts with colAllMSSystems, then adds one collection per pair in input order. An
        /// empty input yields just that one collection.
        /// </summary>
        private static List<Collection> CreateCollections(List<KeyValuePair<string, string>> localPlugins, bool removeOnly)
        {
            List<Collection> collections = new List<Collection> { colAllMSSystems };
            foreach (KeyValuePair<string, string> vPlugin in localPlugins)
            {
                collections.Add(new Collection
                {
                    Display = new DisplayData { Description = "All systems with " + vPlugin.Key + " capability.", Name = vPlugin.Key + ": Exists" },
                    Queries =
                        new List<Query>
                        {
                            new Query { Description = "Intel: All systems with " + vPlugin.Key + " hardware.", Rule = "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + vPlugin.Value + "'" }
                        },
                    RemoveOnly = removeOnly
                });
            }
            return collections;
        }

        #endregion

        /// <summary>
        /// Targets the collections from PluginHardwareExists(null) and runs "DiscoverAll.bat". The
        /// log path is the quoted exe path plus ".log"; for example, C:\x\d.exe becomes
        /// "C:\x\d.exe.log" including the quotes.
        /// </summary>
        public SCCMCommand Install(bool remote)
        {
            return new SCCMCommand
            {
                Solution = ACISolutions.PlaformDiscovery,
                CommandType = ACICommand.Install,
                TaskSequence = new DisplayData { Name = _name, Description = "Run the discovery script with the Intel SCS Platform Discovery." },
                Package = Package,
                BatchFilePath = "DiscoverAll.bat",
                LogFilePath = "\"" + _exePath + ".log\"",
                Collections = PluginHardwareExists(null),
                Advertisement = new Advertisement { Display = new DisplayData { Name = _name, Description = "Advertisement for the Intel SCS Platform Discovery discovery task sequence." }, ExistingProgramName = "*", Flags = AdvertFlags.Disable_Interaction }
            };
        }

        /// <summary>
        /// Lists only INSTALL, matching the one method here that does not throw.
        /// </summary>
        public List<String> AvailableCommands()
        {
            List<String> commands = new List<string>();
            commands.Add("INSTALL");
            return commands;
        }

        public PlatformDiscoveryCommand20(string exePath)
        {
            _exePath = exePath;
        }
        
        public SCCMCommand Configure(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand UnConfigure(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand Discover(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand Maintenance(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand GenericCommand(bool remote)
        {
            throw new NotSupportedException();
        }
    }
}

using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using SCCMConfig.Actions.SCCM_DB_WQL;
using System.IO;
using System.Security;

namespace SCCMConfig.Domain
{
    [Serializable]
    [XmlType(TypeName = "KeyValuePair")]
    public struct SerializableKeyValuePair<TKey, TValue>
    {
        public SerializableKeyValuePair(TKey key, TValue value) : this()
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }

    public class SCSProperties
    {
        /// <summary>
        /// The domain user.
        /// </summary>
        public string DomainUser { get; set; }

        /// <summary>
        /// The password associated to the DomainUser.
        /// </summary>
        public SecureString DomainUserPassword { get; set; }

        /// <summary>
        /// The RCS server's address.
        /// </summary>
        public string RCSServerAddress { get; set; }

        /// <summary>
        /// This is the folder containing the sub-folders SCA and Plugins, containing the SCCM Packages.
        /// </summary>
        public string SCCMPackageFolderPath { get; set; }

        /// <summary>
        /// Version of the setting file, as a string.
        /// </summary>
        public string AddonVersion
        {
            get
            {
                return SettingVersion == null ? null : SettingVersion.ToString();
            }
            set
            {
                SettingVersion = value == null ? null : new Version(value);
            }
        }



        /// <summary>
        /// Platform Discovery information
        /// </summary>
        public PlatformDiscoveryProperties PlatformDiscovery { get; set; }

        /// <summary>
        /// SF information
        /// </summary>
        public FrameworkProperties Framework { get; set; }

        /// <summary>
        /// List of the plugins to deploy. This contains the plugins to install, upgrade, or remove. See the ToInstall, ToUpgrade and ToRemove properties of FeatureProperties
        /// </summary>
        public List<PluginProperties> Plugins { get; set; }

        /// <summary>
        /// Version of the setting file.
        /// </summary>
        [XmlIgnore]
        public Version SettingVersion { get; set; }

        /// <summary>
        /// This method returns all featrues
        /// </summary>
        [XmlIgnore]
        public List<FeatureProperties> AllFeatureProperties
        {
            get
            {
                List<FeatureProperties> cList = new List<FeatureProperties>() { PlatformDiscovery, Framework };
                cList.AddRange(Plugins.Cast<FeatureProperties>());
                return cList;
            }
        }

        public SCSProperties()
        {
            // Initialize a new empty collection of plugins
            Plugins = new List<PluginProperties>();
            Framework = new FrameworkProperties();
            PlatformDiscovery = new PlatformDiscoveryProperties();
            SettingVersion = new Version();
        }
    }

    /// <summary>
    /// Class to facilitate loading the Setting file.
    /// Represent a feature with a name, a version, a source folder and a deploy indicator.
    /// </summary>
    public abstract class FeatureProperties : IXmlSerializable
    {
        /// <summary>
        /// Deployment task to perform for a given feature.
        /// </summary>
        public enum FeatureTask
        {
            Install,
            Remove,
            Reinstall,
            Upgrade,
            Preserve
        }

        public const string AMTPluginName = "Intel AMT";
        public const string SCSFrameworkName = "Solutions Framework";
        public const string PlatformDiscoveryName = "Platform Discovery";
        public const string PlatformDiscoveryFormerName = "Intel SCS Platform Discovery";

        private List<string> _EnabledFeatureModes = null;
        public FeatureTask Task { get; set; }
        public bool ToInstall { get { return this.Task == FeatureTask.Install; } }
        public bool ToRemove { get { return this.Task == FeatureTask.Remove; } }
        public bool ToReinstall { get { return this.Task == FeatureTask.Reinstall; } }
        public bool ToUpgrade { get { return this.Task == FeatureTask.Upgrade; } }
        public bool ToPreserve { get { return this.Task == FeatureTask.Preserve; } }
        public virtual string FeatureName { get; protected set; }
        public virtual string FormerFeatureName { get; protected set; }
        public virtual Version FeatureVersion { get; set; }
        public virtual Guid UUID { get; set; }
        public abstract bool IsSFPlugin { get; }


        public virtual List<string> FilesToCopy { get; set; }
        public string PathToSourceFiles { get; set; }
        public string SCCMPackageSubFolder(string pSCCMPackageFolderPath)
        {
            return Path.Combine(pSCCMPackageFolderPath, FeatureName);
        }

        public List<string> GetSCCMPackagesSubFolders(string pSCCMPackageFolderPath, bool toRemove)
        {
            List<string> cFolders = new List<string>();
            foreach (SCCMCommand cmd in GetCommands(toRemove))
            {
                cmd.Package.FolderPath = cmd.Package.FolderPath.StartsWith(pSCCMPackageFolderPath) ? cmd.Package.FolderPath : Path.Combine(pSCCMPackageFolderPath, cmd.Package.FolderPath);
                if (!cFolders.Exists(f => f == cmd.Package.FolderPath))
                {
                    cFolders.Add(cmd.Package.FolderPath);
                }
            }
            return cFolders;
        }
        public bool IsActionFolder(string folder)
        {
            // if we have AMT (which is the only one with action folders) then do no whack off the action folders.
            return folder.ToLowerInvariant().EndsWith(" actions") && this.FeatureName != AMTPluginName;
        }
        /// <summary>
        /// Indicate whether the feature is already installed
        /// </summary>
        public bool IsInstalled { get; set; }
        /// <summary>
        /// Indicate whether the feature will be installed with the RCS integration
        /// </summary>
        public bool RCSIntegration { get; set; }
        /// <summary>
        /// Indicate whether the feature is already installed with the RCS integration
        /// </summary>
        [XmlIgnore]
        public bool InstalledWithRCSIntegration { get; set; }
        public List<string> EnabledFeatureModes
        {
            get
            {

                return _EnabledFeatureModes;
            }
            set
            {
                _EnabledFeatureModes = value;
            }
        }

        /// <summary>
        /// Installed SCCM packages needed by this feature
        /// </summary>
        public List<SCCMCommand> InstalledCommandsProperties
        {
            get
            {
                return GetCommands(true);
            }
        }

        /// <summary>
        /// All SCCM packages needed by this feature
        /// </summary>
        public List<SCCMCommand> AllCommandsProperties
        {
            get
            {
                return GetCommands(false);
            }
        }


        private List<SCCMCommand> GetCommands(bool toRemove)
        {
            ISCCMCommand cPossibleCommands = null;
            ISCCMCommand cOldPossibleCommands = null;
            bool cIsRcs = toRemove ? InstalledWithRCSIntegration : RCSIntegration;

            switch (this.FeatureName)
            {
                case FeatureProperties.AMTPluginName:
                    // AMT commands
                    cPossibleCommands = new AMTCommands(PathToSourceFiles);
                    if (toRemove)
                        cOldPossibleCommands = new AMTCommands20(PathToSourceFiles);
                    break;
                case FeatureProperties.SCSFrameworkName:
                    // SF Commands
                    cPossibleCommands = new FrameworkCommand(this.FeatureVersion, PathToSourceFiles);
                    if (toRemove)
                        cOldPossibleCommands = new FrameworkCommand20(this.FeatureVersion, PathToSourceFiles);
                    // Add install to list of xml modes tor install the framework
                    if (!EnabledFeatureModes.Any(x => x == "INSTALL"))
                    {
                        EnabledFeatureModes.Add("INSTALL");
                    }

                    break;
                case FeatureProperties.PlatformDiscoveryName:
                    // Platform Discovery Commands
                    cPossibleCommands = new PlatformDiscoveryCommand(PathToSourceFiles);
                    if (toRemove)
                        cOldPossibleCommands = new PlatformDiscoveryCommand20(PathToSourceFiles);
                    // Add install to list of xml modes tor install the feature
                    if (!EnabledFeatureModes.Any(x => x == "INSTALL"))
                    {
                        EnabledFeatureModes.Add("INSTALL");
                    }
                    break;
                default:
                    // Plugin Commands
                    cPossibleCommands = new PluginsCommands(UUID, this.FeatureName, PathToSourceFiles);
                    if (toRemove)
                        cOldPossibleCommands = new PluginsCommands20(UUID, this.FeatureName, PathToSourceFiles);
                    // Add install to list of xml modes tor install the plugin
                    if (!EnabledFeatureModes.Any(x => x == "INSTALL"))
                    {
                        EnabledFeatureModes.Add("INSTALL");
                    }
                    break;
            }
            List<SCCMCommand> cCommandsToPerform = new List<SCCMCommand>();
            if (cPossibleCommands == null)
                return cCommandsToPerform;
            IEnumerable<String> cWillBeinstalled = this.EnabledFeatureModes.Intersect(cPossibleCommands.AvailableCommands());
            cCommandsToPerform.AddRange(CreateSCCMCommandsForeFeatures(cIsRcs, cPossibleCommands, cWillBeinstalled));
            if (cOldPossibleCommands != null)
            {
                cCommandsToPerform.AddRange(CreateSCCMCommandsForeFeatures(cIsRcs, cOldPossibleCommands, cOldPossibleCommands.AvailableCommands()));
            }
            return cCommandsToPerform;
        }

        private static List<SCCMCommand> CreateSCCMCommandsForeFeatures(bool rcs, ISCCMCommand PossibleCommands, IEnumerable<string> featuresToInstall)
        {
            List<SCCMCommand> toreturn = new List<SCCMCommand>();
            foreach (string cFeature in featuresToInstall)
            {
                switch (cFeature)
                {
                    case "INSTALL":
                        toreturn.Add(PossibleCommands.Install(rcs));
                        break;
                    case "CONFIGURE":
                        toreturn.Add(PossibleCommands.Configure(rcs));
                        break;
                    case "UNCONFIGURE":
                        toreturn.Add(PossibleCommands.UnConfigure(rcs));
                        break;
                    case "DISCOVER":
                        toreturn.Add(PossibleCommands.Discover(rcs));
                        break;
                    case "MAINTENANCE":
                        toreturn.Add(PossibleCommands.Maintenance(rcs));
                        break;
                    case "GENERIC":
                        SCCMCommand cGenericCommand = PossibleCommands.GenericCommand(rcs);
                        if (cGenericCommand != null)
                        {
                            toreturn.Add(cGenericCommand);
                        }
                        break;
                    default:
                        break;
                }
            }
            return toreturn;
        }

        public FeatureProperties()
        {
            EnabledFeatureModes = new List<string>();
            this.Task = FeatureTask.Preserve; // preserve current state by default
        }

        public virtual void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("Task", this.Task.ToString());
            writer.WriteAttributeString("Name", FeatureName);
            writer.WriteAttributeString("Path", PathToSourceFiles);
            writer.WriteStartElement("IsInstalled");
            writer.WriteValue(IsInstalled);
            writer.WriteEndElement();
            writer.WriteStartElement("RCSIntegration");
            writer.WriteValue(RCSIntegration);
            writer.WriteEndElement();
            writer.WriteElementString("Version", Convert.ToString(this.FeatureVersion));
            new XmlSerializer(typeof(Guid)).Serialize(writer, this.UUID);
            writer.WriteStartElement("EnabledFeatureModes");
            new XmlSerializer(typeof(List<string>)).Serialize(writer, this.EnabledFeatureModes);
            writer.WriteEndElement();

        }

        public virtual void ReadXml(XmlReader reader)
        {
            FeatureName = reader.GetAttribute("Name");
            PathToSourceFiles = reader.GetAttribute("Path");
            reader.ReadStartElement();
            if (reader.IsStartElement("IsInstalled"))
            {
                reader.ReadStartElement("IsInstalled");
                IsInstalled = reader.ReadContentAsBoolean();
                reader.ReadEndElement();
            }
            if (reader.IsStartElement("RCSIntegration"))
            {
                reader.ReadStartElement("RCSIntegration");
                RCSIntegration = reader.ReadContentAsBoolean();
                reader.ReadEndElement();
            }
            string cVersion = reader.ReadElementString("Version");
            this.FeatureVersion = string.IsNullOrEmpty(cVersion) ? null : new Version(cVersion);
            this.UUID = (Guid)new XmlSerializer(typeof(Guid)).Deserialize(reader);
            if (reader.IsStartElement("EnabledFeatureModes"))
            {
                reader.ReadStartElement("EnabledFeatureModes");
                EnabledFeatureModes = (List<string>)new XmlSerializer(typeof(List<string>)).Deserialize(reader);
                reader.ReadEndElement();
            }
            ReadXMLSpecifics(reader);
            reader.ReadEndElement();

        }

        protected virtual void ReadXMLSpecifics(XmlReader reader)
        {

        }

        public System.Xml.Schema.XmlSchema GetSchema()
        {
            return null;
        }
    }

    /// <summary>
    /// This class describes the style of Solution Framework features and its installation parameters.
    /// </summary>
    public class FrameworkProperties : FeatureProperties
    {
        public FrameworkProperties()
        {
            // no state needed
        }
        /// <summary>
        /// Feature's name
        /// </summary>
        public override string FeatureName { get { return FeatureProperties.SCSFrameworkName; } }
        /// <summary>
        /// Feature's former name
        /// </summary>
        public override string FormerFeatureName { get { return "Intel Solutions Framework"; } }
        /// <summary>
        /// Files required by the Framework
        /// </summary>
        public override List<string> FilesToCopy
        {
            get
            {
                return new List<string> { "HostSolutionManagerInstaller.msi" };
            }
            set
            {
                //do nothing
            }
        }
        public override bool IsSFPlugin
        {
            get { return false; }
        }


    }

    /// <summary>
    /// This class describes the style of plugin features and its installation parameters.
    /// </summary>
    public class PluginProperties : FeatureProperties
    {
        public PluginProperties(string pFeatureName)
        {
            this.FeatureName = pFeatureName;
            this.FormerFeatureName = pFeatureName;
        }

        public PluginProperties()
        {
            
        }

        /// <summary>
        /// Name of the profile that this plugin will be activated as. If ProfileName==null || ProfileName=="Default" then the default profile will be used
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// Name of the profile which needs to be removed. This is an internal runtime member. Not part it the setting file.
        /// </summary>
        [XmlIgnore]
        public string ProfileNameToRemove { get; set; }

        /// <summary>
        /// XML content of the profile. This is an internal runtime memeber. Not part of the setting xml file.
        /// </summary>
        [XmlIgnore]
        public string ProfileXML { get; set; }

        [XmlIgnore]
        public SecureString ProfileEncryptionPassword { get; set; }

        /// <summary>
        /// Feature's name
        /// </summary>
        public override string FeatureName
        {
            get
            {
                return base.FeatureName;
            }
            protected set
            {
                base.FeatureName = value;
                if (string.IsNullOrEmpty(this.FormerFeatureName))
                {
                    this.FormerFeatureName = value;
                }
            }
        }

        public override bool IsSFPlugin
        {
            get { return !FeatureName.Equals(AMTPluginName, StringComparison.InvariantCultureIgnoreCase); }
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            writer.WriteAttributeString("ProfileName", ProfileName);
            base.WriteXml(writer);
        }

        public override void ReadXml(XmlReader reader)
        {
            ProfileName = reader.GetAttribute("ProfileName");
            base.ReadXml(reader);
        }




    }

    public class PlatformDiscoveryProperties : FeatureProperties
    {
        /// <summary>
        /// Feature's name
        /// </summary>
        public override string FeatureName { get { return FeatureProperties.PlatformDiscoveryName; } }
        /// <summary>
        /// Feature's former name
        /// </summary>
        public override string FormerFeatureName { get { return FeatureProperties.PlatformDiscoveryFormerName; } }

        public List<SerializableKeyValuePair<string, string>> DynamicSolutions
        {
            get
            {

                return PlatformDiscoveryCommand.DynamicSolutions.Select(x => new SerializableKeyValuePair<string, string>(x.Key, x.Value)).ToList();

            }
            set
            {
                PlatformDiscoveryCommand.DynamicSolutions = value.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)).ToList();
            }

        }
        /// <summary>
        /// Files to copy
        /// </summary>
        public override List<string> FilesToCopy
        {
            get
            {
                return new List<string> { @"PlatformDiscovery.exe" };
            }
            set
            {
                //do nothing
            }
        }
        public override bool IsSFPlugin
        {
            get { return false; }
        }
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            writer.WriteStartElement("DynamicSolutions");
            new XmlSerializer(typeof(List<SerializableKeyValuePair<string, string>>)).Serialize(writer, this.DynamicSolutions);
            writer.WriteEndElement();
        }

        protected override void ReadXMLSpecifics(XmlReader reader)
        {
            if (reader.IsStartElement("DynamicSolutions"))
            {
                reader.ReadStartElement("DynamicSolutions");
                this.DynamicSolutions = (List<SerializableKeyValuePair<string, string>>)new XmlSerializer(typeof(List<SerializableKeyValuePair<string, string>>)).Deserialize(reader);
                reader.ReadEndElement();
            }

        }

    }


}

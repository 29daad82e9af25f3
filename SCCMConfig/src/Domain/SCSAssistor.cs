/*
 * Saves and restores installation state as XML. Freeze stamps the assembly version, recomputes
 * each feature's IsInstalled from its task and the install result, points source and plugin
 * profile paths into the feature's package folder, and serializes a Container holding the SCS
 * properties, the SCCM properties and the success flag. Thaw deserializes that XML with DTD
 * processing prohibited and no resolver, returns null on any parse failure, sets install-time
 * fields on each feature, and copies selected values into the given SCS properties. Freeze changes
 * the passed objects in place.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Linq;
using System.Reflection;

namespace SCCMConfig.Domain {

    public class SCSAssistor {
        /// <summary>
        /// Snapshot of a state
        /// </summary>
        public static string Freeze(bool installSucceeded, SCSProperties scsProperties, SCCMInstallationProperties sccmInstallationProperties) {
            scsProperties.SettingVersion = Assembly.GetExecutingAssembly().GetName().Version;
            Container cApsule = new Container() { SCS = scsProperties, SCCM = sccmInstallationProperties, InstallSucceeded = installSucceeded };
            
            // IsInstalled becomes true for Install when installSucceeded, and always for Reinstall
            // and Upgrade, and for Preserve it stays true if it was true. Otherwise a failed
            // install keeps the old value and a successful one sets false: an Install task that
            // failed keeps its earlier value.
            foreach (FeatureProperties fp in cApsule.SCS.AllFeatureProperties) {
                // Bug# fix - 39419
                fp.IsInstalled = (fp.Task == FeatureProperties.FeatureTask.Install && installSucceeded) || fp.Task == FeatureProperties.FeatureTask.Reinstall || fp.Task == FeatureProperties.FeatureTask.Upgrade || (fp.Task == FeatureProperties.FeatureTask.Preserve && fp.IsInstalled) ? true : !installSucceeded ? fp.IsInstalled : false;

                // Features that are not installed lose their source path, so they skip the path
                // rewriting below.
                if (!fp.IsInstalled) fp.PathToSourceFiles = string.Empty;
                if (string.IsNullOrEmpty(fp.PathToSourceFiles))
                    continue;

                // Uses the first package subfolder that is not an action folder; First throws if
                // there is none. A directory source becomes that folder, and a file source keeps
                // its file name inside it.
                var packageFolderPath = fp.GetSCCMPackagesSubFolders(cApsule.SCS.SCCMPackageFolderPath, false).First(x => !fp.IsActionFolder(x));
                // Keep filename that only exist in the right corresponding package (bug# 178371)
                fp.PathToSourceFiles = Directory.Exists(fp.PathToSourceFiles) ? packageFolderPath : Path.Combine(packageFolderPath, new FileInfo(fp.PathToSourceFiles).Name);

                //in this case the object type is Plugin, so change the corresponding param         (3.12.13)
                if (fp is PluginProperties && File.Exists((fp as PluginProperties).ProfileName))
                    (fp as PluginProperties).ProfileName = Path.Combine(packageFolderPath, new FileInfo((fp as PluginProperties).ProfileName).Name);
            }

            // Serialized to a string, not to a file; the caller decides where it is stored.
            TextWriter writer = new StringWriter();
            XmlSerializer serializer = new XmlSerializer(typeof(SCSAssistor.Container));
            serializer.Serialize(writer, cApsule);
            writer.Close();
            return writer.ToString();
        }

        /// <summary>
        /// Thawing from a saved state
        /// </summary>
        public static Container Thaw(SCSProperties scsProperties, SCCMInstallationProperties sccmInstallationProperties, string SettingsXML) {
            TextReader reader = new StringReader(SettingsXML);
            Container cApsule;
                    
            // Any deserialization exception returns null, and the reader is closed in finally on
            // every path.
            try {
                XmlSerializer serializer = new XmlSerializer(typeof(SCSAssistor.Container));
                var xmlSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                cApsule = (SCSAssistor.Container)serializer.Deserialize(XmlReader.Create(reader, xmlSettings));
            }
            catch (Exception) {
                return null;
            }
            finally {
                if (reader != null)
                    reader.Close();
            }
            // Correcting bug# 42567 - Restoring the original installed value
            foreach (FeatureProperties fp in cApsule.SCS.AllFeatureProperties) {
                // Each feature's install-time RCS state and, for plugins, the profile to remove
                // are taken from the values saved at freeze time.
                fp.InstalledWithRCSIntegration = fp.RCSIntegration;
                // Bug# 179239 - Restoring the ProfileNameToRemove value
                if (fp is PluginProperties) (fp as PluginProperties).ProfileNameToRemove = (fp as PluginProperties).ProfileName;
            }
            // Restore the relevant values to the given properties
            scsProperties.DomainUser = cApsule.SCS.DomainUser;
            // Together with DomainUser just above, these are the only SCS fields copied into the
            // caller's object; the Plugins list is assigned by reference. Other fields and the
            // SCCM part are available only through the returned Container.
            scsProperties.DomainUserPassword = cApsule.SCS.DomainUserPassword;
            scsProperties.Framework = cApsule.SCS.Framework;
            scsProperties.PlatformDiscovery = cApsule.SCS.PlatformDiscovery;
            scsProperties.Plugins = cApsule.SCS.Plugins;
            scsProperties.RCSServerAddress = cApsule.SCS.RCSServerAddress;
            scsProperties.SCCMPackageFolderPath = cApsule.SCS.SCCMPackageFolderPath;
            scsProperties.AddonVersion = cApsule.SCS.AddonVersion;
            return cApsule;
        }

        /// <summary>
        /// Public fields, so XmlSerializer writes and reads all three.
        /// </summary>
        public class Container {
            public SCSProperties SCS;
            public SCCMInstallationProperties SCCM;
            public bool InstallSucceeded; 
        }
    }
}

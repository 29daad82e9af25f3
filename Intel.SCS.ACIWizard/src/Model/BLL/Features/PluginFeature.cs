/*
 * Represents a plugin installed from an MSI package and converts it to and from a PluginProperties
 * record. The public constructor takes the name and upgrade code from the package file. The static
 * FromProperties rebuilds a plugin from a saved record through the protected constructor, without
 * touching any file. Both paths set up the same four modes, with only INSTALL on.
 * AddToFeatureProperties writes the state back and parses FeatureUUID into a Guid, so FeatureUUID
 * must hold a valid Guid string before a record is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Intel.SCS.ACIWizard.Properties;
using SCCMConfig.Domain;
using Intel.SCS.WizardUX.Model;

namespace Intel.SCS.ACIWizard.Model.BLL.Features
{
    public class PluginFeature : IFeatureEx
    {

        /// <summary>
        /// Removes each ® and (R) from a product name; for example, Widget® Tool(R) becomes Widget
        /// Tool. Nothing else, such as spaces, is trimmed.
        /// </summary>
        public static string ReplaceRString(string oldStr)
        {
            return oldStr.Replace("®", "").Replace("(R)", "");
        }
        public PluginFeature(string pathToMSI)
        {
            // A missing package stops construction before the MSI is opened.
            if (!File.Exists(pathToMSI))
            {
                throw new Exception("Missing file: " + pathToMSI);
            }
            WindowsInstaller installFile = new WindowsInstaller(pathToMSI);
            PossibleModes = InitializePossibleModes();
            // The upgrade code becomes FeatureUUID and is later parsed as a Guid, so a package
            // without one is rejected.
            if (string.IsNullOrEmpty(installFile.UpgradeCode))
            {
                throw new Exception("MSI UpgradeCode property couldn't be found: " + pathToMSI);
            }
            FeatureUUID = installFile.UpgradeCode;
            FeatureName = ReplaceRString(installFile.ProductName);
            PathToFile = pathToMSI;
        }
        /// <summary>
        /// Leaves the name, UUID and path unset; FromProperties fills them in.
        /// </summary>
        protected PluginFeature()
        {
            PossibleModes = InitializePossibleModes();
        }

        protected List<FeatureMode> InitializePossibleModes()
        {
            return new List<FeatureMode>() { new FeatureMode("INSTALL", true) { Description = Resources.FeatureActionInstall }, 
                                             new FeatureMode("DISCOVER", false) { Description = Resources.FeatureModeDiscover },   
                                             new FeatureMode("CONFIGURE", false) { Description = Resources.FeatureModeConfigure },
                                             new FeatureMode("UNCONFIGURE", false) { Description = Resources.FeatureModeUnconfigure }};
        }

        public override String FeatureName { get; set; }
        public override String FeatureUUID { get; set; }
        public override InstallerTask Task { get; set; }
        public override bool IsInstalled { get; set; }
        public override string PathToFile { get; set; }        
        public override bool RCSIntegration { get; set; }
        public override bool InstalledWithRCSIntegration { get; set; }
        public override bool IsRemovable { get { return true; } }
        public override bool Configurable { get { return true; } }

        public override FeatureProperties FeatureProperties
        {
            get
            {
                FeatureProperties fp = new PluginProperties(FeatureName);                
                AddToFeatureProperties(ref fp); 
                return fp;
            }
        }

        
        public override void AddToFeatureProperties(ref FeatureProperties prop)
        {
                prop.Task = InstallerTaskToFeatureTask();
                prop.PathToSourceFiles = PathToFile;
                prop.RCSIntegration = RCSIntegration;
                // Only the package file name is listed, so C:\pkgs\tool.msi gives tool.msi; with
                // no path the list is empty.
                prop.FilesToCopy = string.IsNullOrEmpty(PathToFile) ? new List<string>() : new List<string>() { Path.GetFileName(PathToFile) };
                prop.InstalledWithRCSIntegration = InstalledWithRCSIntegration;
                prop.IsInstalled = IsInstalled;
                // Throws if FeatureUUID is null or not a Guid string, which is why both
                // construction paths set it.
                prop.UUID = new Guid(FeatureUUID);
                prop.EnabledFeatureModes = (from p in PossibleModes
                                               where p.Value == true
                                               select p.Name).ToList<string>();
         
        }

        /// <summary>
        /// Only the extension is checked, ignoring case, so Setup.MSI passes. The file need not
        /// exist, unlike in the BuiltinFeature check.
        /// </summary>
        public override bool IsPathValid(string path)
        {
            return path.ToLowerInvariant().EndsWith(".msi");
        }
        
        public override string getFileFilter()
        {
            // Joins display text and pattern with a bar, the format that file dialog filters use.
            return Resources.PluginInstallationPackages + "|*.msi";
        }

        public override string FilterDescription
        {
            get
            {
                return Resources.PluginInstallationPackages;
            }
        }
        
        internal static PluginFeature FromProperties(PluginProperties prop, bool previousInstallSucceeded)
        {
            // The UUID is stored as lowercase text and the name goes through ReplaceRString,
            // matching how the MSI constructor sets them.
            PluginFeature p = new PluginFeature() { PathToFile = prop.PathToSourceFiles,
                                                    RCSIntegration =  prop.RCSIntegration,
                                                    InstalledWithRCSIntegration = prop.InstalledWithRCSIntegration,
                                                    FeatureUUID = prop.UUID.ToString().ToLowerInvariant(),
                                                    FeatureName = ReplaceRString(prop.FeatureName)

            };

            p.FeatureTaskToInstallerTask(prop.Task);            
            p.IsInstalled = prop.IsInstalled;            
            // A mode is on only when it is named exactly in the saved list; all other modes are
            // turned off.
            foreach (FeatureMode f in p.PossibleModes)
            {
                f.Value = prop.EnabledFeatureModes.Contains(f.Name);
            }
            // A plugin that is already installed but saved with Install is kept with Preserve
            // rather than installed again.
            if (p.IsInstalled && p.Task == InstallerTask.Install)
            {
                p.Task = InstallerTask.Preserve;
            }
            return p;

        }
    }
    
}

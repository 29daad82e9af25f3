/*
 * Describes the AMT integration built-in feature and converts it to and from a PluginProperties
 * record. The constructor sets up four modes, all switched off. AddToFeatureProperties copies the
 * task, path, flags, fixed UUID and names of switched-on modes into a record, and FromProperties
 * reads the same fields back, so the two must stay in step field by field. The FeatureProperties
 * getter builds a fresh object on each read, so edits made to that object do not reach the
 * feature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.SCS.ACIWizard.Properties;
using System.IO;
using SCCMConfig.Domain;
using Intel.SCS.WizardUX.Model;

namespace Intel.SCS.ACIWizard.Model.BLL.Features
{
    using ScsStrings.Properties;
    public class AMTIntegrationFeature : BuiltinFeature
    {
        public static readonly string Name = Resources.FeatureAMTIntegration;

        /// <summary>
        /// Overrides the BuiltinFeature default of false.
        /// </summary>
        public override bool Configurable
        {
            get { return true; }
        }

        public override string FeatureUUID
        {
            get
            {
                return NonLocalised.AMT_GUID;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public override FeatureProperties FeatureProperties
        {
            get
            {
                // The plugin name comes from FeatureProperties.AMTPluginName, not from the
                // localized Name.
                FeatureProperties fp = new PluginProperties(FeatureProperties.AMTPluginName);
                AddToFeatureProperties(ref fp);
                return fp;
            }
        }
        public override void AddToFeatureProperties(ref FeatureProperties prop)
        {
            prop.Task = InstallerTaskToFeatureTask();
            // BuiltinFeature.IsPathValid checks that each name here exists beside the chosen path,
            // so a selected file passes only if ACUConfig.exe sits in its folder.
            prop.FilesToCopy = new List<string> { "ACUConfig.exe" };
            prop.IsInstalled = IsInstalled;
            // A null or empty path is passed through unchanged; any other path is made absolute
            // against the current directory, so a relative tools\ACUConfig.exe becomes a full
            // path.
            prop.PathToSourceFiles = string.IsNullOrEmpty(PathToFile) ? PathToFile : new FileInfo(PathToFile).FullName;
            prop.RCSIntegration = RCSIntegration;
            prop.InstalledWithRCSIntegration = InstalledWithRCSIntegration;
            // FeatureUUID is a fixed string, so this parse gives the same Guid on every call; a
            // string that is not a valid Guid would throw here.
            prop.UUID = new Guid(FeatureUUID);
            // Example: with only DISCOVER and CONFIGURE switched on, the list is DISCOVER,
            // CONFIGURE, in the order of PossibleModes.
            prop.EnabledFeatureModes = (from p in PossibleModes
                                       where p.Value == true
                                       select p.Name).ToList<string>();
        }
        
        public AMTIntegrationFeature(): base(Name)
        {
            PossibleModes = new List<FeatureMode>() { 
                new FeatureMode("DISCOVER", false)      { Description = Resources.FeatureModeDiscover },   
                new FeatureMode("CONFIGURE", false)     { Description = Resources.FeatureModeConfigure },
                new FeatureMode("MAINTENANCE", false)   { Description = Resources.FeatureModeMaintain },
                new FeatureMode("UNCONFIGURE", false)   { Description = Resources.FeatureModeUnconfigure }};
        }

        public override string getFileFilter()
        {
            return "ACUConfig.exe|ACUConfig.exe";
        }

        public override string FilterDescription
        {
            get
            {
                return Resources.FeatureAMTIntegrationFileDescription;
            }
        }

        internal void FromProperties(PluginProperties prop, bool previousInstallSucceeded)
        {
            if (prop == null)
            {
                return;
            }            
            FeatureTaskToInstallerTask(prop.Task);
            PathToFile = prop.PathToSourceFiles;
            RCSIntegration = prop.RCSIntegration;
            InstalledWithRCSIntegration = prop.InstalledWithRCSIntegration;
            // A mode is on only if its name appears exactly in the saved list. Modes missing from
            // the list are turned off, and saved names with no matching mode are ignored.
            foreach(FeatureMode f in PossibleModes)
            {
                f.Value = prop.EnabledFeatureModes.Contains(f.Name);
            }
            IsInstalled = prop.IsInstalled;
            // A feature that is already installed but saved with Install is switched to Preserve,
            // so it is kept rather than installed again.
            if (IsInstalled && Task == InstallerTask.Install)
            {
                Task = InstallerTask.Preserve;
            }
        }
    }
}

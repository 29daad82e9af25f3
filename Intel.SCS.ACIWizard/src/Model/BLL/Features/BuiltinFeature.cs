/*
 * Base for the features that ship with the wizard. It holds the shared state as plain properties,
 * marks the feature as not removable and, by default, not configurable, and checks a chosen path
 * against the files named in FeatureProperties.
 */
using System;
using System.Xml.Serialization;
using Intel.SCS.WizardUX.Model;
using SCCMConfig.Domain;
using System.IO;



namespace Intel.SCS.ACIWizard.Model.BLL.Features
{
    public abstract class BuiltinFeature :IFeatureEx
    {
        public override bool IsRemovable { get { return false; } }        
        public override String FeatureName { get; set; }
        public override bool IsInstalled { get ; set; }
        public override string PathToFile { get; set; }
        public override InstallerTask Task { get; set; }
        public override bool RCSIntegration { get; set; }
        public override bool InstalledWithRCSIntegration { get; set; }
        public override bool Configurable { get { return false; } }
        /// <summary>
        /// Each name in FilesToCopy must exist in the directory of path; for example,
        /// C:\x\ACUConfig.exe with FilesToCopy ACUConfig.exe checks C:\x\ACUConfig.exe. Any
        /// exception raised while checking yields false.
        /// </summary>
        public override bool IsPathValid(string path)
        {
            try
            {
                return FeatureProperties.FilesToCopy.TrueForAll(file => File.Exists(Path.Combine(Path.GetDirectoryName(path), file)));
            }
            catch { }
            return false;
        }

        public BuiltinFeature(string name, string path = "")
        {
            FeatureName = name;
            PathToFile = path;
            RCSIntegration = false;
        }
    }

    
}

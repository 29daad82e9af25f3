/*
 * Describes the framework built-in feature and converts it to and from FrameworkProperties. It has
 * no UUID and one INSTALL mode, which is on by default. AddToFeatureProperties writes the task,
 * path, flags and switched-on modes into a record, and FromProperties reads part of that record
 * back. ToSCSProperties returns a fresh record built through the FeatureProperties getter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.SCS.ACIWizard.Properties;
using SCCMConfig.Domain;
using Intel.SCS.WizardUX.Model;

namespace Intel.SCS.ACIWizard.Model.BLL.Features
{
    public class SCSFrameworkFeature : BuiltinFeature
    {
        public static readonly string Name = Resources.FeatureSCSFramework;
        
        /// <summary>
        /// Always null, and assignments are dropped.
        /// </summary>
        public override string FeatureUUID
        {
            get { return null; }
            set {  }
        }
        public SCSFrameworkFeature():base(Name)
        {
            RCSIntegration = false;
            PossibleModes = new List<FeatureMode>() { new FeatureMode("INSTALL", true) { Description = Resources.FeatureActionInstall } };
        }
        
        /// <summary>
        /// The FeatureProperties getter always creates a FrameworkProperties, so the cast returns
        /// that new record.
        /// </summary>
        internal FrameworkProperties ToSCSProperties()
        {
            return this.FeatureProperties as FrameworkProperties;
        }

        public override string getFileFilter()
        {
            return "HostSolutionManagerInstaller.msi|HostSolutionManagerInstaller.msi";
        }

        public override string FilterDescription
        {
            get
            {
                return Resources.FeatureSCSFrameworkFileDescription;
            }
        }

        public override FeatureProperties FeatureProperties
        {
            get
            {
                FeatureProperties fp = new FrameworkProperties();
                AddToFeatureProperties(ref fp);
                return fp;
            }
        }

        public override void AddToFeatureProperties(ref FeatureProperties prop)
        {
            prop.Task = InstallerTaskToFeatureTask();
            prop.PathToSourceFiles = PathToFile;
            prop.RCSIntegration = RCSIntegration;
            prop.InstalledWithRCSIntegration = InstalledWithRCSIntegration;
            prop.IsInstalled = IsInstalled;
            // FeatureUUID is null here and the Guid(string) constructor throws on null, so a
            // default Guid is stored instead.
            prop.UUID = new Guid();
            // With the default modes this yields the single name INSTALL; if INSTALL is switched
            // off, the list is empty.
            prop.EnabledFeatureModes = (from p in PossibleModes
                                       where p.Value == true
                                       select p.Name).ToList<string>();
        }             
        internal void FromProperties(FrameworkProperties frameworkProperties, bool previousInstallSucceeded)
        {
            if (frameworkProperties == null)
                return;
            
            // Only the path, task and installed flag are read back. RCSIntegration,
            // InstalledWithRCSIntegration and mode values keep their constructor values.
            PathToFile = frameworkProperties.PathToSourceFiles;            
            FeatureTaskToInstallerTask(frameworkProperties.Task);
            IsInstalled = frameworkProperties.IsInstalled;
            // An installed framework saved with Install is kept with Preserve.
            if (IsInstalled && Task == InstallerTask.Install)
            {
                Task = InstallerTask.Preserve;
            }
            
        }
    }
    
}

/*
 * Describes the platform discovery built-in feature and converts it to and from
 * PlatformDiscoveryProperties. It has no UUID and one INSTALL mode that is always reported as on.
 * AddToFeatureProperties writes the task, path and flags into a record, and FromProperties reads
 * them back. ToSCSProperties returns a fresh record built through the FeatureProperties getter.
 */
using System;
using System.Collections.Generic;
using Intel.SCS.ACIWizard.Properties;
using SCCMConfig.Domain;
using Intel.SCS.WizardUX.Model;

namespace Intel.SCS.ACIWizard.Model.BLL.Features
{
    public class PlatformDiscoveryFeature : BuiltinFeature
    {
        public static readonly string Name = Resources.FeaturePlatformDiscovery;  
        public PlatformDiscoveryFeature():base(Name)
        {
            PossibleModes = new List<FeatureMode>() { new FeatureMode("INSTALL", true) { Description = Resources.FeatureActionInstall } };
        }
        /// <summary>
        /// Always null, and assignments are dropped.
        /// </summary>
        public override string FeatureUUID
        {
            get { return null; }
            set {  }
        }
                
        public override string getFileFilter()
        {
            return "PlatformDiscovery.exe|PlatformDiscovery.exe";
        }

        public override string FilterDescription
        {
            get
            {
                return Resources.FeaturePlatformDiscoveryFileDescription;
            }
        }

        /// <summary>
        /// The getter always builds a PlatformDiscoveryProperties, so this cast yields that new
        /// object.
        /// </summary>
        internal PlatformDiscoveryProperties ToSCSProperties()
        {
            return this.FeatureProperties as PlatformDiscoveryProperties;
        }

        public override FeatureProperties FeatureProperties
        {
            get
            {
                FeatureProperties fp = new PlatformDiscoveryProperties();
                AddToFeatureProperties(ref fp);
                return fp;
            }
        }

        public override void AddToFeatureProperties(ref FeatureProperties prop)
        {
            prop.Task = InstallerTaskToFeatureTask();
            // The path is stored as given, without being made absolute.
            prop.PathToSourceFiles = PathToFile;
            prop.RCSIntegration = RCSIntegration;
            prop.InstalledWithRCSIntegration = InstalledWithRCSIntegration;
            prop.IsInstalled = IsInstalled;
            // FeatureUUID is null here and the Guid(string) constructor throws on null, so a
            // default Guid is stored instead.
            prop.UUID = new Guid();
            // Fixed to INSTALL, whatever the Value of that mode in PossibleModes.
            prop.EnabledFeatureModes = new List<string>() { "INSTALL" };
        }             
        internal void FromProperties(PlatformDiscoveryProperties platformDiscoveryProperties, bool previousInstallSucceeded)
        {
            if (platformDiscoveryProperties == null)
            {
                return;
            }            
            PathToFile = platformDiscoveryProperties.PathToSourceFiles;

            FeatureTaskToInstallerTask(platformDiscoveryProperties.Task);            
            RCSIntegration = platformDiscoveryProperties.RCSIntegration;
            InstalledWithRCSIntegration = platformDiscoveryProperties.InstalledWithRCSIntegration;
            IsInstalled = platformDiscoveryProperties.IsInstalled;
            // An installed feature saved with Install is kept with Preserve instead.
            if (IsInstalled && Task == InstallerTask.Install)
            {
                Task = InstallerTask.Preserve;
            }

            
        }
    }
    
}

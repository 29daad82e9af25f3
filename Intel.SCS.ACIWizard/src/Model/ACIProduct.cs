/*
 * Implements the wizard's product model. It holds the feature dictionary and stores the chosen
 * settings in two places: SaveSettings turns them into one XML string with SCSAssistor.Freeze and
 * writes it both to a file beside the running executable and to a Settings value under the add-on
 * registry key. GetSettingsContainer reads that XML back, preferring the file over the registry,
 * and passes it to SCSAssistor.Thaw. DeleteRegKey removes the add-on key and then prunes each
 * parent key that is left without subkeys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.SCS.ACIWizard.Properties;
using System.IO;
using Microsoft.Win32;
using System.Reflection;

namespace Intel.SCS.ACIWizard.Model
{
    using SCS.ACIWizard.Model.BLL;
    using SCS.ACIWizard.Model.BLL.Features;
    using SCS.WizardUX.Model;
    using SCCMConfig.Domain;

    public class ACIProduct : IProduct
    {
        public const string SettingsFileName = "SCCMAddonSettings.xml";

        /// <summary>
        /// Uses the folder of the entry assembly, not the working directory, so the settings file
        /// always sits beside the started executable.
        /// </summary>
        public static string SettingsFilePath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
        }
        public static string SettingsFileFullPath
        {
            get
            {
                return Path.Combine(SettingsFilePath, SettingsFileName);
            }
        }

        private readonly string _SCSRegistryKeyPortion = "Intel(R) Setup and Configuration Software";
        private readonly string _addonRegistryKeyPortion = "SCS SCCM Addon";
        private readonly string _intelRegistryKey = @"SOFTWARE\Intel";
        /// <summary>
        /// Built in the constructor as SOFTWARE\Intel\Intel(R) Setup and Configuration Software;
        /// the add-on key is one level below it.
        /// </summary>
        private readonly string _SCSRegistryKey;
        private readonly string _addonRegistryKey;

        /// <summary>
        /// Keyed by each feature's Name constant, and every built-in feature starts with the
        /// Install task; other steps replace, add or remove entries by that same name.
        /// </summary>
        private Dictionary<string, IFeature> _Features = new Dictionary<string, IFeature>()
        {
            { SCSFrameworkFeature.Name,   new SCSFrameworkFeature()  {Task = InstallerTask.Install} },
            { PlatformDiscoveryFeature.Name, new PlatformDiscoveryFeature() {Task = InstallerTask.Install} },
            { AMTIntegrationFeature.Name, new AMTIntegrationFeature()  {Task = InstallerTask.Install} }            
        };        

        public ACIProduct()
        {
            // Path.Combine joins with a backslash, which is also the registry path separator, so
            // it works for the key paths here.
            _SCSRegistryKey = Path.Combine(_intelRegistryKey, _SCSRegistryKeyPortion);
            _addonRegistryKey = Path.Combine(_SCSRegistryKey, _addonRegistryKeyPortion);
        }

        #region IProduct members

        public Dictionary<string, IFeature> Features
        {
            get { return _Features; }
        }     

        public string FullPathToMSI { get; set; }

        public Version InstalledVersion
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public Guid ProductCode
        {
            get { throw new NotImplementedException(); }
        }

        public bool AgreedToLicense { get; set; }

        public string License
        {
            get
            {
                return Resources.Intel_R__SCS_License_Agreement;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string ProductName
        {
            get
            {
                return Resources.ProductName;
            }
        }

        public string ProductDescription
        {
            get { throw new NotImplementedException(); }
        }

        public string ProductInstallationFolder
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public Version ProductVersion
        {
            get { throw new NotImplementedException(); }
        }

        public Version UpgradeFromVersion
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool SuccessfullyInstalled { get; set; }

        public string GetCMDParameters()
        {
            throw new NotImplementedException();
        }

        public bool Installing { get; set;}

        public string ErrorOccuredMsg { get; set; }


        #endregion

        /// <summary>
        /// Write down to file/register the requested settings
        /// </summary>
        /// <param name="installSucceeded"></param>
        /// <param name="scsProperties"></param>
        /// <param name="sccmInstallationProperties"></param>
        public void SaveSettings(bool installSucceeded, SCSProperties scsProperties, SCCMInstallationProperties sccmInstallationProperties)
        {
            if (File.Exists(SettingsFileFullPath))
            {
                File.Delete(SettingsFileFullPath);
            }
            // One frozen string is written to both stores, so the file and the registry value hold
            // identical XML.
            string settingsXml = SCSAssistor.Freeze(installSucceeded, scsProperties, sccmInstallationProperties);
            File.WriteAllText(SettingsFileFullPath, settingsXml);

            try
            {
                // The key is opened writable and is created when it is absent, so the first save
                // also builds the key path.
                RegistryKey thisSettingsRegKey = Registry.LocalMachine.OpenSubKey(_addonRegistryKey, true);
                if (thisSettingsRegKey == null)
                    thisSettingsRegKey = Registry.LocalMachine.CreateSubKey(_addonRegistryKey);

                thisSettingsRegKey.SetValue("Settings", settingsXml);
                thisSettingsRegKey.Close();
            }
            catch (Exception)
            {
                // Registry failures are rethrown to the caller, but by then the settings file has
                // already been written.
                throw;
            }
        }

        /// <summary>
        /// Walks the key tree bottom-up: it removes the add-on key, then the SCS key only if it has
        /// no subkeys left, then the Intel key only if it too is empty. Any exception is swallowed,
        /// so the caller gets no signal when removal stops partway.
        /// </summary>
        public void DeleteRegKey()
        {
            try
            {
                using RegistryKey IntelLRK = Registry.LocalMachine.OpenSubKey(_intelRegistryKey, true);
                //Not found? bye..
                if (IntelLRK == null)
                    return;

                //Didn't include SCS? bye..
                if (!IntelLRK.GetSubKeyNames().Contains(_SCSRegistryKeyPortion, StringComparer.OrdinalIgnoreCase))
                    return;

                //This would be the SCS key.
                using RegistryKey SCSRK = IntelLRK.OpenSubKey(_SCSRegistryKeyPortion, true);

                //Something peculiar happened, otherwise the key must exist.
                if (SCSRK == null)
                    return;

                //As long as the addon is the only sub-key component, delete it
                if ((SCSRK.GetSubKeyNames().Count() > 0) && SCSRK.GetSubKeyNames().Contains(_addonRegistryKeyPortion, StringComparer.OrdinalIgnoreCase))
                    SCSRK.DeleteSubKeyTree(_addonRegistryKeyPortion);

                //Still other components are in Intel(R) Setup and cofiguration software key. bye
                if (SCSRK.GetSubKeyNames().Count() > 0)
                    return;

                // Reached only when the SCS key has no subkeys; its values are not checked before
                // the tree is deleted.
                IntelLRK.DeleteSubKeyTree(_SCSRegistryKeyPortion);

                //Still other components are in Intel folder. bye bye
                if (IntelLRK.GetSubKeyNames().Count() > 0)
                    return;

                // The Intel key is deleted through its SOFTWARE parent, and only when no other
                // vendor component subkeys remain.
                using (RegistryKey software = Registry.LocalMachine.OpenSubKey("SOFTWARE", true))
                    software.DeleteSubKeyTree("Intel");

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Return the last configuration that was set. The result will also fill the sccm.scsProperties.AddonVersion
        /// </summary>
        /// <param name="scsProps"></param>
        /// <param name="sccmProps"></param>
        /// <returns>container, which contains all the settings and previous installation state</returns>
        public SCSAssistor.Container GetSettingsContainer(SCSProperties scsProps, SCCMInstallationProperties sccmProps)
        {
            // Starting empty lets a missing file, a missing key or a read error all end in the
            // same null result below.
            string settingsXml = "";

            try
            {
                // The file wins over the registry; the registry is read only when no file exists.
                if (File.Exists(SettingsFileFullPath))
                {
                    settingsXml = File.ReadAllText(SettingsFileFullPath);
                }
                else
                {
                    RegistryKey regKey = Registry.LocalMachine.OpenSubKey(_addonRegistryKey);
                    if (regKey != null)
                        settingsXml = regKey.GetValue("Settings").ToString();
                }
            }
            catch (Exception)
            { }

            // With no stored settings, AddonVersion is cleared and null is returned, so callers
            // must handle a null container.
            if (String.IsNullOrEmpty(settingsXml))
            {
                scsProps.AddonVersion = null;
                return null;
            }

            return SCSAssistor.Thaw(scsProps, sccmProps, settingsXml);
        }
    }
}

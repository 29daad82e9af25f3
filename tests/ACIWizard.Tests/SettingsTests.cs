/*
 * Tests saving and restoring the wizard's settings through the settings file and the registry. It
 * also checks that the embedded log4net configuration writes its log beside the program. Dispose
 * removes the settings file and the whole SOFTWARE\Intel tree after every test, so each test
 * starts with no saved settings.
 */
using System;
using System.IO;
using System.Linq;
using Intel.SCS.ACIWizard.Model;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.WizardUX.Model;
using Microsoft.Win32;
using SCCMConfig.Domain;
using Xunit;

namespace ACIWizard.Tests
{
    public class SettingsTests : IDisposable
    {
        private const string AddonKey = @"SOFTWARE\Intel\Intel(R) Setup and Configuration Software\SCS SCCM Addon";

        public void Dispose()
        {
            File.Delete(ACIProduct.SettingsFileFullPath);
            Registry.LocalMachine.OpenSubKey("SOFTWARE", true).DeleteSubKeyTree("Intel", false);
        }

        [Fact]
        public void TheEmbeddedLogConfigurationWritesALogBesideTheProgram()
        {
            // The log config is pulled out of the wizard assembly's resources into the program
            // folder. log4net is configured from it, a line is logged, and Shutdown flushes and
            // closes the appenders so the log file can be read at once.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            SCCMConfig.DAL.ResourceExtractor.ExtractFile("SCCMAddonLog.config", dir, "Intel.SCS.ACIWizard", typeof(ACIProduct).Assembly);
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(dir, "SCCMAddonLog.config")));
            log4net.LogManager.GetLogger(typeof(SettingsTests)).Info("Starting Log");
            log4net.LogManager.Shutdown();

            Assert.Contains("Starting Log", File.ReadAllText(Path.Combine(dir, "SCCMAddonLog.log")));
            File.Delete(Path.Combine(dir, "SCCMAddonLog.config"));
            File.Delete(Path.Combine(dir, "SCCMAddonLog.log"));
        }

        /// <summary>
        /// Builds settings with AMT set to install with RCS and the DISCOVER and CONFIGURE modes
        /// on, the framework set to install, and a second test plug-in. AMT is stored among the
        /// plug-ins like any other plug-in entry.
        /// </summary>
        private static SCSProperties Saved()
        {
            var amt = new AMTIntegrationFeature { Task = InstallerTask.Install, RCSIntegration = true };
            amt.PossibleModes.Where(m => m.Name == "DISCOVER" || m.Name == "CONFIGURE").ToList().ForEach(m => m.Value = true);
            var scs = new SCSProperties { SCCMPackageFolderPath = Path.GetTempPath(), RCSServerAddress = "rcs.example.com" };
            scs.Framework = new SCSFrameworkFeature { Task = InstallerTask.Install }.ToSCSProperties();
            scs.Plugins.Add((PluginProperties)amt.FeatureProperties);
            scs.Plugins.Add(new PluginProperties("Test Plug-in") { UUID = Guid.NewGuid(), Task = FeatureProperties.FeatureTask.Install, EnabledFeatureModes = { "INSTALL" } });
            return scs;
        }

        [Fact]
        public void SavedSettingsRestoreTheFeaturesAsTheWizardStarts()
        {
            // Saves with true and then uses a new product, so everything asserted below must come
            // from the stored settings.
            new ACIProduct().SaveSettings(true, Saved(), new SCCMInstallationProperties { SiteCode = "ABC" });

            var product = new ACIProduct();
            var scs = new SCSProperties();
            var c = product.GetSettingsContainer(scs, new SCCMInstallationProperties());
            (product.Features[SCSFrameworkFeature.Name] as SCSFrameworkFeature).FromProperties(c.SCS.Framework, c.InstallSucceeded);
            (product.Features[PlatformDiscoveryFeature.Name] as PlatformDiscoveryFeature).FromProperties(c.SCS.PlatformDiscovery, c.InstallSucceeded);
            // The plug-in entry named "Intel AMT" feeds the built-in AMT feature. Every other
            // entry is added as a new plug-in feature, mirroring how the wizard restores features
            // at start.
            foreach (PluginProperties p in c.SCS.Plugins)
            {
                if (p.FeatureName == "Intel AMT")
                    (product.Features[AMTIntegrationFeature.Name] as AMTIntegrationFeature).FromProperties(p, c.InstallSucceeded);
                else
                    product.Features.Add(p.FeatureName, PluginFeature.FromProperties(p, c.InstallSucceeded));
            }

            Assert.Equal("rcs.example.com", scs.RCSServerAddress);
            Assert.Equal("ABC", c.SCCM.SiteCode);
            var amt = (IFeatureEx)product.Features[AMTIntegrationFeature.Name];
            // Features saved for install come back as Preserve with their RCS state and chosen
            // modes, since the settings record a successful install.
            Assert.Equal(InstallerTask.Preserve, amt.Task);
            Assert.True(amt.RCSIntegration && amt.InstalledWithRCSIntegration);
            Assert.Equal(new[] { "DISCOVER", "CONFIGURE" }, amt.PossibleModes.Where(m => m.Value).Select(m => m.Name));
            Assert.Equal(InstallerTask.Preserve, product.Features[SCSFrameworkFeature.Name].Task);
            Assert.Equal(InstallerTask.Preserve, product.Features["Test Plug-in"].Task);
        }

        [Theory]
        [InlineData(null)]
        [InlineData(@"SOFTWARE\Intel\Other")]
        [InlineData(@"SOFTWARE\Intel\Intel(R) Setup and Configuration Software\Other")]
        public void SettingsReadBackFromTheRegistryAndDeleteRegKeyRemovesOnlyTheAddon(string other)
        {
            var product = new ACIProduct();
            if (other != null)
                Registry.LocalMachine.CreateSubKey(other).Close();
            // Saving with false and then deleting the settings file leaves the registry as the
            // only source for the read that follows.
            product.SaveSettings(false, Saved(), new SCCMInstallationProperties());
            File.Delete(ACIProduct.SettingsFileFullPath);

            Assert.Equal("rcs.example.com", product.GetSettingsContainer(new SCSProperties(), new SCCMInstallationProperties()).SCS.RCSServerAddress);

            product.DeleteRegKey();

            Assert.Null(product.GetSettingsContainer(new SCSProperties(), new SCCMInstallationProperties()));
            Assert.Null(Registry.LocalMachine.OpenSubKey(AddonKey));
            // With a sibling key present only the add-on key goes. When there is none, the
            // SOFTWARE\Intel key itself must be gone too.
            Assert.Equal(other != null, Registry.LocalMachine.OpenSubKey(other ?? @"SOFTWARE\Intel") != null);
        }
    }
}

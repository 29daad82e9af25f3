/*
 * Runs the add-on's action performer end to end against a SiteServer fixture. It installs Platform
 * Discovery, saves and rereads the settings, then removes everything and checks that no package
 * folder, settings file or registry key is left behind. It also checks that the Discovery import
 * test follows whether one inventory class exists on the site.
 */
using System.IO;
using System.Management;
using Intel.SCS.ACIWizard.Model;
using Microsoft.Win32;
using SCCMConfig.Actions;
using SCCMConfig.Domain;
using SCCMConfig.Tests;
using Xunit;

namespace ACIWizard.Tests
{
    public class ProgressTests
    {
        [Fact]
        public void SettingsReadBackInstalledAfterDoWorkAndNothingIsLeftAfterAFullRemoval()
        {
            SiteServer.PutMofcompOnPath();
            using (var site = new SiteServer())
            {
                // The finally block clears the settings file and the SOFTWARE\Intel tree even when
                // an assert fails. Passing false to DeleteSubKeyTree keeps it from throwing if the
                // tree is already gone.
                try
                {
                    var performer = new ActionPerformer();
                    performer.Detect();
                    var product = new ACIProduct();
                    performer.SCSProperties.SCCMPackageFolderPath = SiteServer.Packages;
                    performer.SCSProperties.PlatformDiscovery.Task = FeatureProperties.FeatureTask.Install;
                    performer.SCSProperties.PlatformDiscovery.PathToSourceFiles = site.Folder.File("pd/PlatformDiscovery.exe");

                    Assert.True(performer.DoWork());
                    product.SaveSettings(true, performer.SCSProperties, performer.SCCMProperties);

                    // A fresh SCSProperties is filled from the saved settings. The removal pass
                    // below then runs on what was read back, not on the objects used to install.
                    var saved = new SCSProperties();
                    Assert.True(product.GetSettingsContainer(saved, new SCCMInstallationProperties()).InstallSucceeded);
                    Assert.True(saved.PlatformDiscovery.IsInstalled);

                    saved.PlatformDiscovery.Task = FeatureProperties.FeatureTask.Remove;
                    performer.SCSProperties = saved;
                    Assert.True(performer.DoWork());
                    product.DeleteRegKey();
                    File.Delete(ACIProduct.SettingsFileFullPath);

                    // After the removal and cleanup, the packages folder must have no subfolders,
                    // no settings must be readable, and the SOFTWARE\Intel key must be gone.
                    Assert.Empty(Directory.GetDirectories(SiteServer.Packages));
                    Assert.Null(product.GetSettingsContainer(new SCSProperties(), new SCCMInstallationProperties()));
                    Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Intel"));
                }
                finally
                {
                    File.Delete(ACIProduct.SettingsFileFullPath);
                    Registry.LocalMachine.OpenSubKey("SOFTWARE", true).DeleteSubKeyTree("Intel", false);
                }
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DiscoveryImportCheckFollowsTheInventoryClassOnTheSite(bool discovery)
        {
            using (var site = new SiteServer())
            {
                if (discovery)
                    Define(site, "SMS_G_System_Intel_Intel_SCS_Discovery_1_0", "Version");

                // The check must return true only when the Discovery inventory class has been
                // defined on the site.
                Assert.Equal(discovery, new ActionPerformer().Are2012SCSDiscoveryMOFimportedFromUI());
            }
        }

        /// <summary>
        /// Defines a class with one string property on the site's scope, with no instances.
        /// Defining the class alone is enough for the check above.
        /// </summary>
        private static void Define(SiteServer site, string className, string property)
        {
            var cls = new ManagementClass(site.Site, new ManagementPath(className), null);
            cls.Properties.Add(property, CimType.String, false);
            cls.Put();
        }
    }
}

/*
 * Runs ActionPerformer end to end against a SiteServer, which sets up site ABC in the registry, in
 * WMI and in a temporary folder. Each test builds its SiteServer in a using block, so Dispose
 * removes the WMI classes, registry keys and package folders afterwards. Detect has to run before
 * DoWork or before any property is read, because it fills SCCMProperties. Removal follows a fixed
 * order: freeze the current SCSProperties, thaw them into a new object, mark every feature Remove,
 * then call DoWork again. Names and Single query the site scope to check what was created or
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using RalleNix.Utils;
using SCCMConfig.Actions;
using SCCMConfig.Actions.Batch_Files;
using SCCMConfig.Domain;
using SCSWMI;
using Xunit;

namespace SCCMConfig.Tests
{
    public class ActionPerformerTests
    {
        [Fact]
        public void DetectReadsTheSiteServer()
        {
            using (var site = new SiteServer())
            {
                var performer = new ActionPerformer();
                performer.Detect();

                var sccm = performer.SCCMProperties;
                // The expected values mirror what SiteServer writes: the folder and amd64 platform
                // under the component server key, an SMS_Site with code ABC, version
                // 5.00.7804.1000 and Type 2, and two SMS_SystemResourceList roles.
                Assert.Equal(site.Folder.Path, sccm.InstallationFolder);
                Assert.Equal(Path.Combine(site.Folder.Path, @"inboxes\clifiles.src\hinv"), sccm.MOFfolder);
                Assert.Equal(Architecture.x64, sccm.Architecture);
                Assert.Equal("ABC", sccm.SiteCode);
                Assert.Equal(Environment.MachineName, sccm.ServerName);
                Assert.True(sccm.Is2012);
                Assert.Equal(new[] { "SMS Distribution Point", "SMS Management Point" }, sccm.Capabilities);
                Assert.Equal(SCCM2012SiteType.Primary, sccm.SiteType);
                Assert.False(sccm.HasCAS);
            }
        }

        /// <summary>
        /// Each case leaves out one prerequisite. (false, true) skips the registry key and (true,
        /// false) skips bin/x64/compmgr.exe, and either one must make Detect fail.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void DetectFailsWithoutTheComponentServerKeysOrTheInstallation(bool registered, bool installed)
        {
            using (new SiteServer(registered, installed))
            {
                // ThrowsAny accepts any exception type, so the test only requires that Detect
                // fails, not how it fails.
                Assert.ThrowsAny<Exception>(() => new ActionPerformer().Detect());
            }
        }

        [Fact]
        public void DoWorkInstallsAndThenRemovesTheFeatures()
        {
            // The mofcomp directory has to be on PATH before DoWork processes configuration.mof.
            SiteServer.PutMofcompOnPath();
            using (var site = new SiteServer())
            {
                var performer = new ActionPerformer();
                performer.Detect();
                var scs = performer.SCSProperties;
                // Packages are written to the shared temporary Packages folder, which
                // SiteServer.Dispose deletes.
                scs.SCCMPackageFolderPath = SiteServer.Packages;
                // The password is given as a SecureString but is expected in plain text in
                // Configure.bat further down.
                scs.Plugins.Add(new PluginProperties("Intel AMT")
                {
                    Task = FeatureProperties.FeatureTask.Install, EnabledFeatureModes = { "CONFIGURE", "DISCOVER" }, FilesToCopy = new List<string> { "ACUConfig.exe" },
                    PathToSourceFiles = site.Folder.File("amt/ACUConfig.exe"), ProfileName = site.Folder.File("amt/profile.xml"),
                    ProfileEncryptionPassword = SecureStringUtilities.SecureString("secret")
                });
                // The inline ProfileXML is expected later as the -Value argument in
                // SCS-Configure.ps1.
                scs.Plugins.Add(new PluginProperties("Intel SSD Pro Series")
                {
                    Task = FeatureProperties.FeatureTask.Install, UUID = new Guid("0b93a9cb-64b1-43ed-bc33-e5b0b8692694"), EnabledFeatureModes = { "CONFIGURE" },
                    FilesToCopy = new List<string> { "ssd.msi" }, PathToSourceFiles = site.Folder.File("ssd/ssd.msi"), ProfileXML = "<profile/>"
                });
                scs.PlatformDiscovery.Task = FeatureProperties.FeatureTask.Install;
                scs.PlatformDiscovery.PathToSourceFiles = site.Folder.File("pd/PlatformDiscovery.exe");
                // The MOF path comes from MOFfolder and is read after each DoWork, to see the AMT
                // section added and then removed.
                var mof = Path.Combine(performer.SCCMProperties.MOFfolder, "configuration.mof");

                Assert.True(performer.DoWork());

                // The section header includes the entry assembly's version, so the expected text
                // depends on the process running the tests.
                Assert.Contains("//=== SCS Intel AMT extension start ver." + Assembly.GetEntryAssembly().GetName().Version + " ===", File.ReadAllText(mof));
                var amt = Path.Combine(SiteServer.Packages, "Intel AMT Actions");
                var configure = File.ReadAllText(Path.Combine(amt, "Configure.bat"));
                Assert.Contains("set MP=" + Environment.MachineName, configure);
                Assert.Contains("/DecryptionPassword \"secret\"", configure);
                Assert.Contains("for %%c in (0 1 2 25 32 40 101 108)", configure);
                // Both files land in "Intel AMT Actions": the executable from PathToSourceFiles
                // and the profile from ProfileName.
                Assert.True(File.Exists(Path.Combine(amt, "ACUConfig.exe")) && File.Exists(Path.Combine(amt, "profile.xml")));
                Assert.True(File.Exists(Path.Combine(SiteServer.Packages, "Platform Discovery", "DiscoverAll.bat")));
                Assert.True(File.Exists(Path.Combine(SiteServer.Packages, "Intel SSD Pro Series Installation", "ssd.msi")));
                Assert.Contains("-Value '<profile/>'", File.ReadAllText(Path.Combine(SiteServer.Packages, "Intel SSD Pro Series Actions", "SCS-Configure.ps1")));
                // Only FileActionsWorker runs again, with the SSD plugin switched to Upgrade, and
                // ssd.msi must still be in its installation folder afterwards.
                scs.Plugins[1].Task = FeatureProperties.FeatureTask.Upgrade;
                Assert.True(new FileActionsWorker().DoWork(performer.SCCMProperties, scs));
                Assert.True(File.Exists(Path.Combine(SiteServer.Packages, "Intel SSD Pro Series Installation", "ssd.msi")));

                // Names returns sorted values, so the expected array is in sorted order rather
                // than the order of creation.
                Assert.Equal(new[] { "Intel AMT: Actions", "Intel SCS: Platform Discovery", "Intel SSD Pro Series: Actions", "Intel SSD Pro Series: Installation" }, Names(site, "SMS_Package"));
                var sequence = Single(site, "select * from SMS_TaskSequencePackage where Name='Intel AMT: Configuration'");
                // The Sequence embedded object holds a Steps array, and Single requires exactly
                // one step in it.
                var step = ((ManagementBaseObject[])((ManagementBaseObject)sequence["Sequence"])["Steps"]).Single();
                Assert.StartsWith("Configure.bat \"." + Path.DirectorySeparatorChar + "profile.xml\" \"SCCM2012\"", (string)step["CommandLine"]);
                var notConfigured = Single(site, "select * from SMS_Collection where Name='Intel AMT: Not Configured'");
                Assert.Single((ManagementBaseObject[])notConfigured["CollectionRules"]);
                var advertisement = Single(site, "select * from SMS_Advertisement where AdvertisementName='Intel AMT: Configuration'");
                // The advertisement must link the "Not Configured" collection to the task sequence
                // package by their IDs.
                Assert.Equal(notConfigured["CollectionID"], advertisement["CollectionID"]);
                Assert.Equal(sequence["PackageID"], advertisement["PackageID"]);

                var removal = new SCSProperties();
                // A thaw brings features back as Preserve, as SettingsTests shows, so the next
                // line sets Remove on every plugin and on PlatformDiscovery.
                SCSAssistor.Thaw(removal, performer.SCCMProperties, SCSAssistor.Freeze(true, scs, performer.SCCMProperties));
                removal.Plugins.Concat<FeatureProperties>(new[] { removal.PlatformDiscovery }).ToList().ForEach(x => x.Task = FeatureProperties.FeatureTask.Remove);
                performer.SCSProperties = removal;

                Assert.True(performer.DoWork());

                Assert.DoesNotContain("Intel AMT extension", File.ReadAllText(mof));
                // Removal must empty Packages of subfolders, while the Packages folder itself
                // remains.
                Assert.Empty(Directory.GetDirectories(SiteServer.Packages));
                Assert.Empty(Names(site, "SMS_Package").Concat(Names(site, "SMS_TaskSequencePackage")).Concat(Names(site, "SMS_Advertisement", "AdvertisementName")));
                // Only the All Systems collection created by SiteServer may be left.
                Assert.Equal(new[] { "All Systems" }, Names(site, "SMS_Collection"));
            }
        }

        [Fact]
        public void HardwareInventoryCollectionQueriesEachClientAloneAndReportsAreDeletedByTheirIDs()
        {
            using (var site = new SiteServer())
            {
                var performer = new ActionPerformer();
                performer.Detect();
                // The log gets one collection evaluator line in the format the parser reads.
                site.Folder.File(@"Logs/colleval.log", "Refreshing $$<SMS_COLLECTION_EVALUATOR><Mon Jan 05 10:00:00.000 2015 Pacific Standard Time><thread=10 (0xA)>");
                // The SMS_Client class on client1 is put here and deleted in the finally block
                // even when an assertion fails.
                var client = new ManagementClass(new ManagementScope(@"\\client1\root\ccm"), new ManagementPath("SMS_Client"), null);
                client.Put();
                // Name and IPAddresses both equal client1, which matches the OR query checked
                // below.
                SiteServer.Add(site.Site, "SMS_R_System", "Name", "client1", "IPAddresses", new[] { "client1" });
                SiteServer.Add(site.Site, "SMS_Report", "ReportID", 7u, "Name", "Intel: report A");
                SiteServer.Add(site.Site, "SMS_Report", "ReportID", 8u, "Name", "Intel: report B");
                SiteServer.Add(site.Site, "SMS_ReportDashboard", "DashboardID", 3u, "Name", "Intel SCS Discovery");
                var actions = new WQLActions2012(performer.SCCMProperties, new SCSProperties());
                try
                {
                    // Each call is expected to throw. Two calls check that a repeat still leaves a
                    // single query rule, because Single at the next statement fails if two rules
                    // exist.
                    for (int i = 0; i < 2; i++)
                        Assert.ThrowsAny<Exception>(() => actions.EnforceImmediateHardwareInventory(null, null));
                }
                finally
                {
                    client.Delete();
                }
                var rule = ((ManagementBaseObject[])Single(site, "select * from SMS_Collection where Name='Intel SCS SCCM extention temporary collection'")["CollectionRules"]).Single();
                Assert.Equal("select * from SMS_R_System Where Name='client1' OR IPAddresses='client1'", rule["QueryExpression"]);

                // The report IDs are given as int while the stored ReportID is uint 7, and only
                // report 7 may go, leaving report B.
                actions.DeleteReports(new List<int> { 7 });
                actions.DeleteDashboard(3);

                Assert.Equal(new[] { "Intel: report B" }, Names(site, "SMS_Report"));
                Assert.Empty(Names(site, "SMS_ReportDashboard"));
            }
        }

        /// <summary>
        /// Reads one string property from every instance of a class in the site scope and sorts the
        /// values, so checks don't depend on WMI enumeration order. nameProperty covers classes
        /// such as SMS_Advertisement, whose name property is AdvertisementName.
        /// </summary>
        private static string[] Names(SiteServer site, string className, string nameProperty = "Name")
        {
            return new ManagementObjectSearcher(site.Site, new ObjectQuery("select * from " + className)).Get().Cast<ManagementBaseObject>()
                .Select(x => (string)x[nameProperty]).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Throws unless the WQL query matches exactly one object.
        /// </summary>
        private static ManagementBaseObject Single(SiteServer site, string query)
        {
            return new ManagementObjectSearcher(site.Site, new ObjectQuery(query)).Get().Cast<ManagementBaseObject>().Single();
        }
    }
}

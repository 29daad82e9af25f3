/*
 * Tests the domain objects with no WMI site. It covers the Freeze/Thaw round trip of
 * SCSProperties, the command lists FeatureProperties build from feature, modes, RCS and removal,
 * and SCCMLogParser's check of colleval.log for a recent SQL error, both before and after the log
 * file is removed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SCCMConfig.DAL;
using SCCMConfig.Domain;
using Xunit;

namespace SCCMConfig.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FreezeThenThawPreservesFeaturesWithRewrittenPaths()
        {
            using (var site = new TempFolder())
            {
                var source = site.File("source/ACUConfig.exe");
                var profile = site.File("source/profile.xml");
                // The "Plug Installation" folder exists during the thaw, which resolves the Plug
                // plugin's paths to it. Packages is deleted only after the thaw.
                var plugFolder = Directory.CreateDirectory(Path.Combine(SiteServer.Packages, "Plug Installation")).FullName;
                var scs = new SCSProperties { SCCMPackageFolderPath = SiteServer.Packages };
                // RCSIntegration is true so that InstalledWithRCSIntegration can be checked after
                // the thaw.
                scs.Plugins.Add(new PluginProperties("Intel AMT") { Task = FeatureProperties.FeatureTask.Install, EnabledFeatureModes = { "CONFIGURE" }, PathToSourceFiles = source, ProfileName = profile, RCSIntegration = true });
                // Plug points at the source directory rather than at a file.
                scs.Plugins.Add(new PluginProperties("Plug") { Task = FeatureProperties.FeatureTask.Install, PathToSourceFiles = Path.GetDirectoryName(source), ProfileName = profile });
                scs.PlatformDiscovery.Task = FeatureProperties.FeatureTask.Remove;
                scs.PlatformDiscovery.PathToSourceFiles = source;
                scs.Framework.FeatureVersion = new Version(3, 2);

                // Freeze gets site code ABC and Thaw gets empty installation properties, so the
                // ABC on the returned container must come from the frozen XML.
                var xml = SCSAssistor.Freeze(true, scs, new SCCMInstallationProperties { SiteCode = "ABC" });
                var thawed = new SCSProperties();
                var container = SCSAssistor.Thaw(thawed, new SCCMInstallationProperties(), xml);
                Directory.Delete(SiteServer.Packages, true);

                var amt = thawed.Plugins[0];
                var amtFolder = Path.Combine(SiteServer.Packages, "Intel AMT Actions");
                // Thawed features come back as Preserve and installed, with paths rewritten to the
                // feature's package folder under the original file names. For AMT that is "Intel
                // AMT Actions"\ACUConfig.exe.
                Assert.Equal(FeatureProperties.FeatureTask.Preserve, amt.Task);
                Assert.True(amt.IsInstalled && amt.InstalledWithRCSIntegration);
                Assert.Equal(Path.Combine(amtFolder, "ACUConfig.exe"), amt.PathToSourceFiles);
                Assert.Equal(Path.Combine(amtFolder, "profile.xml"), amt.ProfileName);
                Assert.Equal(plugFolder, thawed.Plugins[1].PathToSourceFiles);
                Assert.Equal(Path.Combine(plugFolder, "profile.xml"), thawed.Plugins[1].ProfileName);
                Assert.Equal(new Version(3, 2), thawed.Framework.FeatureVersion);
                // A feature frozen as Remove comes back Preserve, not installed, with an empty
                // path.
                Assert.Equal(FeatureProperties.FeatureTask.Preserve, thawed.PlatformDiscovery.Task);
                Assert.False(thawed.PlatformDiscovery.IsInstalled);
                Assert.Equal("", thawed.PlatformDiscovery.PathToSourceFiles);
                Assert.Equal(new Version(2, 1, 0, 0), thawed.SettingVersion);
                Assert.Equal("ABC", container.SCCM.SiteCode);
            }
        }

        [Theory]
        [InlineData("Intel AMT", "CONFIGURE,GENERIC", false, false, "Configure.bat")]
        [InlineData("Intel AMT", "CONFIGURE,GENERIC", true, false, "Remote_Configure.bat|Move_To_ACM.bat")]
        [InlineData("Intel AMT", "MAINTENANCE", false, true, "Maintenance.bat|Configure.bat|Discover.bat|Maintenance.bat|Unconfigure.bat")]
        [InlineData("Solutions Framework", "", false, false, "\"msiexec.exe\" /i \"sf.msi\"  /qn")]
        [InlineData("Intel SSD Pro Series", "CONFIGURE", true, false, "\"Powershell.exe\" -executionpolicy unrestricted -NonInteractive -File \".\\SCS-Configure.ps1\"|\"msiexec.exe\" /i \"sf.msi\"  /qn")]
        public void FeatureCommandsFollowModesRcsAndRemoval(string feature, string modes, bool rcs, bool toRemove, string batchFiles)
        {
            // "Solutions Framework" needs a FrameworkProperties, and every other name gets a
            // PluginProperties.
            FeatureProperties fp = feature == "Solutions Framework" ? (FeatureProperties)new FrameworkProperties() : new PluginProperties(feature);
            // Only the file name sf.msi appears in the expected msiexec commands.
            fp.PathToSourceFiles = "/src/sf.msi";
            // RemoveEmptyEntries turns the empty modes string into an empty list.
            fp.EnabledFeatureModes = modes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            fp.RCSIntegration = fp.InstalledWithRCSIntegration = rcs;

            // Removal uses InstalledCommandsProperties and otherwise AllCommandsProperties. For
            // example, AMT with MAINTENANCE on removal gives five batch files, with
            // Maintenance.bat listed twice.
            var commands = toRemove ? fp.InstalledCommandsProperties : fp.AllCommandsProperties;

            Assert.Equal(batchFiles, string.Join("|", commands.Select(x => x.BatchFilePath)));
        }

        /// <summary>
        /// -1 adds no error line. (0, 60) puts the error last, so it is within 200 lines and
        /// counts. (250, 60) is outside both windows, so there is no error. (250, 2) is too far
        /// back in lines but recent in time, so it counts.
        /// </summary>
        [Theory]
        [InlineData(-1, 0, true)]
        [InlineData(0, 60, false)]
        [InlineData(250, 60, true)]
        [InlineData(250, 2, false)]
        public void CollEvalSqlErrorCountsWithinLast200LinesOrFiveMinutes(int linesAfterError, int minutesBeforeLatest, bool noError)
        {
            var latest = new DateTime(2015, 1, 5, 10, 0, 0);
            // The invariant culture keeps day and month names in the format the parser expects,
            // whatever the machine's locale.
            Func<string, DateTime, string> line = (text, at) => text + " $$<SMS_COLLECTION_EVALUATOR><" + at.ToString("ddd MMM dd HH:mm:ss.fff yyyy", System.Globalization.CultureInfo.InvariantCulture) + " Pacific Standard Time><thread=10 (0xA)>";
            var log = Enumerable.Range(0, 300).Select(x => line("Refreshing collection", latest)).ToList();
            if (linesAfterError >= 0)
                log.Insert(log.Count - linesAfterError, line("CCollectionSource_SQL::RefreshResults - could not execute SQL cmd", latest.AddMinutes(-minutesBeforeLatest)));
            using (var folder = new TempFolder())
            {
                var path = folder.File("colleval.log");
                File.WriteAllLines(path, log);

                var parser = new SCCMLogParser(path);
                Assert.Equal(noError, parser.VerifyCollEvalLogNoError(latest));

                // Once the file is deleted, UpdateLog may throw IOException, which is swallowed.
                // The same result must hold afterwards.
                File.Delete(path);
                var update = new Thread(() => { try { parser.UpdateLog(); } catch (IOException) { } });
                update.Start();
                update.Join();
                Assert.Equal(noError, parser.VerifyCollEvalLogNoError(latest));
            }
        }
    }
}

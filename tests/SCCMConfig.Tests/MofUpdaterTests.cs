/*
 * Tests MOFUpdater2012 against configuration.mof files in temporary folders or against a
 * SiteServer. One test reads the AMT section version from several MOF texts, another imports
 * inventory classes through WMI. The third checks that a failing mofcomp run leaves the MOF
 * unchanged and keeps a .SCS.bak copy beside it.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using SCCMConfig.Actions.MofUpdater;
using SCCMConfig.Domain;
using Xunit;

namespace SCCMConfig.Tests
{
    public class MofUpdaterTests
    {
        /// <summary>
        /// No marker gives 0.0 and a generic SCS start marker gives its version. The Intel AMT
        /// start marker gives a four-part version, and an end marker with no start gives null.
        /// </summary>
        [Theory]
        [InlineData("// no extension\r\n", "0.0")]
        [InlineData("//===SCS extension start ver.1.5 ===\r\nclass A\r\n{\r\n};\r\n//====SCS extension end ====\r\n", "1.5")]
        [InlineData("//=== SCS Intel AMT extension start ver.2.1.0.0 ===\r\n//==== SCS Intel AMT extension end ====\r\n", "2.1.0.0")]
        [InlineData("//==== SCS Intel AMT extension end ====\r\n", null)]
        public void AmtMofVersionIsReadFromTheSection(string configurationMof, string version)
        {
            using (var hinv = new TempFolder())
            {
                hinv.File("configuration.mof", configurationMof);

                var updater = new MOFUpdater2012(new SCSProperties(), new SCCMInstallationProperties { MOFfolder = hinv.Path });

                // The ?. operator turns a null version into a null string, so the last case
                // compares null with null.
                Assert.Equal(version, updater.AMTMofVersion?.ToString());
            }
        }

        [Fact]
        public void EveryInventoryClassIsImportedIntoTheNamespaceOfItsPragma()
        {
            using (var site = new SiteServer())
            {
                // Both classes are declared with no properties in the site scope before the import
                // runs.
                foreach (var name in new[] { "SMS_InventoryClass", "SMS_InventoryClassProperty" })
                    new ManagementClass(site.Site, new ManagementPath(name), null).Put();

                Assert.True(new MOFUpdater2012(new SCSProperties(), new SCCMInstallationProperties()).AddHIClassesThroughWMI());

                var namespaces = new ManagementObjectSearcher(site.Site, new ObjectQuery("select * from SMS_InventoryClass")).Get().Cast<ManagementBaseObject>().Select(x => (string)x["Namespace"]).ToList();
                Assert.True(namespaces.Count > 1);
                // The expected namespace is the escaped form, with doubled backslashes.
                Assert.All(namespaces, x => Assert.Equal(@"\\\\.\\root\\cimv2\\SMS", x));
            }
        }

        [Fact]
        public void FailedMofcompRestoresTheMofFromItsBackupAndReportsIt()
        {
            SiteServer.PutMofcompOnPath();
            using (var hinv = new TempFolder())
            {
                // The class is left unclosed ahead of the extension section, so mofcomp rejects
                // the file.
                var broken = "class Broken\r\n{\r\n" + SiteServer.SccmExtensionSection;
                var mof = hinv.File("configuration.mof", broken);
                var scs = new SCSProperties();
                scs.Plugins.Add(new PluginProperties("Intel AMT") { Task = FeatureProperties.FeatureTask.Install });

                var error = Assert.ThrowsAny<Exception>(() => new MOFUpdater2012(scs, new SCCMInstallationProperties { MOFfolder = hinv.Path }).DoWork());

                // The message has to carry both mofcomp's exit code and its output text.
                Assert.Contains("exit code 3", error.Message);
                Assert.Contains("syntax error", error.Message);
                // The MOF must match the broken input exactly, and the backup must also exist.
                Assert.Equal(broken, File.ReadAllText(mof));
                Assert.True(File.Exists(mof + ".SCS.bak"));
            }
        }
    }
}

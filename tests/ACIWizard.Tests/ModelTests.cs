/*
 * Tests the wizard's model layer against real files. It reads a plug-in feature from an MSI's
 * Property table and finds installed features from a package folder layout. It also round-trips an
 * encrypted profile with its password. MSI files are built on the fly by running the external
 * msibuild tool, so these tests need that tool on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Intel.SCS.ACIWizard.Model.BLL;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using SCCMConfig.Actions.SCCM_DB_WQL;
using SCSWizardLogic.Utils;
using Xunit;

namespace ACIWizard.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temp folder, which
    /// Dispose removes.
    /// </summary>
    public class ModelTests : IDisposable
    {
        private const string UpgradeCode = "{8E7D6C5B-1A2B-4C3D-9E8F-0123456789AB}";
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "aciwizard-" + Guid.NewGuid().ToString("N"));

        public ModelTests()
        {
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            Directory.Delete(_temp, true);
        }

        /// <summary>
        /// Writes a Property table in the Windows Installer text archive format: a row of column
        /// names, a row of column types, then the table name with its key column. Each "Name=Value"
        /// argument becomes a tab-separated row. msibuild then imports the table into plugin.msi
        /// under the given subfolder, and the method waits for it to exit before returning the
        /// path.
        /// </summary>
        private string Msi(string folder, params string[] properties)
        {
            string dir = Path.Combine(_temp, folder);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(_temp, "Property.idt"), "Property\tValue\r\ns72\tl0\r\nProperty\tProperty\r\n" + string.Concat(properties.Select(p => p.Replace('=', '\t') + "\r\n")));
            string msi = Path.Combine(dir, "plugin.msi");
            var msibuild = Process.Start(new ProcessStartInfo("msibuild", string.Format("\"{0}\" -i \"{1}\"", msi, Path.Combine(_temp, "Property.idt"))) { UseShellExecute = false });
            msibuild.WaitForExit();
            return msi;
        }

        /// <summary>
        /// Copies the text into a SecureString one character at a time.
        /// </summary>
        private static SecureString Secure(string text)
        {
            var s = new SecureString();
            text.ToList().ForEach(s.AppendChar);
            return s;
        }

        [Fact]
        public void PluginFeatureComesFromTheMsiProperties()
        {
            var plugin = new PluginFeature(Msi("p", "ProductName=Intel(R) Test Plug-in", "UpgradeCode=" + UpgradeCode, "ProductVersion=1.0"));

            // The "(R)" in the product name is expected to be stripped from the feature name, and
            // the UUID is expected to come from the UpgradeCode.
            Assert.Equal("Intel Test Plug-in", plugin.FeatureName);
            Assert.Equal(new Guid(UpgradeCode), plugin.FeatureProperties.UUID);
        }

        [Theory]
        [InlineData(false, "An invalid Intel MSI file was supplied.")]
        [InlineData(true, "MSI UpgradeCode property couldn't be found")]
        public void PluginFeatureRejectsABadMsi(bool isMsi, string error)
        {
            // One case is a plain text file posing as an MSI, and the other is a real MSI with no
            // UpgradeCode. Each must fail with its own message prefix.
            string file = isMsi ? Msi("p", "ProductName=No Upgrade Code") : Path.Combine(_temp, "plugin.msi");
            if (!isMsi)
                File.WriteAllText(file, "not an installer database");

            Assert.StartsWith(error, Assert.ThrowsAny<Exception>(() => new PluginFeature(file)).Message);
        }

        [Fact]
        public void InstallationIdentifierByFilesFindsTheFeaturesInThePackageFolder()
        {
            // Windows paths ignore case; the identifier lowers them, so the layout is made in lower case here.
            Func<string, string> folder = name => Directory.CreateDirectory(Path.Combine(_temp, name.ToLowerInvariant())).FullName;
            // Each feature is marked by a folder under the package root, most with a file in it.
            // The framework folder is left empty, and the plug-in is given an actions folder plus
            // an installation folder holding its MSI.
            File.WriteAllText(Path.Combine(folder(AMTCommands20.Package.FolderPath), "ACUConfig.exe"), "");
            File.WriteAllText(Path.Combine(folder("Intel AMT Actions"), "Discover.bat"), "");
            File.WriteAllText(Path.Combine(folder(PlatformDiscoveryCommand20.Package.FolderPath), "PlatformDiscovery.exe"), "");
            folder(FrameworkCommand20.Package.FolderPath);
            folder("test plug-in actions");
            Msi("test plug-in installation", "ProductName=Test Plug-in", "UpgradeCode=" + UpgradeCode);

            var found = new InstallationIdentifierByFiles(_temp).GetInstalledFeatures();

            // The expected order is AMT, Platform Discovery, then the plug-in. The empty framework
            // folder must not be reported.
            Assert.Equal(new[] { AMTIntegrationFeature.Name, PlatformDiscoveryFeature.Name, "Test Plug-in" }, found.Select(f => f.FeatureName));
            Assert.True(found.All(f => f.IsInstalled && File.Exists(f.PathToFile)));
        }

        [Fact]
        public void EncryptedProfileDecryptsOnlyWithItsPassword()
        {
            string file = Path.Combine(_temp, "profile.xml");
            // The profile is encrypted with one password and written to disk, then read back with
            // the same password and with a wrong one.
            File.WriteAllBytes(file, SCSEncryption.encrypt(Secure("P@ssw0rd"), Encoding.UTF8.GetBytes("<Profile />"), CryptoAction.ActionEncrypt));

            Assert.Equal("<Profile />", Encoding.UTF8.GetString(SCSEncryption.ReadTextFromEncryptedFile(file, Secure("P@ssw0rd"))));
            // ThrowsAny also accepts subclasses of CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => SCSEncryption.ReadTextFromEncryptedFile(file, Secure("wrong")));
        }
    }
}

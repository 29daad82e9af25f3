/*
 * Builds and removes the site environment that ActionPerformer and the updaters read. It has a
 * temporary installation folder with configuration.mof, component server keys under HKLM
 * SOFTWARE\Microsoft\SMS, and WMI classes and instances in root\SMS and root\SMS\Site_ABC. The
 * constructor flags let a test leave out the registry keys or compmgr.exe. Dispose deletes every
 * class the meta_class query returns in both scopes, the whole SMS registry tree, the temporary
 * folder and the shared Packages folder. Since Packages and the registry tree are shared, only one
 * instance should be alive at a time.
 */
using System;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace SCCMConfig.Tests
{
    // A 2012 primary site ABC on this machine: its installation folder, component server keys and SMS provider classes.
    public sealed class SiteServer : IDisposable
    {
        /// <summary>
        /// A fixed path shared by every test and deleted by Dispose.
        /// </summary>
        public static readonly string Packages = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sccmconfig-packages");
        /// <summary>
        /// An empty extension section, written into each site's configuration.mof and reused to
        /// build MOF text in MofUpdaterTests.
        /// </summary>
        public const string SccmExtensionSection = "//========================\r\n// Added extensions start\r\n//========================\r\n\r\n//========================\r\n// Added extensions end\r\n//========================\r\n";
        private const string Sms = @"SOFTWARE\Microsoft\SMS";

        public readonly TempFolder Folder = new TempFolder();
        public readonly ManagementScope Site = new ManagementScope(@"\\.\root\SMS\Site_ABC");
        private readonly ManagementScope _Provider = new ManagementScope(@"\\.\root\SMS");

        /// <summary>
        /// installed false leaves out compmgr.exe and registered false leaves out the component
        /// server key. The MOF and the WMI data are always created.
        /// </summary>
        public SiteServer(bool registered = true, bool installed = true)
        {
            if (installed)
                Folder.File(@"bin/x64/compmgr.exe");
            Folder.File(@"inboxes\clifiles.src\hinv/configuration.mof", "// site classes\r\n" + SccmExtensionSection);
            if (registered)
            {
                using (var server = Registry.LocalMachine.CreateSubKey(Sms + @"\Components\SMS_SITE_COMPONENT_MANAGER\Component Servers\" + Environment.MachineName + ".example.com"))
                {
                    server.SetValue("Installation Directory", Folder.Path);
                    server.SetValue("Platform", "amd64");
                    // Each subkey is created empty and its handle is closed straight away.
                    server.CreateSubKey(@"Components\SMS_EXECUTIVE").Close();
                    server.CreateSubKey(@"Components\SMS_MP_CONTROL_MANAGER").Close();
                }
            }
            Add(_Provider, "SMS_ProviderLocation", "SiteCode", "ABC", "Machine", Environment.MachineName);
            Add(Site, "SMS_Site", "SiteCode", "ABC", "Version", "5.00.7804.1000", "Type", 2);
            Add(Site, "SMS_SystemResourceList", "RoleName", "SMS Distribution Point", "NALPath", @"[""Display=\\SERVER\""]MSWNET:[""SMS_SITE=ABC""]\\SERVER\", "SiteCode", "ABC");
            Add(Site, "SMS_SystemResourceList", "RoleName", "SMS Management Point", "SiteCode", "ABC");
            // Classes that need a key or an array property go through Define before any Add, and
            // Add alone puts a class with no declared properties.
            Define("SMS_Collection", "CollectionID", CimType.String, "CollectionRules");
            Add(Site, "SMS_Collection", "CollectionID", "SMS00001", "Name", "All Systems");
            Define("SMS_Package", "PackageID", CimType.String);
            Define("SMS_TaskSequencePackage", "PackageID", CimType.String);
            Define("SMS_Advertisement", "AdvertisementID", CimType.String);
            Define("SMS_TaskSequence", null, CimType.None, "Steps");
            // Embedded object classes are defined with no key and no properties.
            foreach (var embedded in new[] { "SMS_DistributionPoint", "SMS_CollectionRuleQuery", "SMS_TaskSequence_RunCommandLineAction", "SMS_ST_RecurInterval", "SMS_ST_NonRecurring" })
                Define(embedded, null, CimType.None);
        }

        /// <summary>
        /// Walks up from the test assembly's folder until one contains stubs/mofcomp, then puts
        /// that directory in front of PATH using a ":" separator. If the root is passed without a
        /// match, GetDirectoryName returns null and Path.Combine throws. Every call prepends the
        /// directory again.
        /// </summary>
        public static void PutMofcompOnPath()
        {
            var dir = System.IO.Path.GetDirectoryName(typeof(SiteServer).Assembly.Location);
            while (!Directory.Exists(System.IO.Path.Combine(dir, "stubs", "mofcomp")))
                dir = System.IO.Path.GetDirectoryName(dir);
            Environment.SetEnvironmentVariable("PATH", System.IO.Path.Combine(dir, "stubs", "mofcomp") + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Declares an optional key property with the key qualifier, and an optional array of
        /// embedded objects.
        /// </summary>
        private void Define(string className, string key, CimType keyType, string array = null)
        {
            var cls = new ManagementClass(Site, new ManagementPath(className), null);
            if (key != null)
            {
                cls.Properties.Add(key, keyType, false);
                cls.Properties[key].Qualifiers.Add("key", true);
            }
            if (array != null)
                cls.Properties.Add(array, CimType.Object, true);
            cls.Put();
        }

        /// <summary>
        /// Puts the class and then one instance set from name/value pairs. An odd number of values
        /// throws IndexOutOfRangeException on the last name.
        /// </summary>
        internal static void Add(ManagementScope scope, string className, params object[] values)
        {
            var cls = new ManagementClass(scope, new ManagementPath(className), null);
            cls.Put();
            var instance = new ManagementClass(scope, new ManagementPath(className), null).CreateInstance();
            for (int i = 0; i < values.Length; i += 2)
                instance[(string)values[i]] = values[i + 1];
            instance.Put();
        }

        public void Dispose()
        {
            foreach (var scope in new[] { Site, _Provider })
                foreach (ManagementClass cls in new ManagementObjectSearcher(scope, new ObjectQuery("select * from meta_class")).Get())
                    cls.Delete();
            Registry.LocalMachine.DeleteSubKeyTree(Sms, false);
            Folder.Dispose();
            if (Directory.Exists(Packages))
                Directory.Delete(Packages, true);
        }
    }
}

/*
 * Tests the SCCM and RCS WMI data-access classes against classes and instances seeded through the
 * System.Management API into the process-wide WMI store. Seeding defines each class with Put and
 * adds instances whose undeclared properties join the class. Every seeded class is recorded so
 * that Dispose can delete it with its instances. That cleanup also drops any host left with no
 * classes, so each test starts from an empty store.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using SCSWMI;
using Xunit;

namespace Libraries.Tests
{
    public class WmiDalTests : IDisposable
    {
        private const string AmtGuid = "a5e80b51-5429-4904-b412-589470884e97";
        /// <summary>
        /// A set, so a class defined more than once is deleted only once. Deleting a class that is
        /// already gone throws NotFound.
        /// </summary>
        private readonly HashSet<KeyValuePair<string, string>> _Seeded = new HashSet<KeyValuePair<string, string>>();

        /// <summary>
        /// Put defines or redefines the class on the scope. The listed properties are declared as
        /// strings, and others can still join later from instance values.
        /// </summary>
        private ManagementClass Define(string scopePath, string className, params string[] properties)
        {
            _Seeded.Add(new KeyValuePair<string, string>(scopePath, className));
            var cls = new ManagementClass(new ManagementScope(scopePath), new ManagementPath(className), null);
            foreach (string property in properties)
                cls.Properties.Add(property, CimType.String, false);
            cls.Put();
            return cls;
        }

        /// <summary>
        /// The values alternate between a name and its value. For example ("SiteCode", "ABC",
        /// "Machine", "SITESRV") sets two properties on one new instance.
        /// </summary>
        private void Add(string scopePath, string className, params object[] values)
        {
            ManagementObject instance = Define(scopePath, className).CreateInstance();
            for (int i = 0; i < values.Length; i += 2)
                instance[(string)values[i]] = values[i + 1];
            instance.Put();
        }

        [Theory]
        [InlineData("4.00.6487.2000", SCCM_Version.SCCM_2007, 1, false)]
        [InlineData("5.00.7804.1000", SCCM_Version.SCCM_2012, 4, true)]
        public void DetectsTheSiteServer(string version, SCCM_Version expected, int otherSiteType, bool hasCas)
        {
            // The provider location in root\SMS names the site code and server. The site namespace
            // then holds the local site, a second site and two server roles.
            Add(@"\\.\root\SMS", "SMS_ProviderLocation", "SiteCode", "ABC", "Machine", "SITESRV");
            Add(@"\\.\root\SMS\Site_ABC", "SMS_Site", "SiteCode", "ABC", "Version", version, "Type", 2);
            Add(@"\\.\root\SMS\Site_ABC", "SMS_Site", "SiteCode", "XYZ", "Version", version, "Type", otherSiteType);
            Add(@"\\.\root\SMS\Site_ABC", "SMS_SystemResourceList", "RoleName", "SMS Distribution Point");
            Add(@"\\.\root\SMS\Site_ABC", "SMS_SystemResourceList", "RoleName", "SMS Management Point");
            var dal = new WMI_SCCM_Server_DAL();

            Assert.Equal("ABC", dal.DetectLocalSCCMSiteCode());
            Assert.Equal("SITESRV", dal.ServerName);
            // The starting value is 2007, so the 2012 case also shows that the DAL overwrites it.
            var detected = SCCM_Version.SCCM_2007;
            Assert.True(dal.GetSCCMVersion(ref detected));
            Assert.Equal(expected, detected);
            Assert.Equal(new[] { "SMS Distribution Point", "SMS Management Point" }, dal.GetCapabilities());
            bool cas;
            // The expectations pair the other site's Type 4 with cas true and Type 1 with cas
            // false. The local site is Primary either way.
            Assert.Equal(SCCM2012SiteType.Primary, dal.GetSiteType("ABC", out cas));
            Assert.Equal(hasCas, cas);
        }

        /// <summary>
        /// Level 0 seeds no AMT class and expects no import. Level 1 adds an instance with only
        /// ResourceID and expects 1.0. Level 2 declares LastSyncClock too and expects 2.0. Level 3
        /// adds the key-lengths class and expects 2.1.
        /// </summary>
        [Theory]
        [InlineData(0, false, null)]
        [InlineData(1, true, "1.0")]
        [InlineData(2, true, "2.0")]
        [InlineData(3, true, "2.1")]
        public void AmtMofImportVersion(int level, bool imported, string version)
        {
            const string site = @"\\.\root\SMS\Site_ABC";
            Add(@"\\.\root\SMS", "SMS_ProviderLocation", "SiteCode", "ABC", "Machine", "SITESRV");
            Add(site, "SMS_Site", "SiteCode", "ABC");
            if (level == 1)
                Add(site, "SMS_G_System_Intel_AMT_ConfigurationInfo", "ResourceID", 1);
            if (level >= 2)
                Define(site, "SMS_G_System_Intel_AMT_ConfigurationInfo", "ResourceID", "LastSyncClock");
            if (level == 3)
                Define(site, "SMS_G_System_Intel_AMT_ManageabilityInfo_Capabilities_SupportedCertificatesKeyLengths", "SupportedKeyLength");
            Version detected;

            Assert.Equal(imported, new WMI_SCCM_Server_DAL().Are2012AMTMOFimportedFromUI(out detected));
            if (imported)
                Assert.Equal(version, detected.ToString(2));
        }

        [Fact]
        public void ReadsTheRcsServer()
        {
            // Seeding on host rcs01 is what makes that host exist in the store.
            Add(@"\\rcs01\root\RCS", "RCS_Service", "Version", "11.1.0.75", "DatabaseMode", true);
            Add(@"\\rcs01\root\RCS", "RCS_Profile", "Name", "Office", "ProfileID", "7", "SolutionGUID", AmtGuid.ToUpperInvariant());
            Add(@"\\rcs01\root\RCS", "RCS_Profile", "Name", "Lab", "ProfileID", "8", "SolutionGUID", Guid.Empty.ToString());
            var rcs = new WMI_RCS_DAL("rcs01");

            Assert.Equal("11.1.0.75", rcs.GetVersion());
            Assert.True(rcs.GetDBMode());
            // The upper-case SolutionGUID still matches the lower-case GUID passed in. The Lab
            // profile with the empty GUID is left out.
            Assert.Equal(new Dictionary<string, string> { { "Office", "7" } }, rcs.GetRCSProfiles(AmtGuid));
            // No class was ever put for this host, so connecting to it throws the COMException for
            // an unavailable RPC server.
            Assert.Throws<COMException>(() => new WMI_RCS_DAL("no-rcs-here").GetVersion());
        }

        [Fact]
        public void FindsAMachineByName()
        {
            Add(@"\\.\root\SMS", "SMS_ProviderLocation", "SiteCode", "ABC", "Machine", "SITESRV");
            Add(@"\\.\root\SMS\Site_ABC", "SMS_R_System", "Name", "PC01", "ResourceID", 16777220, "NetbiosName", "PC01", "SMBIOSGUID", "G1",
                "IPAddresses", new[] { "10.0.0.5" }, "IPSubnets", new[] { "10.0.0.0" }, "MACAddresses", new[] { "00:11:22:33:44:55" });
            var dal = new WMI_SCCM_Server_DAL();

            // The lower-case name is expected to find the machine stored as PC01, and its
            // single-element MAC list is expected to give the MAC address. An unknown name gives
            // null.
            WMI_SCCM_Server_DAL.SccmSystem machine = dal.GetMachineFromSMS_R_System("pc01");
            Assert.Equal("16777220", machine.ResourceID);
            Assert.Equal("00:11:22:33:44:55", machine.MACAddress);
            Assert.Null(dal.GetMachineFromSMS_R_System("PC02"));
        }

        /// <summary>
        /// Deletes every class seeded by this test, with its instances.
        /// </summary>
        public void Dispose()
        {
            foreach (KeyValuePair<string, string> seeded in _Seeded)
                new ManagementClass(new ManagementScope(seeded.Key), new ManagementPath(seeded.Value), null).Delete();
        }
    }
}

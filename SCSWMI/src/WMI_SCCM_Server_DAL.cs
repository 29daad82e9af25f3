/*
 * Reads and changes a Configuration Manager site server over WMI, through scopes opened by a fresh
 * WMI_DAL for the same client address on every call. The site code is found lazily from
 * SMS_ProviderLocation in the SMS namespace, and most queries then run in the SMS\Site_<code>
 * namespace built from it. The methods check whether certain inventory classes exist in order to
 * infer an imported MOF version, and read the site version, site type and capabilities. Others
 * list clients that answer a client check, look up a system resource, and call site methods to
 * import machine entries and hardware inventory classes.
 */
namespace SCSWMI
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Management;
    using System.Net;
    using System.Reflection;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    public class WMI_SCCM_Server_DAL : WMI_DAL
    {
        /// <summary>
        /// Targets the local machine by name; the address is kept by the base class and used by
        /// ConnectToScope.
        /// </summary>
        public WMI_SCCM_Server_DAL() : base(Environment.MachineName)
        {
        }
        
        public WMI_SCCM_Server_DAL(String pServerAddress) : base(pServerAddress)
        {
        }

        /// <summary>
        /// Opens a new connection for each call, so no scope object is shared between queries.
        /// </summary>
        private ManagementScope ConnectToScope(string pNamespace) {
            return new WMI_DAL(_ClientAddress, "", null).Connect(pNamespace);
        }



        /// <summary>
        /// Reads only the first SMS_ProviderLocation row and also records its Machine value as
        /// ServerName. With no rows it returns an empty string and leaves ServerName unchanged.
        /// </summary>
        public string DetectLocalSCCMSiteCode()
        {
            string site = "";

            ManagementScope ms = ConnectToScope("SMS");
            string q = "select * from SMS_ProviderLocation";

            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
            ManagementObjectCollection moc = searcher.Get();
            foreach (ManagementObject mo in moc) {
                site = mo["SiteCode"].ToString();
                _ServerName = mo["Machine"].ToString();
                break;
            }
            return site;
        }
        
        /// <summary>
        /// Null until SiteCode is first read. An empty result from detection is cached as well, so
        /// detection runs at most once per instance.
        /// </summary>
        private string _SiteCode;
        public string SiteCode
        {
            get
            {
                // The first read runs a WMI query; every later read returns the cached value.
                return _SiteCode = _SiteCode ?? DetectLocalSCCMSiteCode();
            }
        }


        /// <summary>
        /// Stays empty until SiteCode has been read and detection found a provider row.
        /// </summary>
        private string _ServerName = string.Empty;
        public string ServerName
        {
            get
            {
                return _ServerName;
            }
        }

        /// <summary>
        /// Reading this can trigger site code detection. If no site code is found the namespace is
        /// just "SMS\Site_".
        /// </summary>
        public string SiteCodeNamespaceFULL
        {
            get
            {
                return "SMS\\Site_" + SiteCode;
            }
        }

        /// <summary>
        /// The collection is returned unenumerated, so any query errors reach the caller when it
        /// iterates.
        /// </summary>
        public ManagementObjectCollection Query(string wmiQuery)
        {
            ManagementScope msScope = ConnectToScope(SiteCodeNamespaceFULL);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(msScope, new ObjectQuery(wmiQuery));
            return searcher.Get();
        }
        /// <summary>
        /// ver starts as the executing assembly's version and keeps it both on the false path and
        /// on the 2.1 path. It is set to 2.0 or 1.0 only when the older layouts are detected.
        /// </summary>
        public bool Are2012AMTMOFimportedFromUI(out Version ver)
        {
            ver = Assembly.GetExecutingAssembly().GetName().Version; 
            // Return TRUE - VERSION 1.0 and 2.0 exist. The output variable adjusts its value accordingly to indicate the fast class presence.
            string fastClassName = "SMS_G_System_Intel_AMT_ConfigurationInfo";
            // The result may be a class definition rather than an instance, which is enough for
            // the property checks below.
            ManagementBaseObject mboFirstTryResult = Are2012MOFimportedFromUI(fastClassName);
            if (mboFirstTryResult == null)
            {
                return false;
            }
            try
            {
                // If the class has no LastSyncClock property, the indexer throws and the catch
                // below reports version 1.0.
                if (mboFirstTryResult.Properties["LastSyncClock"].Type == CimType.String)
                {
                    // Further check for version 2.1 - additional property in the slow class
                    string slowClassName = "SMS_G_System_Intel_AMT_ManageabilityInfo_Capabilities_SupportedCertificatesKeyLengths";
                    ManagementBaseObject mboAMTExtensions = Are2012MOFimportedFromUI(slowClassName);
                    if (mboAMTExtensions != null)
                    {
                        foreach (PropertyData prop in mboAMTExtensions.Properties)
                        {
                            switch (prop.Name)
                            {
                                case "SupportedKeyLength":
                                    // VERSION 2.1 only - this property exists in the slow class only
                                    return true;
                            }
                        }
                    }
                }
                // VERSION 2.0
                ver = new Version("2.0"); 
                // Reached when LastSyncClock is not a string, when the slow class is absent, or
                // when it lacks SupportedKeyLength.
                return true;
            }
            catch (Exception)
            {
                // VERSION 1.0
                ver = new Version("1.0");
                return true;
            }
        }
        public bool Are2012SCSDiscoveryMOFimportedFromUI()
        {
            // Test Arbitrary class
            return (null != Are2012MOFimportedFromUI("SMS_G_System_Intel_Intel_SCS_Discovery_1_0"));
        }
        /// <summary>
        /// Returns the first instance of the class if there is one. Otherwise it queries meta_class
        /// for the class definition, so a class that is defined but has no data still counts as
        /// imported. Any exception, including the 60 second timeout, gives null.
        /// </summary>
        private ManagementBaseObject Are2012MOFimportedFromUI(string className)
        {
            string q = string.Format("select * from {0}", className);
            ManagementScope msScope = ConnectToScope(SiteCodeNamespaceFULL);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(msScope, new ObjectQuery(q));
            searcher.Options.Timeout = new TimeSpan(0, 0, 60);
            ManagementObjectCollection queryCollection;
            try
            {
                queryCollection = searcher.Get();
                foreach (ManagementBaseObject mbotmp in queryCollection)
                {
                    return mbotmp;
                }
                // Runs only when the instance query returned no rows.
                q = string.Format("SELECT * FROM meta_class where __CLASS='{0}'", className);
                searcher = new ManagementObjectSearcher(msScope, new ObjectQuery(q));
                searcher.Options.Timeout = new TimeSpan(0, 0, 60);
                queryCollection = searcher.Get();
                foreach (ManagementBaseObject mbotmp in queryCollection)
                {
                    return mbotmp;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }
    
        /// <summary>
        /// Returns true as soon as one listed class can be enumerated in its namespace, even with
        /// zero instances. Each probe has a 3 second timeout.
        /// </summary>
        public bool IsACIinstalled()
        {

            // dictionary of strings that needs to be checked
            Dictionary<string, List<String>> classStringsArrayDict = new Dictionary<string, List<string>>
            {
                { SiteCodeNamespaceFULL, new List<string>{ "SMS_G_System_Intel_Intel_SCS_Discovery_1_0", "SMS_G_System_Intel_AMT_ConfigurationInfo_AMTNetworkSettings" }  },
                { @"ROOT\CIMV2\SMS", new List<string>{ "Intel_AMT_ConfigurationInfo_AMTNetworkSettings"} }
            };

            // low server operation which will query something quickly to check that the server is installed
            foreach (KeyValuePair<string, List<String>> ns_className_kvp in classStringsArrayDict) {
                // Each class gets its own connection and query. A failure during enumeration is
                // swallowed, and the next class is tried.
                foreach (String className in ns_className_kvp.Value) {
                   String q = string.Format("select * from {0}", className);
                   ManagementScope ms = ConnectToScope(ns_className_kvp.Key);
                   ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
                   searcher.Options.Timeout = new TimeSpan(0,0,3);
                   ManagementObjectCollection moc = searcher.Get();

                   try {
                         foreach (ManagementObject mo in moc) {
                         }
                         return true;                       
                    } catch (Exception) { }                     
                }
           }
           return false;            

        }

        /// <summary>
        /// Makes two query passes and returns whether any SMS_Site row was seen. ver stays
        /// SCCM_2007 unless a row's Version has major 5 or above. For example, "5.00.7958.1000"
        /// gives SCCM_2012 and "4.00.6487.2000" keeps SCCM_2007.
        /// </summary>
        public bool GetSCCMVersion(ref SCCM_Version ver)
        {
            ver = SCCM_Version.SCCM_2007;
            bool codeExecuted = false;

            string q = "select Version from SMS_Site";
            Exception ex = null;
            for(int i =0;i<2;i++)
            { 
                try
                {
                    ManagementScope ms = ConnectToScope(SiteCodeNamespaceFULL);
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
                    searcher.Options.Timeout = new TimeSpan(0, 0, 3);
                    ManagementObjectCollection moc = searcher.Get();
                    foreach (ManagementBaseObject site in moc)
                    {
                        codeExecuted = true;
                        try
                        {
                            // Errors in a single row, such as a missing or unparsable Version, are
                            // swallowed and the next row is read.
                            if (!string.IsNullOrEmpty((string)site["Version"]))
                            {
                                // This code for 2007 assumes a flat structure, wherein any instance of version 4.x is 2007.
                                // Note that SCCM 2007 returns a non-null Version in the form 4.x.x.x
                                if (new Version(site["Version"].ToString()).Major >= 5)
                                {
                                    ver = SCCM_Version.SCCM_2012;
                                }
                                // Leaves only the foreach; the outer loop still runs its second
                                // pass.
                                break;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch(Exception e)
                {
                    // Only the latest failure is kept. A first-pass exception stays recorded even
                    // if the second pass runs without error.
                    ex = e;
                }
                // Throws only after the second pass, when no row was ever read and some pass
                // failed.
                if (!codeExecuted && i > 0 && ex != null)
                {
                    throw ex;
                }
            }
            return codeExecuted;
        }

        /// <summary>
        /// Holds one SMS_R_System row as read by GetMachineFromSMS_R_System; MACAddress is the
        /// first entry of MACAddresses.
        /// </summary>
        public class SccmSystem
        {
            public string MACAddress { get; set; }
            public string ResourceID { get; set; }
            public string NetbiosName { get; set; }
            public string SMBIOSGUID { get; set; }
            public string ComputerName { get; set; }
            public string[] IPAddresses { get; set; }
            public string[] IPSubnets { get; set; }
            public string[] MACAddresses { get; set; }


        }
        /// <summary>
        /// PropertyType is a type name that ConvertToCIMV2Type maps to a CIM type code; IsArray
        /// selects the array form.
        /// </summary>
        public class SccmHInvClassProperty
        {
            public string PropertyName { get; set; }
            public bool IsKey { get; set; }

            public string PropertyType { get; set; }
            public bool IsArray { get; set; }

        }

        /// <summary>
        /// Input to ImportHInvWMIClass; SMSClassID is written to both SMSClassID and SMSGroupName
        /// there.
        /// </summary>
        public class SCCMHInvClass
        {
            public string ClassName { get; set; }
            public string Namespace { get; set; }
            public string SMSClassID { get; set; }

            public List<SccmHInvClassProperty> Properties { get; set; }
        }

        /// <summary>
        /// This is an iterator, so nothing is queried until the caller starts enumerating. Systems
        /// are visited in AgentTime order, and only those the client check accepts are yielded. A
        /// default pair with null key and value is always yielded last, even when no client
        /// qualified.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetLatestClient()
        {
            ManagementScope ms = ConnectToScope(SiteCodeNamespaceFULL);
            string q = "select * from SMS_R_System order by AgentTime";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
            searcher.Options.Timeout = new TimeSpan(0, 0, 60);
            ManagementObjectCollection moc = searcher.Get();            

            if (moc.Count > 0) {

                foreach (ManagementBaseObject client in moc) {
                    String IPAddr = "";
                    String clientName = "";
                    if (client["IPAddresses"] != null && ((string[])client["IPAddresses"]).Length > 0) {
                        clientName = IPAddr = ((string[])client["IPAddresses"])[0];
                    } 
                    if (client["Name"] != null && ((string)client["Name"]).Length > 0) {
                        clientName = (string)client["Name"];
                        if (string.IsNullOrEmpty(IPAddr)) {
                            IPAddr = clientName;
                        }
                    }
                    bool clientInstalled = false;
                    try {
                        // Any exception from the check counts as not installed, so that system is
                        // skipped.
                        if (WMI_SCCM_Client_DAL.IsClientInstalled(IPAddr)) {
                            clientInstalled = true;
                        }
                    }
                    catch { }
                     
                    if (!clientInstalled){
                        continue;
                    }

                    yield return new KeyValuePair<string, string>(clientName, IPAddr);
                }                
            }
            yield return new KeyValuePair<string, string>();
        }
        /// <summary>
        /// Keeps only IPv4 addresses that DNS returns for the local host name.
        /// </summary>
        private List<String> GetLocalIPAddresses()
        {
            List<String> list = new List<String>();
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    list.Add(ip.ToString().Trim());
                }
            }
            return list;
        }
        /// <summary>
        /// Calls the static ImportMachineEntry method on the SMS_Site class with the caller's
        /// argument array. The method's out values are ignored, so true only means no exception was
        /// thrown.
        /// </summary>
        public bool ImportMachineEntry(Object[] Params)
        {
            ManagementClass classInstance = GetClassFromNS(SiteCodeNamespaceFULL, "SMS_Site");
            classInstance.InvokeMethod("ImportMachineEntry", Params);
            return true; 
        }
     

        /// <summary>
        /// Returns null rather than an empty list when the site has no SMS_SystemResourceList rows.
        /// </summary>
        public List<String> GetCapabilities()
        {
            ManagementScope ms = ConnectToScope(SiteCodeNamespaceFULL);
            string q = "select * from SMS_SystemResourceList";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
            searcher.Options.Timeout = new TimeSpan(0, 0, 60);
            ManagementObjectCollection moc = searcher.Get();

            if (moc.Count > 0)
            {
                List<String> capabilities = new List<String>();
                foreach (ManagementBaseObject role in moc)
                {
                    capabilities.Add(role["RoleName"].ToString());
                }
                return capabilities;
            }
            return null;
        }

        /// <summary>
        /// The site code match ignores case and trims the stored value, but not pSiteCode. If
        /// several rows match, the last one wins. hasCAS is set when any row, matching or not, has
        /// type CentralAdministrationSite.
        /// </summary>
        public SCCM2012SiteType GetSiteType(string pSiteCode, out bool hasCAS)
        {
            ManagementScope ms = ConnectToScope(SiteCodeNamespaceFULL);
            string q = "select * from SMS_Site";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
            searcher.Options.Timeout = new TimeSpan(0, 0, 60);
            ManagementObjectCollection moc = searcher.Get();
            hasCAS = false;
            SCCM2012SiteType siteType = SCCM2012SiteType.Unknown;
            if (moc.Count > 0)
            {
                foreach (ManagementBaseObject smsSite in moc)
                {
                    // The numeric Type is cast directly to the enum, so values outside 1 to 4 pass
                    // through unchanged.
                    SCCM2012SiteType thisType = (SCCM2012SiteType)Int32.Parse(smsSite["Type"].ToString());
                    if (smsSite["SiteCode"].ToString().ToLower().Trim().Equals(pSiteCode.ToLower()))
                    {
                        siteType = thisType;
                    }
                    if (thisType == SCCM2012SiteType.CentralAdministrationSite)
                    {
                        hasCAS = true;
                    }
                }
            }
            return siteType;
        }

        /// <summary>
        /// Returns null when no SMS_SCI_SiteDefinition row has a SiteCode equal, ignoring case, to
        /// pPrimarySiteCode.
        /// </summary>
        public string GetCASFQDN(string pPrimarySiteCode)
        {
            String q = string.Format("select * from SMS_SCI_SiteDefinition");

            ManagementScope ms = ConnectToScope(SiteCodeNamespaceFULL);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
            searcher.Options.Timeout = new TimeSpan(0, 0, 60);
            ManagementObjectCollection moc = searcher.Get();            

            if (moc.Count > 0) {
                foreach (ManagementBaseObject sccmClass in moc) {
                    String FQDN = "";
                    if (sccmClass["SiteCode"].ToString().ToLower().Trim().Equals(pPrimarySiteCode.ToLower())) {
                        object props = sccmClass["Props"];
                        return FQDN;
                    }
                }    
            }
            return null;            
        }
        /// <summary>
        /// Only the first matching row is used, and null is returned when none match.
        /// </summary>
        public SccmSystem GetMachineFromSMS_R_System(String MachineName)
        {
            // The name is compared with LIKE, so % and _ in MachineName still act as WQL
            // wildcards; only backslash and quote are escaped.
            string q = string.Format("select * from SMS_R_System where name like '{0}'", EscapeWqlString(MachineName));

            ManagementScope ms = ConnectToScope(SiteCodeNamespaceFULL);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery(q));
            searcher.Options.Timeout = new TimeSpan(0, 0, 60);
            ManagementObjectCollection moc = searcher.Get();
            
            ManagementObjectCollection.ManagementObjectEnumerator enumerator = moc.GetEnumerator();
            ManagementBaseObject sccmClass = enumerator.MoveNext()?enumerator.Current:null; //need to move next before reading Current

            if (sccmClass != null)
            {
               return new SccmSystem
               {
                   MACAddress = ((Object[])sccmClass["MACAddresses"])[0].ToString(),
                   ResourceID = sccmClass["ResourceID"].ToString(),
                   NetbiosName = sccmClass["NetbiosName"].ToString(),
                   SMBIOSGUID = sccmClass["SMBIOSGUID"].ToString(),
                   ComputerName = sccmClass["Name"].ToString(),
                   IPAddresses = (String[])sccmClass["IPAddresses"],
                   IPSubnets = (String[])sccmClass["IPSubnets"],
                   MACAddresses = (String[])sccmClass["MACAddresses"]
               };
            }
            return null;            


        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added before a quote
        /// is not doubled again. For example, a\b becomes a\\b and O'Brien becomes O\'Brien. Null
        /// or empty input is returned unchanged.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Builds one SMS_InventoryClassProperty instance per declared property and embeds them in
        /// a new SMS_InventoryClass instance. Put then writes that instance to the site. It returns
        /// true unless a WMI call throws.
        /// </summary>
        public bool ImportHInvWMIClass(SCCMHInvClass pClass) {

            List<Object> inventoryClassPropertiesList = new List<Object>();
            ManagementClass inventoryClass = GetClassFromNS(SiteCodeNamespaceFULL, "SMS_InventoryClass");
            ManagementClass inventoryClassProperty = GetClassFromNS(SiteCodeNamespaceFULL, "SMS_InventoryClassProperty");

            ManagementObject inventoryClassObj = inventoryClass.CreateInstance();
            // Properties for each property of the class
            foreach (SccmHInvClassProperty prop in pClass.Properties) {
                ManagementObject inventoryClassPropertyInstance = inventoryClassProperty.CreateInstance();
                inventoryClassPropertyInstance["PropertyName"] = prop.PropertyName;
                inventoryClassPropertyInstance["IsKey"] = prop.IsKey;
                // An unrecognized PropertyType is stored as type 0.
                inventoryClassPropertyInstance["Type"] = ConvertToCIMV2Type(prop.PropertyType, prop.IsArray);

                inventoryClassPropertiesList.Add(inventoryClassPropertyInstance);
            }
            inventoryClassObj["ClassName"] = pClass.ClassName;
            inventoryClassObj["SMSGroupName"] = inventoryClassObj["SMSClassID"] = pClass.SMSClassID;
            inventoryClassObj["Properties"] = inventoryClassPropertiesList.ToArray();
            inventoryClassObj["IsDeletable"] = true;
            inventoryClassObj["Namespace"] = pClass.Namespace;
            // Nothing is written to the site until this call; the property instances are only
            // embedded values and are never put on their own.
            inventoryClassObj.Put();
            return true;
        }


        /// <summary>
        /// Maps a type name, ignoring case, to its CIM type code. The array form is the scalar code
        /// plus 8192; for example, string is 8 and string[] is 8200. Any other name returns 0.
        /// </summary>
        private Int32 ConvertToCIMV2Type(string pType, bool isArray)
        {
            switch (pType.ToLower())
            {
                case "string":
                    return isArray ? 8200 : 8;

                case "boolean":
                    return isArray ? 8203 : 11;

                case "uint8":
                    return isArray ? 8209 : 17;

                case "uint16":
                    return isArray ? 8210 : 18;

                case "uint32":
                    return isArray ? 8211 : 19;

                case "object":
                    return isArray ? 8205 : 13;

                case "datetime":
                    return isArray ? 8293 : 101;

                default:
                    return 0;
            }

        }
    }

    /// <summary>
    /// Values correspond to the numeric Type field of SMS_Site rows, which GetSiteType casts to
    /// this enum.
    /// </summary>
    public enum SCCM2012SiteType
    {
        Secondary=1, Primary=2, Unknown=3, CentralAdministrationSite = 4
    }

    /// <summary>
    /// SCCM_2007 is the zero value and the default that GetSCCMVersion starts from.
    /// </summary>
    public enum SCCM_Version
    {
        SCCM_2007 = 0, SCCM_2012 = 1
    }
}

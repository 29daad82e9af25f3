/*
 * Works with a Configuration Manager client machine over WMI, using the credentials it is given.
 * It checks for the SMS_Client class in root\ccm, reads the host name once, compiles MOF text
 * aimed at the client, and starts the hardware inventory schedule. Each WMI call opens its own
 * connection through the base class's Connect.
 */
namespace SCSWMI
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Security;

    public class WMI_SCCM_Client_DAL : WMI_DAL
    {
        private const string _CCM_Namespace = "ccm";
        private const string _HardwareInventorySchedule = "{00000000-0000-0000-0000-000000000001}";

        public WMI_SCCM_Client_DAL(String pClientAddress, String pUserName, SecureString pPassword) : base(pClientAddress, pUserName, pPassword)
        {
        }

        /// <summary>
        /// Because this method is static, it connects with the caller's identity and not with any
        /// stored credentials; meta_class matches the class definition itself, not its instances.
        /// </summary>
        public static bool IsClientInstalled(string pClientAddress)
        {
            ManagementScope ms = new WMI_DAL(pClientAddress).Connect(_CCM_Namespace);
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, new ObjectQuery("SELECT * FROM meta_class where __CLASS='SMS_Client'"));
            return searcher.Get().Count > 0;
        }

        public string ClientName
        {
            get
            {
                return _ClientAddress;
            }
        }

        private string _HostName;
        public string HostName
        {
            get
            {
                // The name is cached after the first read that returns a row; if the query returns
                // nothing, the value stays null and the query runs again on the next get.
                if (_HostName == null)
                {
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(Connect("cimv2"), new ObjectQuery("select Name from Win32_ComputerSystem"));
                    foreach (ManagementBaseObject mo in searcher.Get())
                    {
                        _HostName = mo["Name"].ToString();
                        break;
                    }
                }
                return _HostName;
            }
        }

        // Compiles the MOF into the client's WMI: its namespace pragmas are pointed at the client
        // and mofcomp is run here on a copy written to the package folder.
        public void CompileMofFile(string pMof, string pClientName, string pFolderPath)
        {
            string mofFile = Path.Combine(pFolderPath, pClientName + ".mof");
            File.WriteAllText(mofFile, pMof.Replace(@"\\\\.\\", @"\\\\" + pClientName + @"\\"));
            try
            {
                Process p = Process.Start(new ProcessStartInfo("mofcomp.exe", "\"" + mofFile + "\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                });
                // Output is read to the end before WaitForExit so that a full redirected pipe
                // cannot stall mofcomp; on a non-zero exit code it is put into the exception text.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new Exception(string.Format("mofcomp failed on {0} ({1}): {2}", pClientName, p.ExitCode, output));
                }
            }
            finally
            {
                // The temporary copy is removed whether mofcomp succeeds, fails or cannot be
                // started.
                File.Delete(mofFile);
            }
        }

        public void TriggerHardwareInventory()
        {
            GetClassFromNS(_CCM_Namespace, "SMS_Client").InvokeMethod("TriggerSchedule", new object[] { _HardwareInventorySchedule });
        }
    }
}

/*
 * Works out the local site server's installation folder, architecture, MOF folder, site code,
 * server name, version, capabilities and site type. Detect reads these into an
 * SCCMInstallationProperties. The folder comes from the component-server registry entries, and it
 * must hold compmgr.exe before any WMI query runs. The WMI DAL then supplies the site code,
 * version, capabilities and site type. The version falls back to the SMS registry key when WMI
 * gives none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using SCCMConfig.Domain;
using System.IO;
using SCSWMI;

namespace SCCMConfig.DAL
{
    public class SCCMProber
    {
        /// <summary>
        /// A component server qualifies only if its Components subkey lists every name in
        /// SCCMcomponentsAll and at least one name in SCCMcomponentsAny.
        /// </summary>
        private List<string> SCCMcomponentsAll = new List<string> { "SMS_EXECUTIVE" };
        private List<string> SCCMcomponentsAny = new List<string> { "SMS_HIERARCHY_MANAGER", "SMS_MP_CONTROL_MANAGER" };

        /// <summary>
        /// Relative to the installation folder; Detect combines the two into MOFfolder.
        /// </summary>
        private const string _SCCM_MOF_path = @"inboxes\clifiles.src\hinv";
        private const string _SCCM_ProgramFile_Folder = @"Microsoft Configuration Manager";
        private const string _SCCM_Existance_File = "compmgr.exe";
        private const string _SCCM_Reg_Root = @"SOFTWARE\Microsoft\SMS";
        private const string _Reg_HKLM_Software_Microsoft = @"SOFTWARE\Microsoft";
        private const string _SCCM_Reg_ComponentServers = @"SOFTWARE\Microsoft\SMS\Components\SMS_SITE_COMPONENT_MANAGER\Component Servers";

        public SCCMInstallationProperties Detect()
        {
            SCCMInstallationProperties result = new SCCMInstallationProperties();


            // (1) Find the Installation Folder

            Architecture architecture;
            // The architecture comes back through the out parameter, taken from the same registry
            // entry as the folder.
            string InstallationFolder = GetSCCMInstallationFolder(out architecture);
            // A folder whose bin\x64 or bin\i386 has no compmgr.exe stops detection with
            // SCCMProbingException.
            if (!IsSCCMInstallationFolder(InstallationFolder))
            {
                throw new SCCMProbingException(string.Format("Cannot detect SCCM Installation folder. Attempted: {0}", InstallationFolder));
            }

            result.Architecture = architecture;
            result.InstallationFolder = InstallationFolder;
            result.MOFfolder = Path.Combine(InstallationFolder, _SCCM_MOF_path);

            //// (2) Find Site Code
            WMI_SCCM_Server_DAL query = new WMI_SCCM_Server_DAL();
            // The site code must be read before GetSiteType, which takes it as an argument.
            result.SiteCode = query.DetectLocalSCCMSiteCode();
            result.ServerName = query.ServerName;

            //// (3) Find Version
            result.Version = GetVersion(query);

            //// (4) Find Capabilities
            result.Capabilities = query.GetCapabilities();

            bool hasCAS;
            result.SiteType = query.GetSiteType(result.SiteCode, out hasCAS);
            result.HasCAS = hasCAS;
            // Is2007R2andAbove is only set when Is2007 holds; otherwise it keeps its default
            // value.
            if (result.Is2007)
            {
                result.Is2007R2andAbove = Detect2007R2();
            }
            return result;
        }

        /// <summary>
        /// Returns true when SOFTWARE\Microsoft\SMS has an R2 or R3 subkey.
        /// </summary>
        private bool Detect2007R2()
        {
            using RegistryKey regRoot = Registry.LocalMachine.OpenSubKey(_SCCM_Reg_Root, false);
            if (null != regRoot)
            {
                if (regRoot.GetSubKeyNames().Contains("R2") ||
                    regRoot.GetSubKeyNames().Contains("R3"))
                {
                    return true;
                }
            }
            // Runs whenever the first lookup fails to open the key or finds neither subkey,
            // repeating the same check through the RegistryInterface helper.
            List<string> regTempSubKeys = RegistryInterface.GetSubKeys(RegistryInterface.HkeyLocalMachine, false, _SCCM_Reg_Root);
            return regTempSubKeys.Contains("R2") || regTempSubKeys.Contains("R3");
        }

        private SCCM_Version GetVersion(WMI_SCCM_Server_DAL wql)
        {
            SCCM_Version version = SCCM_Version.SCCM_2007;

            string keyName = "SMS";
            string valueName = "Full Version";
            // When GetSCCMVersion returns true, the version it set through the ref argument is
            // used as is.
            bool fromWMI = wql.GetSCCMVersion(ref version);
            if (!fromWMI)
            {
                string version_2007_2012 = "";
                using RegistryKey regRoot = Registry.LocalMachine.OpenSubKey(_SCCM_Reg_Root, false);
                // The "Full Version" value is read directly when present; otherwise the
                // RegistryInterface helper queries the SMS key under SOFTWARE\Microsoft.
                if ((null != regRoot) && regRoot.GetValueNames().Contains(valueName))
                {
                    version_2007_2012 = regRoot.GetValue(valueName).ToString();
                }
                else
                {
                    RegistryInterface.QueryKey(RegistryInterface.HkeyLocalMachine, false, _Reg_HKLM_Software_Microsoft, keyName, true, ref valueName, ref version_2007_2012);
                }
                // Only the major number decides: "4.00.6487.2000" gives 4, so SCCM_2007, and
                // "5.00.7958.1000" gives 5, so SCCM_2012.
                version = new Version(version_2007_2012).Major < 5 ? SCCM_Version.SCCM_2007 : SCCM_Version.SCCM_2012;
            }
            return version;
        }

        /// <summary>
        /// Detects the SCCM installation folder. If there are multiple installations, it pick the first one.
        /// </summary>
        /// <returns>The path to the SCCM installation folder. Note that SCCM must be running on this machine.</returns>
        private string GetSCCMInstallationFolder(out Architecture pArchi)
        {
            // The value stays Unknown only if neither registry path yields an entry.
            pArchi = Architecture.Unknown;
            using RegistryKey regComponentServers = Registry.LocalMachine.OpenSubKey(_SCCM_Reg_ComponentServers, false);
            if (regComponentServers != null)
            {
                // Subkey names and component names are compared case-insensitively here. The first
                // qualifying server is opened; First throws InvalidOperationException when none
                // qualifies.
                Func<string, bool> isValid = serverKey =>
                {
                    // the expected structure of key path: "SOFTWARE\\Microsoft\\SMS\\Components\\SMS_SITE_COMPONENT_MANAGER\\Component Servers\\SERVER_NAME.DOMAIN_NAME"
                    string serverKeyPath = Path.Combine(_SCCM_Reg_ComponentServers, serverKey);
                    using RegistryKey regServer = Registry.LocalMachine.OpenSubKey(serverKeyPath, false);
                    if (!regServer.GetSubKeyNames().Contains("Components", StringComparer.OrdinalIgnoreCase)) return false;
                    using RegistryKey regComponents = regServer.OpenSubKey("Components", false);
                    string[] regTempSubKeys = regComponents.GetSubKeyNames();
                    return SCCMcomponentsAll.All(y => regTempSubKeys.Contains(y, StringComparer.OrdinalIgnoreCase)) &&
                           SCCMcomponentsAny.Any(y => regTempSubKeys.Contains(y, StringComparer.OrdinalIgnoreCase));
                };

                using RegistryKey regInstallation = regComponentServers.GetSubKeyNames()
                    .Where(isValid)
                    .Select(subKey => Registry.LocalMachine.OpenSubKey(Path.Combine(_SCCM_Reg_ComponentServers, subKey), false))
                    .First();
                // Both "Installation Directory" and "Platform" are read from the same server key
                // that passed isValid.
                string pInstallationFolder = regInstallation.GetValue("Installation Directory").ToString();
                string cPlatform = regInstallation.GetValue("Platform").ToString().ToLower();
                pArchi = GetArchitecture(cPlatform, pInstallationFolder);
                return pInstallationFolder;
            }
            // Used when the Component Servers key cannot be opened through Registry.LocalMachine.
            return this.GetSCCMInstallationFolder64bit(out pArchi);
        }

        private Architecture GetArchitecture(string pArchitecture, string pInstallationFolder)
        {
            switch (pArchitecture)
            {
                case "x86": return Architecture.x86;
                // For "amd64", a folder path containing "x86" (case-sensitive), such as one under
                // "Program Files (x86)", is reported as x86. Any platform string other than "x86"
                // or "amd64", including an empty one, maps to x64.
                case "amd64": return pInstallationFolder.Contains("x86") ? Architecture.x86 : Architecture.x64;
                default: return Architecture.x64;
            }
        }


        /// <summary>
        /// Verifies that the given folder is a valid SCCM Installation directory.
        /// </summary>
        /// <param name="folder">Folder to validate.</param>
        /// <returns>true if it is a valid SCCM Installation directory. Otherwise false.</returns>
        private bool IsSCCMInstallationFolder(string folder)
        {
            // Requires the folder to exist and to contain a bin subfolder before the compmgr.exe
            // checks.
            LocalFile folderFile = new LocalFile(folder);
            if (!folderFile.Exists()) return false;

            LocalFile file = folderFile.Child("bin");
            if (file.Exists())
            {
                string x = "";
                // x is assigned inside the expression so each branch reuses the name it tested.
                // For "D:\SCCM", "D:\SCCM\bin\x64\compmgr.exe" is checked first, then
                // "D:\SCCM\bin\i386\compmgr.exe".
                return ((file.Child(x = "x64").Exists() && file.Child(x).Child(_SCCM_Existance_File).Exists()) ||
                            (file.Child(x = "i386").Exists() && file.Child(x).Child(_SCCM_Existance_File).Exists())) ? true : false;
            }
            return false;
        }

        private String GetSCCMInstallationFolder64bit(out Architecture pArchi)
        {
            // The test adds one rule to the one in GetSCCMInstallationFolder: the server key must
            // start with the local machine name and a dot, ignoring case. Machine "SRV01" matches
            // "srv01.corp.local" but not "srv012.corp.local". Unlike the other version, the
            // "Components" and component-name checks here are case-sensitive.
            Func<string, bool> isValid = serverKey =>
            {
                // the expected structure of key path: "SOFTWARE\\Microsoft\\SMS\\Components\\SMS_SITE_COMPONENT_MANAGER\\Component Servers\\SERVER_NAME.DOMAIN_NAME"
                string serverKeyPath = Path.Combine(_SCCM_Reg_ComponentServers, serverKey);
                var regTempSubKeys = RegistryInterface.GetSubKeys(RegistryInterface.HkeyLocalMachine, false, serverKeyPath);
                if (!regTempSubKeys.Contains("Components")) return false;
                var subKeyCapabilities = RegistryInterface.GetSubKeys(RegistryInterface.HkeyLocalMachine, false, Path.Combine(serverKeyPath, "Components"));
                return SCCMcomponentsAll.All(y => subKeyCapabilities.Contains(y)) &&
                       SCCMcomponentsAny.Any(y => subKeyCapabilities.Contains(y)) &&
                       serverKey.ToLower().StartsWith(System.Environment.MachineName.ToLower() + ".");
            };

            var componentServerKeys = RegistryInterface.GetSubKeys(RegistryInterface.HkeyLocalMachine, false, _SCCM_Reg_ComponentServers);

            // First throws InvalidOperationException when no component server key passes the test.
            string componentServerValid = componentServerKeys.First(componentServer => isValid(componentServer));
            string installationValueName = "Installation Directory";
            string pInstallationFolder = null;
            string cPlatform = null;
            string platformValueName = "Platform";
            // Both queries target the chosen server key under Component Servers and fill the local
            // strings through ref.
            RegistryInterface.QueryKey(RegistryInterface.HkeyLocalMachine, false, _SCCM_Reg_ComponentServers, componentServerValid, true, ref installationValueName, ref pInstallationFolder);
            RegistryInterface.QueryKey(RegistryInterface.HkeyLocalMachine, false, _SCCM_Reg_ComponentServers, componentServerValid, true, ref platformValueName, ref cPlatform);
            // A missing Platform value is treated as an empty string, which GetArchitecture maps
            // to x64.
            pArchi = GetArchitecture((cPlatform ?? "").ToLower(), pInstallationFolder);
            return pInstallationFolder;
        }
    }
}

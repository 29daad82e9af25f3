/*
 * Reads RCS data from a server's RCS namespace over WMI, using the caller's own identity because
 * it passes no credentials to the base class. Each query opens a new connection through Connect.
 * The version and database mode come from the service instance, and profiles are looked up by
 * solution GUID.
 */
namespace SCSWMI
{
    using System;
    using System.Collections.Generic;
    using System.Management;

    public class WMI_RCS_DAL : WMI_DAL
    {
        private const string _RCS_Namespace = "RCS";

        public WMI_RCS_DAL(String pServerAddress) : base(pServerAddress)
        {
        }

        private ManagementObjectCollection Query(string wmiQuery)
        {
            return new ManagementObjectSearcher(Connect(_RCS_Namespace), new ObjectQuery(wmiQuery)).Get();
        }

        private ManagementBaseObject GetService()
        {
            // Only the first RCS_Service instance is used; when there is none, the
            // InvalidOperationException names the server.
            foreach (ManagementBaseObject service in Query("select * from RCS_Service"))
            {
                return service;
            }
            throw new InvalidOperationException(string.Format("No RCS service on {0}", _ClientAddress));
        }

        public string GetVersion()
        {
            return GetService()["Version"].ToString();
        }

        public bool GetDBMode()
        {
            return (bool)GetService()["DatabaseMode"];
        }

        public Dictionary<string, string> GetRCSProfiles(string pSolutionGUID)
        {
            Dictionary<string, string> profiles = new Dictionary<string, string>();
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again; for example a'b becomes a\'b, and a\b becomes a\\b.
            string q = string.Format("select Name, ProfileID from RCS_Profile where SolutionGUID='{0}'", pSolutionGUID.Replace("\\", "\\\\").Replace("'", "\\'"));
            foreach (ManagementBaseObject profile in Query(q))
            {
                // When a profile name repeats, the ID from the last row returned wins.
                profiles[profile["Name"].ToString()] = profile["ProfileID"].ToString();
            }
            return profiles;
        }
    }
}

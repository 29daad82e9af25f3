/*
 * Opens WMI scopes on a remote machine from the address and optional credentials stored at
 * construction. Connect builds and connects a new \\address\namespace scope on every call, and
 * GetClassFromNS binds a class in such a scope.
 */
namespace SCSWMI
{
    using System;
    using System.Management;
    using System.Security;

    public class WMI_DAL
    {
        protected string _ClientAddress;
        private string _UserName;
        private SecureString _Password;

        public WMI_DAL(String pClientAddress) : this(pClientAddress, null, null)
        {
        }

        public WMI_DAL(String pClientAddress, String pUserName, SecureString pPassword)
        {
            _ClientAddress = pClientAddress;
            _UserName = pUserName;
            _Password = pPassword;
        }

        public ManagementScope Connect(string pNamespace)
        {
            ConnectionOptions options = new ConnectionOptions();
            // Credentials are set only when a user name is given; otherwise ConnectionOptions
            // connects as the calling process's identity.
            if (!string.IsNullOrEmpty(_UserName))
            {
                options.Username = _UserName;
                options.SecurePassword = _Password;
            }
            // A name is rooted under root unless it already starts with it in any case, so "RCS"
            // becomes root\RCS while "ROOT\cimv2" is kept as it is.
            string ns = pNamespace.StartsWith("root", StringComparison.OrdinalIgnoreCase) ? pNamespace : "root\\" + pNamespace;
            ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\{1}", _ClientAddress, ns), options);
            scope.Connect();
            return scope;
        }

        public ManagementClass GetClassFromNS(string pNamespace, string pClassName)
        {
            return new ManagementClass(Connect(pNamespace), new ManagementPath(pClassName), null);
        }
    }
}

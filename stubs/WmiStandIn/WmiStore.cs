// Stand-in for WMI (System.Management, which Mono lacks): the in-memory store behind the stand-in's classes.
//
// Hosts: classes and instances are held per host and namespace, for the whole process. A host exists once
// a class is put on a scope for it; "", ".", "localhost", "127.0.0.1" and Environment.MachineName all name
// this machine. Any other host fails to connect as WMI does (COMException 0x800706BA, "The RPC server is
// unavailable"); a namespace with no class in it or below it fails with ManagementException InvalidNamespace.
//
// Seeding goes through the System.Management API itself:
//   var scope = new ManagementScope(@"\\.\root\SMS\site_ABC");
//   var cls = new ManagementClass(scope, new ManagementPath("SMS_Site"), null);
//   cls.Properties.Add("SiteCode", CimType.String, false);      // optional: declares a property and its type
//   cls.Properties["SiteCode"].Qualifiers.Add("key", true);     // optional: a key names the instance's path
//   cls.Put();                                                   // defines (or redefines) the class
//   var site = cls.CreateInstance(); site["SiteCode"] = "ABC"; site["Version"] = "5.0"; site.Put();
// A property set on an instance that its class does not declare joins the class on Put, typed from its value.
// Putting an instance whose keys match a stored one replaces that one. ManagementClass.Delete() removes the
// class with its instances; a host left with no class no longer exists.
namespace System.Management
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    internal sealed class WmiClass
    {
        internal string Name;
        internal List<PropertyData> Properties = new List<PropertyData>();
        internal readonly List<Dictionary<string, object>> Instances = new List<Dictionary<string, object>>();
    }

    internal static class WmiStore
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, Dictionary<string, Dictionary<string, WmiClass>>> _Hosts =
            new Dictionary<string, Dictionary<string, Dictionary<string, WmiClass>>>(StringComparer.OrdinalIgnoreCase);

        private static string Host(ManagementScope scope)
        {
            string server = scope.Path.Server;
            if (string.IsNullOrEmpty(server) || server == "." || server == "127.0.0.1" ||
                server.Equals("localhost", StringComparison.OrdinalIgnoreCase) || server.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return ".";
            }
            return server;
        }

        private static string Ns(ManagementScope scope)
        {
            return scope.Path.NamespacePath.Trim('\\').ToLowerInvariant();
        }

        // The classes of the scope's namespace; create makes the host and namespace when missing.
        internal static Dictionary<string, WmiClass> Namespace(ManagementScope scope, bool create)
        {
            string host = Host(scope), ns = Ns(scope);
            Dictionary<string, Dictionary<string, WmiClass>> namespaces;
            if (!_Hosts.TryGetValue(host, out namespaces))
            {
                if (!create)
                {
                    throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
                }
                _Hosts[host] = namespaces = new Dictionary<string, Dictionary<string, WmiClass>>();
            }
            Dictionary<string, WmiClass> classes;
            if (!namespaces.TryGetValue(ns, out classes))
            {
                if (!create && ns != "root" && !namespaces.Keys.Any(k => k.StartsWith(ns + "\\")))
                {
                    throw new ManagementException(ManagementStatus.InvalidNamespace);
                }
                classes = new Dictionary<string, WmiClass>(StringComparer.OrdinalIgnoreCase);
                if (create)
                {
                    namespaces[ns] = classes;
                }
            }
            return classes;
        }

        internal static WmiClass Class(ManagementScope scope, string name)
        {
            WmiClass c;
            if (!Namespace(scope, false).TryGetValue(name ?? "", out c))
            {
                throw new ManagementException(ManagementStatus.NotFound);
            }
            return c;
        }

        internal static WmiClass TryClass(ManagementScope scope, string name)
        {
            Dictionary<string, Dictionary<string, WmiClass>> namespaces;
            Dictionary<string, WmiClass> classes;
            WmiClass c;
            return _Hosts.TryGetValue(Host(scope), out namespaces) && namespaces.TryGetValue(Ns(scope), out classes) &&
                classes.TryGetValue(name ?? "", out c) ? c : null;
        }

        internal static void Remove(ManagementScope scope, string name)
        {
            Dictionary<string, WmiClass> classes = Namespace(scope, false);
            if (!classes.Remove(name ?? ""))
            {
                throw new ManagementException(ManagementStatus.NotFound);
            }
            Dictionary<string, Dictionary<string, WmiClass>> namespaces = _Hosts[Host(scope)];
            if (classes.Count == 0 && namespaces.Remove(Ns(scope)) && namespaces.Count == 0)
            {
                _Hosts.Remove(Host(scope));
            }
        }
    }
}

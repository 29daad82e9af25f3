// Stand-in for the Configuration Manager SDK's Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
// namespace: a connection to the SMS provider of a site server over WMI (System.Management), so that what
// it creates, changes and deletes is what WMI queries of the site namespace see. Like the provider, it gives
// new packages, task sequence packages, collections, advertisements, reports and dashboards their IDs on
// Put, and runs the provider methods its callers use (SetSequence and the collection methods).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager
    {
        private ManagementScope _scope;

        internal string SiteCode { get; private set; }

        public WqlQueryProcessor QueryProcessor { get; private set; }

        /// <summary>
        /// The stub ignores namedValues, while the SDK's connection manager keeps them as context
        /// for its provider calls.
        /// </summary>
        public WqlConnectionManager(SmsNamedValuesDictionary namedValues)
        {
            QueryProcessor = new WqlQueryProcessor(this);
        }

        public bool Connect(string server)
        {
            var root = new ManagementScope(@"\\" + server + @"\root\SMS");
            foreach (ManagementBaseObject location in new ManagementObjectSearcher(root, new ObjectQuery("select * from SMS_ProviderLocation")).Get())
                SiteCode = location["SiteCode"].ToString();
            if (SiteCode == null)
                throw new SmsException("No SMS provider on " + server);
            _scope = new ManagementScope(@"\\" + server + @"\root\SMS\Site_" + SiteCode);
            return true;
        }

        internal ManagementObjectCollection Query(string query)
        {
            return new ManagementObjectSearcher(_scope, new ObjectQuery(query)).Get();
        }

        public IResultObject CreateInstance(string className)
        {
            return new WqlResultObject(this, new ManagementClass(_scope, new ManagementPath(className), null).CreateInstance(), className);
        }

        public IResultObject CreateEmbeddedObjectInstance(string className)
        {
            return CreateInstance(className);
        }

        public IResultObject GetClassObject(string className)
        {
            return new WqlResultObject(this, new ManagementClass(_scope, new ManagementPath(className), null), null);
        }

        public IResultObject GetInstance(string objectPath)
        {
            var instance = new ManagementObject(_scope, new ManagementPath(objectPath), null);
            instance.Get();
            return new WqlResultObject(this, instance, null);
        }

        /// <summary>
        /// Only SMS_TaskSequencePackage.SetSequence works here, and the stub does it by storing the
        /// task sequence in the package's Sequence property and saving the package; the SDK asks
        /// the provider to run whichever static method it is given.
        /// </summary>
        public IResultObject ExecuteMethod(string className, string methodName, Dictionary<string, object> inParams)
        {
            if (className != "SMS_TaskSequencePackage" || methodName != "SetSequence")
                throw new SmsException("No method " + className + "." + methodName);
            var package = (WqlResultObject)inParams["TaskSequencePackage"];
            package.Object["Sequence"] = ((WqlResultObject)inParams["TaskSequence"]).Object;
            package.Put();
            return package;
        }
    }

    public class WqlQueryProcessor
    {
        private readonly WqlConnectionManager _connection;

        internal WqlQueryProcessor(WqlConnectionManager connection)
        {
            _connection = connection;
        }

        public IResultObject ExecuteQuery(string query)
        {
            return new WqlResultObject(_connection, _connection.Query(query));
        }
    }

    public class WqlResultObject : IResultObject
    {
        private static readonly Dictionary<string, string> GeneratedKeys = new Dictionary<string, string>
        {
            { "SMS_Package", "PackageID" }, { "SMS_TaskSequencePackage", "PackageID" }, { "SMS_Collection", "CollectionID" },
            { "SMS_Advertisement", "AdvertisementID" }, { "SMS_Report", "ReportID" }, { "SMS_ReportDashboard", "DashboardID" }
        };
        private static int _LastID;

        private readonly WqlConnectionManager _connection;
        private readonly ManagementObjectCollection _results;
        private readonly string _newInstanceClass;

        internal ManagementBaseObject Object { get; private set; }

        internal WqlResultObject(WqlConnectionManager connection, ManagementBaseObject obj, string newInstanceClass)
        {
            _connection = connection;
            Object = obj;
            _newInstanceClass = newInstanceClass;
        }

        internal WqlResultObject(WqlConnectionManager connection, ManagementObjectCollection results)
        {
            _connection = connection;
            _results = results;
        }

        public ResultProperty this[string name]
        {
            get { return new ResultProperty(Object, name); }
        }

        public Dictionary<string, string> PropertyList
        {
            get { return Object.Properties.Cast<PropertyData>().ToDictionary(x => x.Name, x => x.Value == null ? null : x.Value.ToString()); }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (ManagementBaseObject item in _results)
                yield return new WqlResultObject(_connection, item, null);
        }

        public void Put()
        {
            string key;
            if (_newInstanceClass != null && GeneratedKeys.TryGetValue(_newInstanceClass, out key) && Object[key] == null)
            {
                int id = ++_LastID;
                Object[key] = Object.Properties[key].Type == CimType.String ? _connection.SiteCode + id.ToString("X5") : (object)(uint)id;
            }
            ((ManagementObject)Object).Put();
        }

        public void Get()
        {
            ((ManagementObject)Object).Get();
        }

        public void Delete()
        {
            ((ManagementObject)Object).Delete();
        }

        public List<IResultObject> GetArrayItems(string name)
        {
            var items = Object[name] as IEnumerable;
            return items == null ? new List<IResultObject>() : items.Cast<ManagementBaseObject>().Select(x => (IResultObject)new WqlResultObject(_connection, x, null)).ToList();
        }

        public void SetArrayItems(string name, List<IResultObject> items)
        {
            Object[name] = items.Select(x => ((WqlResultObject)x).Object).ToArray();
        }

        public IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams)
        {
            switch (methodName)
            {
                // The stub changes rules by rewriting the CollectionRules array and saving the
                // instance, while the SDK has the provider run these collection methods.
                case "AddMembershipRule":
                    var rules = GetArrayItems("CollectionRules");
                    rules.Add((IResultObject)inParams["collectionRule"]);
                    SetArrayItems("CollectionRules", rules);
                    break;
                case "DeleteMembershipRules":
                    var names = ((List<IResultObject>)inParams["collectionRules"]).Select(x => x["RuleName"].StringValue).ToList();
                    SetArrayItems("CollectionRules", GetArrayItems("CollectionRules").Where(x => !names.Contains(x["RuleName"].StringValue)).ToList());
                    break;
                // RequestRefresh does nothing in this stub, while the provider method asks the
                // site to evaluate the collection's membership again.
                case "RequestRefresh":
                    return this;
                default:
                    throw new SmsException("No method " + methodName);
            }
            Put();
            return this;
        }
    }
}

// Stand-in for the Configuration Manager SDK's Microsoft.ConfigurationManagement.ManagementProvider
// namespace: the result object, its property values and the errors that WQLActionsBase uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Microsoft.ConfigurationManagement.ManagementProvider
{
    /// <summary>
    /// This is an empty class in the stub; the SDK's SmsNamedValuesDictionary is a dictionary that
    /// callers fill with named values.
    /// </summary>
    public class SmsNamedValuesDictionary
    {
    }

    public class SmsException : Exception
    {
        public SmsException(string message) : base(message) { }
    }

    public interface IResultObject : IEnumerable
    {
        ResultProperty this[string name] { get; }
        Dictionary<string, string> PropertyList { get; }
        void Put();
        void Get();
        void Delete();
        List<IResultObject> GetArrayItems(string name);
        void SetArrayItems(string name, List<IResultObject> items);
        IResultObject ExecuteMethod(string methodName, Dictionary<string, object> inParams);
    }

    public class ResultProperty
    {
        private readonly ManagementBaseObject _object;
        private readonly string _name;

        public ResultProperty(ManagementBaseObject obj, string name)
        {
            _object = obj;
            _name = name;
        }

        public string StringValue
        {
            get { return _object[_name] == null ? null : _object[_name].ToString(); }
            set { _object[_name] = value; }
        }

        public int IntegerValue
        {
            get { return Convert.ToInt32(_object[_name]); }
            set { _object[_name] = value; }
        }

        public int[] IntegerArrayValue
        {
            get { return _object[_name] == null ? new int[0] : ((IEnumerable)_object[_name]).Cast<object>().Select(Convert.ToInt32).ToArray(); }
            set { _object[_name] = value; }
        }

        /// <summary>
        /// LongValue, BooleanValue and DateTimeValue are write-only in this stub, while the SDK's
        /// ResultProperty can also read them.
        /// </summary>
        public long LongValue
        {
            set { _object[_name] = value; }
        }

        public bool BooleanValue
        {
            set { _object[_name] = value; }
        }

        public DateTime DateTimeValue
        {
            set { _object[_name] = value.ToUniversalTime().ToString("yyyyMMddHHmmss.ffffff") + "+000"; }
        }
    }
}

// Stand-in for WMI (System.Management): scopes, paths, options, errors and CIM types (see WmiStore.cs).
namespace System.Management
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Security;
    using System.Text;

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, null)
        {
        }

        /// <summary>
        /// options is never kept, so the user name and password have no effect here, whereas the
        /// library uses them to connect.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path.Contains(":") ? path : path + ":");
        }

        public ManagementPath Path { get; private set; }

        public void Connect()
        {
            lock (WmiStore.Sync)
            {
                WmiStore.Namespace(this, false);
            }
        }
    }

    public class ManagementPath
    {
        internal readonly List<KeyValuePair<string, object>> Keys = new List<KeyValuePair<string, object>>();
        private static readonly char[] _RelativeMarks = { '.', '=', '"', '\'' };

        // [\\server\]namespace[:Class[.Key=value,...]], or a relative path Class[.Key=value,...]
        public ManagementPath(string path)
        {
            string rest = path ?? "";
            NamespacePath = "";
            if (rest.StartsWith(@"\\"))
            {
                int slash = rest.IndexOf('\\', 2);
                Server = slash < 0 ? rest.Substring(2) : rest.Substring(2, slash - 2);
                rest = slash < 0 ? "" : rest.Substring(slash + 1);
            }
            int colon = rest.IndexOf(':'), mark = rest.IndexOfAny(_RelativeMarks);
            if (colon >= 0 && (mark < 0 || mark > colon))
            {
                NamespacePath = rest.Substring(0, colon);
                rest = rest.Substring(colon + 1);
            }
            else if (Server != null || (rest.Contains("\\") && mark < 0))
            {
                NamespacePath = rest;
                rest = "";
            }
            int dot = rest.IndexOf('.');
            ClassName = dot < 0 ? rest.TrimEnd('=', '@') : rest.Substring(0, dot);
            if (dot >= 0)
            {
                ParseKeys(rest.Substring(dot + 1));
            }
        }

        private void ParseKeys(string keys)
        {
            int i = 0;
            while (i < keys.Length)
            {
                int eq = keys.IndexOf('=', i);
                if (eq < 0)
                {
                    throw new ManagementException(ManagementStatus.InvalidParameter);
                }
                string name = keys.Substring(i, eq - i).Trim();
                i = eq + 1;
                object value;
                if (i < keys.Length && (keys[i] == '"' || keys[i] == '\''))
                {
                    char quote = keys[i++];
                    var text = new StringBuilder();
                    for (; i < keys.Length && keys[i] != quote; i++)
                    {
                        text.Append(keys[i] == '\\' && i + 1 < keys.Length ? keys[++i] : keys[i]);
                    }
                    value = text.ToString();
                    i = keys.IndexOf(',', i) < 0 ? keys.Length : keys.IndexOf(',', i) + 1;
                }
                else
                {
                    int comma = keys.IndexOf(',', i);
                    value = decimal.Parse(comma < 0 ? keys.Substring(i) : keys.Substring(i, comma - i), CultureInfo.InvariantCulture);
                    i = comma < 0 ? keys.Length : comma + 1;
                }
                Keys.Add(new KeyValuePair<string, object>(name, value));
            }
        }

        public string Server { get; private set; }

        public string NamespacePath { get; private set; }

        public string ClassName { get; private set; }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }

        public SecureString SecurePassword { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidParameter = unchecked((int)0x80041008),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x80041055),
    }

    /// <summary>
    /// Carries no ErrorCode, unlike the library's exception. The status is only seen as its name in
    /// the message.
    /// </summary>
    public class ManagementException : SystemException
    {
        internal ManagementException(ManagementStatus status) : base(status.ToString())
        {
        }
    }

    public enum CimType
    {
        None = 0,
        SInt16 = 2,
        SInt32 = 3,
        Real32 = 4,
        Real64 = 5,
        String = 8,
        Boolean = 11,
        Object = 13,
        SInt8 = 16,
        UInt8 = 17,
        UInt16 = 18,
        UInt32 = 19,
        SInt64 = 20,
        UInt64 = 21,
        DateTime = 101,
        Char16 = 103,
    }
}

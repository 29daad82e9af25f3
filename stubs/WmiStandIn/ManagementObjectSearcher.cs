// Stand-in for WMI (System.Management): queries, and the small WQL they are answered with (see WmiStore.cs):
// SELECT * | a, b FROM Class | meta_class [WHERE ...] [ORDER BY a [ASC|DESC], ...], the WHERE with = != <> LIKE,
// AND, OR and parentheses; string comparisons ignore case, an array property matches when one element does.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        /// <summary>
        /// Here the query text can only be read inside this assembly, whereas the library exposes
        /// QueryString publicly for reading and writing.
        /// </summary>
        internal string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            Scope = scope;
            Query = query;
            Options = new EnumerationOptions();
        }

        private ManagementScope Scope { get; set; }

        private ObjectQuery Query { get; set; }

        /// <summary>
        /// These options, Timeout included, are never read when the query runs here, whereas the
        /// library applies them while enumerating.
        /// </summary>
        public EnumerationOptions Options { get; private set; }

        public ManagementObjectCollection Get()
        {
            lock (WmiStore.Sync)
            {
                WmiStore.Namespace(Scope, false);
            }
            ManagementScope scope = Scope;
            string query = Query.QueryString;
            return new ManagementObjectCollection(() => new Wql(query).Run(scope));
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly Func<List<ManagementBaseObject>> _Run;
        private List<ManagementBaseObject> _Results;

        internal ManagementObjectCollection(Func<List<ManagementBaseObject>> run)
        {
            _Run = run;
        }

        private List<ManagementBaseObject> Results
        {
            get { return _Results ?? (_Results = _Run()); }
        }

        public int Count
        {
            get { return Results.Count; }
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(Results);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementBaseObject> _Items;
            private int _Index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                _Items = items;
            }

            public ManagementBaseObject Current
            {
                get
                {
                    if (_Index < 0 || _Index >= _Items.Count)
                        throw new InvalidOperationException();
                    return _Items[_Index];
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_Index < _Items.Count;
            }

            public void Reset()
            {
                _Index = -1;
            }
        }
    }

    internal sealed class Wql
    {
        private static readonly Regex _Token = new Regex(
            @"\G\s*(?:(?<s>'(?:\\.|[^'\\])*'|""(?:\\.|[^""\\])*"")|(?<n>-?\d+(?:\.\d+)?)|(?<i>[A-Za-z_][\w.]*)|(?<o><>|!=|[=(),*]))\s*");

        private readonly List<KeyValuePair<char, string>> _Tokens = new List<KeyValuePair<char, string>>();
        private int _Next;

        internal Wql(string query)
        {
            int at = 0;
            for (Match m = _Token.Match(query); m.Success && m.Length > 0; at += m.Length, m = _Token.Match(query, at))
            {
                Group g = new[] { "s", "n", "i", "o" }.Select(n => m.Groups[n]).First(x => x.Success);
                string text = g.Name == "s" ? Regex.Replace(g.Value.Substring(1, g.Value.Length - 2), @"\\(.)", "$1") : g.Value;
                _Tokens.Add(new KeyValuePair<char, string>(g.Name[0], text));
            }
            if (at < query.Length)
            {
                throw Invalid();
            }
        }

        internal List<ManagementBaseObject> Run(ManagementScope scope)
        {
            Expect("SELECT");
            var select = new List<string>();
            if (!Accept("*"))
            {
                do
                {
                    select.Add(Name(Identifier()));
                }
                while (Accept(","));
            }
            Expect("FROM");
            string from = Identifier();
            Func<ManagementBaseObject, bool> where = Accept("WHERE") ? Or() : o => true;
            var order = new List<KeyValuePair<string, bool>>();
            if (Accept("ORDER"))
            {
                Expect("BY");
                do
                {
                    string name = Name(Identifier());
                    order.Add(new KeyValuePair<string, bool>(name, !Accept("ASC") && Accept("DESC")));
                }
                while (Accept(","));
            }
            if (_Next < _Tokens.Count)
            {
                throw Invalid();
            }
            List<ManagementBaseObject> found;
            lock (WmiStore.Sync)
            {
                Dictionary<string, WmiClass> classes = WmiStore.Namespace(scope, false);
                WmiClass c;
                if (from.Equals("meta_class", StringComparison.OrdinalIgnoreCase))
                {
                    found = classes.Values.Select(x => (ManagementBaseObject)new ManagementClass(scope, x)).Where(where).ToList();
                }
                else if (classes.TryGetValue(from, out c))
                {
                    found = c.Instances.Select(r => (ManagementBaseObject)ManagementObject.Load(scope, c, r)).Where(where).ToList();
                }
                else
                {
                    throw new ManagementException(ManagementStatus.InvalidClass);
                }
            }
            IEnumerable<ManagementBaseObject> sorted = found;
            foreach (KeyValuePair<string, bool> key in order)
            {
                Func<ManagementBaseObject, object> value = o => Sortable(o.Value(key.Key));
                var ordered = sorted as IOrderedEnumerable<ManagementBaseObject>;
                sorted = ordered == null
                    ? (key.Value ? sorted.OrderByDescending(value, Comparer) : sorted.OrderBy(value, Comparer))
                    : (key.Value ? ordered.ThenByDescending(value, Comparer) : ordered.ThenBy(value, Comparer));
            }
            found = sorted.ToList();
            if (select.Count > 0)
            {
                found.ForEach(o => o._Properties.RemoveAll(p => !select.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
            }
            return found;
        }

        private static string Name(string identifier)
        {
            return identifier.Substring(identifier.LastIndexOf('.') + 1);
        }

        private static ManagementException Invalid()
        {
            return new ManagementException(ManagementStatus.InvalidQuery);
        }

        private bool Accept(string text)
        {
            if (_Next < _Tokens.Count && _Tokens[_Next].Key != 's' && _Tokens[_Next].Value.Equals(text, StringComparison.OrdinalIgnoreCase))
            {
                _Next++;
                return true;
            }
            return false;
        }

        private void Expect(string text)
        {
            if (!Accept(text))
            {
                throw Invalid();
            }
        }

        private string Identifier()
        {
            if (_Next >= _Tokens.Count || _Tokens[_Next].Key != 'i')
            {
                throw Invalid();
            }
            return _Tokens[_Next++].Value;
        }

        private Func<ManagementBaseObject, bool> Or()
        {
            Func<ManagementBaseObject, bool> left = And();
            while (Accept("OR"))
            {
                Func<ManagementBaseObject, bool> l = left, r = And();
                left = o => l(o) || r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> And()
        {
            Func<ManagementBaseObject, bool> left = Comparison();
            while (Accept("AND"))
            {
                Func<ManagementBaseObject, bool> l = left, r = Comparison();
                left = o => l(o) && r(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> Comparison()
        {
            if (Accept("("))
            {
                Func<ManagementBaseObject, bool> inner = Or();
                Expect(")");
                return inner;
            }
            Func<ManagementBaseObject, object> left = Operand();
            string op = _Next < _Tokens.Count ? _Tokens[_Next].Value.ToUpperInvariant() : "";
            if (op != "=" && op != "!=" && op != "<>" && op != "LIKE")
            {
                throw Invalid();
            }
            _Next++;
            Func<ManagementBaseObject, object> right = Operand();
            return o => Test(left(o), op, right(o));
        }

        private Func<ManagementBaseObject, object> Operand()
        {
            if (_Next >= _Tokens.Count)
            {
                throw Invalid();
            }
            KeyValuePair<char, string> token = _Tokens[_Next++];
            switch (token.Key)
            {
                case 's':
                case 'n':
                    return o => token.Value;
                case 'i':
                    switch (token.Value.ToUpperInvariant())
                    {
                        case "TRUE": return o => true;
                        case "FALSE": return o => false;
                        case "NULL": return o => null;
                    }
                    string name = Name(token.Value);
                    return o => o.Value(name);
                default:
                    throw Invalid();
            }
        }

        private static bool Test(object value, string op, object literal)
        {
            // An array matches when any one element passes the test, and an empty array never
            // matches. WMI does not accept array properties in a WHERE clause at all.
            if (value is Array)
            {
                return ((Array)value).Cast<object>().Any(e => Test(e, op, literal));
            }
            if (value == null || literal == null)
            {
                return false;
            }
            switch (op)
            {
                case "=":
                    return Equal(value, literal);
                case "LIKE":
                    return Like(Text(value), Text(literal));
                default:
                    return !Equal(value, literal);
            }
        }

        private static string Text(object value)
        {
            return value is bool ? ((bool)value ? "1" : "0") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Numbers compare as numbers (5 = '5'), booleans as 1 and 0, all else as text ignoring case.
        internal static bool Equal(object a, object b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            double x, y;
            string sa = Text(a), sb = Text(b);
            if (double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            {
                return x == y;
            }
            return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Like(string value, string pattern)
        {
            var regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                int close = c == '[' ? pattern.IndexOf(']', i) : -1;
                if (close > i)
                {
                    regex.Append(pattern, i, close - i + 1);
                    i = close;
                }
                else
                {
                    regex.Append(c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()));
                }
            }
            return Regex.IsMatch(value, regex.Append("$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        private static object Sortable(object value)
        {
            var array = value as Array;
            return array == null ? value : array.Length > 0 ? array.GetValue(0) : null;
        }

        private static readonly IComparer<object> Comparer = Comparer<object>.Create((a, b) =>
        {
            double x, y;
            if (a == null || b == null)
            {
                return a == null ? (b == null ? 0 : -1) : 1;
            }
            string sa = Text(a), sb = Text(b);
            return double.TryParse(sa, NumberStyles.Float, CultureInfo.InvariantCulture, out x) &&
                double.TryParse(sb, NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                ? x.CompareTo(y) : string.Compare(sa, sb, StringComparison.OrdinalIgnoreCase);
        });
    }
}

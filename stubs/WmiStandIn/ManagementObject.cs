// Stand-in for WMI (System.Management): classes, instances, properties and methods (see WmiStore.cs).
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class ManagementBaseObject
    {
        internal string _ClassName;
        internal List<PropertyData> _Properties = new List<PropertyData>();

        internal ManagementBaseObject(string className)
        {
            _ClassName = className;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(this); }
        }

        public object this[string propertyName]
        {
            get
            {
                return Value(propertyName) ?? Properties[propertyName].Value;
            }
            // A name the object lacks is added as a new property, on instances as well, whereas
            // WMI adds new properties only to class definitions.
            set
            {
                if (string.Equals(propertyName, "__CLASS", StringComparison.OrdinalIgnoreCase))
                {
                    _ClassName = (string)value;
                    return;
                }
                PropertyData property = Find(propertyName);
                if (property == null)
                {
                    _Properties.Add(property = new PropertyData(propertyName, null));
                }
                property.Value = value;
            }
        }

        internal PropertyData Find(string name)
        {
            return _Properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        // A property's or system property's value, null when absent.
        internal object Value(string name)
        {
            PropertyData property = Find(name);
            return property != null ? property.Value : string.Equals(name, "__CLASS", StringComparison.OrdinalIgnoreCase) ? _ClassName : null;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal Dictionary<string, object> _Record;
        private readonly ManagementPath _Path;

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(path.ClassName)
        {
            Scope = scope;
            _Path = path;
        }

        internal static ManagementObject Load(ManagementScope scope, WmiClass c, Dictionary<string, object> record)
        {
            var o = new ManagementObject(scope, new ManagementPath(c.Name), null);
            o.Fill(c, record);
            return o;
        }

        internal void Fill(WmiClass c, Dictionary<string, object> record)
        {
            _ClassName = c.Name;
            _Properties = c.Properties.Select(p => p.Definition()).ToList();
            _Record = record;
            foreach (PropertyData property in _Properties)
            {
                object value;
                property.Value = record != null && record.TryGetValue(property.Name, out value) ? value : null;
            }
        }

        internal ManagementScope Scope { get; private set; }

        // The stored instance this object stands for: the one it came from, else the one its path's keys name,
        // else the one with its own key values.
        private Dictionary<string, object> Stored(WmiClass c)
        {
            if (_Record != null && c.Instances.Contains(_Record))
            {
                return _Record;
            }
            List<KeyValuePair<string, object>> keys = _Path.Keys.Count > 0 && _Path.ClassName == _ClassName ? _Path.Keys
                : c.Properties.Where(p => p.IsKey).Select(p => new KeyValuePair<string, object>(p.Name, Value(p.Name))).ToList();
            return keys.Count == 0 ? null : c.Instances.FirstOrDefault(r => keys.All(k =>
            {
                object value;
                return r.TryGetValue(k.Key, out value) && Wql.Equal(value, k.Value);
            }));
        }

        public virtual void Get()
        {
            lock (WmiStore.Sync)
            {
                WmiClass c = WmiStore.Class(Scope, _ClassName);
                Dictionary<string, object> record = Stored(c);
                if (record == null)
                {
                    throw new ManagementException(ManagementStatus.NotFound);
                }
                Fill(c, record);
            }
        }

        /// <summary>
        /// Returns nothing, while the library's Put returns the ManagementPath of the written
        /// object. The instance is matched to a stored one by Stored, or else added as a new one.
        /// </summary>
        public virtual void Put()
        {
            lock (WmiStore.Sync)
            {
                WmiClass c = WmiStore.Class(Scope, _ClassName);
                foreach (PropertyData property in _Properties.Where(p => !c.Properties.Any(d => string.Equals(d.Name, p.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    c.Properties.Add(property.Definition());
                }
                Dictionary<string, object> record = Stored(c);
                if (record == null)
                {
                    c.Instances.Add(record = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                }
                foreach (PropertyData property in _Properties)
                {
                    record[property.Name] = property.Value;
                }
                Fill(c, record);
            }
        }

        public virtual void Delete()
        {
            lock (WmiStore.Sync)
            {
                WmiClass c = WmiStore.Class(Scope, _ClassName);
                Dictionary<string, object> record = Stored(c);
                if (record == null)
                {
                    throw new ManagementException(ManagementStatus.NotFound);
                }
                c.Instances.Remove(record);
                _Record = null;
            }
        }

        // The store defines no methods, so every call fails as one to a method the class lacks.
        public object InvokeMethod(string methodName, object[] args)
        {
            lock (WmiStore.Sync)
            {
                WmiStore.Class(Scope, _ClassName);
            }
            throw new ManagementException(ManagementStatus.InvalidMethod);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options)
        {
            lock (WmiStore.Sync)
            {
                WmiClass c = WmiStore.TryClass(scope, path.ClassName);
                if (c != null)
                {
                    Fill(c, null);
                }
            }
        }

        internal ManagementClass(ManagementScope scope, WmiClass c) : base(scope, new ManagementPath(c.Name), null)
        {
            Fill(c, null);
        }

        public ManagementObject CreateInstance()
        {
            lock (WmiStore.Sync)
            {
                WmiClass c = WmiStore.Class(Scope, _ClassName);
                var instance = new ManagementObject(Scope, new ManagementPath(c.Name), null);
                instance.Fill(c, null);
                return instance;
            }
        }

        public override void Get()
        {
            lock (WmiStore.Sync)
            {
                Fill(WmiStore.Class(Scope, _ClassName), null);
            }
        }

        /// <summary>
        /// Like the instance Put, this returns nothing instead of the library's ManagementPath. The
        /// class definition is replaced by this object's properties, without their values.
        /// </summary>
        public override void Put()
        {
            lock (WmiStore.Sync)
            {
                Dictionary<string, WmiClass> classes = WmiStore.Namespace(Scope, true);
                WmiClass c;
                if (!classes.TryGetValue(_ClassName, out c))
                {
                    classes[_ClassName] = c = new WmiClass { Name = _ClassName };
                }
                c.Properties = _Properties.Select(p => p.Definition()).ToList();
            }
        }

        public override void Delete()
        {
            lock (WmiStore.Sync)
            {
                WmiStore.Remove(Scope, _ClassName);
            }
        }
    }

    public class PropertyData
    {
        private readonly CimType? _Type;

        internal PropertyData(string name, CimType? type)
        {
            Name = name;
            _Type = type;
            Qualifiers = new QualifierDataCollection();
        }

        public string Name { get; private set; }

        public object Value { get; set; }

        /// <summary>
        /// When no type was given, the type is read from the current value, and a null value counts
        /// as String, whereas WMI reports the property's declared CIM type.
        /// </summary>
        public CimType Type
        {
            get { return _Type ?? TypeOf(Value); }
        }

        public QualifierDataCollection Qualifiers { get; private set; }

        internal bool IsKey
        {
            get { return Qualifiers.Has("key"); }
        }

        // The class's definition of this property: its name, type and qualifiers, without a value.
        internal PropertyData Definition()
        {
            var definition = new PropertyData(Name, Type);
            definition.Qualifiers.CopyFrom(Qualifiers);
            return definition;
        }

        private static CimType TypeOf(object value)
        {
            Type type = value == null ? null : value.GetType();
            if (type != null && type.IsArray)
            {
                type = type.GetElementType();
                if (type == typeof(object))
                {
                    object first = ((Array)value).Cast<object>().FirstOrDefault(e => e != null);
                    type = first == null ? null : first.GetType();
                }
            }
            if (type != null && typeof(ManagementBaseObject).IsAssignableFrom(type))
            {
                return CimType.Object;
            }
            switch (type == null ? TypeCode.String : System.Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return CimType.Boolean;
                case TypeCode.SByte: return CimType.SInt8;
                case TypeCode.Byte: return CimType.UInt8;
                case TypeCode.Int16: return CimType.SInt16;
                case TypeCode.UInt16: return CimType.UInt16;
                case TypeCode.Int32: return CimType.SInt32;
                case TypeCode.UInt32: return CimType.UInt32;
                case TypeCode.Int64: return CimType.SInt64;
                case TypeCode.UInt64: return CimType.UInt64;
                case TypeCode.Single: return CimType.Real32;
                case TypeCode.Double: return CimType.Real64;
                case TypeCode.Char: return CimType.Char16;
                case TypeCode.DateTime: return CimType.DateTime;
                default: return CimType.String;
            }
        }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly ManagementBaseObject _Owner;

        internal PropertyDataCollection(ManagementBaseObject owner)
        {
            _Owner = owner;
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData property = _Owner.Find(propertyName);
                if (property == null)
                {
                    throw new ManagementException(ManagementStatus.NotFound);
                }
                return property;
            }
        }

        /// <summary>
        /// isArray is ignored, so the property is never typed as an array, unlike the library,
        /// which then defines an array property.
        /// </summary>
        public void Add(string propertyName, CimType propertyType, bool isArray)
        {
            _Owner._Properties.RemoveAll(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
            _Owner._Properties.Add(new PropertyData(propertyName, propertyType));
        }

        public IEnumerator GetEnumerator()
        {
            return _Owner._Properties.ToList().GetEnumerator();
        }
    }

    public class QualifierDataCollection
    {
        private readonly Dictionary<string, object> _Qualifiers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string qualifierName, object qualifierValue)
        {
            _Qualifiers[qualifierName] = qualifierValue;
        }

        internal bool Has(string qualifierName)
        {
            object value;
            return _Qualifiers.TryGetValue(qualifierName, out value) && !false.Equals(value);
        }

        internal void CopyFrom(QualifierDataCollection other)
        {
            foreach (KeyValuePair<string, object> qualifier in other._Qualifiers)
            {
                _Qualifiers[qualifier.Key] = qualifier.Value;
            }
        }
    }
}

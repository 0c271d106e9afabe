// Stand-in, not Windows: the part of System.Management (WMI) that the program calls, answered from
// the Windows host file (stubs/WindowsHost.cs). Queries are the WQL the program sends: a SELECT
// list or *, FROM one class, and an optional WHERE of name='value' terms joined by OR. The RD
// Gateway's methods change the file as Windows would, and Put writes an instance back.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using OTCred.Stubs;

namespace System.Management
{
    public enum AuthenticationLevel { Unchanged = -1, Default = 0, None = 1, Connect = 2, Call = 3, Packet = 4, PacketIntegrity = 5, PacketPrivacy = 6 }

    public enum ImpersonationLevel { Default = 0, Anonymous = 1, Identify = 2, Impersonate = 3, Delegate = 4 }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        internal readonly string Namespace;

        /// <summary>
        /// The options are ignored and only a leading \\.\ is stripped from the path here, unlike
        /// the library, which connects with these settings to the computer that the path names.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            // "\\.\root\CIMV2" names this computer's root\CIMV2.
            Namespace = Regex.Replace(path ?? "", @"^\\\\\.\\", "");
        }

        /// <summary>
        /// Connect only checks that the host file has this namespace and throws ManagementException
        /// if it does not; the library opens a WMI connection instead.
        /// </summary>
        public void Connect() { Wmi.Classes(WindowsHost.Read(), Namespace); }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }
        public string QueryString { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; private set; }
        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly List<PropertyData> items;
        internal PropertyDataCollection(IEnumerable<PropertyData> items) { this.items = items.ToList(); }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly Dictionary<string, object> Values;

        internal ManagementBaseObject(Dictionary<string, object> values) { Values = values; }

        /// <summary>A property; ManagementException when the instance (or the SELECT list) lacks it, as on Windows.</summary>
        public object this[string name]
        {
            get
            {
                object value;
                if (!Values.TryGetValue(name, out value)) throw new ManagementException("Not found");
                return Wmi.Load(value);
            }
            // Setting a name that the instance lacks adds it here, where the library throws
            // ManagementException.
            set { Values[name] = value; }
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(Values.Select(p => new PropertyData(p.Key, Wmi.Load(p.Value)))); }
        }

        /// <summary>
        /// Dispose does nothing here; the library releases the underlying WMI object.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly string ns, className;
        readonly int index;

        internal ManagementObject(string ns, string className, int index, Dictionary<string, object> values) : base(values)
        {
            this.ns = ns; this.className = className; this.index = index;
        }

        /// <summary>The RD Gateway's methods, which change the host file; each returns 0.</summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            Dictionary<string, object> change = new Dictionary<string, object>();
            switch (methodName)
            {
                case "SetCertificate": change["CertHash"] = args[0]; break;
                case "Configure": change["IsConfigured"] = true; break;
                case "SetAuthenticationPlugin": change["AuthenticationPluginName"] = args[0]; break;
                case "SetAuthorizationPlugin": change["AuthorizationPluginName"] = args[0]; break;
                case "RecycleRpcApplicationPools": break;
                default: throw new ManagementException("Method not found: " + className + "." + methodName);
            }
            foreach (KeyValuePair<string, object> p in change) Values[p.Key] = p.Value;
            Write(change);
            return 0u;
        }

        /// <summary>Writes the instance's properties back to the host.</summary>
        public void Put() { Write(Values); }

        void Write(Dictionary<string, object> change)
        {
            if (index < 0) throw new ManagementException("Not supported: " + className + " is read-only here.");
            WindowsHost.Change(host =>
            {
                Dictionary<string, object> instance = WindowsHost.List(Wmi.Classes(host, ns), className)[index];
                foreach (KeyValuePair<string, object> p in change) instance[p.Key] = p.Value;
            });
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string ns, query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { ns = scope.Namespace; this.query = query.QueryString; }

        public ManagementObjectSearcher(string scope, string queryString) { ns = scope; query = queryString; }

        public ManagementObjectCollection Get()
        {
            // Only this narrow WQL shape is parsed here; other valid WQL, such as AND, ASSOCIATORS
            // OF or any comparison other than =, throws Invalid query, where Windows would run it.
            Match m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            string[] select = m.Groups[1].Value.Trim() == "*" ? null : m.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            List<KeyValuePair<string, string>> where = new List<KeyValuePair<string, string>>();
            if (m.Groups[3].Success)
                foreach (string term in Regex.Split(m.Groups[3].Value, @"\s+OR\s+", RegexOptions.IgnoreCase))
                {
                    Match t = Regex.Match(term, @"^\s*(\w+)\s*=\s*'([^']*)'\s*$");
                    if (!t.Success) throw new ManagementException("Invalid query");
                    where.Add(new KeyValuePair<string, string>(t.Groups[1].Value, t.Groups[2].Value));
                }
            Dictionary<string, object> host = WindowsHost.Read();
            string className = m.Groups[2].Value;
            List<Dictionary<string, object>> instances;
            // Win32_Service is read off the host's services, so both stand-ins agree; its instances are read-only here.
            bool services = className.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase) && ns.Equals(@"root\CIMV2", StringComparison.OrdinalIgnoreCase);
            if (services)
            {
                instances = WindowsHost.List(host, "Services");
            }
            else
            {
                Dictionary<string, object> classes = Wmi.Classes(host, ns);
                if (!classes.ContainsKey(className)) throw new ManagementException("Invalid class");
                instances = WindowsHost.List(classes, className);
            }
            List<ManagementObject> found = new List<ManagementObject>();
            for (int i = 0; i < instances.Count; i++)
            {
                Dictionary<string, object> instance = instances[i];
                if (where.Count > 0 && !where.Any(w => instance.Any(p => p.Key.Equals(w.Key, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(Convert.ToString(p.Value), w.Value, StringComparison.OrdinalIgnoreCase))))
                    continue;
                Dictionary<string, object> values = instance
                    .Where(p => select == null || select.Contains(p.Key, StringComparer.OrdinalIgnoreCase))
                    .ToDictionary(p => p.Key, p => p.Value);
                found.Add(new ManagementObject(ns, className, services ? -1 : i, values));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }
    }

    internal static class Wmi
    {
        /// <summary>The classes of a namespace; ManagementException when the host has no such namespace.</summary>
        public static Dictionary<string, object> Classes(Dictionary<string, object> host, string ns)
        {
            object namespaces, classes;
            if (host.TryGetValue("Namespaces", out namespaces) && namespaces is Dictionary<string, object>)
                foreach (KeyValuePair<string, object> p in (Dictionary<string, object>)namespaces)
                    if (p.Key.Equals(ns, StringComparison.OrdinalIgnoreCase) && (classes = p.Value) is Dictionary<string, object>)
                        return (Dictionary<string, object>)classes;
            throw new ManagementException("Invalid namespace");
        }

        /// <summary>JSON arrays of numbers are WMI's byte arrays (a certificate hash).</summary>
        public static object Load(object value)
        {
            IEnumerable list = value as object[] ?? (IEnumerable)(value as ArrayList);
            if (list != null && list.Cast<object>().All(v => v is int)) return list.Cast<object>().Select(v => (byte)(int)v).ToArray();
            return value;
        }
    }
}

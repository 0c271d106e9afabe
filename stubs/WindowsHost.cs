// Stand-in, not Windows: the Windows host that the service manager and WMI stand-ins read and
// change. It is one JSON file, named by the environment variable OTCRED_WINDOWS_HOST, holding the
// host's services and the instances of its WMI classes by namespace.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace OTCred.Stubs
{
    internal static class WindowsHost
    {
        public const string Variable = "OTCRED_WINDOWS_HOST";
        static readonly object gate = new object();

        static string FilePath { get { return Environment.GetEnvironmentVariable(Variable); } }

        /// <summary>The whole host; an empty one when no file is named.</summary>
        public static Dictionary<string, object> Read()
        {
            lock (gate)
            {
                string path = FilePath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new Dictionary<string, object>();
                return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>
                    ?? new Dictionary<string, object>();
            }
        }

        /// <summary>Reads the host, changes it and writes it back, as one step.</summary>
        public static void Change(Action<Dictionary<string, object>> change)
        {
            lock (gate)
            {
                string path = FilePath;
                if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("No Windows host file: set " + Variable + ".");
                Dictionary<string, object> host = Read();
                change(host);
                File.WriteAllText(path, new JavaScriptSerializer().Serialize(host));
            }
        }

        public static List<Dictionary<string, object>> List(Dictionary<string, object> parent, string key)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || !(value is object[] || value is System.Collections.ArrayList)) return new List<Dictionary<string, object>>();
            return ((System.Collections.IEnumerable)value).OfType<Dictionary<string, object>>().ToList();
        }

        public static Dictionary<string, object> Find(IEnumerable<Dictionary<string, object>> items, string key, string value)
        {
            return items.FirstOrDefault(i => i.ContainsKey(key) && string.Equals(Convert.ToString(i[key]), value, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The service of that name, or null.</summary>
        public static Dictionary<string, object> Service(Dictionary<string, object> host, string name)
        {
            return Find(List(host, "Services"), "Name", name);
        }
    }
}

// Stand-in for WMI (System.Management), which Linux lacks: it answers "Select * from <class>"
// for Win32_ComputerSystem, Win32_Processor and Win32_NetworkAdapterConfiguration from this
// machine's own files, read under the folder named by WMI_ROOT (default "/").
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Intrinsics.X86;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _query;

        public ManagementObjectSearcher(string query)
        {
            _query = query;
        }

        public ManagementObjectCollection Get()
        {
            string root = Environment.GetEnvironmentVariable("WMI_ROOT") ?? "/";
            // A query of any other form, or a class the switch does not name, gives an empty
            // collection in this stub, unlike WMI, which throws a ManagementException when such a
            // query is run.
            Match match = Regex.Match(_query, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            IEnumerable<IDictionary<string, object>> objects;
            switch (match.Groups[1].Value.ToLowerInvariant())
            {
                case "win32_computersystem": objects = ComputerSystem(root); break;
                case "win32_processor": objects = Processors(root); break;
                case "win32_networkadapterconfiguration": objects = NetworkAdapters(root); break;
                default: objects = Enumerable.Empty<IDictionary<string, object>>(); break;
            }
            return new ManagementObjectCollection(objects.Select(p => new ManagementObject(p)).ToList());
        }

        public void Dispose()
        {
        }

        // The trimmed text of a file under the root, or null where it is absent.
        private static string ReadFile(string root, string path)
        {
            string file = Path.Combine(root, path);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        private static int? Integer(IDictionary<string, string> entry, string key)
        {
            return entry.TryGetValue(key, out string text) && int.TryParse(text, out int number) ? number : null;
        }

        private static IEnumerable<IDictionary<string, object>> ComputerSystem(string root)
        {
            yield return new Dictionary<string, object>
            {
                ["Manufacturer"] = ReadFile(root, "sys/class/dmi/id/sys_vendor"),
                ["Model"] = ReadFile(root, "sys/class/dmi/id/product_name"),
            };
        }

        // One object per physical package of proc/cpuinfo, in file order.
        private static IEnumerable<IDictionary<string, object>> Processors(string root)
        {
            List<Dictionary<string, string>> entries = new List<Dictionary<string, string>>();
            foreach (string block in Regex.Split(ReadFile(root, "proc/cpuinfo") ?? "", @"\n\s*\n"))
            {
                Dictionary<string, string> entry = new Dictionary<string, string>();
                foreach (string line in block.Split('\n').Where(l => l.Contains(':')))
                {
                    int colon = line.IndexOf(':');
                    entry[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                if (entry.ContainsKey("processor"))
                {
                    entries.Add(entry);
                }
            }

            string processorId = null;
            if (X86Base.IsSupported)
            {
                (int eax, _, _, int edx) = X86Base.CpuId(1, 0);
                processorId = edx.ToString("X8") + eax.ToString("X8");
            }
            else if (ReadFile(root, "sys/devices/system/cpu/cpu0/regs/identification/midr_el1") is string midr)
            {
                processorId = Convert.ToUInt64(midr, 16).ToString("X16");
            }

            foreach (IGrouping<string, Dictionary<string, string>> package in entries.GroupBy(e => e.GetValueOrDefault("physical id")))
            {
                Dictionary<string, string> first = package.First();
                yield return new Dictionary<string, object>
                {
                    ["Manufacturer"] = first.GetValueOrDefault("vendor_id") ?? first.GetValueOrDefault("CPU implementer"),
                    ["Description"] = first.GetValueOrDefault("model name"),
                    ["Revision"] = Integer(first, "model") * 256 + Integer(first, "stepping") ?? Integer(first, "CPU revision"),
                    ["NumberOfCores"] = Integer(first, "cpu cores") ?? package.Count(),
                    ["NumberOfLogicalProcessors"] = package.Count(),
                    ["ProcessorType"] = 3,
                    ["ProcessorId"] = processorId,
                };
            }
        }

        // One object per folder of sys/class/net, in name order.
        private static IEnumerable<IDictionary<string, object>> NetworkAdapters(string root)
        {
            string net = Path.Combine(root, "sys/class/net");
            if (!Directory.Exists(net))
            {
                yield break;
            }
            foreach (string adapter in Directory.GetDirectories(net).OrderBy(d => d, StringComparer.Ordinal))
            {
                string address = ReadFile(adapter, "address");
                yield return new Dictionary<string, object>
                {
                    ["MacAddress"] = string.IsNullOrEmpty(address) ? null : address.ToUpperInvariant(),
                    ["IPEnabled"] = ReadFile(adapter, "operstate") == "up",
                };
            }
        }
    }

    /// <summary>
    /// Only IEnumerable is implemented here, so there is no Count or CopyTo, unlike the public
    /// class, which also implements ICollection.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementObject(IDictionary<string, object> properties)
        {
            _properties = properties;
        }

        // A property the class doesn't have throws, as WMI does.
        public object this[string propertyName]
        {
            // The missing-key error here is a KeyNotFoundException from the dictionary, while WMI
            // throws a ManagementException with status NotFound.
            get { return _properties[propertyName]; }
        }

        public void Dispose()
        {
        }
    }
}

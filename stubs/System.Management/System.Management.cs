// Stand-in for the .NET Framework's System.Management (WMI), which does not exist off Windows.
// It answers only what src/CustomActions.cs asks: "SELECT * FROM Win32_Processor", with Name and
// ProcessorId for each processor block of /proc/cpuinfo, or of the file that WMI_CPUINFO names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Both arguments are ignored in this stub, unlike WMI, which runs the given query in the
        /// given scope; every Get here returns the cpuinfo processor blocks.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) { }

        public ManagementObjectCollection Get()
        {
            string path = Environment.GetEnvironmentVariable("WMI_CPUINFO") ?? "/proc/cpuinfo";
            var blocks = new List<ManagementBaseObject>();
            var fields = new Dictionary<string, string>();
            foreach (string line in File.ReadLines(path).Append(""))
            {
                int colon = line.IndexOf(':');
                if (colon >= 0)
                    fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                else if (line.Trim().Length == 0 && fields.Count > 0)
                {
                    blocks.Add(new ManagementBaseObject(fields));
                    fields = new Dictionary<string, string>();
                }
            }
            return new ManagementObjectCollection(blocks);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection
    {
        private readonly List<ManagementBaseObject> objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects) { this.objects = objects; }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(objects);

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementBaseObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects) { this.objects = objects; }

            public bool MoveNext() => ++index < objects.Count;

            public ManagementBaseObject Current => objects[index];

            public void Dispose() { }
        }
    }

    public class ManagementBaseObject
    {
        // Linux's names for the CPUID leaf 1 EDX bits, from bit 0 up; null marks a reserved bit.
        private static readonly string[] EdxFlags = { "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce",
            "cx8", "apic", null, "sep", "mtrr", "pge", "mca", "cmov", "pat", "pse36", "pn", "clflush", null,
            "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe" };

        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        internal ManagementBaseObject(Dictionary<string, string> fields)
        {
            fields.TryGetValue("model name", out string name);
            properties["Name"] = name;
            properties["ProcessorId"] = null;
            if (fields.TryGetValue("cpu family", out string f) && fields.TryGetValue("model", out string m)
                && fields.TryGetValue("stepping", out string s) && fields.TryGetValue("flags", out string flags))
            {
                int family = int.Parse(f, CultureInfo.InvariantCulture);
                int model = int.Parse(m, CultureInfo.InvariantCulture);
                uint eax = (uint)(int.Parse(s, CultureInfo.InvariantCulture) | (model & 0xF) << 4
                    | Math.Min(family, 0xF) << 8 | (model >> 4) << 16 | Math.Max(family - 0xF, 0) << 20);
                var listed = new HashSet<string>(flags.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                uint edx = 0;
                for (int bit = 0; bit < EdxFlags.Length; bit++)
                    if (EdxFlags[bit] != null && listed.Contains(EdxFlags[bit]))
                        edx |= 1u << bit;
                properties["ProcessorId"] = edx.ToString("X8") + eax.ToString("X8");
            }
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, whereas WMI throws
        /// ManagementException.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];
    }
}

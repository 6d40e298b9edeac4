// Stand-in for WMI's ManagementObjectSearcher on a machine without WMI: it answers the WQL queries
// that GetSystemInfo runs (Win32_Processor, Win32_ComputerSystem, Win32_LogicalDisk) from /proc
// and the mounted drives of this machine.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            string wmiClass = Regex.Match(_query, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            // Only the class named after FROM picks the result, and the SELECT list is ignored. An
            // unknown class throws NotSupportedException here, whereas WMI throws a
            // ManagementException for an invalid class.
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_processor": return new ManagementObjectCollection(Processors());
                case "win32_computersystem": return new ManagementObjectCollection(new[] { ComputerSystem() });
                case "win32_logicaldisk": return new ManagementObjectCollection(LogicalDisks());
                default: throw new NotSupportedException("Invalid class " + wmiClass);
            }
        }

        // One object a socket ("physical id"). Cores are distinct core ids within it; where
        // /proc/cpuinfo has no core id (Arm), each logical processor is its own core.
        private static IEnumerable<ManagementObject> Processors()
        {
            var entries = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(block => block.Split('\n').Where(l => l.Contains(":"))
                    .GroupBy(l => l.Substring(0, l.IndexOf(':')).Trim())
                    .ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf(':') + 1).Trim()))
                .Where(e => e.ContainsKey("processor")).ToList();
            string Field(Dictionary<string, string> e, string key, string fallback) => e.TryGetValue(key, out var v) ? v : fallback;
            return entries.GroupBy(e => Field(e, "physical id", "0")).Select(socket =>
            {
                var first = socket.First();
                string name = Field(first, "model name", null)
                    ?? $"CPU implementer {Field(first, "CPU implementer", "?")} part {Field(first, "CPU part", "?")}";
                return new ManagementObject(new Dictionary<string, object>
                {
                    ["Name"] = name,
                    ["NumberOfCores"] = (uint)socket.Select(e => Field(e, "core id", "p" + e["processor"])).Distinct().Count(),
                    ["NumberOfLogicalProcessors"] = (uint)socket.Count()
                });
            }).ToList();
        }

        private static ManagementObject ComputerSystem()
        {
            string memTotal = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
            ulong kiloBytes = ulong.Parse(Regex.Match(memTotal, @"\d+").Value);
            return new ManagementObject(new Dictionary<string, object> { ["TotalPhysicalMemory"] = kiloBytes * 1024 });
        }

        // Win32_LogicalDisk's DriveType numbers are the values of System.IO.DriveType.
        private IEnumerable<ManagementObject> LogicalDisks()
        {
            // Only a DriveType equality in the query filters the drives here; any other WHERE
            // condition is ignored, unlike WMI, which applies the whole clause.
            Match where = Regex.Match(_query, @"\bDriveType\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            return DriveInfo.GetDrives()
                .Where(d => !where.Success || (int)d.DriveType == int.Parse(where.Groups[1].Value))
                .Select(d => new ManagementObject(new Dictionary<string, object> { ["Name"] = d.Name, ["Size"] = (ulong)d.TotalSize }))
                .ToList();
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly IEnumerable<ManagementObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, whereas the WMI
        /// indexer throws ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties[propertyName];
    }
}

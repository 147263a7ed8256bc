// Stand-in for Windows' WMI (the System.Management package), compiled off Windows in its place:
// it answers Win32_Battery queries from the Linux power supply folder, /sys/class/power_supply,
// or the folder that the environment variable POWER_SUPPLY_DIR names. Only what Program.cs calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management {
    public class ManagementObjectSearcher {
        private readonly string[] properties;
        private readonly string className;

        public ManagementObjectSearcher(string query) {
            Match match = Regex.Match(query, @"^\s*select\s+(.+?)\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            properties = match.Groups[1].Value.Split(',').Select(property => property.Trim()).ToArray();
            className = match.Groups[2].Value;
        }

        public IEnumerable<ManagementObject> Get() {
            // Any class other than Win32_Battery yields nothing here, where WMI would return that
            // class's instances.
            string folder = Environment.GetEnvironmentVariable("POWER_SUPPLY_DIR") ?? "/sys/class/power_supply";
            if (!className.Equals("Win32_Battery", StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder)) {
                yield break;
            }
            foreach (string supply in Directory.GetDirectories(folder).OrderBy(name => name)) {
                string type = Path.Combine(supply, "type");
                if (File.Exists(type) && File.ReadAllText(type).Trim() == "Battery") {
                    yield return new ManagementObject(properties.Select(property => new PropertyData(Read(supply, property))).ToList());
                }
            }
        }

        private static object Read(string battery, string property) {
            switch (property.ToLowerInvariant()) {
                case "estimatedchargeremaining":
                    return ushort.Parse(File.ReadAllText(Path.Combine(battery, "capacity")));
                case "batterystatus":
                    //Codes as in the table under Program.ChargingOrNot:
                    switch (File.ReadAllText(Path.Combine(battery, "status")).Trim()) {
                        case "Discharging": return (ushort)1;
                        case "Full": return (ushort)3;
                        case "Charging": return (ushort)6;
                        default: return (ushort)2;
                    }
                default:
                    // A property other than these two throws here, where WMI would return that
                    // Win32_Battery property's value.
                    throw new NotSupportedException("Win32_Battery." + property + " is not read by this stand-in.");
            }
        }
    }

    public class ManagementObject {
        internal ManagementObject(IEnumerable<PropertyData> properties) {
            Properties = properties;
        }

        public IEnumerable<PropertyData> Properties { get; }
    }

    public class PropertyData {
        internal PropertyData(object value) {
            Value = value;
        }

        public object Value { get; }
    }
}

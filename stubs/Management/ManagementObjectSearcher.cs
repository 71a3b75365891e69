// Stand-in for System.Management.ManagementObjectSearcher: answers the WMI classes WebAgent
// queries from this machine's DMI data (/sys/class/dmi/id).
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Answers "SELECT * | prop, ... FROM class" in root\cimv2 for Win32_ComputerSystem (Model,
    /// PCSystemType, PCSystemTypeEx) and Win32_SystemEnclosure (SerialNumber). Each query returns
    /// one object holding the selected properties that have a value; a DMI file that is missing,
    /// empty or unreadable gives no value. WEBAGENT_DMI_DIR, when set, replaces /sys/class/dmi/id.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        private const string DefaultScope = @"root\cimv2";
        private const string DefaultDmiDirectory = "/sys/class/dmi/id";

        private static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Dictionary<string, string[]> ClassProperties =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Win32_ComputerSystem", new[] { "Model", "PCSystemType", "PCSystemTypeEx" } },
                { "Win32_SystemEnclosure", new[] { "SerialNumber" } }
            };

        private readonly string _scope;
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString) : this(DefaultScope, queryString)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope ?? DefaultScope;
            _queryString = queryString ?? string.Empty;
        }

        public ManagementObjectCollection Get()
        {
            if (!IsDefaultNamespace(_scope))
            {
                throw new ManagementException("Invalid namespace: " + _scope);
            }

            var match = QueryPattern.Match(_queryString);
            string[] classProperties;
            // Only these two classes and a plain SELECT ... FROM are answered here, and a WHERE
            // clause or any other class throws, while WMI accepts WQL conditions and every class
            // in the namespace.
            if (!match.Success || !ClassProperties.TryGetValue(match.Groups["class"].Value, out classProperties))
            {
                throw new ManagementException("Invalid query: " + _queryString);
            }

            var selected = SelectedProperties(match.Groups["properties"].Value, classProperties);
            var values = ReadValues(match.Groups["class"].Value);
            var properties = new List<PropertyData>();
            foreach (var name in selected)
            {
                object value;
                // A property whose DMI source gave nothing is left out, so reading it through the
                // indexer throws, whereas WMI lists such a property with a null value.
                if (values.TryGetValue(name, out value))
                {
                    properties.Add(new PropertyData(name, value));
                }
            }

            // This stub always returns exactly one object, while WMI returns one object per
            // instance, so a machine with several enclosures yields several there.
            return new ManagementObjectCollection(new List<ManagementBaseObject> { new ManagementObject(properties) });
        }

        public void Dispose()
        {
        }

        // Accepts root\cimv2 with either slash and an optional \\.\ or \\server\ prefix.
        private static bool IsDefaultNamespace(string scope)
        {
            var path = scope.Trim().Replace('/', '\\');
            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                var end = path.IndexOf('\\', 2);
                path = end < 0 ? string.Empty : path.Substring(end + 1);
            }
            return string.Equals(path, DefaultScope, StringComparison.OrdinalIgnoreCase);
        }

        // "*" selects every property of the class; a name the class does not have is an
        // invalid query, as in WMI.
        private List<string> SelectedProperties(string list, string[] classProperties)
        {
            if (list.Trim() == "*")
            {
                // Here "*" yields only the properties listed for the class, while WMI returns
                // every property the class defines.
                return new List<string>(classProperties);
            }

            var selected = new List<string>();
            foreach (var item in list.Split(','))
            {
                var name = Array.Find(classProperties,
                    p => string.Equals(p, item.Trim(), StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    throw new ManagementException("Invalid query: " + _queryString);
                }
                selected.Add(name);
            }
            return selected;
        }

        private static Dictionary<string, object> ReadValues(string className)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (string.Equals(className, "Win32_ComputerSystem", StringComparison.OrdinalIgnoreCase))
            {
                var model = ReadDmi("product_name");
                if (model != null)
                {
                    values["Model"] = model;
                }

                int chassis;
                if (int.TryParse(ReadDmi("chassis_type"), out chassis))
                {
                    values["PCSystemType"] = ToPcSystemType(chassis);
                    values["PCSystemTypeEx"] = ToPcSystemTypeEx(chassis);
                }
            }
            else
            {
                var serial = ReadDmi("product_serial") ?? ReadDmi("chassis_serial");
                if (serial != null)
                {
                    values["SerialNumber"] = serial;
                }
            }
            return values;
        }

        // SMBIOS chassis types 8 Portable, 9 Laptop, 10 Notebook, 11 Hand Held, 14 Sub Notebook,
        // 30 Tablet, 31 Convertible and 32 Detachable are mobile (2); all others desktop (1).
        private static ushort ToPcSystemType(int chassis)
        {
            switch (chassis)
            {
                case 8:
                case 9:
                case 10:
                case 11:
                case 14:
                case 30:
                case 31:
                case 32:
                    return 2;
                default:
                    return 1;
            }
        }

        // PCSystemTypeEx adds Slate (8) for the tablet chassis and otherwise agrees with PCSystemType.
        private static ushort ToPcSystemTypeEx(int chassis)
        {
            return chassis == 30 ? (ushort)8 : ToPcSystemType(chassis);
        }

        private static string ReadDmi(string name)
        {
            var directory = Environment.GetEnvironmentVariable("WEBAGENT_DMI_DIR");
            if (string.IsNullOrEmpty(directory))
            {
                directory = DefaultDmiDirectory;
            }

            try
            {
                var value = File.ReadAllText(Path.Combine(directory, name)).Trim();
                return value.Length > 0 ? value : null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

// Stand-in for System.Management (WMI is a Windows host, and Mono's assembly throws
// NotImplementedException): the driver query that UsbDriverDetection runs. The one namespace is
// root\cimv2 (any other scope throws), and its one class Win32_PnPSignedDriver: its records are
// those of the text file named by FENVOTRO_DRIVER_RECORDS, one "Property=Value" line a property
// (DeviceName, ClassGuid, Manufacturer, InfName, VersionDate; one not given is null), records
// parted by a blank line. No setting, no file or another class gives no records.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get => properties.TryGetValue(propertyName, out object value) ? value : null;
            internal set => properties[propertyName] = value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string scope;
        private readonly string queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = scope;
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            if (!Regex.IsMatch(scope, @"^(\\\\[^\\]+\\)?root\\cimv2$", RegexOptions.IgnoreCase))
            {
                throw new ManagementException("Invalid namespace");
            }
            string queriedClass = Regex.Match(queryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase).Groups[1].Value;
            var records = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("FENVOTRO_DRIVER_RECORDS");
            if (!queriedClass.Equals("Win32_PnPSignedDriver", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return new ManagementObjectCollection(records);
            }
            ManagementObject record = null;
            foreach (string line in File.ReadAllLines(file))
            {
                int equals = line.IndexOf('=');
                if (equals < 0)
                {
                    record = null;
                    continue;
                }
                if (record == null)
                {
                    record = new ManagementObject();
                    records.Add(record);
                }
                record[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return new ManagementObjectCollection(records);
        }

        public void Dispose()
        {
        }
    }
}

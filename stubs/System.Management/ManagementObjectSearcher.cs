// Stand-in for System.Management (WMI is a Windows host, and Mono's assembly throws
// NotImplementedException): the driver query that UsbDriverDetection runs. Get() returns the
// driver records of the text file named by FENVOTRO_DRIVER_RECORDS, whatever the query: one
// "Property=Value" line a property (DeviceName, ClassGuid, Manufacturer, InfName, VersionDate),
// records parted by a blank line. No setting or no file gives no records.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public object this[string propertyName]
        {
            get => properties[propertyName];
            internal set => properties[propertyName] = value;
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(string scope, string queryString)
        {
        }

        public ManagementObjectCollection Get()
        {
            var records = new List<ManagementObject>();
            string file = Environment.GetEnvironmentVariable("FENVOTRO_DRIVER_RECORDS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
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
    }
}

// Stand-in for System.Management (WMI is a Windows host, and Mono's assembly throws
// NotImplementedException): the driver query that UsbDriverDetection runs.
using System.Collections;
using System.Collections.Generic;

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
            return new ManagementObjectCollection(new List<ManagementObject>());
        }
    }
}

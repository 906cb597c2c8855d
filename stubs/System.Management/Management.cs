// Stand-in for System.Management (WMI) off Windows, where Mono's does not work: it reports this
// machine's hardware, Win32_Processor from /etc/machine-id and Win32_DiskDrive from /sys/block.
// Only the members that src/Common.cs calls; a query's condition and selected properties are not applied.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject
    {
        // WMI matches property names without regard to case
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject With(string name, object value)
        {
            Properties[name] = new PropertyData { Value = value };
            return this;
        }

        // the instances of a WMI class on this machine
        internal static ManagementObjectCollection Instances(string className)
        {
            List<ManagementBaseObject> instances = new List<ManagementBaseObject>();
            if (string.Equals(className, "Win32_Processor", StringComparison.OrdinalIgnoreCase))
            {
                instances.Add(new ManagementObject().With("ProcessorId", File.ReadAllText("/etc/machine-id").Trim()));
            }
            else if (string.Equals(className, "Win32_DiskDrive", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string disk in Directory.GetDirectories("/sys/block").OrderBy(d => d, StringComparer.Ordinal))
                {
                    string size = File.ReadAllText(Path.Combine(disk, "size")).Trim();
                    // Here Signature is the size file's text, a count of 512-byte sectors, and
                    // PNPDeviceID is the block device's folder name. WMI gives a uint32 disk
                    // signature and a Plug and Play device path.
                    instances.Add(new ManagementObject().With("PNPDeviceID", Path.GetFileName(disk)).With("Signature", size));
                }
            }
            return new ManagementObjectCollection(instances);
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(_objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public class ManagementObjectEnumerator : IEnumerator
        {
            private readonly List<ManagementBaseObject> _objects;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> objects)
            {
                _objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return _objects[_index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++_index < _objects.Count;
            }

            public void Reset()
            {
                _index = -1;
            }
        }
    }

    public class ManagementClass
    {
        private readonly string _className;

        public ManagementClass(string path)
        {
            _className = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            return ManagementBaseObject.Instances(_className);
        }
    }

    public class SelectQuery
    {
        public SelectQuery(string className, string condition, string[] selectedProperties)
        {
            ClassName = className;
        }

        public string ClassName { get; }
    }

    public class ManagementObjectSearcher
    {
        public SelectQuery Query { get; set; }

        public ManagementObjectCollection Get()
        {
            return ManagementBaseObject.Instances(Query.ClassName);
        }
    }
}

// Stand-in for System.Management.ManagementBaseObject and ManagementObject (one WMI instance).
using System.Collections.Generic;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly List<PropertyData> _properties;

        internal ManagementBaseObject(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public PropertyDataCollection Properties => new PropertyDataCollection(_properties);

        /// <summary>
        /// Gets a property's value by name, ignoring case; a property without a value throws
        /// ManagementException, as WMI does for a property the system does not provide.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                foreach (var property in _properties)
                {
                    if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value;
                    }
                }
                throw new ManagementException("Not found: " + propertyName);
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<PropertyData> properties) : base(properties)
        {
        }
    }

    /// <summary>
    /// The objects a searcher found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(List<ManagementBaseObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        Collections.IEnumerator Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

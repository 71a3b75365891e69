// Stand-in for System.Management.PropertyData and PropertyDataCollection (WMI object properties).
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    /// <summary>
    /// The properties of one object that have a value, in query order.
    /// </summary>
    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _properties;

        internal PropertyDataCollection(List<PropertyData> properties)
        {
            _properties = properties;
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

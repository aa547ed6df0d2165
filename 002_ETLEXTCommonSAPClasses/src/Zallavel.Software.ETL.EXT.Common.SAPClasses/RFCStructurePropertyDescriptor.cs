/*
 * Lets data binding treat each column of an RFCStructure as a property: GetValue and SetValue go
 * through the structure's indexer using the descriptor's Name. The values are editable, cannot be
 * reset and are never serialized by designers.
 */
using System;
using System.ComponentModel;

namespace Zallavel.Software.ETL.EXT.Common.SAPClasses
{
    /// <summary>
    /// Descreve uma coluna de uma RFCStructure como propriedade (data binding).
    /// </summary>
    public class RFCStructurePropertyDescriptor : PropertyDescriptor
    {
        private Type _componentType;
        private Type _propertyType;

        /// <summary>
        /// No attributes are attached; the component and value types come from the caller.
        /// </summary>
        public RFCStructurePropertyDescriptor(string name, Type componentType, Type propertyType)
            : base(name, null)
        {
            _componentType = componentType;
            _propertyType = propertyType;
        }

        public override Type ComponentType { get { return _componentType; } }

        public override Type PropertyType { get { return _propertyType; } }

        public override bool IsReadOnly { get { return false; } }

        public override bool CanResetValue(object component) { return false; }

        public override void ResetValue(object component) { }

        public override bool ShouldSerializeValue(object component) { return false; }

        public override object GetValue(object component)
        {
            // The component must be an RFCStructure, otherwise the cast throws
            // InvalidCastException.
            return ((RFCStructure)component)[Name];
        }

        public override void SetValue(object component, object value)
        {
            ((RFCStructure)component)[Name] = value;
        }
    }
}

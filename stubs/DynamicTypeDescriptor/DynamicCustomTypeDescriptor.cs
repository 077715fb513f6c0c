// Replacement for the DynamicTypeDescriptor library (a property-grid helper), written from the calls
// PrePoMax makes: the type descriptor of one object whose properties can be hidden, renamed (Yes/No
// for booleans) and given lists of values while the object is shown in a property grid.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace DynamicTypeDescriptor
{
    public class DynamicCustomTypeDescriptor : CustomTypeDescriptor
    {
        // Variables                                                                                                                
        private readonly object _instance;
        private readonly List<CustomPropertyDescriptor> _properties;


        // Properties                                                                                                               
        public object Instance { get { return _instance; } }


        // Constructors                                                                                                             
        public DynamicCustomTypeDescriptor(ICustomTypeDescriptor parent, object instance)
            : base(parent)
        {
            _instance = instance;
            _properties = new List<CustomPropertyDescriptor>();
            //
            int maxCategoryId = 0;
            foreach (PropertyDescriptor propertyDescriptor in parent.GetProperties())
            {
                CustomPropertyDescriptor property = new CustomPropertyDescriptor(propertyDescriptor);
                maxCategoryId = Math.Max(maxCategoryId, property.CategoryId);
                _properties.Add(property);
            }
            //
            foreach (CustomPropertyDescriptor property in _properties) property.SetCategoryCount(maxCategoryId);
            _properties = _properties.OrderBy(p => p.CategoryId).ThenBy(p => p.PropertyId).ToList();
        }


        // Methods                                                                                                                  
        public CustomPropertyDescriptor GetProperty(string propertyName)
        {
            foreach (CustomPropertyDescriptor property in _properties)
            {
                if (property.Name == propertyName) return property;
            }
            throw new ArgumentException("The property " + propertyName + " does not exist.");
        }
        public void RenameBooleanProperty(string propertyName, string trueText, string falseText)
        {
            GetProperty(propertyName).SetConverter(new BooleanNameConverter(trueText, falseText));
        }
        public void RenameBooleanPropertyToYesNo(string propertyName)
        {
            RenameBooleanProperty(propertyName, "Yes", "No");
        }
        //
        public override PropertyDescriptorCollection GetProperties()
        {
            return new PropertyDescriptorCollection(_properties.ToArray());
        }
        public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
        {
            List<PropertyDescriptor> properties = new List<PropertyDescriptor>();
            foreach (CustomPropertyDescriptor property in _properties)
            {
                if (attributes == null || attributes.All(a => a.Match(property.Attributes[a.GetType()])))
                    properties.Add(property);
            }
            return new PropertyDescriptorCollection(properties.ToArray());
        }
        public override object GetPropertyOwner(PropertyDescriptor pd)
        {
            return _instance;
        }
    }
}

// Replacement for the DynamicTypeDescriptor library (a property-grid helper), written from the calls
// PrePoMax makes: one property of a DynamicCustomTypeDescriptor, which can be hidden (SetIsBrowsable)
// and given its own type converter.
using System;
using System.Collections;
using System.ComponentModel;

namespace DynamicTypeDescriptor
{
    public class CustomPropertyDescriptor : PropertyDescriptor
    {
        // Variables                                                                                                                
        private readonly PropertyDescriptor _basePropertyDescriptor;
        private bool _isBrowsable;
        private TypeConverter _converter;
        private int _categoryCount;
        private const char _orderCharacter = '\u200B';


        // Properties                                                                                                               
        public int PropertyId { get; }
        public int CategoryId { get; }
        public override Type ComponentType { get { return _basePropertyDescriptor.ComponentType; } }
        public override bool IsReadOnly { get { return _basePropertyDescriptor.IsReadOnly; } }
        public override Type PropertyType { get { return _basePropertyDescriptor.PropertyType; } }
        public override TypeConverter Converter { get { return _converter ?? _basePropertyDescriptor.Converter; } }
        public override AttributeCollection Attributes
        {
            get { return AttributeCollection.FromExisting(_basePropertyDescriptor.Attributes, new BrowsableAttribute(_isBrowsable)); }
        }
        // Leading zero width spaces keep the properties and the categories in the order of their ids in a
        // property grid (Mono's sorts names with more leading zero width spaces first and draws tabs wide)
        public override string DisplayName
        {
            get
            {
                string displayName = base.DisplayName;
                string name = displayName.TrimStart('\t');
                return new string(_orderCharacter, displayName.Length - name.Length) + name;
            }
        }
        public override string Category
        {
            get { return new string(_orderCharacter, Math.Max(0, _categoryCount - CategoryId)) + _basePropertyDescriptor.Category; }
        }


        // Constructors                                                                                                             
        public CustomPropertyDescriptor(PropertyDescriptor basePropertyDescriptor)
            : base(basePropertyDescriptor)
        {
            _basePropertyDescriptor = basePropertyDescriptor;
            _isBrowsable = basePropertyDescriptor.IsBrowsable;
            //
            IdAttribute id = basePropertyDescriptor.Attributes[typeof(IdAttribute)] as IdAttribute;
            PropertyId = id == null ? 0 : id.PropertyId;
            CategoryId = id == null ? 0 : id.CategoryId;
        }


        // Methods                                                                                                                  
        public void SetIsBrowsable(bool isBrowsable)
        {
            _isBrowsable = isBrowsable;
        }
        public void SetConverter(TypeConverter converter)
        {
            _converter = converter;
        }
        // The values offered in the drop down list of the property; other values can still be typed
        public void SetStandardValues(ICollection values)
        {
            _converter = new StandardValuesConverter(_basePropertyDescriptor.Converter, values);
        }
        internal void SetCategoryCount(int categoryCount)
        {
            _categoryCount = categoryCount;
        }
        //
        public override bool CanResetValue(object component)
        {
            return _basePropertyDescriptor.CanResetValue(component);
        }
        public override object GetValue(object component)
        {
            return _basePropertyDescriptor.GetValue(component);
        }
        public override void ResetValue(object component)
        {
            _basePropertyDescriptor.ResetValue(component);
        }
        public override void SetValue(object component, object value)
        {
            _basePropertyDescriptor.SetValue(component, value);
        }
        public override bool ShouldSerializeValue(object component)
        {
            return _basePropertyDescriptor.ShouldSerializeValue(component);
        }
    }
}

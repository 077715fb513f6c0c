// Replacement for the DynamicTypeDescriptor library (a property-grid helper), written from the calls
// PrePoMax makes: the type converters behind RenameBooleanProperty and the lists of standard values.
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;

namespace DynamicTypeDescriptor
{
    // Shows a boolean as two given words (e.g. Yes/No)
    public class BooleanNameConverter : BooleanConverter
    {
        // Variables                                                                                                                
        private readonly string _trueText;
        private readonly string _falseText;


        // Constructors                                                                                                             
        public BooleanNameConverter(string trueText, string falseText)
        {
            _trueText = trueText;
            _falseText = falseText;
        }


        // Methods                                                                                                                  
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is bool boolValue) return boolValue ? _trueText : _falseText;
            return base.ConvertTo(context, culture, value, destinationType);
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                if (string.Equals(text.Trim(), _trueText, StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(text.Trim(), _falseText, StringComparison.OrdinalIgnoreCase)) return false;
            }
            return base.ConvertFrom(context, culture, value);
        }
    }

    // Converts as the property's own converter does and offers a list of values to choose from
    public class StandardValuesConverter : TypeConverter
    {
        // Variables                                                                                                                
        private readonly TypeConverter _baseConverter;
        private readonly ICollection _values;


        // Constructors                                                                                                             
        public StandardValuesConverter(TypeConverter baseConverter, ICollection values)
        {
            _baseConverter = baseConverter;
            _values = values;
        }


        // Methods                                                                                                                  
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return _baseConverter.CanConvertFrom(context, sourceType);
        }
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return _baseConverter.CanConvertTo(context, destinationType);
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return _baseConverter.ConvertFrom(context, culture, value);
        }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            return _baseConverter.ConvertTo(context, culture, value, destinationType);
        }
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return true;
        }
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            return false;
        }
        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            return new StandardValuesCollection(_values);
        }
    }
}

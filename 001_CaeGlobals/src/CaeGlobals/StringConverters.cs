/*
 * Provides TypeConverters that turn property text into numbers. A text may be a plain
 * invariant-culture number or an equation that starts with '=' and is solved by MyNCalc.
 * StringDoubleConverter does the parsing in ConvertToDouble and writes values back in round-trip
 * format. StringLengthConverter inherits that behaviour unchanged. StringIntegerConverter reuses
 * the double parser and then accepts only a finite whole value. Other source and target types fall
 * through to the base converter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace CaeGlobals
{
    /// <summary>
    /// Converts between a double value and its text: a number or an equation that starts with '='.
    /// </summary>
    public class StringDoubleConverter : TypeConverter
    {
        // Methods                                                                                                                  
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Only string is added as a source type; every other type is left to TypeConverter.
            if (sourceType == typeof(string)) return true;
            return base.CanConvertFrom(context, sourceType);
        }
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            // The culture argument is not passed on; ConvertToDouble always parses with the
            // invariant culture.
            if (text != null) return ConvertToDouble(text);
            return base.ConvertFrom(context, culture, value);
        }
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value,
                                         Type destinationType)
        {
            // Only a boxed double going to string uses ConvertToString; other value types go to
            // the base ConvertTo.
            if (destinationType == typeof(string) && value is double number) return ConvertToString(number);
            return base.ConvertTo(context, culture, value, destinationType);
        }
        /// <summary>
        /// The value of the text: an equation (=...) is evaluated with the existing parameters.
        /// </summary>
        public virtual double ConvertToDouble(string text)
        {
            text = text.Trim();
            // The equation check comes before numeric parsing, so '=2*3' is solved rather than
            // parsed, and the '=' is removed before the text is solved.
            if (text.StartsWith("=")) return MyNCalc.SolveEquation(text.Substring(1));
            //
            double number;
            // NumberStyles.Float does not include AllowThousands and the culture is invariant, so
            // '1.5' and '1e3' parse, while '1,5' fails here and reaches the exception below.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
            // Reached only after TryParse fails; an empty or all-blank text (already trimmed)
            // gives NaN rather than an exception.
            if (text.Length == 0 || string.Equals(text, "NaN", StringComparison.OrdinalIgnoreCase)) return double.NaN;
            if (string.Equals(text, "Inf", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(text, "Infinity", StringComparison.OrdinalIgnoreCase)) return double.PositiveInfinity;
            throw new CaeException("The text '" + text + "' is not a number.");
        }
        public virtual string ConvertToString(double value)
        {
            // The "R" format writes enough digits to parse back to the same double, and the
            // invariant culture keeps '.' as the decimal point, so ConvertToDouble reads it back.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Converts between a length and its text.
    /// </summary>
    public class StringLengthConverter : StringDoubleConverter
    {
    }

    /// <summary>
    /// Converts between an integer value and its text: a number or an equation that starts with '='.
    /// </summary>
    public class StringIntegerConverter : Int32Converter
    {
        // Methods                                                                                                                  
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
            {
                // Uses the double parser, so equations such as '=4/2' also work for integers; NaN
                // and infinity results are then rejected by the check below.
                double number = new StringDoubleConverter().ConvertToDouble(text);
                // For example, '2.0' or '=4/2' gives 2, while '2.5', a blank text (parsed as NaN)
                // and 'Inf' all throw.
                if (double.IsNaN(number) || double.IsInfinity(number) || number != Math.Round(number))
                    throw new CaeException("The value '" + text + "' is not an integer number.");
                return (int)number;
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using CaeGlobals;

namespace PrePoMax.Python.Journal
{
    // Writes values as Python literals for the journal, so a value reads back as it was whatever it holds.
    public static class PythonValueFormatter
    {
        // Methods                                                                                                                  
        // A string literal in single quotes; null is None.
        public static string Text(string value)
        {
            if (value == null) return "None";
            StringBuilder text = new StringBuilder("'");
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': text.Append("\\\\"); break;
                    case '\'': text.Append("\\'"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ' || c == '\x7f') text.Append("\\x").Append(((int)c).ToString("x2"));
                        else text.Append(c);
                        break;
                }
            }
            return text.Append('\'').ToString();
        }
        // A file path, as a string literal.
        public static string Path(string value)
        {
            return Text(value);
        }
        // A float literal that reads back to the same double.
        public static string Number(double value)
        {
            if (double.IsNaN(value)) return "float('nan')";
            if (double.IsPositiveInfinity(value)) return "float('inf')";
            if (double.IsNegativeInfinity(value)) return "float('-inf')";
            string number = value.ToString("R", CultureInfo.InvariantCulture);
            if (number.IndexOfAny(new char[] { '.', 'E', 'e' }) < 0) number += ".0";
            return number;
        }
        // A value that may be an equation: its equation text as a string, otherwise its number.
        public static string Equation(EquationContainer value)
        {
            if (value == null) return "None";
            if (value.IsEquation()) return Text(value.Equation.Equation);
            return Number(value.Value);
        }
        // The color channels as the API takes them: [red, green, blue, alpha].
        public static string Channels(Color color)
        {
            return "[" + color.R + ", " + color.G + ", " + color.B + ", " + color.A + "]";
        }
        // A keyword argument: name=value.
        public static string Argument(string name, string value)
        {
            return name + "=" + value;
        }
        public static string List(IEnumerable<string> values)
        {
            return FormatList(values, Text);
        }
        public static string List(IEnumerable<int> values)
        {
            return FormatList(values, value => value.ToString(CultureInfo.InvariantCulture));
        }
        public static string List(IEnumerable<double> values)
        {
            return FormatList(values, Number);
        }
        // Values of any kind, each formatted as Format does.
        public static string List(IEnumerable<object> values)
        {
            return FormatList(values, Format);
        }
        // Any value: None, True/False, whole numbers, floats, strings, enum names as strings and lists of them.
        public static string Format(object value)
        {
            if (value == null) return "None";
            if (value is bool boolean) return boolean ? "True" : "False";
            if (value is string text) return Text(text);
            if (value is Enum) return Text(value.ToString());
            if (value is double || value is float || value is decimal)
                return Number(Convert.ToDouble(value, CultureInfo.InvariantCulture));
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (value is EquationContainer equation) return Equation(equation);
            if (value is Color color) return Channels(color);
            if (value is System.Collections.IEnumerable items)
            {
                List<string> formatted = new List<string>();
                foreach (object item in items) formatted.Add(Format(item));
                return "[" + string.Join(", ", formatted) + "]";
            }
            return Text(value.ToString());
        }
        private static string FormatList<T>(IEnumerable<T> values, Func<T, string> format)
        {
            if (values == null) return "None";
            List<string> formatted = new List<string>();
            foreach (T value in values) formatted.Add(format(value));
            return "[" + string.Join(", ", formatted) + "]";
        }
    }
}

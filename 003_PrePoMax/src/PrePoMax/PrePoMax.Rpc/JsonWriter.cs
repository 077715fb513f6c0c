/*
 * Builds one JSON text in a StringBuilder as the calls arrive. Each Begin writes a bracket and
 * pushes a flag saying that bracket has no item yet. Each item writes a comma unless that flag is
 * still set, and each End pops the flag. Callers pair every Begin with its End, use named writes
 * inside objects and unnamed ones inside arrays. Numbers use the invariant culture, doubles
 * through FormatNumber. WriteObject writes nested dictionaries and lists, and ToString or
 * SaveToFile give the text written so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrePoMax.Rpc
{
    // Writes one JSON value - an object or an array - piece by piece.
    public class JsonWriter
    {
        // Variables                                                                                                                
        private readonly StringBuilder _text;
        /// <summary>
        /// One flag per open bracket, true until its first item is written; an empty stack means
        /// the top level, where no comma is ever written.
        /// </summary>
        private readonly Stack<bool> _isFirst;


        // Constructors                                                                                                             
        public JsonWriter()
        {
            _text = new StringBuilder();
            _isFirst = new Stack<bool>();
        }


        // Methods                                                                                                                  
        public void BeginObject()
        {
            // BeginItem runs before Open so that a nested object gets its comma and name inside
            // its parent before its own flag is pushed.
            BeginItem(null);
            Open('{');
        }
        public void BeginObject(string name)
        {
            BeginItem(name);
            Open('{');
        }
        public void EndObject()
        {
            Close('}');
        }
        public void BeginArray()
        {
            BeginItem(null);
            Open('[');
        }
        public void BeginArray(string name)
        {
            BeginItem(name);
            Open('[');
        }
        public void EndArray()
        {
            Close(']');
        }
        // Array items
        public void WriteValue(string value)
        {
            BeginItem(null);
            WriteString(value);
        }
        public void WriteValue(int value)
        {
            BeginItem(null);
            _text.Append(value.ToString(CultureInfo.InvariantCulture));
        }
        // Object members
        public void WriteValue(string name, string value)
        {
            BeginItem(name);
            WriteString(value);
        }
        public void WriteValue(string name, bool value)
        {
            BeginItem(name);
            _text.Append(value ? "true" : "false");
        }
        public void WriteValue(string name, int value)
        {
            BeginItem(name);
            _text.Append(value.ToString(CultureInfo.InvariantCulture));
        }
        public void WriteValue(string name, long value)
        {
            BeginItem(name);
            _text.Append(value.ToString(CultureInfo.InvariantCulture));
        }
        public void WriteValue(string name, double value)
        {
            BeginItem(name);
            _text.Append(FormatNumber(value));
        }
        // A value that is already JSON text; null writes null.
        public void WriteRawValue(string name, string json)
        {
            BeginItem(name);
            // An empty string is written as null too, since it is no JSON value.
            _text.Append(string.IsNullOrEmpty(json) ? "null" : json);
        }
        // Any value of the JsonReader's model: dictionaries, lists, strings, numbers, booleans and null.
        public void WriteObject(string name, object value)
        {
            BeginItem(name);
            WriteAny(value);
        }
        public void SaveToFile(string fileName)
        {
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(fileName, ToString(), new UTF8Encoding(false));
        }
        public override string ToString()
        {
            return _text.ToString();
        }
        //
        public static string Quote(string value)
        {
            // A fresh writer has an empty stack, so only the quoted and escaped text is written; a
            // null string gives null.
            JsonWriter writer = new JsonWriter();
            writer.WriteString(value);
            return writer.ToString();
        }
        public static string FormatNumber(double value)
        {
            // JSON has no form for NaN or infinity, so they become null.
            if (double.IsNaN(value) || double.IsInfinity(value)) return "null";
            // Whole values below 1E15 print without a decimal part, as 3.0 gives 3; others use the
            // round-trip format, as 2.5 gives 2.5 and 1E15 gives 1E+15.
            if (value == Math.Floor(value) && Math.Abs(value) < 1E15) return ((long)value).ToString(CultureInfo.InvariantCulture);
            return value.ToString("R", CultureInfo.InvariantCulture);
        }
        //
        private void BeginItem(string name)
        {
            // For example, BeginArray, WriteValue(1), WriteValue(2) gives "[" then "1", swapping
            // the top flag to false, then ",2", so "[1,2".
            if (_isFirst.Count > 0)
            {
                if (_isFirst.Peek()) { _isFirst.Pop(); _isFirst.Push(false); }
                else _text.Append(',');
            }
            if (name != null)
            {
                WriteString(name);
                _text.Append(':');
            }
        }
        private void Open(char bracket)
        {
            _text.Append(bracket);
            _isFirst.Push(true);
        }
        private void Close(char bracket)
        {
            _isFirst.Pop();
            _text.Append(bracket);
        }
        private void WriteAny(object value)
        {
            // String and dictionary are tested before IEnumerable because both are enumerable and
            // would otherwise be written as arrays of characters or of pairs.
            if (value == null) _text.Append("null");
            else if (value is string text) WriteString(text);
            else if (value is bool boolean) _text.Append(boolean ? "true" : "false");
            else if (value is IDictionary<string, object> dictionary)
            {
                // The member name was already written by the caller's BeginItem, so only the
                // bracket is opened here.
                Open('{');
                foreach (KeyValuePair<string, object> item in dictionary)
                {
                    BeginItem(item.Key);
                    WriteAny(item.Value);
                }
                Close('}');
            }
            else if (value is System.Collections.IEnumerable items)
            {
                Open('[');
                foreach (object item in items)
                {
                    BeginItem(null);
                    WriteAny(item);
                }
                Close(']');
            }
            else if (value is IConvertible) _text.Append(FormatNumber(Convert.ToDouble(value, CultureInfo.InvariantCulture)));
            else WriteString(value.ToString());
        }
        private void WriteString(string value)
        {
            if (value == null)
            {
                _text.Append("null");
                return;
            }
            _text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': _text.Append("\\\""); break;
                    case '\\': _text.Append("\\\\"); break;
                    case '\n': _text.Append("\\n"); break;
                    case '\r': _text.Append("\\r"); break;
                    case '\t': _text.Append("\\t"); break;
                    case '\b': _text.Append("\\b"); break;
                    case '\f': _text.Append("\\f"); break;
                    default:
                        if (c < ' ') _text.Append("\\u").Append(((int)c).ToString("x4"));
                        else _text.Append(c);
                        break;
                }
            }
            _text.Append('"');
        }
    }
}

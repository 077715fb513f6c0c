/*
 * Splits a live path such as pmx.model.parts['Part-1'] into a root name and a list of steps, each
 * step being an attribute name or an index key. Parse walks the text once, moving a position
 * forward, and refuses calls or any other expression with a reason. Resolve hands only the root
 * name to PythonEngineManager.EvaluateToApiObject and then follows the steps with Python attribute
 * and item lookups while holding the GIL.
 */
using System;
using System.Globalization;
using System.Text;
using APIs.Python;
using CaeGlobals;
using Python.Runtime;
using PrePoMax.Python;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Reads a live path into the attributes and the items it names, without evaluating it.
    /// </summary>
    public class RpcDescribePath
    {
        #region Fields                                                                                                          

        /// <summary>
        /// _names and _keys are parallel: at each index exactly one of them is non-null. For
        /// pmx.model.parts['a'] the root is pmx, the names are [model, parts, null] and the keys
        /// are [null, null, "a"].
        /// </summary>
        private readonly string _root;
        private readonly System.Collections.Generic.List<string> _names;
        private readonly System.Collections.Generic.List<object> _keys;

        #endregion


        #region Constructor                                                                                                     

        private RpcDescribePath(string root)
        {
            _root = root;
            _names = new System.Collections.Generic.List<string>();
            _keys = new System.Collections.Generic.List<object>();
        }

        #endregion

        #region Methods                                                                                                         

        /// <summary>
        /// Parses a live path and returns null and sets an error when the path is not a live path.
        /// </summary>
        public static RpcDescribePath Parse(string path, out string error)
        {
            error = null;

            int position = 0;
            // A name starts with a letter or '_'. An empty path, or one starting with a digit or a
            // space, gives a null root and is refused.
            string root = ReadName(path, ref position);
            if (root == null) return Refuse(path, "it does not start with a name", out error);

            RpcDescribePath result = new RpcDescribePath(root);
            // Any character other than '.' or '[' after a step stops the parse. In "pmx.f()" the
            // '(' is at index 5 and is reported as position 6.
            while (position < path.Length)
            {
                char c = path[position];
                if (c == '.')
                {
                    position++;
                    string name = ReadName(path, ref position);
                    if (name == null) return Refuse(path, "a dot is not followed by a name", out error);

                    result._names.Add(name);
                    result._keys.Add(null);
                }
                else if (c == '[')
                {
                    position++;
                    // Spaces are skipped only inside brackets, around the literal; a space next to
                    // a dot is refused.
                    SkipSpaces(path, ref position);
                    object key = ReadLiteral(path, ref position);
                    if (key == null) return Refuse(path, "an index is not a string or an integer literal", out error);

                    SkipSpaces(path, ref position);
                    if (position >= path.Length || path[position] != ']') return Refuse(path, "an index is not closed by ]", out error);

                    position++;
                    result._names.Add(null);
                    result._keys.Add(key);
                }
                else
                {
                    return Refuse(path, "'" + c + "' at position " + (position + 1).ToString(CultureInfo.InvariantCulture) + " is neither a dot nor [", out error);
                }
            }

            return result;
        }

        private static RpcDescribePath Refuse(string path, string reason, out string error)
        {
            error = "The path " + path + " is not a name followed by .attribute and ['name'] or [index] steps - " + reason + ". A live path is read, never evaluated, so a call or any other expression is not described; describe the member instead, for example pmx.model.parts.get_names.";
            return null;
        }

        private static string ReadName(string path, ref int position)
        {
            int start = position;
            while (position < path.Length)
            {
                char c = path[position];
                bool isFirst = (position == start);
                // char.IsLetter and char.IsDigit also accept non-ASCII letters and Unicode digits.
                // A digit is accepted only after the first character, so "2a" is not a name.
                if (!(char.IsLetter(c) || c == '_' || (!isFirst && char.IsDigit(c)))) break;

                position++;
            }

            return position == start ? null : path.Substring(start, position - start);
        }

        private static void SkipSpaces(string path, ref int position)
        {
            while (position < path.Length && path[position] == ' ') position++;
        }

        /// <summary>
        /// Reads a string literal - or a single or double quote - or an integer literal, and returns null when the text at the position reads as neither.
        /// </summary>
        private static object ReadLiteral(string path, ref int position)
        {
            // Inside quotes, a backslash may escape only a backslash or either quote, so 'it\'s'
            // reads as it's. Any other escape, such as \n, or a missing closing quote returns
            // null.
            if (position >= path.Length) return null;

            char quote = path[position];
            if (quote == '\'' || quote == '"')
            {
                StringBuilder builder = new StringBuilder();
                for (int i = position + 1; i < path.Length; i++)
                {
                    char c = path[i];
                    if (c == quote)
                    {
                        position = i + 1;
                        return builder.ToString();
                    }

                    if (c != '\\')
                    {
                        builder.Append(c);
                        continue;
                    }

                    if (i + 1 >= path.Length) return null;

                    char escaped = path[i + 1];
                    if (escaped != '\\' && escaped != '\'' && escaped != '"') return null;

                    builder.Append(escaped);
                    i++;
                }

                return null;
            }

            // An integer literal is an optional '-' followed by digits. Text that is empty or only
            // "-", or that does not fit in an int, fails TryParse. The position is then reset and
            // null is returned.
            int start = position;
            if (path[position] == '-') position++;
            while (position < path.Length && char.IsDigit(path[position])) position++;

            int value;
            // AllowLeadingSign would accept '+', but the scan above never consumes it, so [+1]
            // reaches TryParse as empty text and is refused.
            if (int.TryParse(path.Substring(start, position - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value)) return value;

            position = start;
            return null;
        }

        /// <summary>
        /// Returns the object that the live path names, or null with the error, reading only and changing nothing.
        /// </summary>
        public object Resolve(out string error)
        {
            // With no steps, the root is returned as evaluated. It may be null without any error,
            // and the caller then sees null with a null error.
            object root = PythonEngineManager.EvaluateToApiObject(_root, out error);
            if (error != null || _names.Count == 0) return root;

            if (root == null)
            {
                error = "The name " + _root + " is not an object that can be described.";
                return null;
            }

            using (global::Python.Runtime.Py.GIL())
            {
                // Each step disposes the previous PyObject once the next one is obtained, so only
                // one reference is held at a time. If a lookup throws, current still holds the
                // previous object, which finally disposes.
                global::Python.Runtime.PyObject current = root.ToPython();
                try
                {
                    for (int i = 0; i < _names.Count; i++)
                    {
                        // An int key goes to GetItem(int) and a string key to GetItem(string),
                        // matching the kind of literal that Parse read.
                        global::Python.Runtime.PyObject next = _names[i] != null ? current.GetAttr(_names[i]) : (_keys[i] is int ? current.GetItem((int)_keys[i]) : current.GetItem((string)_keys[i]));
                        current.Dispose();
                        current = next;
                    }

                    // A final object that cannot be converted to a managed object gives null with
                    // no error.
                    try { return current.AsManagedObject(typeof(object)); }
                    catch (Exception) { return null; }
                }
                catch (global::Python.Runtime.PythonException ex)
                {
                    // A missing attribute or item raises PythonException, and its message becomes
                    // the error. Exceptions of other types are not caught here.
                    error = ex.Message;
                    return null;
                }
                finally
                {
                    current.Dispose();
                }
            }
        }

        #endregion
    }
}

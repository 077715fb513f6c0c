/*
 * Describes api types and live objects as JSON by reflection. Build, BuildForType and
 * BuildForMember each open one JsonWriter object and write path, resolvedAs, type and isApiObject,
 * followed by a members array. GetApiMembers fills that array with the public instance properties
 * and methods that carry PythonAPIAttribute. Build also adds the names that the target's own
 * get_names returns. WriteMember writes one member, with its enumerated values from
 * PythonEnumVocabulary and, for a method, its parameters with defaults written in Python form.
 * GetReachableNames applies the same member filter to list the names a live path may use, one
 * level below properties that return BaseAPI objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using APIs.Python;
using CaeGlobals;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Builds the answer of describe_api: the members of the api object that a live path and the names under it resolve to.
    /// </summary>
    public static class RpcDescribeBuilder
    {
        #region Static Methods                                                                                                  

        /// <summary>
        /// Returns the answer for a live path, resolved to the api object it names.
        /// </summary>
        public static string Build(string path, object target)
        {
            // A null target gives an empty type name, an empty members array (GetApiMembers
            // returns nothing for a null type), no names array, and isApiObject false, because
            // `is` is false for null.
            Type type = target == null ? null : target.GetType();

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("path", path);
            writer.WriteValue("resolvedAs", "path");
            writer.WriteValue("type", type == null ? "" : type.Name);
            writer.WriteValue("isApiObject", target is BaseAPI);
            WriteMembers(writer, type);
            WriteItemNames(writer, target);
            writer.EndObject();

            return writer.ToString();
        }

        /// <summary>
        /// Returns the answer for the type of an api object, named while asking.
        /// </summary>
        public static string BuildForType(string name, Type type)
        {
            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("path", name);
            writer.WriteValue("resolvedAs", "type");
            writer.WriteValue("type", type.Name);
            writer.WriteValue("isApiObject", typeof(BaseAPI).IsAssignableFrom(type));
            // No names array is written here, because there is no object whose get_names could be
            // called.
            writer.WriteValue("note", "This is the type, not an object of the model. It carries no item names, because nothing was resolved against the open model.");
            WriteMembers(writer, type);
            writer.EndObject();

            return writer.ToString();
        }

        /// <summary>
        /// Returns the answer for a member of an api object, or null when the object has no member with that name.
        /// </summary>
        public static string BuildForMember(string path, Type ownerType, string memberName)
        {
            List<MemberInfo> members = GetApiMembers(ownerType, memberName);
            // Properties that return a BaseAPI object are dropped. A name that matches only such a
            // property therefore returns null, the same as an unknown name.
            members.RemoveAll(member => member is PropertyInfo && typeof(BaseAPI).IsAssignableFrom(((PropertyInfo)member).PropertyType));
            if (members.Count == 0) return null;

            JsonWriter writer = new JsonWriter();
            writer.BeginObject();
            writer.WriteValue("path", path);
            writer.WriteValue("resolvedAs", "member");
            writer.WriteValue("type", ownerType.Name);
            writer.WriteValue("isApiObject", false);
            // The array can hold more than one entry: every overload of a method with this name,
            // or a property and a method sharing it.
            writer.BeginArray("members");
            foreach (MemberInfo member in members) WriteMember(writer, ownerType, member);
            writer.EndArray();
            writer.EndObject();

            return writer.ToString();
        }

        /// <summary>
        /// Returns the names that a live path may use under an api object, given its type: the members, and every member of every member that answers with an object of another interface, one level down.
        /// </summary>
        public static List<string> GetReachableNames(Type type)
        {
            // Contains removes duplicates, so overloads are listed once. Properties come first,
            // each followed by its deeper names. Example: a property parts whose type is a BaseAPI
            // with an attributed method get_names yields "parts" and then "parts.get_names".
            List<string> names = new List<string>();
            foreach (MemberInfo member in GetApiMembers(type, null))
            {
                if (!names.Contains(member.Name)) names.Add(member.Name);

                PropertyInfo property = member as PropertyInfo;
                // Only one level is expanded; inner members that themselves return BaseAPI objects
                // are not followed any further.
                if (property == null || !typeof(BaseAPI).IsAssignableFrom(property.PropertyType)) continue;

                foreach (MemberInfo inner in GetApiMembers(property.PropertyType, null))
                {
                    string deeper = property.Name + "." + inner.Name;
                    if (!names.Contains(deeper)) names.Add(deeper);
                }
            }
            return names;
        }

        private static List<MemberInfo> GetApiMembers(Type type, string name)
        {
            List<MemberInfo> members = new List<MemberInfo>();

            if (type == null) return members;

            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

            // Properties are collected before methods, which fixes the order in every members
            // array. A null name keeps every member; any other name must match exactly, case
            // included.
            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                if (name != null && property.Name != name) continue;
                // A member without PythonAPIAttribute is left out, even if it is public. The
                // attribute may be inherited, because GetAttribute asks for inherited attributes.
                if (GetAttribute(property) == null) continue;

                members.Add(property);
            }

            foreach (MethodInfo method in type.GetMethods(flags))
            {
                // IsSpecialName is also true for operator methods, so these are skipped as well.
                if (method.IsSpecialName) continue; //property accessors

                if (name != null && method.Name != name) continue;
                if (GetAttribute(method) == null) continue;

                members.Add(method);
            }

            return members;
        }

        private static void WriteMembers(JsonWriter writer, Type type)
        {
            writer.BeginArray("members");

            foreach (MemberInfo member in GetApiMembers(type, null))
            {
                WriteMember(writer, type, member);
            }

            writer.EndArray();
        }

        private static void WriteMember(JsonWriter writer, Type type, MemberInfo member)
        {
            // attribute is never null here, because every member reaching this method came from
            // GetApiMembers, which keeps only attributed members.
            PythonAPIAttribute attribute = GetAttribute(member);
            PropertyInfo property = member as PropertyInfo;

            writer.BeginObject();
            writer.WriteValue("name", member.Name);
            if (property != null)
            {
                // CanWrite is true whenever the property has a setter of any accessibility,
                // non-public setters included.
                writer.WriteValue("kind", property.CanWrite ? "property" : "readOnlyProperty");
                writer.WriteValue("returns", GetReturns(attribute, property.PropertyType.Name));
                writer.WriteValue("description", attribute.Description);
                // The property name is passed as both the member name and the parameter name when
                // the vocabulary is looked up.
                WriteValues(writer, "values", PythonEnumVocabulary.GetValues(type.Name, property.Name, property.Name));
            }
            else
            {
                MethodInfo method = (MethodInfo)member;
                writer.WriteValue("kind", "method");
                writer.WriteValue("arguments", GetArguments(attribute, method));
                // With no Returns text on the attribute, a method falls back to "", while a
                // property falls back to the name of its C# type.
                writer.WriteValue("returns", GetReturns(attribute, ""));
                writer.WriteValue("description", attribute.Description);
                // The attribute's Arguments text is passed down so that GetDefault can read
                // defaults that C# does not store.
                WriteParameters(writer, type, method, attribute.Arguments);
            }
            WriteExample(writer, attribute);
            writer.EndObject();
        }

        private static void WriteParameters(JsonWriter writer, Type type, MethodInfo method, string arguments)
        {
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length == 0) return;

            writer.BeginArray("parameters");
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo parameter = parameters[i];
                writer.BeginObject();
                writer.WriteValue("name", parameter.Name);
                writer.WriteValue("isOptional", parameter.IsOptional);
                // Only optional parameters get a default key; required ones carry just name and
                // isOptional.
                if (parameter.IsOptional) writer.WriteValue("default", GetDefault(parameter, arguments));
                WriteValues(writer, "values", PythonEnumVocabulary.GetValues(type.Name, method.Name, parameter.Name));
                writer.EndObject();
            }
            writer.EndArray();
        }

        /// <summary>
        /// Returns the default of a parameter, as it is written in Python; C# writes the same default in a literal form of its own, while the signature of the attribute writes it as Python writes it.
        /// </summary>
        private static string GetDefault(ParameterInfo parameter, string arguments)
        {
            // RawDefaultValue is null or DBNull when the C# signature stores no usable constant;
            // the attribute's text is then tried, and "None" is used otherwise. Traces: true gives
            // "True", "abc" gives "'abc'", and 0.5 gives "0.5" under the invariant culture on any
            // machine.
            object value = parameter.RawDefaultValue;
            if (value == null || value == DBNull.Value) return GetDocumentedDefault(parameter.Name, arguments) ?? "None";
            if (value is bool) return (bool)value ? "True" : "False";
            if (value is string) return "'" + (string)value + "'";

            IFormattable number = value as IFormattable;
            return number == null ? value.ToString() : number.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the default that the signature of the attribute writes for a parameter, when C# writes the parameter without a default of its own.
        /// </summary>
        private static string GetDocumentedDefault(string parameterName, string arguments)
        {
            if (string.IsNullOrEmpty(arguments)) return null;

            // Finds `name : type = value` at the start or after a comma. For arguments "names:
            // list = None, inc: bool = True" and parameter inc, group 1 is "True". A value may be
            // a quoted string, a bracketed list such as [1, 2] (captured whole), or a bare token
            // ending at a space, comma or '('.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(arguments, @"(?:^|,)\s*" + System.Text.RegularExpressions.Regex.Escape(parameterName) + @"\s*:[^=,]*=\s*('[^']*'|""[^""]*""|\[[^\]]*\]|[^\s,(]+)");
            if (!match.Success) return null;

            string value = match.Groups[1].Value.Trim();
            // "None" becomes null, and the caller's ?? then writes "None", so the output text is
            // the same.
            return value == "None" ? null : value;
        }

        private static void WriteValues(JsonWriter writer, string name, string[] values)
        {
            // When there are no values, the key is left out instead of being written as an empty
            // array.
            if (values == null || values.Length == 0) return;

            writer.BeginArray(name);
            for (int i = 0; i < values.Length; i++) writer.WriteValue(values[i]);
            writer.EndArray();
        }

        /// <summary>
        /// Writes the names that the object owns of its own, when it owns the method that returns them.
        /// </summary>
        private static void WriteItemNames(JsonWriter writer, object target)
        {
            IEnumerable<string> names = GetItemNames(target);
            if (names == null) return;

            writer.BeginArray("names");
            foreach (string name in names) writer.WriteValue(name);
            writer.EndArray();
        }

        private static IEnumerable<string> GetItemNames(object target)
        {
            if (target == null) return null;

            // Only a public, parameterless instance method named get_names is used.
            MethodInfo method = target.GetType().GetMethod("get_names", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (method == null) return null;

            try
            {
                // This runs the method on the live object. A result that is not IEnumerable, or
                // any exception (one thrown inside get_names arrives wrapped by Invoke), leaves
                // names out without failing the answer. Null items are written as "".
                IEnumerable list = method.Invoke(target, null) as IEnumerable;
                if (list == null) return null;

                List<string> names = new List<string>();
                foreach (object name in list) names.Add(name == null ? "" : name.ToString());

                return names;
            }
            catch (Exception) { return null; }
        }

        private static PythonAPIAttribute GetAttribute(MemberInfo member)
        {
            // Inherited attributes count; when several are found, the first one is used.
            object[] attributes = member.GetCustomAttributes(typeof(PythonAPIAttribute), true);
            if (attributes == null || attributes.Length == 0) return null;

            return (PythonAPIAttribute)attributes[0];
        }

        private static string GetArguments(PythonAPIAttribute attribute, MethodInfo method)
        {
            // The attribute's own text is preferred. Otherwise the parameter names are joined, for
            // example "name, index", with no types or defaults.
            if (!string.IsNullOrEmpty(attribute.Arguments)) return attribute.Arguments;

            ParameterInfo[] parameters = method.GetParameters();
            List<string> names = new List<string>();
            for (int i = 0; i < parameters.Length; i++) names.Add(parameters[i].Name);

            return string.Join(", ", names.ToArray());
        }

        private static string GetReturns(PythonAPIAttribute attribute, string fallback)
        {
            return string.IsNullOrEmpty(attribute.Returns) ? fallback : attribute.Returns;
        }

        private static void WriteExample(JsonWriter writer, PythonAPIAttribute attribute)
        {
            if (string.IsNullOrEmpty(attribute.Example)) return;

            writer.WriteValue("example", attribute.Example);
        }

        #endregion
    }
}

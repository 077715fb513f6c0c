/*
 * Maps names and dotted member paths to the public API classes in the assembly that holds
 * PrePoMaxAPI, so callers can get a type without a live object. Find matches a class name with or
 * without its "API" suffix. The part before the last dot can narrow the match to a namespace, and
 * if that finds nothing, Find retries with the dots removed. FindByMemberPath takes the longest
 * head of the path that Find resolves to exactly one type. It then walks each remaining segment
 * through WalkMember, which accepts only properties or methods that return BaseAPI types, or their
 * indexed item types. GetShortName and GetNames build the display names used in results and error
 * texts.
 */
using APIs.Python;
using System;
using System.Reflection;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Finds the public API types by name, and finds the type a path of members ends in, starting from a named head.
    /// </summary>
    public static class RpcApiTypeLocator
    {
        /// <summary>
        /// Tries the name as given first: "Model.Part" looks for a class Part or PartAPI in a
        /// namespace ending in Model. Only when that finds nothing does it retry with the dots
        /// removed, here "ModelPart". A null or empty name returns an empty list.
        /// </summary>
        public static System.Collections.Generic.List<Type> Find(string name)
        {
            System.Collections.Generic.List<Type> types = FindByName(name);
            if (types.Count > 0 || string.IsNullOrEmpty(name)) return types;

            string withoutDots = name.Replace(".", "").Trim();

            // A name without dots would only repeat the first search, and a name made only of dots
            // would search for nothing, so the empty result is returned as it is.
            if (withoutDots.Length == 0 || withoutDots == name.Trim()) return types;

            return FindByName(withoutDots);
        }

        /// <summary>
        /// Everything before the last dot is taken as a namespace tail and the rest as the class
        /// name. A dot at index 0 does not split the name. Only public classes are kept, and every
        /// match is returned, so callers must handle several.
        /// </summary>
        private static System.Collections.Generic.List<Type> FindByName(string name)
        {
            System.Collections.Generic.List<Type> types = new System.Collections.Generic.List<Type>();
            if (string.IsNullOrEmpty(name)) return types;

            string wanted = name.Trim();
            string containerNamespace = null;

            int namespaceSeparator = wanted.LastIndexOf('.');

            if (namespaceSeparator > 0)
            {
                containerNamespace = wanted.Substring(0, namespaceSeparator);
                wanted = wanted.Substring(namespaceSeparator + 1);
            }

            // Scans every type of the API assembly on each call; nothing is cached.
            foreach (Type type in typeof(PrePoMaxAPI).Assembly.GetTypes())
            {
                if (!type.IsPublic || !type.IsClass) continue;
                if (!IsSameName(type.Name, wanted)) continue;
                if (containerNamespace != null && !EndsWithNamespace(type.Namespace, containerNamespace)) continue;

                types.Add(type);
            }

            return types;
        }

        /// <summary>
        /// Finds the longest leading part of the path that names exactly one API type and walks the remaining parts one
        /// member at a time. Returns null with the reason in error when the head is shared by several types or a member
        /// cannot be walked.
        /// </summary>
        public static Type FindByMemberPath(string path, out string resolvedName, out string error)
        {
            resolvedName = null;
            error = null;
            if (string.IsNullOrEmpty(path)) return null;

            string[] parts = path.Trim().Split('.');

            // Heads are tried from longest to shortest, and a head never covers the whole path, so
            // at least one member is always walked. For "Model.Mesh.Parts" the heads "Model.Mesh"
            // and then "Model" are tried. A single-part path, or one whose heads match no type,
            // ends with null and no error.
            for (int length = parts.Length - 1; length >= 1; length--)
            {
                string head = string.Join(".", parts, 0, length);
                System.Collections.Generic.List<Type> owners = Find(head);

                if (owners.Count == 0) continue;

                // An ambiguous head stops the search at once rather than falling back to a shorter
                // head.
                if (owners.Count > 1)
                {
                    error = "Its head " + head + " is shared by " + owners.Count +
                            " API types. Ask for one of " + GetNames(owners) + ".";
                    return null;
                }

                Type type = owners[0];
                string name = GetShortName(type);
                for (int part = length; part < parts.Length; part++)
                {
                    type = WalkMember(type, parts[part], out error);
                    if (type == null) return null;

                    // The resolved name is the short name of the head type followed by each
                    // segment as written, brackets and arguments included.
                    name += "." + parts[part].Trim();
                }

                resolvedName = name;
                return type;
            }

            return null;
        }

        /// <summary>
        /// Returns the type the named member returns, or the item type when the segment is indexed. Only API types are
        /// accepted; anything else is reported in error.
        /// </summary>
        private static Type WalkMember(Type type, string segment, out string error)
        {
            error = null;
            string memberName = segment.Trim();

            // Call arguments and index text are cut off, so "parts[0]" and "get_part('a')" look up
            // the members parts and get_part.
            int parenthesis = memberName.IndexOfAny(new[] { '(', '[' });
            if (parenthesis >= 0) memberName = memberName.Substring(0, parenthesis).Trim();

            Type member = GetMemberType(type, memberName);
            if (member == null)
            {
                error = GetShortName(type) + " has no member " + memberName + ".";
                return null;
            }

            // Only square brackets switch to the item type; a call in parentheses keeps the
            // member's own return type.
            if (segment.IndexOf('[') >= 0)
            {
                Type item = GetItemType(member);
                if (item == null)
                {
                    error = "The items of " + GetShortName(member) + " are not declared with one type, so an item cannot be " +
                            "described by name. Describe it as a live path instead.";
                    return null;
                }

                member = item;
            }

            if (!typeof(BaseAPI).IsAssignableFrom(member))
            {
                error = "The member " + memberName + " of " + GetShortName(type) + " is declared as " + member.Name +
                        ", so what it returns cannot be described by name. Describe it as a live path instead.";
                return null;
            }

            return member;
        }

        /// <summary>
        /// Non-indexed public instance properties are searched before methods, so a property wins
        /// over a method with the same name, and names are compared case-insensitively.
        /// IsSpecialName skips property accessors and operators. Among overloads, the first one
        /// reflection lists is taken, and null means nothing matched.
        /// </summary>
        private static Type GetMemberType(Type type, string memberName)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                if (property.GetIndexParameters().Length > 0) continue;
                if (string.Equals(property.Name, memberName, StringComparison.OrdinalIgnoreCase)) return property.PropertyType;
            }

            foreach (MethodInfo method in type.GetMethods(flags))
            {
                if (method.IsSpecialName) continue;
                if (string.Equals(method.Name, memberName, StringComparison.OrdinalIgnoreCase)) return method.ReturnType;
            }

            return null;
        }

        /// <summary>
        /// The item type comes from an indexer that returns a BaseAPI type or, failing that, from a
        /// public method named exactly "get" that returns one. The first match in reflection order
        /// is used, and null means neither exists.
        /// </summary>
        private static Type GetItemType(Type type)
        {
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

            foreach (PropertyInfo property in type.GetProperties(flags))
            {
                if (property.GetIndexParameters().Length == 0) continue;
                if (typeof(BaseAPI).IsAssignableFrom(property.PropertyType)) return property.PropertyType;
            }

            foreach (MethodInfo method in type.GetMethods(flags))
            {
                if (method.Name != "get") continue;
                if (typeof(BaseAPI).IsAssignableFrom(method.ReturnType)) return method.ReturnType;
            }

            return null;
        }

        public static string GetNames(System.Collections.Generic.List<Type> types)
        {
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();

            foreach (Type type in types)
            {
                names.Add(GetShortName(type));
            }

            return String.Join(", ", names);
        }

        /// <summary>
        /// Drops an "API" suffix unless the suffix is the whole name, and prefixes "Model." for
        /// types in a namespace ending in ".Model". So PartAPI in such a namespace shows as
        /// "Model.Part". Both checks are case-sensitive.
        /// </summary>
        public static string GetShortName(Type type)
        {
            string name = type.Name.EndsWith("API", StringComparison.Ordinal) && type.Name.Length > 3 ?
                type.Name.Substring(0, type.Name.Length - 3) :
                type.Name;

            return type.Namespace != null && type.Namespace.EndsWith(".Model", StringComparison.Ordinal) ?
                "Model." + name :
                name;
        }

        private static bool IsSameName(string typeName, string wanted)
        {
            // Case-insensitive, so "part" matches both Part and PartAPI.
            if (string.Equals(typeName, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(typeName, wanted + "API", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        /// <summary>
        /// Matches whole trailing namespace segments only: the tail "Model" matches "X.Model" but
        /// not "X.SubModel". A type in the global namespace never matches.
        /// </summary>
        private static bool EndsWithNamespace(string typeNamespace, string tail)
        {
            if (typeNamespace == null) return false;
            if (string.Equals(typeNamespace, tail, StringComparison.OrdinalIgnoreCase)) return true;
            if (typeNamespace.EndsWith("." + tail, StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }
    }
}

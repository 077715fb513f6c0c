/*
 * Answers a describe request for a path, which defaults to "pmx". The path is first parsed and
 * resolved to a live object through RpcDescribePath, and an API object is described directly by
 * RpcDescribeBuilder.Build. Otherwise the code tries, in order: the last name as a member of the
 * type the head leads to, the whole path as an API type name, and the path as a member path
 * through RpcApiTypeLocator. When all of these fail it throws with the resolution error and, if
 * any are close enough, up to three similar names.
 */
using APIs.Python;
using CaeGlobals;
using System;

namespace PrePoMax.Rpc
{
    /// <summary>
    /// Describes the object a path leads to, or, when the path resolves to no object, the member, the API type or the
    /// member path it names.
    /// </summary>
    public static class RpcDescribeMethod
    {
        public static readonly string[] Parameters = new[] { "path" };

        private const string RootPath = "pmx";

        public static string Execute(RpcRequest request, RpcServer server)
        {
            string path = request.GetString("path", RootPath);
            if (string.IsNullOrEmpty(path)) path = RootPath;

            server.Form.PrepareAutomationPythonEngine();

            string error;
            object value = Resolve(path, out error);

            // A path that resolves to an API object is described as that object.
            if (error != null || !(value is BaseAPI))
            {
                // The member description is tried both for paths that failed to resolve and for
                // paths that resolved to a plain value. A path that reads a number, for example,
                // is described as the member that reads it.
                string memberDescription = DescribeMember(path);
                if (memberDescription != null) return memberDescription;

                // With no error, a non-API value and no member description, control falls through
                // and Build describes the value itself.
                if (error != null)
                {
                    System.Collections.Generic.List<Type> types = RpcApiTypeLocator.Find(path);

                    // A single matching type is described under its short name, and several
                    // matches are refused with their names listed.
                    if (types.Count == 1) return RpcDescribeBuilder.BuildForType(RpcApiTypeLocator.GetShortName(types[0]), types[0]);
                    if (types.Count > 1)
                    {
                        throw new RpcException(-32602, "The name " + path + " is shared by " + types.Count +
                            " API types. Ask for one of " + RpcApiTypeLocator.GetNames(types) + ".");
                    }

                    string namedType;
                    string namedError;
                    Type named = RpcApiTypeLocator.FindByMemberPath(path, out namedType, out namedError);
                    if (named != null) return RpcDescribeBuilder.BuildForType(namedType, named);

                    // The message joins the resolution error, the member-path error when there is
                    // one, and a suggestion that may be empty.
                    throw new RpcException(-32602, "The path " + path + " cannot be resolved: " +
                        error.TrimEnd() + " It is not an API type name either." +
                        (namedError == null ? "" : " " + namedError) + GetSuggestion(path));
                }
            }

            return RpcDescribeBuilder.Build(path, value);
        }

        private static object Resolve(string path, out string error)
        {
            // A parse failure returns null with error set; otherwise the parsed path's own Resolve
            // sets the value and the error.
            RpcDescribePath description = RpcDescribePath.Parse(path, out error);
            if (description == null) return null;

            return description.Resolve(out error);
        }

        /// <summary>
        /// Describes the last name of the path as a member of the type its head leads to.
        /// </summary>
        private static string DescribeMember(string path)
        {
            string head;
            string name;
            // Returns null when the path has no plain last name or its head leads to no type,
            // which lets Execute move on to the next way of reading the path.
            if (!SplitLastName(path, out head, out name)) return null;

            Type type = ResolveType(head);
            if (type == null) return null;

            return RpcDescribeBuilder.BuildForMember(path, type, name);
        }

        /// <summary>
        /// Prefers the type of the live object, then a unique API type name, then a member path. An
        /// ambiguous name gives null rather than picking one of the types.
        /// </summary>
        private static Type ResolveType(string path)
        {
            string error;
            object value = Resolve(path, out error);
            if (error == null && value is BaseAPI) return value.GetType();

            System.Collections.Generic.List<Type> types = RpcApiTypeLocator.Find(path);
            if (types.Count == 1) return types[0];
            if (types.Count > 1) return null;

            string namedType;
            string namedError;
            return RpcApiTypeLocator.FindByMemberPath(path, out namedType, out namedError);
        }

        /// <summary>
        /// Splits at the last dot, so "pmx.model.parts" gives the head "pmx.model" and the name
        /// "parts". Fails when there is no dot, the dot is first or last, or the name holds
        /// anything but letters, digits and underscores. For that reason "a.items[0]" and "a.run()"
        /// cannot be split.
        /// </summary>
        private static bool SplitLastName(string path, out string head, out string name)
        {
            head = null;
            name = null;

            int separator = path.LastIndexOf('.');
            if (separator <= 0 || separator == path.Length - 1) return false;

            name = path.Substring(separator + 1);
            foreach (char character in name)
            {
                if (!char.IsLetterOrDigit(character) && character != '_') return false;
            }

            head = path.Substring(0, separator);
            return true;
        }

        /// <summary>
        /// Suggests up to three reachable names of the head's type that are close to the last name of the path.
        /// </summary>
        private static string GetSuggestion(string path)
        {
            string head;
            string name;
            if (!SplitLastName(path, out head, out name)) return "";

            Type type = ResolveType(head);
            if (type == null) return "";

            // Names are compared in lower case without underscores or dots, so "Node_Sets" and
            // "nodesets" are equal.
            string wanted = Normalize(name);
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>> candidates =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>();

            foreach (string reachable in RpcDescribeBuilder.GetReachableNames(type))
            {
                string candidate = Normalize(reachable);
                int distance = candidate == wanted ? 0 : GetDistance(wanted, candidate);
                // The allowed distance is a quarter of the normalized length, and at least 1.
                // "nodesets" has 8 letters and allows 2, so "nodeset", at distance 1, is kept.
                if (distance > Math.Max(1, wanted.Length / 4)) continue;

                candidates.Add(new System.Collections.Generic.KeyValuePair<int, string>(distance, head + "." + reachable));
            }

            if (candidates.Count == 0) return "";

            // Closest names come first, and ties are ordered by ordinal text so the same path
            // always gets the same suggestion.
            candidates.Sort(delegate(System.Collections.Generic.KeyValuePair<int, string> first, System.Collections.Generic.KeyValuePair<int, string> second)
            {
                return first.Key == second.Key ? string.CompareOrdinal(first.Value, second.Value) : first.Key.CompareTo(second.Key);
            });

            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            for (int i = 0; i < candidates.Count && i < 3; i++) names.Add(candidates[i].Value);

            return " Did you mean " + string.Join(" or ", names.ToArray()) + "?";
        }

        private static string Normalize(string name)
        {
            return name.Replace("_", "").Replace(".", "").ToLowerInvariant();
        }

        /// <summary>
        /// Levenshtein edit distance kept in two rolling rows, where each insertion, deletion or
        /// substitution costs 1; "mesh" to "mash" is 1. After the last swap the finished row is in
        /// previous, and an empty first string gives the length of the second.
        /// </summary>
        private static int GetDistance(string first, string second)
        {
            int[] previous = new int[second.Length + 1];
            int[] current = new int[second.Length + 1];

            for (int i = 0; i <= second.Length; i++) previous[i] = i;

            for (int i = 1; i <= first.Length; i++)
            {
                current[0] = i;

                for (int j = 1; j <= second.Length; j++)
                {
                    int cost = first[i - 1] == second[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }

                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[second.Length];
        }
    }
}

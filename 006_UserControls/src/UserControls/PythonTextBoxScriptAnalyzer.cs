/*
 * Scans a Python script line by line with regular expressions, without parsing it, to collect the
 * names it defines and the simple aliases it assigns. Analyze strips comments from each line and
 * runs five extractors, for imports, def and class, for loops, 'as' clauses and assignments, all
 * adding to one name set. It returns a PythonTextBoxScriptAnalysis over that set and the alias
 * map. The analysis answers prefix lookups for completion and rewrites an expression's leading
 * alias into the expression it was assigned. Lines are handled in order, so a later assignment
 * overrides an earlier alias.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UserControls
{
    internal class PythonTextBoxScriptAnalysis
    {
        private readonly HashSet<string> _names;
        /// <summary>
        /// Maps a name to the expression last assigned to it, kept only when that expression passed
        /// the alias check.
        /// </summary>
        private readonly Dictionary<string, string> _aliases;

        public PythonTextBoxScriptAnalysis(HashSet<string> names, Dictionary<string, string> aliases)
        {
            _names = names;
            _aliases = aliases;
        }

        /// <summary>
        /// The prefix match ignores case, so "Ma" finds "math" and "MAX"; a null or empty prefix
        /// returns every name.
        /// </summary>
        public List<string> GetMatchingNames(string prefix)
        {
            if (prefix == null)
                prefix = "";

            List<string> result = new List<string>();
            foreach (string name in _names)
            {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Repeatedly replaces the leading identifier with its alias, at most 20 times and never
        /// the same name twice. With "np = numpy" and "arr = np.array", "arr.shape" becomes
        /// "np.array.shape" and then "numpy.array.shape". With "a = b" and "b = a", "a.x" goes to
        /// "b.x", then back to "a.x", and stops because a was already expanded.
        /// </summary>
        public string ResolveExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return expression;

            HashSet<string> expandedNames = new HashSet<string>();
            string result = expression;
            for (int i = 0; i < 20; i++)
            {
                string leadingIdentifier = GetLeadingIdentifier(result);
                if (string.IsNullOrEmpty(leadingIdentifier))
                    break;

                if (expandedNames.Contains(leadingIdentifier) || !_aliases.ContainsKey(leadingIdentifier))
                    break;

                expandedNames.Add(leadingIdentifier);
                result = _aliases[leadingIdentifier] + result.Substring(leadingIdentifier.Length);
            }

            return result;
        }

        private string GetLeadingIdentifier(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                return null;

            // An identifier must start with a letter or underscore; anything else, such as a quote
            // or a digit, gives no leading identifier and ends the rewriting.
            if (!char.IsLetter(expression[0]) && expression[0] != '_')
                return null;

            int length = 1;
            while (length < expression.Length && (char.IsLetterOrDigit(expression[length]) || expression[length] == '_'))
                length++;

            return expression.Substring(0, length);
        }
    }

    internal static class PythonTextBoxScriptAnalyzer
    {
        public static PythonTextBoxScriptAnalysis Analyze(string script)
        {
            // Both collections compare ordinally, so names that differ only in case are separate
            // entries.
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.Ordinal);

            if (script == null)
                script = "";

            string[] lines = script.Replace("\r\n", "\n").Replace('\r', '\n').Split(new char[] { '\n' });
            foreach (string rawLine in lines)
            {
                string code = StripComment(rawLine).Trim();
                if (code.Length == 0)
                    continue;

                // Each extractor tests the same line independently, so one line can contribute
                // names through several of them.
                AddImportNames(code, names);
                AddDefinitionName(code, names);
                AddForLoopNames(code, names);
                AddAsNames(code, names);
                AddAssignmentNameAndAlias(code, names, aliases);
            }

            return new PythonTextBoxScriptAnalysis(names, aliases);
        }

        /// <summary>
        /// Matches "name = expression" at the start of the line. The name is always recorded, and
        /// its alias is set for an accepted expression or removed otherwise, so "x = os.path"
        /// followed by "x = f()" leaves x without an alias.
        /// </summary>
        private static void AddAssignmentNameAndAlias(
            string code,
            HashSet<string> names,
            Dictionary<string, string> aliases)
        {
            Match match = Regex.Match(code, @"^(?<name>[A-Za-z_][A-Za-z0-9_]*)\s*=\s*(?<expression>.+)$");
            if (!match.Success)
                return;

            string name = match.Groups["name"].Value;
            string expression = match.Groups["expression"].Value.Trim();
            names.Add(name);

            if (IsSafeAliasExpression(expression))
                aliases[name] = expression;
            else if (aliases.ContainsKey(name))
                aliases.Remove(name);
        }

        private static void AddDefinitionName(string code, HashSet<string> names)
        {
            Match match = Regex.Match(code, @"^(def|class)\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\b");
            if (match.Success)
                names.Add(match.Groups["name"].Value);
        }

        private static void AddForLoopNames(string code, HashSet<string> names)
        {
            // The lazy group stops at the first " in ", and the captured targets are split on
            // commas; e.g. "for i, row in rows:" adds i and row.
            Match match = Regex.Match(code, @"^for\s+(?<names>.+?)\s+in\s+");
            if (!match.Success)
                return;

            AddSimpleNames(match.Groups["names"].Value, names);
        }

        private static void AddAsNames(string code, HashSet<string> names)
        {
            // Finds every "as name" on the line, covering with, except and import clauses alike;
            // e.g. "with open(p) as fh:" adds fh.
            MatchCollection matches = Regex.Matches(code, @"\bas\s+(?<name>[A-Za-z_][A-Za-z0-9_]*)\b");
            foreach (Match match in matches)
                names.Add(match.Groups["name"].Value);
        }

        private static void AddImportNames(string code, HashSet<string> names)
        {
            // An "import" line adds each comma-separated module's root name or alias; a "from ...
            // import" line adds each imported name or alias.
            Match match = Regex.Match(code, @"^import\s+(?<items>.+)$");
            if (match.Success)
            {
                string[] items = match.Groups["items"].Value.Split(new char[] { ',' });
                foreach (string item in items)
                {
                    string name = GetImportedName(item, true);
                    if (!string.IsNullOrEmpty(name))
                        names.Add(name);
                }
                return;
            }

            match = Regex.Match(code, @"^from\s+.+\s+import\s+(?<items>.+)$");
            if (match.Success)
            {
                string[] items = match.Groups["items"].Value.Split(new char[] { ',' });
                foreach (string item in items)
                {
                    string name = GetImportedName(item, false);
                    if (!string.IsNullOrEmpty(name))
                        names.Add(name);
                }
            }
        }

        /// <summary>
        /// Returns the alias when "as" is present, otherwise the dotted name, cut to its first part
        /// when rootName is set: "a.b.c" gives "a" and "a.b as c" gives "c". "*" and items that
        /// don't fit the pattern give null.
        /// </summary>
        private static string GetImportedName(string item, bool rootName)
        {
            string text = item.Trim();
            if (text.Length == 0 || text == "*")
                return null;

            Match match = Regex.Match(text, @"^(?<name>[A-Za-z_][A-Za-z0-9_\.]*)(\s+as\s+(?<alias>[A-Za-z_][A-Za-z0-9_]*))?$");
            if (!match.Success)
                return null;

            if (match.Groups["alias"].Success)
                return match.Groups["alias"].Value;

            string imported = match.Groups["name"].Value;
            if (rootName)
            {
                int dot = imported.IndexOf('.');
                if (dot >= 0)
                    imported = imported.Substring(0, dot);
            }
            return imported;
        }

        private static void AddSimpleNames(string text, HashSet<string> names)
        {
            string[] parts = text.Split(new char[] { ',' });
            foreach (string part in parts)
            {
                string name = part.Trim();
                // Parts that are not bare identifiers, such as "(i" or "x[0]", are skipped.
                if (Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                    names.Add(name);
            }
        }

        /// <summary>
        /// Cuts the line at the first '#' outside a quoted string, where a backslash inside a
        /// string escapes the next character; in "s = 'a\'#b' # c" only "# c" is removed.
        /// </summary>
        private static string StripComment(string line)
        {
            if (string.IsNullOrEmpty(line))
                return "";

            StringBuilder result = new StringBuilder();
            char stringQuote = '\0';
            bool escaped = false;
            string text = line;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (stringQuote != '\0')
                {
                    result.Append(c);
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else if (c == stringQuote)
                    {
                        stringQuote = '\0';
                    }
                    continue;
                }

                if (c == '"' || c == '\'')
                {
                    stringQuote = c;
                    result.Append(c);
                    continue;
                }

                if (c == '#')
                    break;

                result.Append(c);
            }

            return result.ToString();
        }

        /// <summary>
        /// Accepts expressions made only of letters, digits, '_', '.', brackets, whitespace and
        /// quoted strings with their contents. "os.path" and "d['k']" pass, while "f()", "a + b"
        /// and an unclosed string fail.
        /// </summary>
        private static bool IsSafeAliasExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return false;

            char stringQuote = '\0';
            bool escaped = false;
            string text = expression;

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (stringQuote != '\0')
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else if (c == stringQuote)
                    {
                        stringQuote = '\0';
                    }
                    continue;
                }

                if (c == '"' || c == '\'')
                {
                    stringQuote = c;
                    continue;
                }

                if (!char.IsLetterOrDigit(c) &&
                    c != '_' &&
                    c != '.' &&
                    c != '[' &&
                    c != ']' &&
                    !char.IsWhiteSpace(c))
                {
                    return false;
                }
            }

            return stringQuote == '\0';
        }
    }
}

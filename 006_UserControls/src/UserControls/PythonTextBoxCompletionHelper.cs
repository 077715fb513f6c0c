/*
 * Splits the text before the caret into what to complete. GetCompletionExpression returns the
 * identifier fragment being typed and, when it follows a dot, the expression to the left of that
 * dot. Two event argument types carry a completion request and a command's results between the
 * control and its handlers.
 */
using System;
using System.Collections.Generic;

namespace UserControls
{
    internal static class PythonTextBoxCompletionHelper
    {
        /// <summary>
        /// Walks back from the caret over identifier characters to get prefix and
        /// replaceStartLocal. If a dot comes before them, it keeps going over identifiers, dots,
        /// bracketed or parenthesized groups and quoted strings, and stops at an unmatched '[' or
        /// '(' or any other character. E.g. "x = foo(a).bar[0].ba" gives prefix "ba" and expression
        /// "foo(a).bar[0]"; "print(os.pa" gives "os"; text without a dot gives an empty expression.
        /// </summary>
        public static void GetCompletionExpression(string beforeCaret, out string expression, out string prefix, out int replaceStartLocal)
        {
            expression = "";
            prefix = "";
            replaceStartLocal = beforeCaret.Length;

            int i = beforeCaret.Length - 1;

            while (i >= 0 && IsPythonIdentifierCharacter(beforeCaret[i]))
                i--;

            prefix = beforeCaret.Substring(i + 1);
            replaceStartLocal = i + 1;

            if (i < 0 || beforeCaret[i] != '.')
                return;

            int dotPosition = i;
            i--;

            int bracketDepth = 0;
            int parenDepth = 0;
            char stringQuote = '\0';

            while (i >= 0)
            {
                char c = beforeCaret[i];

                // Scanning backwards, a quote opens string skipping, and the same quote not
                // preceded by a backslash closes it, so brackets inside strings are not counted.
                if (stringQuote != '\0')
                {
                    if (c == stringQuote && (i == 0 || beforeCaret[i - 1] != '\\'))
                        stringQuote = '\0';
                    i--;
                    continue;
                }

                if (c == '"' || c == '\'')
                {
                    stringQuote = c;
                    i--;
                    continue;
                }

                if (c == ']')
                {
                    bracketDepth++;
                    i--;
                    continue;
                }

                if (c == '[')
                {
                    if (bracketDepth == 0)
                        break;
                    bracketDepth--;
                    i--;
                    continue;
                }

                if (c == ')')
                {
                    parenDepth++;
                    i--;
                    continue;
                }

                if (c == '(')
                {
                    if (parenDepth == 0)
                        break;
                    parenDepth--;
                    i--;
                    continue;
                }

                // Inside a bracket or parenthesis group every character is skipped, such as the
                // arguments of a call.
                if (bracketDepth > 0 || parenDepth > 0)
                {
                    i--;
                    continue;
                }

                if (IsPythonIdentifierCharacter(c) || c == '.')
                {
                    i--;
                    continue;
                }

                break;
            }

            expression = beforeCaret.Substring(i + 1, dotPosition - i - 1);
        }

        private static bool IsPythonIdentifierCharacter(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }

    /// <summary>
    /// Handlers read Expression and Prefix and add their suggestions to Completions, which starts
    /// as an empty list.
    /// </summary>
    public class PythonTextBoxAutocompleteEventArgs : EventArgs
    {
        public string Expression { get; private set; }
        public string Prefix { get; private set; }
        public List<string> Completions { get; private set; }

        public PythonTextBoxAutocompleteEventArgs(string expression, string prefix)
        {
            Expression = expression;
            Prefix = prefix;
            Completions = new List<string>();
        }
    }

    /// <summary>
    /// Carries one command to a handler, which fills Output and Error and sets NeedMoreInput; all
    /// three start empty or false.
    /// </summary>
    public class PythonTextBoxCommandEventArgs : EventArgs
    {
        public string Command { get; private set; }
        public string Output { get; set; }
        public string Error { get; set; }
        public bool NeedMoreInput { get; set; }

        public PythonTextBoxCommandEventArgs(string command)
        {
            Command = command;
            Output = "";
            Error = "";
            NeedMoreInput = false;
        }
    }
}

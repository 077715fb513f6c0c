using System.Collections.Generic;
using System.Text;

namespace PrePoMax.Python.Journal
{
    // Wraps a long Python statement onto further lines after the commas of its brackets, indented under the
    // opening bracket, leaving string literals whole.
    public static class PythonCodeFormatter
    {
        // Variables                                                                                                                
        public const int MaximumLineLength = 100;


        // Methods                                                                                                                  
        public static List<string> Wrap(string statement)
        {
            List<string> lines = new List<string>();
            if (statement == null || statement.Length <= MaximumLineLength)
            {
                lines.Add(statement ?? "");
                return lines;
            }
            //
            StringBuilder line = new StringBuilder();
            Stack<int> indents = new Stack<int>();
            char quote = '\0';
            int lastBreak = -1;     // the index in line after which it may be broken
            int breakIndent = 0;
            for (int i = 0; i < statement.Length; i++)
            {
                char c = statement[i];
                line.Append(c);
                if (quote != '\0')
                {
                    if (c == '\\' && i + 1 < statement.Length) line.Append(statement[++i]);
                    else if (c == quote) quote = '\0';
                    continue;
                }
                if (c == '\'' || c == '"') quote = c;
                else if (c == '(' || c == '[' || c == '{') indents.Push(line.Length);
                else if ((c == ')' || c == ']' || c == '}') && indents.Count > 0) indents.Pop();
                else if (c == ',' && indents.Count > 0)
                {
                    lastBreak = line.Length;
                    breakIndent = indents.Peek();
                }
                //
                if (line.Length > MaximumLineLength && lastBreak > 0)
                {
                    lines.Add(line.ToString(0, lastBreak).TrimEnd());
                    string rest = line.ToString(lastBreak, line.Length - lastBreak).TrimStart();
                    int removed = line.Length - lastBreak - rest.Length;
                    // The brackets opened after the break move with the text onto the new line.
                    int[] open = indents.ToArray();
                    indents.Clear();
                    for (int j = open.Length - 1; j >= 0; j--)
                        indents.Push(open[j] > lastBreak ? open[j] - lastBreak - removed + breakIndent : open[j]);
                    line.Clear();
                    line.Append(' ', breakIndent).Append(rest);
                    // A break right after the comma leaves the spaces that follow it off the new line.
                    if (rest.Length == 0)
                        while (i + 1 < statement.Length && statement[i + 1] == ' ') i++;
                    lastBreak = -1;
                }
            }
            lines.Add(line.ToString());
            return lines;
        }
    }
}

/*
 * Writes the journal commands for equation parameters on pmx.model.parameters. Add and Replace
 * write one parameter with its equation, and SetAll writes the whole set as parallel lists. Every
 * method writes one statement and counts one command. On an add, a description is written only
 * when it has text. A replace always writes one, even as an empty text.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeModel;

namespace PrePoMax.Python.Journal
{
    public static class PythonParameterEmitter
    {
        #region Parameter

        public static void Add(PythonJournalWriter writer, EquationParameter parameter)
        {
            writer.Statement(writer.Call("pmx.model.parameters", "add",
                PythonValueFormatter.Text(parameter.Name),
                PythonValueFormatter.Equation(parameter.Equation),
                GetDescription(parameter, false)));
            writer.CountEmittedCommand();
        }

        public static void Replace(PythonJournalWriter writer, string oldName, EquationParameter parameter)
        {
            writer.Statement(writer.Call("pmx.model.parameters", "replace",
                PythonValueFormatter.Text(oldName),
                PythonValueFormatter.Text(parameter.Name),
                PythonValueFormatter.Equation(parameter.Equation),
                GetDescription(parameter, true)));
            writer.CountEmittedCommand();
        }

        /// <summary>
        /// All the parameters at once, positionally; descriptions only when any of them has one.
        /// </summary>
        public static void SetAll(PythonJournalWriter writer, EquationParameter[] parameters)
        {
            // The three lists are kept parallel, one entry per parameter in array order, so the
            // positions of names, equations and descriptions match.
            bool anyDescription = false;
            var names = new List<object>();
            var equations = new List<object>();
            var descriptions = new List<object>();
            foreach (var parameter in parameters)
            {
                names.Add(parameter.Name);
                equations.Add(parameter.Equation);
                // An empty text stands in for a missing description so that the lists stay
                // aligned. Example: a with no description and b with "load" give ["", "load"].
                descriptions.Add(parameter.Description ?? "");
                if (!string.IsNullOrEmpty(parameter.Description))
                    anyDescription = true;
            }
            // When no parameter has a description, the list is left out altogether, so an empty
            // array yields set_all with two empty lists.
            string descriptionList = anyDescription ? PythonValueFormatter.List(descriptions) : null;
            writer.Statement(writer.Call("pmx.model.parameters", "set_all",
                PythonValueFormatter.List(names), PythonValueFormatter.List(equations), descriptionList));
            writer.CountEmittedCommand();
        }

        private static string GetDescription(EquationParameter parameter, bool replace)
        {
            if (!replace && string.IsNullOrEmpty(parameter.Description))
                return null;
            // A replace writes description with an empty text when the parameter has none.
            return PythonValueFormatter.Argument("description",
                PythonValueFormatter.Text(parameter.Description ?? ""));
        }

        #endregion
    }
}

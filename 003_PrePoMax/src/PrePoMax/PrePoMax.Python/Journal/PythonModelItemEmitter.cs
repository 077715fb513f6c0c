/*
 * Writes the add, replace, remove and duplicate commands for any named collection whose items are
 * defined by a selection. Each command is one statement, counted once. Add and replace also
 * deactivate an inactive item. Remove also records the removed names in the writer, where later
 * region and reference-point emitters look them up to leave out references to them.
 */
using System.Collections.Generic;
using CaeGlobals;

namespace PrePoMax.Python.Journal
{
    public static class PythonModelItemEmitter
    {
        #region Replay of named commands

        public static void AddFromSelection(PythonJournalWriter writer, string collection, NamedClass item,
            Selection creationData)
        {
            // The selection must be emitted before the statement, because Emit can write its own
            // assignment lines and returns the variable that the call then uses.
            string selection = PythonSelectionEmitter.Emit(writer, creationData);
            writer.Statement(writer.Call(collection, "add", PythonValueFormatter.Text(item.Name), selection));
            EmitState(writer, collection, item);
            writer.CountEmittedCommand();
        }

        public static void ReplaceFromSelection(PythonJournalWriter writer, string collection, string oldName,
            NamedClass item, Selection creationData)
        {
            string selection = PythonSelectionEmitter.Emit(writer, creationData);
            writer.Statement(writer.Call(collection, "replace", PythonValueFormatter.Text(oldName),
                PythonValueFormatter.Text(item.Name), selection));
            EmitState(writer, collection, item);
            writer.CountEmittedCommand();
        }

        public static void Remove(PythonJournalWriter writer, string collection, string[] names)
        {
            writer.Statement(writer.Call(collection, "remove", PythonValueFormatter.List(names)));
            // Recording the names is what makes writer.IsRemoved true for them in later commands
            // of the same journal.
            writer.RemoveNames(collection, names);
            writer.CountEmittedCommand();
        }

        public static void Duplicate(PythonJournalWriter writer, string collection, string[] names)
        {
            // Duplicate neither records names nor writes a deactivate call. Only the duplicate
            // statement is written.
            writer.Statement(writer.Call(collection, "duplicate", PythonValueFormatter.List(names)));
            writer.CountEmittedCommand();
        }
        #endregion

        /// <summary>
        /// An inactive item is deactivated after its command; an active one needs no call.
        /// </summary>
        public static void EmitState(PythonJournalWriter writer, string collection, NamedClass item)
        {
            // The name is wrapped in a one-element list, the same list form that remove and
            // duplicate take.
            if (item.Active) return;
            writer.Statement(writer.Call(collection, "deactivate", PythonValueFormatter.List(new[] { item.Name })));
        }
    }
}

using System.Collections.Generic;
using System.Text.RegularExpressions;
using APIs.Python.Model;
using CaeMesh;
using Python.Runtime;

namespace PrePoMax.Python.Journal
{
    /// <summary>
    /// Emits a mesh setup item as the add or replace call of its kind, with the settings
    /// get_settings reads back, which are the keyword arguments those calls take.
    /// </summary>
    public static class PythonMeshSetupItemEmitter
    {
        public const string Collection = "pmx.model.mesh.setup_items";

        public static void Add(PythonJournalWriter writer, MeshSetupItem item)
        {
            Emit(writer, null, item);
        }

        public static void Replace(PythonJournalWriter writer, string oldName, MeshSetupItem item)
        {
            Emit(writer, oldName, item);
        }

        // ------------------------------------------------------------------

        private static void Emit(PythonJournalWriter writer, string oldName, MeshSetupItem item)
        {
            string selection = PythonSelectionEmitter.Emit(writer, item.CreationData);
            //
            List<string> arguments = new List<string>();
            if (oldName != null) arguments.Add(PythonValueFormatter.Text(oldName));
            arguments.Add(PythonValueFormatter.Text(item.Name));
            arguments.Add(selection);
            // A list setting is read as a Python list, which is written as Python writes it
            using (Py.GIL())
            {
                foreach (KeyValuePair<string, object> setting in MeshSetupItemsAPI.GetSettings(item))
                {
                    arguments.Add(PythonValueFormatter.Argument(setting.Key, setting.Value is PyObject list ?
                                                                list.Repr() : writer.Value(setting.Value)));
                }
            }
            // The type name in snake case names the kind: SweepMesh is add_sweep_mesh
            string kind = Regex.Replace(item.GetType().Name, "(?<=[a-z])([A-Z])", "_$1").ToLowerInvariant();
            writer.Statement(writer.Call(Collection, (oldName == null ? "add_" : "replace_") + kind, arguments.ToArray()));
            PythonModelItemEmitter.EmitState(writer, Collection, item);
            writer.CountEmittedCommand();
        }
    }
}

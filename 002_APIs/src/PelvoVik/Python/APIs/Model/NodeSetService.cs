/*
 * Serves the Python node set collection: it reads node sets from the current model's mesh and
 * turns add, replace, duplicate, remove and rename requests into model gateway calls. Each change
 * first validates names and refuses internal node sets through the shared RegionService checks. It
 * then builds any new FeNodeSet from a compiled selection. Only after that does it call
 * EnsureCommandsAvailable and the gateway, so bad arguments are reported before a missing-gateway
 * error.
 */
using System.Linq;
using CaeMesh;
using CaeGlobals;

namespace APIs.Python.Model
{
    internal class NodeSetService : RegionService
    {
        public NodeSetService(ModelResolver modelResolver, SelectionService selectionService,
            IPythonModelGateway modelGateway)
            : base(modelResolver, selectionService, modelGateway)
        {
        }

        public string[] GetNames()
        {
            FeMesh mesh = GetMeshOrNull();
            // With no mesh the collection reads as empty rather than failing. The keys are copied
            // into a new array, so callers do not hold the dictionary's live key view.
            return mesh == null ? new string[0] : mesh.NodeSets.Keys.ToArray();
        }

        public FeNodeSet GetNodeSet(string nodeSetName)
        {
            FeMesh mesh = GetMeshOrNull();
            FeNodeSet nodeSet;
            // Returns null for no mesh, a null name or an unknown name. The caller decides whether
            // absence is an error, as ResolveNodeSet does.
            return mesh != null && nodeSetName != null && mesh.NodeSets.TryGetValue(nodeSetName,
                out nodeSet) ? nodeSet : null;
        }

        public FeNodeSet ResolveNodeSet(string nodeSetName)
        {
            FeNodeSet nodeSet = GetNodeSet(nodeSetName);
            if (nodeSet == null)
            {
                throw new PythonAPIException("The node set '" + nodeSetName + "' does not exist.");
            }
            return nodeSet;
        }

        // An empty node set is allowed.
        public void Add(string name, SelectionAPI selection)
        {
            ValidateNewName(name, null);
            FeNodeSet nodeSet = Build(name, selection);
            EnsureCommandsAvailable();
            ModelGateway.AddNodeSet(nodeSet);
        }

        public void Replace(string oldName, string name, SelectionAPI selection)
        {
            // Resolving first makes an unknown old name the first error reported. The current name
            // is then passed to ValidateNewName, so keeping the same name is not taken as a clash
            // with itself.
            FeNodeSet nodeSet = ResolveNodeSet(oldName);
            RefuseInternal(nodeSet, "node set", "replaced");
            string newName = name == null ? nodeSet.Name : name;
            ValidateNewName(newName, nodeSet.Name);
            FeNodeSet replacement;
            if (selection == null)
            {
                // Without a new selection the set can only be rebuilt from its stored
                // CreationData, so a set made without one is refused. Otherwise the deep clone
                // carries the existing definition under the new name.
                if (nodeSet.CreationData == null)
                {
                    throw new PythonAPIException("The argument 'selection' must be given, because the " +
                        "node set '" + nodeSet.Name + "' was not created from a selection.");
                }
                replacement = nodeSet.DeepClone();
                replacement.Name = newName;
            }
            else
            {
                replacement = Build(newName, selection);
            }
            EnsureCommandsAvailable();
            ModelGateway.ReplaceNodeSet(nodeSet.Name, replacement);
        }

        public void Duplicate(string[] names)
        {
            // Every name is checked before the gateway is called, so one internal set stops the
            // whole batch with nothing changed. Names that do not exist pass here, because
            // RefuseInternal ignores null, and are left to the gateway.
            foreach (string duplicatedName in names)
            {
                RefuseInternal(GetNodeSet(duplicatedName), "node set", "duplicated");
            }
            EnsureCommandsAvailable();
            ModelGateway.DuplicateNodeSets(names);
        }

        public void Remove(string[] names)
        {
            foreach (string removedName in names)
            {
                RefuseInternal(GetNodeSet(removedName), "node set", "removed");
            }
            EnsureCommandsAvailable();
            ModelGateway.RemoveNodeSets(names);
        }

        public void Rename(NamedClass item, string newName)
        {
            RefuseInternal(item, "node set", "renamed");
            ValidateNewName(newName, item.Name);
            EnsureCommandsAvailable();
            ModelGateway.RenameModelItem(item, newName, null);
        }

        private FeNodeSet Build(string name, SelectionAPI selection)
        {
            // The selection is compiled for the nodes target. The same id array becomes both the
            // members and CreationIds, and the compiled selection is stored as CreationData, which
            // is what lets Replace later accept the set without a new selection.
            SelectionCompilation compilation = CompileModelSelection(selection, "nodes");
            FeNodeSet nodeSet = new FeNodeSet(name, compilation.Ids);
            nodeSet.CreationData = compilation.Selection;
            nodeSet.CreationIds = compilation.Ids;
            return nodeSet;
        }
    }
}

/*
 * Python-facing node set collection: each method converts the loose Python arguments to text and
 * selection objects, hands them to the node set service, and then looks the result up by name
 * through the collection indexer. The protected overrides below feed the base collection with
 * names, items and item wrappers, and forward its duplicate, remove and rename to the same
 * service.
 */
using System;
using CaeMesh;
using CaeGlobals;

namespace APIs.Python.Model
{
    // Exposes model.node_sets: adding and replacing node sets from a selection using command
    // history. Duplicate, remove and rename are shared across the item collections.
    //
    // Maintenance: The example for the PythonAPI is kept in sync with add.
    public class NodeSetsAPI : ModelItemsAPI<FeNodeSet, NodeSetAPI>
    {
        private readonly NodeSetService _service;

        internal NodeSetsAPI(NodeSetService service) : base("node set")
        {
            _service = service;
        }

        [PythonAPI("Creates a node set from a selection and adds it to the model using command history.",
            Arguments = "name: str, selection: Selection",
            Returns = "NodeSet",
            Example = "pmx.model.node_sets.add('Fixed', selection)")]
        public NodeSetAPI add(object name, object selection)
        {
            // name and selection are converted with the flag false. replace passes true for the
            // arguments it lets default to None.
            string nodeSetName = PythonValueConverter.ToText(name, nameof(name), false);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(
                selection, nameof(selection), false);
            _service.Add(nodeSetName, selectionAPI);
            // The wrapper is read through the indexer only after the add has run, using the name
            // that was given.
            return this[nodeSetName];
        }

        [PythonAPI("Replaces an existing node set using command history. A value that is not given is " +
            "kept.", Arguments = "old_name: str, name: str = None, selection: Selection = None",
            Returns = "NodeSet")]
        public NodeSetAPI replace(object old_name, object name = null, object selection = null)
        {
            string oldName = PythonValueConverter.ToText(old_name, nameof(old_name), false);
            string newName = PythonValueConverter.ToText(name, nameof(name), true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(
                selection, nameof(selection), true);
            _service.Replace(oldName, newName, selectionAPI);
            // When no new name is given the set keeps its old name, so the wrapper is fetched by
            // old_name; otherwise it is fetched by the new one.
            return this[newName == null ? oldName : newName];
        }

        protected override string[] GetItemNames()
        {
            return _service.GetNames();
        }

        protected override FeNodeSet GetItem(string name)
        {
            return _service.GetNodeSet(name);
        }

        protected override NodeSetAPI CreateItemAPI(string name)
        {
            // Only the name and the service are passed to the wrapper, not the FeNodeSet itself.
            return new NodeSetAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names)
        {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names)
        {
            _service.Remove(names);
        }

        protected override void RenameItem(FeNodeSet item, string newName)
        {
            _service.Rename(item, newName);
        }

        public override string ToString()
        {
            string[] names = GetItemNames();
            // The names are read fresh on each call, so the count follows the current mesh and is
            // 0 when there is no mesh.
            return "NodeSets(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}

/*
 * Exposes the model's element sets to Python as a collection. The generic rename, duplicate and
 * remove plumbing of ModelItemsAPI reaches ElementSetService through the overridden hooks, while
 * quality-based creation goes to MeshEditService. Each public method first converts its raw Python
 * arguments with PythonValueConverter, so a wrongly typed value is refused before any service
 * call. Methods that create or replace a set return an item API looked up by name through the
 * indexer, so the set must exist under that name once the service call returns.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model {
    /// <summary>Python API for listing, replacing, duplicating and removing the element sets of the model tree.</summary>
    public class ElementSetsAPI : ModelItemsAPI<FeElementSet, ElementSetAPI> {
        /// <summary>
        /// Holds the element set lookups and the validated commands; every item API created here is
        /// given this same instance.
        /// </summary>
        private readonly ElementSetService _service;
        private readonly MeshEditService _meshEditService;

        internal ElementSetsAPI(ElementSetService service, MeshEditService meshEditService)
            : base("element set") {
            _service = service;
            _meshEditService = meshEditService;
        }

        [PythonAPI("Creates an element set from a selection and adds it to the model using command history.",
            Arguments = "name: str, selection: Selection", Returns = "ElementSet")]
        public ElementSetAPI add(object name, object selection) {
            // Passes false here, while replace passes true for its optional name and selection;
            // there a null result means the old value is kept.
            string text = PythonValueConverter.ToText(name, "name", false);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", false);
            _service.Add(text, selectionAPI);
            return this[text];
        }

        [PythonAPI("Replaces an existing element set using command history. A value that is not given is kept.",
            Arguments = "old_name: str, name: str = None, selection: Selection = None", Returns = "ElementSet")]
        public ElementSetAPI replace(object old_name, object name = null, object selection = null) {
            string oldName = PythonValueConverter.ToText(old_name, "old_name", false);
            string newName = PythonValueConverter.ToText(name, "name", true);
            SelectionAPI selectionAPI = PythonValueConverter.ToApiObject<SelectionAPI>(selection, "selection", true);
            _service.Replace(oldName, newName, selectionAPI);
            // When no new name is given the set keeps old_name, so the returned item is looked up
            // under that name.
            return this[newName == null ? oldName : newName];
        }

        [PythonAPI("Adds an element set of the elements of the named model parts whose quality metric is larger, or not larger, " +
            "than the limit using command history. The metric is a gmsh quality measure such as minSICN or gamma, in any case, " +
            "and the name must not be used by another mesh entity.",
            Arguments = "name: str, metric: str, part_names: list[str] or str, larger_than: bool, limit: float", Returns = "ElementSet")]
        public ElementSetAPI add_from_quality(object name, object metric, object part_names, object larger_than, object limit) {
            string elementSetName = PythonValueConverter.ToText(name, "name", false);
            string qualityMetric = PythonValueConverter.ToText(metric, "metric", false);
            bool isLargerThan = PythonValueConverter.ToBool(larger_than, "larger_than");
            // part_names and limit are handed over unconverted, so MeshEditService parses them
            // itself.
            _meshEditService.CreateElementSetFromQuality(elementSetName, qualityMetric, part_names, isLargerThan, limit);
            return this[elementSetName];
        }

        [PythonAPI("Converts the named element sets into mesh parts using command history. An internal element set is refused.",
            Arguments = "names: list[str] or str", Returns = "None")]
        public void convert_to_mesh_parts(object names) {
            // ResolveNames belongs to the base class and takes a single name or a list, as the
            // Arguments text states.
            _service.ConvertToMeshParts(ResolveNames(names, "names"));
        }

        protected override HashSet<char> GetAdditionalNameCharacters() {
            // Allows the same extra '@' as ElementSetService, so the names this collection accepts
            // match those the service accepts.
            return new HashSet<char>(new[] { '@' });
        }

        protected override string[] GetItemNames() {
            return _service.GetNames();
        }

        protected override FeElementSet GetItem(string name) {
            return _service.GetElementSet(name);
        }

        protected override ElementSetAPI CreateItemAPI(string name) {
            // Only the name and the shared service are passed; no FeElementSet is handed to the
            // item API.
            return new ElementSetAPI(name, _service);
        }

        protected override void DuplicateItems(string[] names) {
            _service.Duplicate(names);
        }

        protected override void RemoveItems(string[] names) {
            _service.Remove(names);
        }

        protected override void RenameItem(FeElementSet item, string newName) {
            _service.Rename(item, newName);
        }

        public override string ToString() {
            string[] names = GetItemNames();
            // The names are gathered afresh on each call and include hidden and internal sets,
            // since GetNames does not filter them.
            return "ElementSets(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }
    }
}

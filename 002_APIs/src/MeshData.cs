/*
 * Exposes a result mesh and its string lists to Python scripts as read-only wrapper objects.
 * MeshAPI builds one wrapper per collection (nodes, elements, parts, sets, surfaces, reference
 * points, coordinate systems), all bound to the same result name and MeshDataService. Most members
 * ask the service again on each access rather than caching. Python arguments come in as object and
 * are narrowed through PythonValueConverter or PythonStringListConverter before any lookup.
 * Indexers accept negative positions the way Python does, and failures surface as
 * PythonAPIException.
 */
using System;
using System.Linq;
using Python.Runtime;

namespace APIs.Python {
    /// <summary>
    /// Turns a managed or Python value into a string array, failing with a PythonAPIException that
    /// names the argument.
    /// </summary>
    internal static class PythonStringListConverter {
        /// <summary>
        /// Lets callers pass either one string or a list of strings. The single-string checks must
        /// come before the ToStringArray fallback, because ToStringArray rejects strings outright.
        /// For example, "Set-1" becomes a one-item array, while ["A", "B"] goes on to list
        /// conversion.
        /// </summary>
        public static string[] ToStringArrayOrSingle(object value, string argumentName) {
            string text = value as string;
            if (text != null) {
                return new[] { text };
            }

            var pyObject = value as PyObject;
            if (pyObject != null) {
                // The GIL is held only while Python's string type is checked.
                using (Py.GIL()) {
                    if (PyString.IsStringType(pyObject)) {
                        return new[] { pyObject.ToString() };
                    }
                }
            }

            return ToStringArray(value, argumentName);
        }

        public static string[] ToStringArray(object value, string argumentName) {
            // A managed string is also an IEnumerable of chars, so it is rejected here before the
            // enumerable branch below can reach it.
            if (value == null || value is string) {
                throw InvalidList(argumentName);
            }

            var pyObject = value as PyObject;
            if (pyObject != null) {
                return ConvertPythonIterable(pyObject, argumentName);
            }

            var enumerable = value as System.Collections.IEnumerable;
            if (enumerable != null) {
                return ConvertManagedEnumerable(enumerable, argumentName);
            }

            throw InvalidList(argumentName);
        }

        /// <summary>
        /// Copies any Python iterable except None, str and dict through the builtin list() into a
        /// C# list, checking that every item is a Python str. Calling list() means generators,
        /// tuples and sets all work, and it gives one indexable sequence with a known length.
        /// </summary>
        private static string[] ConvertPythonIterable(PyObject value, string argumentName) {
            var strings = new System.Collections.Generic.List<string>();
            try {
                using (Py.GIL()) {
                    // A str would iterate as single characters and a dict as its keys, so both are
                    // refused as well as None.
                    if (value.IsNone() || PyString.IsStringType(value) || PyDict.IsDictType(value)) {
                        throw InvalidList(argumentName);
                    }
                    using (var builtins = Py.Import("builtins")) {
                        using (var listFunction = builtins.GetAttr("list")) {
                            using (var items = listFunction.Invoke(value)) {
                                long length = items.Length();
                                for (int i = 0; i < length; i++) {
                                    using (var item = items.GetItem(i)) {
                                        if (!PyString.IsStringType(item)) {
                                            throw new PythonAPIException("All items in '" + argumentName + "' must be strings.");
                                        }
                                        strings.Add(item.As<string>());
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (PythonAPIException) {
                throw;
            } catch (Exception ex) {
                throw new PythonAPIException("The argument '" + argumentName + "' could not be converted to list[str]: " + ex.Message);
            }
            return strings.ToArray();
        }

        /// <summary>
        /// Accepts only items that are already managed strings. A null item fails the as-string
        /// test and is rejected too.
        /// </summary>
        private static string[] ConvertManagedEnumerable(System.Collections.IEnumerable value, string argumentName) {
            var strings = new System.Collections.Generic.List<string>();
            foreach (var item in value) {
                var text = item as string;
                if (text == null) {
                    throw new PythonAPIException("All items in '" + argumentName + "' must be strings.");
                }
                strings.Add(text);
            }
            return strings.ToArray();
        }

        private static PythonAPIException InvalidList(string argumentName) {
            return new PythonAPIException("The argument '" + argumentName + "' must be a non-null list[str].");
        }
    }

    /// <summary>
    /// Wraps a private copy of a string sequence as an immutable list with Python-style indexing,
    /// membership and repr formatting.
    /// </summary>
    public class StringListAPI : BaseAPI, System.Collections.Generic.IReadOnlyList<string> {
        /// <summary>
        /// Once a list has more than this many items, the compact form shows only EdgeItemCount
        /// items from each end.
        /// </summary>
        private const int CompactItemLimit = 8;
        private const int EdgeItemCount = 3;
        private readonly string[] _items;

        public int Count => _items.Length;

        [PythonAPI("The number of strings in the list.", Returns = "int")]
        public int count => _items.Length;

        public string this[int index] {
            get {
                // Negative indexes count from the end, as in Python. With 5 items, -1 maps to 4
                // and -6 maps to -1, which is out of range.
                int actualIndex = index < 0 ? _items.Length + index : index;
                if (actualIndex < 0 || actualIndex >= _items.Length) {
                    throw new PythonAPIException("The index " + index + " is out of range for a list of " + _items.Length + " strings.");
                }

                index = actualIndex;
                return _items[index];
            }
        }

        public StringListAPI(System.Collections.Generic.IEnumerable<string> items) {
            // The sequence is copied once here, so later changes to the source never reach this
            // list. A null argument gives an empty list.
            _items = items != null ? items.ToArray() : new string[0];
        }

        public int __len__() {
            return _items.Length;
        }

        public string __getitem__(int index) {
            return this[index];
        }

        public bool __contains__(object item) {
           return contains(item);
        }

        [PythonAPI("Returns true if the list contains the specified string.", Arguments = "item: str", Returns = "bool")]
        public bool contains(object item) {
            // The argument is narrowed to text before comparing; the comparison is an ordinal,
            // case-sensitive string equality.
            string value = PythonValueConverter.ToText(item, "item", true);
            return _items.Contains(value);
        }

        [PythonAPI("Returns a copy of the strings as a plain Python list.", Returns = "list[str]")]
        public object to_array() {
            return PythonListConverter.ToPythonList(_items.Cast<object>().ToArray());
        }

        /// <summary>
        /// Returns a fresh copy so callers cannot alter the internal array.
        /// </summary>
        internal string[] ToArray() {
            return _items.ToArray();
        }

        public System.Collections.Generic.IEnumerator<string> GetEnumerator() {
            return ((System.Collections.Generic.IEnumerable<string>)_items).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return _items.GetEnumerator();
        }

        public override string ToString() {
            return FormatItems(compact: true);
        }

        protected override string ToFullString() {
            return FormatItems(compact: false);
        }

        internal string GetFullDisplayString() {
            return FormatItems(compact: false);
        }

        /// <summary>
        /// The full form always lists every item. The compact form elides the middle once the count
        /// exceeds CompactItemLimit. For example, 10 items give items 0–2, then "...", then items
        /// 7–9.
        /// </summary>
        private string FormatItems(bool compact) {
            if (!compact || _items.Length <= CompactItemLimit) {
                return "[" + string.Join(", ", _items.Select(ToDisplayString)) + "]";
            }

            var firstItems = _items.Take(EdgeItemCount).Select(ToDisplayString);
            var lastItems = _items.Skip(_items.Length - EdgeItemCount).Select(ToDisplayString);
            return "[" + string.Join(", ", firstItems) + ", ..., " +
                string.Join(", ", lastItems) + "]";
        }

        /// <summary>
        /// Renders an item like a Python str repr in single quotes, with null shown as None.
        /// Backslashes are escaped first so the backslashes added by the later replacements are not
        /// doubled. For example, a'b becomes 'a\'b'.
        /// </summary>
        public static string ToDisplayString(string item) {
            if (item == null) {
                return "None";
            }

            return "'" + item.Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t") + "'";
        }
    }

    /// <summary>
    /// A single named element set of a result. Its contents are fetched from the mesh service on
    /// every access.
    /// </summary>
    public class ResultElementSetAPI : ResultMeshRegionAPI {
        [PythonAPI("The number of elements in the result element set.", Returns = "int")]
        public int count {
            // Asks the service again on each read, so the value follows the current state of the
            // result.
            get { return MeshService.GetElementSetIds(ResultName, name).Length; }
        }

        internal ResultElementSetAPI(string resultName, string name, MeshDataService meshService)
            : base(resultName, name, CaeGlobals.RegionTypeEnum.ElementSetName, meshService) {
        }

        [PythonAPI("Returns the element IDs in this result element set.", Returns = "IntList")]
        public IntListAPI get_element_ids() {
            return new IntListAPI(MeshService.GetElementSetIds(ResultName, name));
        }

        public override string ToString() {
            return "ElementSet(name=" + StringListAPI.ToDisplayString(name) + ", elements=" + count + ")";
        }
    }

    /// <summary>
    /// A read-only, name-keyed collection of a result's element sets. Each access queries the mesh
    /// service, so the collection always reflects the current result.
    /// </summary>
    public class ResultElementSetsAPI : BaseAPI, System.Collections.Generic.IReadOnlyList<ResultElementSetAPI> {
        private readonly string _resultName;
        private readonly MeshDataService _meshService;

        internal ResultElementSetsAPI(string resultName, MeshDataService meshService) {
            _resultName = resultName;
            _meshService = meshService;
        }

        /// <summary>
        /// Python indexing is by set name, not by position; the conversion narrows the key to text
        /// first.
        /// </summary>
        public ResultElementSetAPI __getitem__(object elementSetName) {
            string name = PythonValueConverter.ToText(elementSetName, "name", false);
            return this[name];
        }

        public ResultElementSetAPI this[string elementSetName] => _meshService.GetElementSet(_resultName, elementSetName);

        public int __len__() {
            return _meshService.GetElementSetNames(_resultName).Length;
        }

        public int Count => __len__();
        /// <summary>
        /// Positional access through IReadOnlyList fetches the name list on each call, then
        /// resolves the chosen name. Negative positions count from the end.
        /// </summary>
        ResultElementSetAPI System.Collections.Generic.IReadOnlyList<ResultElementSetAPI>.this[int index] {
            get {
                string[] names = get_names().ToArray();
                int actualIndex = index < 0 ? names.Length + index : index;
                if (actualIndex < 0 || actualIndex >= names.Length) {
                    throw new PythonAPIException("The index " + index + " is out of range.");
                }
                return this[names[actualIndex]];
            }
        }

        /// <summary>
        /// Takes a snapshot of the names when iteration starts, then resolves each set lazily as it
        /// is yielded.
        /// </summary>
        public System.Collections.Generic.IEnumerator<ResultElementSetAPI> GetEnumerator() {
            foreach (string name in get_names().ToArray()) {
                yield return this[name];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public bool __contains__(object elementSetName) {
            return contains(elementSetName);
        }

        [PythonAPI("Returns user-visible result element set names.", Returns = "StringList")]
        public StringListAPI get_names() {
            return new StringListAPI(_meshService.GetElementSetNames(_resultName));
        }

        [PythonAPI("Returns the first result element set.", Returns = "ElementSet")]
        public ResultElementSetAPI first() {
            // first and last read the names straight from the service, without building a
            // StringListAPI wrapper.
            string[] names = _meshService.GetElementSetNames(_resultName);
            if (names.Length == 0) {
                throw new PythonAPIException("The element sets collection is empty.");
            }
            return this[names[0]];
        }

        [PythonAPI("Returns the last result element set.", Returns = "ElementSet")]
        public ResultElementSetAPI last() {
            string[] names = _meshService.GetElementSetNames(_resultName);
            if (names.Length == 0) {
                throw new PythonAPIException("The element sets collection is empty.");
            }
            return this[names[names.Length - 1]];
        }

        [PythonAPI("Returns true if the result contains the specified user-visible element set.", Arguments = "name: str", Returns = "bool")]
        public bool contains(object name) {
            string value = PythonValueConverter.ToText(name, "name", true);
            // Name matching is delegated to PythonNameComparer rather than plain array equality.
            return PythonNameComparer.Contains(_meshService.GetElementSetNames(_resultName), value);
        }

        public override string ToString() {
            string[] names = _meshService.GetElementSetNames(_resultName);
            return "ElementSets(count=" + names.Length + ", names=" + new StringListAPI(names) + ")";
        }

        /// <summary>
        /// Same as ToString, but lists every name instead of the compact, elided form.
        /// </summary>
        protected override string ToFullString() {
            string[] names = _meshService.GetElementSetNames(_resultName);
            return "ElementSets(count=" + names.Length + ", names=" + new StringListAPI(names).GetFullDisplayString() + ")";
        }
    }

    /// <summary>
    /// A handle to one mesh element that holds only the result name and the element ID. Details are
    /// looked up afresh on each property access.
    /// </summary>
    public class ElementAPI : BaseAPI {
        private readonly string _resultName;
        private readonly int _elementId;
        private readonly MeshDataService _meshService;

        [PythonAPI("The element ID.", Returns = "int")]
        public int id {
            get { return Info.Id; }
        }

        [PythonAPI("The PrePoMax element type name.", Returns = "str")]
        public string type_name {
            get { return Info.TypeName; }
        }

        [PythonAPI("The element dimension.", Returns = "int")]
        public int dimension {
            get { return Info.Dimension; }
        }

        [PythonAPI("The number of element nodes.", Returns = "int")]
        public int node_count {
            get { return Info.NodeIds.Length; }
        }

        /// <summary>
        /// Fetched from the service each time it is read, with no caching, so every property read
        /// costs one lookup.
        /// </summary>
        private ElementInfo Info {
            get { return _meshService.GetElementInfo(_resultName, _elementId); }
        }

        internal ElementAPI(string resultName, int elementId, MeshDataService meshService) {
            _resultName = resultName;
            _elementId = elementId;
            _meshService = meshService;
        }

        [PythonAPI("Returns the element node IDs.", Returns = "IntList")]
        public IntListAPI get_node_ids() {
            return new IntListAPI(Info.NodeIds);
        }

        public override string ToString() {
            // Copied into a local so the three values shown come from a single lookup.
            var info = Info;
            return "Element(id=" + info.Id + ", type='" + info.TypeName + "', nodes=" + info.NodeIds.Length + ")";
        }
    }

    /// <summary>
    /// Holds an element table in compressed-row form: element IDs, offsets into a flat connectivity
    /// array, and per-element node counts. It is exposed to Python as NumPy arrays or IntLists.
    /// </summary>
    public class ElementDataAPI : BaseAPI {
        private readonly int _count;
        /// <summary>
        /// The raw arrays are kept beside the converted Python objects so get_node_ids can slice
        /// them in C#.
        /// </summary>
        private readonly int[] _rawIds;
        private readonly int[] _rawOffsets;
        private readonly int[] _rawConnectivity;
        private readonly IntListAPI _ids;
        private readonly object _offsets;
        private readonly object _nodeCounts;
        private readonly object _connectivity;

        [PythonAPI("Element IDs.", Returns = "IntList")]
        public IntListAPI ids => _ids;

        [PythonAPI("Compressed connectivity offsets with length element_count + 1.", Returns = "numpy.ndarray or IntList")]
        public object offsets => _offsets;

        [PythonAPI("Number of nodes for each element.", Returns = "numpy.ndarray or IntList")]
        public object node_counts => _nodeCounts;

        [PythonAPI("Flattened node ID connectivity.", Returns = "numpy.ndarray or IntList")]
        public object connectivity => _connectivity;

        [PythonAPI("The number of elements.", Returns = "int")]
        public int count => _count;

        /// <summary>
        /// Copies all inputs and derives node counts from neighbouring offsets, which needs offsets
        /// to hold count + 1 entries. For example, ids [10, 20] with offsets [0, 3, 7] give node
        /// counts [3, 4].
        /// </summary>
        internal ElementDataAPI(int[] ids, int[] offsets, int[] connectivity) {
            _count = ids != null ? ids.Length : 0;
            _rawIds = ids != null ? ids.ToArray() : new int[0];
            _rawOffsets = offsets != null ? offsets.ToArray() : new int[0];
            _rawConnectivity = connectivity != null ? connectivity.ToArray() : new int[0];
            int[] nodeCounts = new int[_count];
            for (int i = 0; i < _count; i++) {
                nodeCounts[i] = _rawOffsets[i + 1] - _rawOffsets[i];
            }
            _ids = new IntListAPI(_rawIds);
            // NumPyConverter produces the Python-facing arrays once, at construction, and the
            // properties then return these same objects.
            _offsets = NumPyConverter.ToPythonArray(_rawOffsets);
            _nodeCounts = NumPyConverter.ToPythonArray(nodeCounts);
            _connectivity = NumPyConverter.ToPythonArray(_rawConnectivity);
        }

        [PythonAPI("Returns node IDs for the specified element ID.", Arguments = "element_id: int", Returns = "IntList")]
        public IntListAPI get_node_ids(object element_id) {
            return new IntListAPI(GetConnectivitySlice(PythonValueConverter.ToInt(element_id, "element_id")));
        }

        public override string ToString() {
            return "ElementData(count=" + _count + ")";
        }

        /// <summary>
        /// Finds the element's position with a linear search over the IDs, then copies its run of
        /// the connectivity array. With offsets [0, 3, 7], the element at position 1 gets
        /// connectivity entries 3 through 6.
        /// </summary>
        private int[] GetConnectivitySlice(int elementId) {
            int elementIndex = Array.IndexOf(_rawIds, elementId);
            if (elementIndex < 0) {
                throw new PythonAPIException("The element ID " + elementId + " does not exist in this element data.");
            }

            int start = _rawOffsets[elementIndex];
            int length = _rawOffsets[elementIndex + 1] - start;
            int[] result = new int[length];
            Array.Copy(_rawConnectivity, start, result, 0, length);
            return result;
        }
    }

    /// <summary>
    /// A plain immutable record of one element's ID, type name, dimension and node IDs. The node
    /// array is stored as given.
    /// </summary>
    internal class ElementInfo {
        public readonly int Id;
        public readonly string TypeName;
        public readonly int Dimension;
        public readonly int[] NodeIds;

        public ElementInfo(int id, string typeName, int dimension, int[] nodeIds) {
            Id = id;
            TypeName = typeName;
            Dimension = dimension;
            NodeIds = nodeIds;
        }
    }

    /// <summary>
    /// The elements of a result's mesh, keyed by element ID for Python and by position for
    /// IReadOnlyList.
    /// </summary>
    public class ElementsAPI : BaseAPI, System.Collections.Generic.IReadOnlyList<ElementAPI> {
        private readonly string _resultName;
        private readonly MeshDataService _meshService;

        [PythonAPI("The number of result mesh elements.", Returns = "int")]
        public int count {
            // Counts the elements of the resolved mesh directly, without building the ID array.
            get { return _meshService.ResolveResultWithMesh(_resultName).Mesh.Elements.Count; }
        }

        internal ElementsAPI(string resultName, MeshDataService meshService) {
            _resultName = resultName;
            _meshService = meshService;
        }

        public ElementAPI __getitem__(object elementId) {
            int id = PythonValueConverter.ToInt(elementId, "id");
            return this[id];
        }

        /// <summary>
        /// The int here is an element ID, not a position. Positional access is available only
        /// through the explicit IReadOnlyList indexer below.
        /// </summary>
        public ElementAPI this[int elementId] => _meshService.GetElement(_resultName, elementId);

        public int __len__() {
            return count;
        }

        public int Count => __len__();
        /// <summary>
        /// Turns a position into an ID by fetching every element ID on each call. With IDs [5, 9,
        /// 12], index -1 gives element 12.
        /// </summary>
        ElementAPI System.Collections.Generic.IReadOnlyList<ElementAPI>.this[int index] {
            get {
                int[] ids = get_ids().ToArray();
                int actualIndex = index < 0 ? ids.Length + index : index;
                if (actualIndex < 0 || actualIndex >= ids.Length) {
                    throw new PythonAPIException("The index " + index + " is out of range.");
                }
                return this[ids[actualIndex]];
            }
        }

        /// <summary>
        /// Fetches the ID list once at the start of iteration and resolves each element as it is
        /// yielded.
        /// </summary>
        public System.Collections.Generic.IEnumerator<ElementAPI> GetEnumerator() {
            foreach (int id in get_ids().ToArray()) {
                yield return this[id];
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public bool __contains__(object elementId) {
            return contains(elementId);
        }

        [PythonAPI("Returns element IDs, offsets, node counts, and flattened connectivity arrays.", Returns = "ElementData")]
        public ElementDataAPI get_data() {
            return _meshService.GetElementData(_resultName);
        }

        [PythonAPI("Returns all element IDs.", Returns = "IntList")]
        public IntListAPI get_ids() {
            return new IntListAPI(_meshService.GetElementIds(_resultName));
        }

        [PythonAPI("Returns the first mesh element.", Returns = "Element")]
        public ElementAPI first() {
            int[] ids = _meshService.GetElementIds(_resultName);
            if (ids.Length == 0) {
                throw new PythonAPIException("The elements collection is empty.");
            }
            return this[ids[0]];
        }

        [PythonAPI("Returns the last mesh element.", Returns = "Element")]
        public ElementAPI last() {
            int[] ids = _meshService.GetElementIds(_resultName);
            if (ids.Length == 0) {
                throw new PythonAPIException("The elements collection is empty.");
            }
            return this[ids[ids.Length - 1]];
        }

        [PythonAPI("Returns true if the element ID exists.", Arguments = "id: int", Returns = "bool")]
        public bool contains(object id) {
            // Searches the element ID array fetched for this one call.
            return _meshService.GetElementIds(_resultName).Contains(PythonValueConverter.ToInt(id, "id"));
        }

        [PythonAPI("Returns node IDs for the specified element ID.", Arguments = "element_id: int", Returns = "IntList")]
        public IntListAPI get_node_ids(object element_id) {
            int elementId = PythonValueConverter.ToInt(element_id, "element_id");
            // Looks up the element info directly, without creating an ElementAPI wrapper.
            return new IntListAPI(_meshService.GetElementInfo(_resultName, elementId).NodeIds);
        }

        public override string ToString() {
            return "Elements(count=" + count + ")";
        }
    }

    /// <summary>
    /// The root mesh object of one result. It creates each collection wrapper once and shares the
    /// result name, the mesh service and, where needed, the selection service, command gateway and
    /// result resolver.
    /// </summary>
    public class MeshAPI : BaseAPI {
        private readonly string _resultName;
        private readonly MeshDataService _meshService;
        private readonly IPythonCommandGateway _commandGateway;
        private readonly ResultResolver _resultResolver;
        private readonly NodesAPI _nodes;
        private readonly ElementsAPI _elements;
        private readonly PartsAPI _parts;
        private readonly ResultNodeSetsAPI _nodeSets;
        private readonly ResultElementSetsAPI _elementSets;
        private readonly ResultSurfacesAPI _surfaces;
        private readonly ResultReferencePointsAPI _referencePoints;
        private readonly ResultCoordinateSystemsAPI _coordinateSystems;

        [PythonAPI("The result mesh nodes.", Returns = "Nodes")]
        public NodesAPI nodes => _nodes;

        [PythonAPI("The result mesh elements.", Returns = "Elements")]
        public ElementsAPI elements => _elements;

        [PythonAPI("The result mesh parts.", Returns = "Parts")]
        public PartsAPI parts => _parts;

        [PythonAPI("The user-visible, read-only result node sets.", Returns = "NodeSets")]
        public ResultNodeSetsAPI node_sets => _nodeSets;

        [PythonAPI("The user-visible, read-only result element sets.", Returns = "ElementSets")]
        public ResultElementSetsAPI element_sets => _elementSets;

        [PythonAPI("The user-visible, read-only result surfaces.", Returns = "Surfaces")]
        public ResultSurfacesAPI surfaces => _surfaces;

        [PythonAPI("The result reference points.", Returns = "ReferencePoints")]
        public ResultReferencePointsAPI reference_points => _referencePoints;

        [PythonAPI("The result coordinate systems.", Returns = "CoordinateSystems")]
        public ResultCoordinateSystemsAPI coordinate_systems => _coordinateSystems;

        /// <summary>
        /// The child wrappers hold no mesh data themselves, so building them here is cheap. Each
        /// one queries the service when it is used.
        /// </summary>
        internal MeshAPI(string resultName, MeshDataService meshService, SelectionService selectionService, IPythonCommandGateway commandGateway, ResultResolver resultResolver) {
            _resultName = resultName;
            _meshService = meshService;
            _commandGateway = commandGateway;
            _resultResolver = resultResolver;
            _nodes = new NodesAPI(_resultName, _meshService);
            _elements = new ElementsAPI(_resultName, _meshService);
            _parts = new PartsAPI(_resultName, _meshService, _commandGateway);
            _nodeSets = new ResultNodeSetsAPI(_resultName, _meshService);
            _elementSets = new ResultElementSetsAPI(_resultName, _meshService);
            _surfaces = new ResultSurfacesAPI(_resultName, _meshService);
            _referencePoints = new ResultReferencePointsAPI(_meshService, _resultName,
                selectionService, _commandGateway, _resultResolver);
            _coordinateSystems = new ResultCoordinateSystemsAPI(_meshService, _resultName,
                selectionService, _commandGateway, _resultResolver);
        }

        public override string ToString() {
            // All counts are read when ToString is called. Node, element and part counts come from
            // the resolved mesh, while set and surface counts come from the service's name lists.
            var results = _meshService.ResolveResultWithMesh(_resultName);
            return "Mesh(nodes=" + results.Mesh.Nodes.Count + ", elements=" + results.Mesh.Elements.Count +
                ", parts=" + results.Mesh.Parts.Count +
                ", node_sets=" + _meshService.GetNodeSetNames(_resultName).Length +
                ", element_sets=" + _meshService.GetElementSetNames(_resultName).Length +
                ", surfaces=" + _meshService.GetSurfaceNames(_resultName).Length + ")";
        }
    }
}

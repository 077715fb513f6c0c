/*
 * Gives Python read access to the nodes and elements of the model mesh and forwards mesh edits to
 * the gateway. MeshEditService builds sorted, copied snapshots and counts from the model that
 * ModelResolver returns at the time of the call. It checks edit arguments before it checks that
 * the gateway exists. NodesAPI and ElementsAPI only convert Python arguments and delegate to one
 * shared service. Their get_ids and get_coordinates rebuild a full snapshot through get_data on
 * each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeMesh;

namespace APIs.Python.Model
{
    /// <summary>
    /// Holds no mesh state of its own. Each method reads the model afresh through ModelResolver.
    /// </summary>
    internal class MeshEditService
    {
        #region Fields
        private readonly ModelResolver _modelResolver;
        private readonly SelectionService _selectionService;
        /// <summary>
        /// Null in a context without model changes. Edit methods check it through
        /// EnsureCommandsAvailable.
        /// </summary>
        private readonly IPythonMeshGateway? _meshGateway;
        #endregion

        #region Constructors
        public MeshEditService(ModelResolver modelResolver, SelectionService selectionService, IPythonMeshGateway? meshGateway)
        {
            _modelResolver = modelResolver;
            _selectionService = selectionService;
            _meshGateway = meshGateway;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns 0 for a missing mesh or node table instead of raising, unlike GetNodeData.
        /// </summary>
        public int GetNodeCount()
        {
            FeMesh? mesh = _modelResolver.GetModel().Mesh;
            return mesh?.Nodes is null ? 0 : mesh.Nodes.Count;
        }

        public int GetElementCount()
        {
            FeMesh? mesh = _modelResolver.GetModel().Mesh;
            return mesh?.Elements is null ? 0 : mesh.Elements.Count;
        }

        /// <summary>
        /// Rows follow ascending node ID, so coordinates[i] belongs to ids[i]. Only the first three
        /// entries of each Coor are copied.
        /// </summary>
        public NodeDataAPI GetNodeData()
        {
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            if (mesh is null)
                throw new PythonAPIException("The model does not contain a mesh.");
            // Sorting makes the order independent of how the dictionary enumerates its keys.
            int[] ids = mesh.Nodes.Keys.OrderBy(id => id).ToArray();
            double[,] coordinates = new double[ids.Length, 3];
            for (int i = 0; i < ids.Length; i++)
            {
                double[] coor = mesh.Nodes[ids[i]].Coor;
                for (int j = 0; j < 3; j++)
                    coordinates[i, j] = coor[j];
            }
            return new NodeDataAPI(ids, coordinates);
        }

        /// <summary>
        /// Flattens the connectivity into one array with offsets. For elements 1 with 4 nodes and 2
        /// with 3 nodes, offsets is [0, 4, 7] and element i uses nodeIds[offsets[i]] up to
        /// offsets[i+1].
        /// </summary>
        public ElementDataAPI GetElementData()
        {
            FeMesh mesh = _modelResolver.GetModel().Mesh;
            if (mesh is null)
                throw new PythonAPIException("The model does not contain a mesh.");
            int[] ids = mesh.Elements.Keys.OrderBy(id => id).ToArray();
            int[] offsets = new int[ids.Length + 1];
            List<int> nodeIds = new List<int>();
            for (int i = 0; i < ids.Length; i++)
            {
                offsets[i] = nodeIds.Count;
                nodeIds.AddRange(mesh.Elements[ids[i]].NodeIds);
            }
            // The final offset closes the last element's range, so the offsets array has one entry
            // more than ids.
            offsets[ids.Length] = nodeIds.Count;
            return new ElementDataAPI(ids, offsets, nodeIds.ToArray());
        }

        /// <summary>
        /// The start ID must be at least 1. The range is checked before the gateway, so a bad ID
        /// raises in any context.
        /// </summary>
        public void RenumberNodes(int startId)
        {
            ValidateStartId(startId);
            EnsureCommandsAvailable();
            _meshGateway!.RenumberNodes(startId);
        }

        public void RenumberElements(int startId)
        {
            ValidateStartId(startId);
            EnsureCommandsAvailable();
            _meshGateway!.RenumberElements(startId);
        }

        /// <summary>
        /// The selection is compiled for the 'femodel' view with the 'geometry' or 'nodes' target.
        /// Tolerance and nodes to keep are only overwritten when given, so omitted ones keep the
        /// defaults of MergeCoincidentNodes.
        /// </summary>
        public void MergeCoincidentNodes(SelectionAPI selection, object? tolerance, string? nodesToKeep)
        {
            if (selection is null)
                throw new PythonAPIException("The argument 'selection' must not be None.");
            MergeCoincidentNodes parameters = new MergeCoincidentNodes();
            SelectionCompilation compilation = _selectionService.CompileForView(selection, "femodel", new[] { "geometry", "nodes" });
            parameters.GeometryIds = compilation.Ids;
            parameters.CreationData = compilation.Selection;
            if (tolerance is not null)
                parameters.Tolerance = PythonValueConverter.ToFiniteDouble(tolerance, nameof(tolerance));
            if (nodesToKeep is not null)
                parameters.NodesToKeep = PythonValueConverter.ToEnum<CaeMesh.NodesToKeepEnum>(nodesToKeep, "nodes_to_keep");
            EnsureCommandsAvailable();
            _meshGateway!.MergeCoincidentNodes(parameters);
        }

        /// <summary>
        /// The name is checked for format and for clashes with every mesh entity name. Then the
        /// metric, the limit and the parts are converted, and only after that is the gateway
        /// required.
        /// </summary>
        public void CreateElementSetFromQuality(string name, string metric, object? partNames, bool largerThan, object? limit)
        {
            PythonNameComparer.ValidateFormat(name, nameof(name), null, new HashSet<char> { '@' });
            foreach (string existing in _modelResolver.GetAllMeshEntityNames())
                if (PythonNameComparer.AreSame(name, existing))
                    throw new PythonAPIException("The name '" + name + "' is already used by another model item.");
            // The metric is parsed as an enum and turned back into text, so the gateway receives
            // the enum member's own name.
            string resolvedMetric = PythonValueConverter.ToEnum<GmshElementQualityMetricEnum>(metric, nameof(metric)).ToString();
            double limitValue = PythonValueConverter.ToFiniteDouble(limit, nameof(limit));
            string[] parts = PythonStringListConverter.ToStringArrayOrSingle(partNames, "part_names") ?? Array.Empty<string>();
            if (parts.Length == 0)
                throw new PythonAPIException("The argument 'part_names' must not be empty.");
            PythonNameComparer.RefuseRepeated(parts, "part_names");
            // Given part names are replaced by the names as stored in the mesh.
            parts = PythonModelArgumentCheck.ToStoredPartNames(_modelResolver.GetModel().Mesh, parts, "model");
            EnsureCommandsAvailable();
            _meshGateway!.CreateElementSetFromElementQuality(name, resolvedMetric, parts, largerThan, limitValue);
        }

        private static void ValidateStartId(int startId)
        {
            if (startId < 1)
                throw new PythonAPIException("The argument 'start_id' must be larger than zero.");
        }

        private void EnsureCommandsAvailable()
        {
            if (_meshGateway is null)
                throw new PythonAPIException("Model changes are not available in this Python API context.");
        }
        #endregion
    }

    /// <summary>Nodes of the model mesh.</summary>
    public class NodesAPI : BaseAPI
    {
        #region Fields
        /// <summary>
        /// Shared with ElementsAPI when both are built from the same service.
        /// </summary>
        private readonly MeshEditService _service;
        #endregion

        #region Properties
        [PythonAPI("The number of nodes in the model mesh.", Returns="int")]
        public int count => _service.GetNodeCount();
        #endregion
        #region Constructors
        internal NodesAPI(MeshEditService service) { _service = service; }
        #endregion

        #region Methods
        [PythonAPI("Renumbers the model nodes using command history.", Arguments="start_id: int", Returns="None")]
        public void renumber(object start_id) => _service.RenumberNodes(PythonValueConverter.ToInt(start_id, "start_id"));

        [PythonAPI("Merges the coincident nodes of the selected geometry or nodes using command history. The selection uses the 'femodel' view and the 'geometry' or 'nodes' target. The nodes to keep are SmallerID or LargerID.", Arguments="selection: Selection, tolerance: float = None, nodes_to_keep: str = None", Returns="None")]
        public void merge_coincident(object selection, object? tolerance=null, object? nodes_to_keep=null)
        {
            SelectionAPI selected = PythonValueConverter.ToApiObject<SelectionAPI>(selection, nameof(selection), false);
            // A missing nodes_to_keep stays null, so the service keeps its default.
            string? keep = PythonValueConverter.ToText(nodes_to_keep, nameof(nodes_to_keep), true);
            _service.MergeCoincidentNodes(selected, tolerance, keep);
        }

        [PythonAPI("Returns a copied bulk mesh snapshot ordered by ID.", Returns="NodeData")]
        public NodeDataAPI get_data() => _service.GetNodeData();

        /// <summary>
        /// Builds a complete node snapshot, coordinates included, just to return the IDs.
        /// </summary>
        [PythonAPI("Returns all model mesh IDs in ascending order.", Returns="IntList")]
        public IntListAPI get_ids() => get_data().ids;

        [PythonAPI("Returns model node coordinates with shape (node_count, 3).", Returns="numpy.ndarray or NumericArray")]
        public object get_coordinates() => get_data().coordinates;
        public override string ToString() => $"Nodes(count={count})";
        #endregion
    }

    /// <summary>Elements of the model mesh.</summary>
    public class ElementsAPI : BaseAPI
    {
        #region Fields
        private readonly MeshEditService _service;
        #endregion

        #region Properties
        [PythonAPI("The number of elements in the model mesh.", Returns="int")]
        public int count => _service.GetElementCount();
        #endregion
        #region Constructors
        internal ElementsAPI(MeshEditService service) { _service = service; }
        #endregion

        #region Methods
        [PythonAPI("Renumbers the model elements using command history.", Arguments="start_id: int", Returns="None")]
        public void renumber(object start_id) => _service.RenumberElements(PythonValueConverter.ToInt(start_id, "start_id"));

        [PythonAPI("Returns a copied bulk mesh snapshot ordered by ID.", Returns="ElementData")]
        public ElementDataAPI get_data() => _service.GetElementData();

        /// <summary>
        /// Builds a complete element snapshot, connectivity included, just to return the IDs.
        /// </summary>
        [PythonAPI("Returns all model mesh IDs in ascending order.", Returns="IntList")]
        public IntListAPI get_ids() => get_data().ids;
        public override string ToString() => $"Elements(count={count})";
        #endregion
    }
}

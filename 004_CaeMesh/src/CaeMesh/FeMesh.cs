using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// A finite element mesh or a tessellated geometry: nodes, elements, the parts they form and the sets and surfaces
    /// defined on them.
    /// </summary>
    [Serializable]
    public partial class FeMesh
    {
        #region Fields

        private const int _itemIdFactor = 100000;
        private const int _typeIdFactor = 10000;
        private const int _gmshItemIdFactor = 10000;
        //
        private Dictionary<int, FeNode> _nodes;
        private Dictionary<int, FeElement> _elements;
        private OrderedDictionary<string, BasePart> _parts;
        private OrderedDictionary<string, FeNodeSet> _nodeSets;
        private OrderedDictionary<string, FeElementSet> _elementSets;
        private OrderedDictionary<string, FeSurface> _surfaces;
        private OrderedDictionary<string, FeReferencePoint> _referencePoints;
        private OrderedDictionary<string, CoordinateSystem> _coordinateSystems;
        private OrderedDictionary<string, MeshSetupItem> _meshSetupItems;
        private MeshRepresentation _meshRepresentation;
        private BoundingBox _boundingBox;
        private int _maxNodeId;
        private int _maxElementId;
        [NonSerialized] private Dictionary<int, int[]> _nodeIdElementIds;
        [NonSerialized] private HashSet<int> _heldPartIds;

        #endregion

        #region Properties

        public Dictionary<int, FeNode> Nodes { get { return _nodes; } }
        public Dictionary<int, FeElement> Elements { get { return _elements; } }
        public OrderedDictionary<string, BasePart> Parts { get { return _parts; } }
        public OrderedDictionary<string, FeNodeSet> NodeSets { get { return _nodeSets; } }
        public OrderedDictionary<string, FeElementSet> ElementSets { get { return _elementSets; } }
        public OrderedDictionary<string, FeSurface> Surfaces { get { return _surfaces; } }
        public OrderedDictionary<string, FeReferencePoint> ReferencePoints { get { return _referencePoints; } }
        public OrderedDictionary<string, CoordinateSystem> CoordinateSystems { get { return _coordinateSystems; } }
        /// <summary>The mesh setup items of a geometry.</summary>
        public OrderedDictionary<string, MeshSetupItem> MeshSetupItems { get { return _meshSetupItems; } }
        public MeshRepresentation MeshRepresentation { get { return _meshRepresentation; } }
        public BoundingBox BoundingBox { get { return _boundingBox; } }
        public int MaxNodeId { get { return _maxNodeId; } }
        public int MaxElementId { get { return _maxElementId; } }
        /// <summary>Part ids not to be given to new parts; null if none.</summary>
        public HashSet<int> HeldPartIds { get { return _heldPartIds; } set { _heldPartIds = value; } }
        /// <summary>The ids of the elements of each node, as of the last UpdateNodeIdElementIds.</summary>
        public Dictionary<int, int[]> NodeIdElementIds
        {
            get
            {
                if (_nodeIdElementIds == null) UpdateNodeIdElementIds();
                return _nodeIdElementIds;
            }
        }

        #endregion

        #region Constructors

        public FeMesh(MeshRepresentation representation)
        {
            _nodes = new Dictionary<int, FeNode>();
            _elements = new Dictionary<int, FeElement>();
            _parts = new OrderedDictionary<string, BasePart>("Parts", StringComparer.OrdinalIgnoreCase);
            _nodeSets = new OrderedDictionary<string, FeNodeSet>("Node sets", StringComparer.OrdinalIgnoreCase);
            _elementSets = new OrderedDictionary<string, FeElementSet>("Element sets", StringComparer.OrdinalIgnoreCase);
            _surfaces = new OrderedDictionary<string, FeSurface>("Surfaces", StringComparer.OrdinalIgnoreCase);
            _referencePoints = new OrderedDictionary<string, FeReferencePoint>("Reference points",
                                                                                StringComparer.OrdinalIgnoreCase);
            _coordinateSystems = new OrderedDictionary<string, CoordinateSystem>("Coordinate systems",
                                                                                 StringComparer.OrdinalIgnoreCase);
            _meshSetupItems = new OrderedDictionary<string, MeshSetupItem>("Mesh setup items", StringComparer.OrdinalIgnoreCase);
            _meshRepresentation = representation;
            _boundingBox = new BoundingBox();
            _maxNodeId = 0;
            _maxElementId = 0;
        }
        /// <summary>
        /// A mesh of the nodes and elements; its parts are the connected groups of elements of the same dimension,
        /// named partNamePrefix-1, partNamePrefix-2, ...
        /// </summary>
        public FeMesh(Dictionary<int, FeNode> nodes, Dictionary<int, FeElement> elements, MeshRepresentation representation,
                      string partNamePrefix = "Part")
            : this(representation)
        {
            _nodes = nodes;
            _elements = elements;
            UpdateMaxNodeAndElementIds();
            //
            int count = 1;
            foreach (int[] elementIds in GetConnectedElementGroups(_elements.Values))
            {
                AddPartFromElements(partNamePrefix + "-" + count++, elementIds);
            }
            ComputeBoundingBox();
        }

        #endregion

        #region Ids

        /// <summary>
        /// The geometry id of a vertex, edge, surface or part of a part: itemId * 100000 + typeId * 10000 + partId.
        /// </summary>
        public static int GetGeometryId(int itemId, int typeId, int partId)
        {
            return itemId * _itemIdFactor + typeId * _typeIdFactor + partId;
        }
        /// <summary>
        /// The item id, type id and part id of a geometry id.
        /// </summary>
        public static int[] GetItemTypePartIdsFromGeometryId(int geometryId)
        {
            int itemId = geometryId / _itemIdFactor;
            int typeId = (geometryId - itemId * _itemIdFactor) / _typeIdFactor;
            int partId = geometryId - itemId * _itemIdFactor - typeId * _typeIdFactor;
            return new int[] { itemId, typeId, partId };
        }
        public static int GetItemIdFromGeometryId(int geometryId)
        {
            return GetItemTypePartIdsFromGeometryId(geometryId)[0];
        }
        public static int GetTypeIdFromGeometryId(int geometryId)
        {
            return GetItemTypePartIdsFromGeometryId(geometryId)[1];
        }
        public static int GetPartIdFromGeometryId(int geometryId)
        {
            return GetItemTypePartIdsFromGeometryId(geometryId)[2];
        }
        /// <summary>
        /// A part is selected either by its bare part id or by a geometry id of the part type.
        /// </summary>
        public static bool IsPartGeometryId(int geometryId)
        {
            int[] itemTypePartIds = GetItemTypePartIdsFromGeometryId(geometryId);
            return itemTypePartIds[1] == (int)GeometryType.Part || (itemTypePartIds[0] == 0 && itemTypePartIds[1] == 0);
        }
        /// <summary>
        /// A key of a face or an edge of a part, unique over all parts: itemId * 10000 + partId.
        /// </summary>
        public static int GmshTopologyId(int itemId, int partId)
        {
            return itemId * _gmshItemIdFactor + partId;
        }
        public static int GetItemIdFromGmshTopologyId(int gmshTopologyId)
        {
            return gmshTopologyId / _gmshItemIdFactor;
        }
        public static int GetPartIdFromGmshTopologyId(int gmshTopologyId)
        {
            return gmshTopologyId % _gmshItemIdFactor;
        }

        #endregion

        #region Nodes and elements

        public void UpdateMaxNodeAndElementIds()
        {
            _maxNodeId = _nodes.Count > 0 ? _nodes.Keys.Max() : 0;
            _maxElementId = _elements.Count > 0 ? _elements.Keys.Max() : 0;
        }
        /// <summary>
        /// Collects the ids of the elements of each node.
        /// </summary>
        public void UpdateNodeIdElementIds()
        {
            Dictionary<int, List<int>> nodeIdElementIds = new Dictionary<int, List<int>>();
            foreach (FeElement element in _elements.Values)
            {
                foreach (int nodeId in element.NodeIds)
                {
                    if (!nodeIdElementIds.TryGetValue(nodeId, out List<int> elementIds))
                        nodeIdElementIds.Add(nodeId, elementIds = new List<int>());
                    elementIds.Add(element.Id);
                }
            }
            _nodeIdElementIds = nodeIdElementIds.ToDictionary(entry => entry.Key, entry => entry.Value.ToArray());
        }
        public void ComputeBoundingBox()
        {
            _boundingBox = new BoundingBox();
            foreach (FeNode node in _nodes.Values) _boundingBox.IncludeCoor(node.Coor);
        }
        public BoundingBox GetBoundingBox(IEnumerable<int> nodeIds)
        {
            BoundingBox box = new BoundingBox();
            foreach (int nodeId in nodeIds) box.IncludeCoor(_nodes[nodeId].Coor);
            return box;
        }
        public int[] GetNodeIdsFromElementIds(IEnumerable<int> elementIds)
        {
            HashSet<int> nodeIds = new HashSet<int>();
            foreach (int elementId in elementIds) nodeIds.UnionWith(_elements[elementId].NodeIds);
            return nodeIds.OrderBy(id => id).ToArray();
        }
        /// <summary>
        /// The ids of the elements using any of the nodes.
        /// </summary>
        public int[] GetElementIdsFromNodeIds(IEnumerable<int> nodeIds)
        {
            HashSet<int> nodeIdSet = new HashSet<int>(nodeIds);
            return _elements.Values.Where(element => element.NodeIds.Any(nodeIdSet.Contains))
                                   .Select(element => element.Id).OrderBy(id => id).ToArray();
        }
        public int[] GetNodeIdsFromPartNames(IEnumerable<string> partNames)
        {
            HashSet<int> nodeIds = new HashSet<int>();
            foreach (string partName in partNames) nodeIds.UnionWith(_parts[partName].NodeLabels);
            return nodeIds.OrderBy(id => id).ToArray();
        }
        public int[] GetElementIdsFromPartNames(IEnumerable<string> partNames)
        {
            HashSet<int> elementIds = new HashSet<int>();
            foreach (string partName in partNames) elementIds.UnionWith(_parts[partName].Labels);
            return elementIds.OrderBy(id => id).ToArray();
        }
        /// <summary>
        /// Renumbers the nodes consecutively from the first id, in the order of their ids, and updates the elements,
        /// parts, node sets and surfaces.
        /// </summary>
        public Dictionary<int, int> RenumberNodes(int firstId = 1)
        {
            Dictionary<int, int> oldIdNewId = new Dictionary<int, int>();
            int newId = firstId;
            foreach (int oldId in _nodes.Keys.OrderBy(id => id)) oldIdNewId.Add(oldId, newId++);
            RenumberNodes(oldIdNewId);
            return oldIdNewId;
        }
        public void RenumberNodes(Dictionary<int, int> oldIdNewId)
        {
            Func<int, int> map = id => oldIdNewId.TryGetValue(id, out int newId) ? newId : id;
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            foreach (FeNode node in _nodes.Values)
            {
                int id = map(node.Id);
                nodes.Add(id, new FeNode(id, node.X, node.Y, node.Z));
            }
            _nodes = nodes;
            foreach (FeElement element in _elements.Values)
            {
                for (int i = 0; i < element.NodeIds.Length; i++) element.NodeIds[i] = map(element.NodeIds[i]);
            }
            foreach (BasePart part in _parts.Values)
            {
                part.NodeLabels = part.NodeLabels.Select(map).ToArray();
                part.Visualization?.RenumberNodes(oldIdNewId);
            }
            foreach (FeNodeSet nodeSet in _nodeSets.Values) nodeSet.Labels = nodeSet.Labels.Select(map).ToArray();
            UpdateMaxNodeAndElementIds();
        }
        /// <summary>
        /// Merges the nodes closer than the tolerance into one node, the one with the smaller or the larger id, and
        /// replaces the merged nodes in the elements, parts and node sets. Returns the number of removed nodes.
        /// </summary>
        public int MergeCoincidentNodes(int[] nodeIds, double tolerance, NodesToKeepEnum nodesToKeep)
        {
            int[] ids = nodeIds.Where(_nodes.ContainsKey).Distinct()
                               .OrderBy(id => nodesToKeep == NodesToKeepEnum.SmallerID ? id : -id).ToArray();
            double cellSize = tolerance > 0 ? tolerance : 1e-12;
            Func<double, long> cell = value => (long)Math.Floor(value / cellSize);
            // The kept nodes in a grid of the tolerance size; each node is merged into the first kept node within reach
            Dictionary<(long, long, long), List<int>> cellKeptIds = new Dictionary<(long, long, long), List<int>>();
            Dictionary<int, int> mergedIdKeptId = new Dictionary<int, int>();
            foreach (int id in ids)
            {
                FeNode node = _nodes[id];
                long cx = cell(node.X), cy = cell(node.Y), cz = cell(node.Z);
                int keptId = -1;
                for (long i = cx - 1; i <= cx + 1 && keptId < 0; i++)
                    for (long j = cy - 1; j <= cy + 1 && keptId < 0; j++)
                        for (long k = cz - 1; k <= cz + 1 && keptId < 0; k++)
                        {
                            if (!cellKeptIds.TryGetValue((i, j, k), out List<int> keptIds)) continue;
                            foreach (int candidateId in keptIds)
                            {
                                if (_nodes[candidateId].GetDistance(node) <= tolerance)
                                {
                                    keptId = candidateId;
                                    break;
                                }
                            }
                        }
                if (keptId >= 0) mergedIdKeptId.Add(id, keptId);
                else
                {
                    if (!cellKeptIds.TryGetValue((cx, cy, cz), out List<int> keptIds))
                        cellKeptIds.Add((cx, cy, cz), keptIds = new List<int>());
                    keptIds.Add(id);
                }
            }
            if (mergedIdKeptId.Count == 0) return 0;
            //
            Func<int, int> map = id => mergedIdKeptId.TryGetValue(id, out int keptId) ? keptId : id;
            foreach (int id in mergedIdKeptId.Keys) _nodes.Remove(id);
            foreach (FeElement element in _elements.Values)
            {
                for (int i = 0; i < element.NodeIds.Length; i++) element.NodeIds[i] = map(element.NodeIds[i]);
            }
            foreach (BasePart part in _parts.Values)
            {
                part.NodeLabels = part.NodeLabels.Select(map).Distinct().OrderBy(id => id).ToArray();
                part.Visualization?.RenumberNodes(mergedIdKeptId);
            }
            foreach (FeNodeSet nodeSet in _nodeSets.Values)
                nodeSet.Labels = nodeSet.Labels.Select(map).Distinct().OrderBy(id => id).ToArray();
            UpdateMaxNodeAndElementIds();
            return mergedIdKeptId.Count;
        }
        /// <summary>
        /// Renumbers the elements consecutively from the first id, in the order of their ids, and updates the parts and
        /// element sets.
        /// </summary>
        public Dictionary<int, int> RenumberElements(int firstId = 1)
        {
            Dictionary<int, int> oldIdNewId = new Dictionary<int, int>();
            int newId = firstId;
            foreach (int oldId in _elements.Keys.OrderBy(id => id)) oldIdNewId.Add(oldId, newId++);
            RenumberElements(oldIdNewId);
            return oldIdNewId;
        }
        public void RenumberElements(Dictionary<int, int> oldIdNewId)
        {
            Func<int, int> map = id => oldIdNewId.TryGetValue(id, out int newId) ? newId : id;
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            foreach (FeElement element in _elements.Values)
            {
                element.Id = map(element.Id);
                elements.Add(element.Id, element);
            }
            _elements = elements;
            foreach (BasePart part in _parts.Values)
            {
                part.Labels = part.Labels.Select(map).ToArray();
                part.Visualization?.RenumberElements(oldIdNewId);
            }
            foreach (FeElementSet elementSet in _elementSets.Values)
            {
                if (!elementSet.CreatedFromParts) elementSet.Labels = elementSet.Labels.Select(map).ToArray();
            }
            foreach (FeSurface surface in _surfaces.Values)
            {
                if (surface.FaceIds != null)
                    surface.FaceIds = surface.FaceIds.Select(faceId => FeSurface.GetFaceId(
                        map(FeSurface.GetElementIdFromFaceId(faceId)), FeSurface.GetFaceNameFromFaceId(faceId))).ToArray();
            }
            UpdateMaxNodeAndElementIds();
        }
        /// <summary>
        /// The node ids of an element face, the corner nodes first.
        /// </summary>
        public int[] GetElementFaceNodeIds(int elementId, FeFaceName faceName)
        {
            return _elements[elementId].GetNodeIdsFromFaceName(faceName);
        }
        /// <summary>
        /// The node ids of the element face given by its face id (see FeSurface.GetFaceId).
        /// </summary>
        public int[] GetCellFromFaceId(int faceId, out ElementFaceType elementFaceType, out FeElement element)
        {
            element = _elements[FeSurface.GetElementIdFromFaceId(faceId)];
            elementFaceType = ElementFaceType.Face;
            return element.GetNodeIdsFromFaceName(FeSurface.GetFaceNameFromFaceId(faceId));
        }
        /// <summary>
        /// The unit normal of a cell given by its node ids, the corners first.
        /// </summary>
        public FeNode ComputeNormalFromFaceCellIndices(int[] cell)
        {
            GetCellAreaAndNormal(cell, out double[] normal);
            return new FeNode(0, normal);
        }
        /// <summary>
        /// The largest node id of the nodes and of the reference and rotational nodes of the reference points.
        /// </summary>
        public int GetMaxNodeIdWithReferencePoints()
        {
            int maxId = _nodes.Count > 0 ? _nodes.Keys.Max() : 0;
            foreach (FeReferencePoint referencePoint in _referencePoints.Values)
                maxId = Math.Max(maxId, Math.Max(referencePoint.RefNodeId, referencePoint.RotNodeId));
            return maxId;
        }
        /// <summary>
        /// Throws if a node id of the reference point is a node of the mesh or of another reference point; the
        /// reference point of the name to replace is not counted.
        /// </summary>
        public void CheckReferencePointNodeIds(FeReferencePoint referencePoint, string referencePointToReplaceName)
        {
            foreach (int nodeId in new int[] { referencePoint.RefNodeId, referencePoint.RotNodeId })
            {
                if (_nodes.ContainsKey(nodeId))
                    throw new CaeException("The node id " + nodeId + " of the reference point '" + referencePoint.Name +
                                           "' is already used by a node of the mesh.");
                foreach (FeReferencePoint other in _referencePoints.Values)
                {
                    if (other == referencePoint || string.Equals(other.Name, referencePointToReplaceName,
                                                                  StringComparison.OrdinalIgnoreCase)) continue;
                    if (other.RefNodeId == nodeId || other.RotNodeId == nodeId)
                        throw new CaeException("The node id " + nodeId + " of the reference point '" + referencePoint.Name +
                                               "' is already used by the reference point '" + other.Name + "'.");
                }
            }
        }
        /// <summary>
        /// The faces of the elements that no other element of the group shares: for solid elements the outer faces,
        /// for shell elements the elements themselves. The key is the element face id (see FeSurface.GetFaceId).
        /// </summary>
        public Dictionary<int, int[]> GetFreeFaces(IEnumerable<int> elementIds)
        {
            Dictionary<int, int[]> faceIdNodeIds = new Dictionary<int, int[]>();
            Dictionary<string, int> keyFaceId = new Dictionary<string, int>();
            HashSet<string> sharedKeys = new HashSet<string>();
            foreach (int elementId in elementIds)
            {
                FeElement element = _elements[elementId];
                if (element is FeElement2D)
                {
                    faceIdNodeIds.Add(FeSurface.GetFaceId(elementId, FeFaceName.S2), element.GetNodeIdsFromFaceName(FeFaceName.S2));
                }
                else if (element is FeElement3D)
                {
                    for (int i = 0; i < element.NumOfFaces; i++)
                    {
                        int[] nodeIds = element.GetNodeIdsFromFaceName((FeFaceName)i);
                        int numOfCorners = nodeIds.Length == 6 || nodeIds.Length == 3 ? 3 : 4;
                        string key = string.Join(" ", nodeIds.Take(numOfCorners).OrderBy(id => id));
                        if (keyFaceId.ContainsKey(key)) sharedKeys.Add(key);
                        else
                        {
                            int faceId = FeSurface.GetFaceId(elementId, (FeFaceName)i);
                            keyFaceId.Add(key, faceId);
                            faceIdNodeIds.Add(faceId, nodeIds);
                        }
                    }
                }
            }
            foreach (string key in sharedKeys) faceIdNodeIds.Remove(keyFaceId[key]);
            return faceIdNodeIds;
        }
        /// <summary>
        /// The edges used by a single cell of the surface cells (the open boundary of a surface).
        /// </summary>
        public static int[][] GetFreeEdges(IEnumerable<int[]> cells)
        {
            Dictionary<(int, int), int[]> keyEdgeCell = new Dictionary<(int, int), int[]>();
            Dictionary<(int, int), int> keyCount = new Dictionary<(int, int), int>();
            foreach (int[] cell in cells)
            {
                foreach (int[] edgeCell in GetVisualizationEdgeCells(cell, ElementFaceType.Face))
                {
                    var key = VisualizationData.GetEdgeKey(edgeCell[0], edgeCell[1]);
                    keyCount.TryGetValue(key, out int count);
                    keyCount[key] = count + 1;
                    if (count == 0) keyEdgeCell.Add(key, edgeCell);
                }
            }
            return keyCount.Where(entry => entry.Value == 1).Select(entry => keyEdgeCell[entry.Key]).ToArray();
        }
        /// <summary>
        /// The edge cells of a surface cell (start, end and the mid node of parabolic cells) or, for an edge cell,
        /// the cell itself.
        /// </summary>
        public static int[][] GetVisualizationEdgeCells(int[] cell, ElementFaceType elementFaceType)
        {
            if (elementFaceType == ElementFaceType.Edge) return new int[][] { cell.ToArray() };
            //
            int numOfCorners = cell.Length == 3 || cell.Length == 6 ? 3 : 4;
            bool parabolic = cell.Length > numOfCorners;
            int[][] edgeCells = new int[numOfCorners][];
            for (int i = 0; i < numOfCorners; i++)
            {
                if (parabolic) edgeCells[i] = new int[] { cell[i], cell[(i + 1) % numOfCorners], cell[numOfCorners + i] };
                else edgeCells[i] = new int[] { cell[i], cell[(i + 1) % numOfCorners] };
            }
            return edgeCells;
        }

        #endregion

        #region Parts

        public BasePart GetPartFromId(int partId)
        {
            foreach (BasePart part in _parts.Values)
            {
                if (part.PartId == partId) return part;
            }
            return null;
        }
        public BasePart GetPartFromGeometryId(int geometryId)
        {
            return GetPartFromId(GetPartIdFromGeometryId(geometryId));
        }
        /// <summary>
        /// The parts that are meshed for the given parts: a sub-part of a compound part is meshed with its compound.
        /// </summary>
        public string[] GetMeshablePartNames(string[] partNames)
        {
            List<string> names = new List<string>();
            foreach (string partName in partNames)
            {
                string name = partName;
                foreach (BasePart part in _parts.Values)
                {
                    if (part is CompoundGeometryPart compound && compound.SubPartNames != null &&
                        compound.SubPartNames.Contains(partName, StringComparer.OrdinalIgnoreCase))
                    {
                        name = compound.Name;
                        break;
                    }
                }
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase)) names.Add(name);
            }
            return names.ToArray();
        }
        public string[] GetAllCADPartNames()
        {
            return _parts.Values.Where(part => part.IsCADPart).Select(part => part.Name).ToArray();
        }
        /// <summary>
        /// The id after the largest id of the parts and of the held part ids.
        /// </summary>
        public int GetNextPartId()
        {
            int maxId = _parts.Count == 0 ? 0 : _parts.Values.Max(part => part.PartId);
            if (_heldPartIds != null && _heldPartIds.Count > 0) maxId = Math.Max(maxId, _heldPartIds.Max());
            return maxId + 1;
        }
        /// <summary>
        /// Adds a part of the elements: a mesh, geometry or result part as the mesh represents; sets the part id of the
        /// elements and computes the visualization of the part. A geometry part of a closed surface is a solid.
        /// </summary>
        public BasePart AddPartFromElements(string name, int[] elementIds)
        {
            int partId = GetNextPartId();
            int[] nodeIds = GetNodeIdsFromElementIds(elementIds);
            Type[] elementTypes = elementIds.Select(id => _elements[id].GetType()).Distinct().ToArray();
            BasePart part;
            if (_meshRepresentation == MeshRepresentation.Geometry)
                part = new GeometryPart(name, partId, nodeIds, elementIds.ToArray(), elementTypes);
            else if (_meshRepresentation == MeshRepresentation.Results)
                part = new ResultPart(name, partId, nodeIds, elementIds.ToArray(), elementTypes);
            else
                part = new MeshPart(name, partId, nodeIds, elementIds.ToArray(), elementTypes);
            foreach (int elementId in elementIds) _elements[elementId].PartId = partId;
            // A closed surface of a geometry is the boundary of a solid
            if (_meshRepresentation == MeshRepresentation.Geometry && part.PartType == PartType.Shell &&
                GetFreeEdges(elementIds.Select(id => _elements[id].NodeIds)).Length == 0) part.PartType = PartType.Solid;
            _parts.Add(name, part);
            UpdatePartVisualization(part);
            return part;
        }
        /// <summary>
        /// Moves the elements of each element set out of their parts into a new part named From_setName. The parts
        /// left without elements are removed.
        /// </summary>
        public void CreatePartsFromElementSets(string[] elementSetNames, out BasePart[] modifiedParts, out BasePart[] newParts)
        {
            List<BasePart> newPartList = new List<BasePart>();
            HashSet<int> modifiedPartIds = new HashSet<int>();
            foreach (string elementSetName in elementSetNames)
            {
                int[] elementIds = _elementSets[elementSetName].Labels.Where(_elements.ContainsKey).ToArray();
                if (elementIds.Length == 0) continue;
                foreach (int elementId in elementIds) modifiedPartIds.Add(_elements[elementId].PartId);
                //
                string name = GetNewName(_parts.Keys, "From_" + elementSetName);
                BasePart newPart = AddPartFromElements(name, elementIds);
                newPartList.Add(newPart);
                //
                HashSet<int> movedIds = new HashSet<int>(elementIds);
                foreach (BasePart part in _parts.Values.ToArray())
                {
                    if (part == newPart || !modifiedPartIds.Contains(part.PartId)) continue;
                    int[] remaining = part.Labels.Where(id => !movedIds.Contains(id)).ToArray();
                    if (remaining.Length == part.Labels.Length) continue;
                    if (remaining.Length == 0) _parts.Remove(part.Name);
                    else UpdatePartElements(part, remaining);
                }
            }
            modifiedParts = _parts.Values.Where(part => modifiedPartIds.Contains(part.PartId) &&
                                                        !newPartList.Contains(part)).ToArray();
            newParts = newPartList.ToArray();
        }
        /// <summary>
        /// Sets the elements of the part and recomputes its nodes, element types and visualization.
        /// </summary>
        public void UpdatePartElements(BasePart part, int[] elementIds)
        {
            part.Labels = elementIds;
            part.NodeLabels = GetNodeIdsFromElementIds(elementIds);
            part.ElementTypes = elementIds.Select(id => _elements[id].GetType()).Distinct().ToArray();
            UpdatePartVisualization(part);
        }
        /// <summary>
        /// Merges the parts into the first one, which keeps its name and id; the others are removed.
        /// </summary>
        public BasePart MergeParts(string[] partNames)
        {
            BasePart[] parts = partNames.Select(name => _parts[name]).ToArray();
            BasePart merged = parts[0];
            int[] elementIds = parts.SelectMany(part => part.Labels).Distinct().OrderBy(id => id).ToArray();
            foreach (BasePart part in parts.Skip(1)) _parts.Remove(part.Name);
            foreach (int elementId in elementIds) _elements[elementId].PartId = merged.PartId;
            UpdatePartElements(merged, elementIds);
            return merged;
        }
        /// <summary>
        /// Removes the parts with their elements and the nodes no other part uses.
        /// </summary>
        public void RemoveParts(string[] partNames, out string[] removedPartNames)
        {
            List<string> removed = new List<string>();
            foreach (string partName in partNames)
            {
                if (!_parts.TryGetValue(partName, out BasePart part)) continue;
                foreach (int elementId in part.Labels) _elements.Remove(elementId);
                _parts.Remove(partName);
                removed.Add(partName);
            }
            HashSet<int> usedNodeIds = new HashSet<int>();
            foreach (BasePart part in _parts.Values) usedNodeIds.UnionWith(part.NodeLabels);
            foreach (int nodeId in _nodes.Keys.ToArray())
            {
                if (!usedNodeIds.Contains(nodeId)) _nodes.Remove(nodeId);
            }
            removedPartNames = removed.ToArray();
            UpdateMaxNodeAndElementIds();
            ComputeBoundingBox();
        }
        public void ChangePartId(string partName, int newPartId)
        {
            BasePart part = _parts[partName];
            int oldPartId = part.PartId;
            if (oldPartId == newPartId) return;
            BasePart other = GetPartFromId(newPartId);
            if (other != null)
            {
                // Swap the ids
                other.PartId = oldPartId;
                foreach (int elementId in other.Labels) _elements[elementId].PartId = oldPartId;
            }
            part.PartId = newPartId;
            foreach (int elementId in part.Labels) _elements[elementId].PartId = newPartId;
        }
        /// <summary>
        /// Adds the nodes, elements and parts of the mesh, renumbered after the present ones; parts of the same
        /// name are renamed. Returns the names of the added parts.
        /// </summary>
        public string[] AddMesh(FeMesh mesh)
        {
            UpdateMaxNodeAndElementIds();
            Dictionary<int, int> nodeMap = new Dictionary<int, int>();
            int nodeId = _maxNodeId;
            foreach (int oldId in mesh.Nodes.Keys.OrderBy(id => id))
            {
                nodeMap.Add(oldId, ++nodeId);
                FeNode node = mesh.Nodes[oldId];
                _nodes.Add(nodeId, new FeNode(nodeId, node.X, node.Y, node.Z));
            }
            Dictionary<int, int> elementMap = new Dictionary<int, int>();
            int elementId = _maxElementId;
            foreach (int oldId in mesh.Elements.Keys.OrderBy(id => id))
            {
                elementMap.Add(oldId, ++elementId);
                FeElement element = mesh.Elements[oldId].DeepCopy();
                element.Id = elementId;
                element.NodeIds = element.NodeIds.Select(id => nodeMap[id]).ToArray();
                _elements.Add(elementId, element);
            }
            List<string> addedPartNames = new List<string>();
            foreach (BasePart meshPart in mesh.Parts.Values)
            {
                BasePart part = meshPart.DeepCopy();
                part.Name = GetNewName(_parts.Keys, part.Name);
                part.PartId = GetNextPartId();
                part.NodeLabels = part.NodeLabels.Select(id => nodeMap[id]).ToArray();
                part.Labels = part.Labels.Select(id => elementMap[id]).ToArray();
                part.Visualization?.RenumberNodes(nodeMap);
                part.Visualization?.RenumberElements(elementMap);
                foreach (int id in part.Labels) _elements[id].PartId = part.PartId;
                _parts.Add(part.Name, part);
                addedPartNames.Add(part.Name);
            }
            UpdateMaxNodeAndElementIds();
            ComputeBoundingBox();
            return addedPartNames.ToArray();
        }
        private static string GetNewName(IEnumerable<string> existingNames, string name)
        {
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            if (!names.Contains(name)) return name;
            int count = 1;
            while (names.Contains(name + "-" + count)) count++;
            return name + "-" + count;
        }
        /// <summary>
        /// Groups the elements connected through shared nodes; solid, shell and wire elements form separate groups.
        /// </summary>
        private static List<int[]> GetConnectedElementGroups(IEnumerable<FeElement> elements)
        {
            List<int[]> groups = new List<int[]>();
            foreach (var dimensionGroup in elements.GroupBy(element => element.Dimension).OrderByDescending(group => group.Key))
            {
                FeElement[] groupElements = dimensionGroup.OrderBy(element => element.Id).ToArray();
                Dictionary<int, int> parent = new Dictionary<int, int>();
                Func<int, int> find = null;
                find = id =>
                {
                    while (parent[id] != id)
                    {
                        parent[id] = parent[parent[id]];
                        id = parent[id];
                    }
                    return id;
                };
                Dictionary<int, int> nodeIdElementId = new Dictionary<int, int>();
                foreach (FeElement element in groupElements)
                {
                    parent[element.Id] = element.Id;
                    foreach (int nodeId in element.NodeIds)
                    {
                        if (nodeIdElementId.TryGetValue(nodeId, out int otherId))
                        {
                            int root1 = find(element.Id);
                            int root2 = find(otherId);
                            if (root1 != root2) parent[Math.Max(root1, root2)] = Math.Min(root1, root2);
                        }
                        else nodeIdElementId.Add(nodeId, element.Id);
                    }
                }
                foreach (var group in groupElements.GroupBy(element => find(element.Id)).OrderBy(group => group.Key))
                {
                    groups.Add(group.Select(element => element.Id).ToArray());
                }
            }
            return groups;
        }

        #endregion

        #region Node sets

        /// <summary>
        /// Sets the center of gravity of the node set: the mean of the coordinates of its nodes.
        /// </summary>
        public void UpdateNodeSetCenterOfGravity(FeNodeSet nodeSet)
        {
            int[] nodeIds = nodeSet.Labels.Where(_nodes.ContainsKey).ToArray();
            if (nodeIds.Length == 0)
            {
                nodeSet.CenterOfGravity = new double[0];
                return;
            }
            double[] center = new double[3];
            foreach (int nodeId in nodeIds)
            {
                FeNode node = _nodes[nodeId];
                center[0] += node.X / nodeIds.Length;
                center[1] += node.Y / nodeIds.Length;
                center[2] += node.Z / nodeIds.Length;
            }
            nodeSet.CenterOfGravity = center;
        }

        #endregion

        #region Surfaces

        /// <summary>
        /// Sets the face ids and the area of an element surface from its element sets of each face name (S1, S2, ...),
        /// or from the node set of a surface created from a node set: its element faces are the free faces all of
        /// whose nodes are in the node set.
        /// </summary>
        public void UpdateSurface(FeSurface surface)
        {
            if (surface.CreatedFrom == FeSurfaceCreatedFrom.NodeSet && surface.CreatedFromNodeSetName != null)
            {
                surface.NodeSetName = surface.CreatedFromNodeSetName;
                if (surface.Type == FeSurfaceType.Element)
                {
                    HashSet<int> nodeIds = _nodeSets.TryGetValue(surface.CreatedFromNodeSetName, out FeNodeSet nodeSet) ?
                                           new HashSet<int>(nodeSet.Labels) : new HashSet<int>();
                    surface.FaceIds = GetFreeFaces(GetElementIdsFromNodeIds(nodeIds))
                                      .Where(entry => entry.Value.All(nodeIds.Contains))
                                      .Select(entry => entry.Key).OrderBy(id => id).ToArray();
                }
            }
            if (surface.ElementFaces.Count > 0)
            {
                List<int> faceIds = new List<int>();
                foreach (var entry in surface.ElementFaces)
                {
                    if (!_elementSets.TryGetValue(entry.Value, out FeElementSet elementSet)) continue;
                    IEnumerable<int> elementIds = elementSet.CreatedFromParts ?
                        elementSet.Labels.SelectMany(partId => GetPartFromId(partId).Labels) : elementSet.Labels;
                    foreach (int elementId in elementIds) faceIds.Add(FeSurface.GetFaceId(elementId, entry.Key));
                }
                surface.FaceIds = faceIds.Distinct().OrderBy(id => id).ToArray();
            }
            double area = 0;
            if (surface.FaceIds != null)
            {
                // The faces of removed elements leave the surface invalid (Controller.CheckAndUpdateModelValidity)
                foreach (int faceId in surface.FaceIds.Where(id => _elements.ContainsKey(FeSurface.GetElementIdFromFaceId(id))))
                    area += GetCellAreaAndNormal(GetElementFaceNodeIds(FeSurface.GetElementIdFromFaceId(faceId),
                                                                       FeSurface.GetFaceNameFromFaceId(faceId)), out _);
            }
            surface.Area = area;
        }
        /// <summary>
        /// The node ids of the faces of a surface or of its node set.
        /// </summary>
        public int[] GetSurfaceNodeIds(FeSurface surface)
        {
            if (surface.FaceIds != null && surface.FaceIds.Length > 0)
            {
                HashSet<int> nodeIds = new HashSet<int>();
                foreach (int faceId in surface.FaceIds)
                    nodeIds.UnionWith(GetElementFaceNodeIds(FeSurface.GetElementIdFromFaceId(faceId),
                                                            FeSurface.GetFaceNameFromFaceId(faceId)));
                return nodeIds.OrderBy(id => id).ToArray();
            }
            if (surface.NodeSetName != null && _nodeSets.TryGetValue(surface.NodeSetName, out FeNodeSet nodeSet))
                return nodeSet.Labels.ToArray();
            return new int[0];
        }

        #endregion

        #region Coordinate systems

        /// <summary>
        /// Computes the points of the coordinate system given on nodes: on a node or between two nodes.
        /// </summary>
        public void UpdateCoordinateSystem(CoordinateSystem coordinateSystem)
        {
            UpdateCoordinateSystemPoint(coordinateSystem, 1, coordinateSystem.CenterCreatedFrom, coordinateSystem.CenterCreationIds);
            UpdateCoordinateSystemPoint(coordinateSystem, 2, coordinateSystem.PointXCreatedFrom, coordinateSystem.PointXCreationIds);
            UpdateCoordinateSystemPoint(coordinateSystem, 3, coordinateSystem.PointXYCreatedFrom, coordinateSystem.PointXYCreationIds);
        }
        private void UpdateCoordinateSystemPoint(CoordinateSystem coordinateSystem, int point, CsPointCreatedFromEnum createdFrom,
                                                 int[] nodeIds)
        {
            if (nodeIds == null) return;
            int count = createdFrom == CsPointCreatedFromEnum.OnPoint ? 1 :
                        createdFrom == CsPointCreatedFromEnum.BetweenTwoPoints ? 2 : 0;
            if (count == 0 || nodeIds.Length < count || !nodeIds.Take(count).All(_nodes.ContainsKey)) return;
            double[] coor = new double[3];
            for (int i = 0; i < count; i++)
            {
                double[] nodeCoor = _nodes[nodeIds[i]].Coor;
                for (int j = 0; j < 3; j++) coor[j] += nodeCoor[j] / count;
            }
            coordinateSystem.SetPoint(point, coor);
        }

        #endregion

        #region Reference points

        /// <summary>
        /// Computes the coordinates of a reference point given on nodes: on a node, between two nodes, at the center of
        /// the circle through three nodes, or at the center of gravity or of the bounding box of its region (a node set,
        /// a surface or selected nodes). The center of gravity of an element surface is that of its face areas.
        /// </summary>
        public void UpdateReferencePoint(FeReferencePoint referencePoint)
        {
            double[] coor = null;
            int[] nodeIds = referencePoint.CreationIds;
            switch (referencePoint.CreatedFrom)
            {
                case FeReferencePointCreatedFrom.OnPoint:
                case FeReferencePointCreatedFrom.BetweenTwoPoints:
                    int count = referencePoint.CreatedFrom == FeReferencePointCreatedFrom.OnPoint ? 1 : 2;
                    if (nodeIds != null && nodeIds.Length >= count && nodeIds.Take(count).All(_nodes.ContainsKey))
                        coor = GetMean(nodeIds.Take(count).Select(id => _nodes[id].Coor));
                    break;
                case FeReferencePointCreatedFrom.CircleCenter:
                    if (nodeIds != null && nodeIds.Length >= 3 && nodeIds.Take(3).All(_nodes.ContainsKey))
                        coor = GetCircleCenter(_nodes[nodeIds[0]].Coor, _nodes[nodeIds[1]].Coor, _nodes[nodeIds[2]].Coor);
                    break;
                case FeReferencePointCreatedFrom.CenterOfGravity:
                case FeReferencePointCreatedFrom.BoundingBoxCenter:
                    FeSurface surface = null;
                    if (referencePoint.RegionType == RegionTypeEnum.NodeSetName && referencePoint.RegionName != null &&
                        _nodeSets.TryGetValue(referencePoint.RegionName, out FeNodeSet nodeSet)) nodeIds = nodeSet.Labels;
                    else if (referencePoint.RegionType == RegionTypeEnum.SurfaceName && referencePoint.RegionName != null &&
                             _surfaces.TryGetValue(referencePoint.RegionName, out surface)) nodeIds = GetSurfaceNodeIds(surface);
                    else if (referencePoint.RegionType != RegionTypeEnum.Selection) nodeIds = null;
                    if (nodeIds == null) break;
                    nodeIds = nodeIds.Where(_nodes.ContainsKey).ToArray();
                    if (nodeIds.Length == 0) break;
                    if (referencePoint.CreatedFrom == FeReferencePointCreatedFrom.BoundingBoxCenter)
                    {
                        BoundingBox box = GetBoundingBox(nodeIds);
                        coor = new double[] { (box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2 };
                    }
                    else if (surface != null && surface.FaceIds != null && surface.FaceIds.Length > 0)
                        coor = GetSurfaceCenterOfGravity(surface);
                    else coor = GetMean(nodeIds.Select(id => _nodes[id].Coor));
                    break;
            }
            if (coor == null) return;
            referencePoint.X.SetEquationFromValue(coor[0], false);
            referencePoint.Y.SetEquationFromValue(coor[1], false);
            referencePoint.Z.SetEquationFromValue(coor[2], false);
        }
        private static double[] GetMean(IEnumerable<double[]> coors)
        {
            double[] mean = new double[3];
            int count = 0;
            foreach (double[] coor in coors)
            {
                for (int i = 0; i < 3; i++) mean[i] += coor[i];
                count++;
            }
            for (int i = 0; i < 3; i++) mean[i] /= count;
            return mean;
        }
        // The centers of the faces weighted by their areas
        private double[] GetSurfaceCenterOfGravity(FeSurface surface)
        {
            double[] center = new double[3];
            double area = 0;
            foreach (int faceId in surface.FaceIds)
            {
                int[] faceNodeIds = GetElementFaceNodeIds(FeSurface.GetElementIdFromFaceId(faceId),
                                                          FeSurface.GetFaceNameFromFaceId(faceId));
                double faceArea = GetCellAreaAndNormal(faceNodeIds, out _);
                double[] faceCenter = GetMean(faceNodeIds.Select(id => _nodes[id].Coor));
                for (int i = 0; i < 3; i++) center[i] += faceArea * faceCenter[i];
                area += faceArea;
            }
            if (area == 0) return GetMean(GetSurfaceNodeIds(surface).Select(id => _nodes[id].Coor));
            for (int i = 0; i < 3; i++) center[i] /= area;
            return center;
        }
        // The center of the circle through three points: c = a + (|u|^2 (v x w) + |v|^2 (w x u)) / (2 |w|^2) with
        // u = b - a, v = c - a, w = u x v
        private static double[] GetCircleCenter(double[] a, double[] b, double[] c)
        {
            double[] u = new double[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double[] v = new double[] { c[0] - a[0], c[1] - a[1], c[2] - a[2] };
            double[] w = Cross(u, v);
            double w2 = Dot(w, w);
            if (w2 == 0) return null;
            double[] vw = Cross(v, w);
            double[] wu = Cross(w, u);
            double u2 = Dot(u, u);
            double v2 = Dot(v, v);
            return new double[] { a[0] + (u2 * vw[0] + v2 * wu[0]) / (2 * w2), a[1] + (u2 * vw[1] + v2 * wu[1]) / (2 * w2),
                                  a[2] + (u2 * vw[2] + v2 * wu[2]) / (2 * w2) };
        }
        #endregion

        #region Geometry ids

        /// <summary>
        /// The nodes and edge cells of the model edges of the part: the distinct node ids with their coordinates, the
        /// node ids of each edge cell and the edge id of each edge cell.
        /// </summary>
        public void GetNodesAndCellsForModelEdges(BasePart part, out int[] nodeIds, out double[][] nodeCoors,
                                                  out int[][] edgeCells, out int[] edgeCellEdgeIds)
        {
            VisualizationData visualization = part.Visualization;
            List<int[]> cells = new List<int[]>();
            List<int> cellEdgeIds = new List<int>();
            for (int edgeId = 0; edgeId < visualization.EdgeCount; edgeId++)
            {
                foreach (int edgeCellId in visualization.EdgeCellIdsByEdge[edgeId])
                {
                    cells.Add(visualization.EdgeCells[edgeCellId].ToArray());
                    cellEdgeIds.Add(edgeId);
                }
            }
            nodeIds = cells.SelectMany(cell => cell).Distinct().OrderBy(id => id).ToArray();
            nodeCoors = nodeIds.Select(id => _nodes[id].Coor).ToArray();
            edgeCells = cells.ToArray();
            edgeCellEdgeIds = cellEdgeIds.ToArray();
        }

        /// <summary>
        /// The items of the geometry ids: node ids, element ids, element face ids (see FeSurface.GetFaceId) or part ids
        /// as the select item asks; for the other select items the geometry ids themselves. With onlyVisibleParts
        /// the geometry of hidden parts is skipped.
        /// </summary>
        public int[] GetIdsFromGeometryIds(int[] geometryIds, vtkSelectItem selectItem, bool onlyVisibleParts)
        {
            HashSet<int> ids = new HashSet<int>();
            foreach (int geometryId in geometryIds)
            {
                BasePart part = GetPartFromGeometryId(geometryId);
                if (part == null || (onlyVisibleParts && !part.Visible)) continue;
                int[] itemTypePartIds = GetItemTypePartIdsFromGeometryId(geometryId);
                bool isPart = IsPartGeometryId(geometryId);
                GeometryType type = (GeometryType)itemTypePartIds[1];
                VisualizationData visualization = part.Visualization;
                switch (selectItem)
                {
                    case vtkSelectItem.Node:
                        ids.UnionWith(GetNodeIdsFromGeometryId(geometryId));
                        break;
                    case vtkSelectItem.Element:
                        if (isPart) ids.UnionWith(part.Labels);
                        else if (type.IsSurface())
                        {
                            foreach (int cellId in visualization.CellIdsByFace[itemTypePartIds[0]])
                                ids.Add(visualization.CellIds[cellId]);
                        }
                        else
                        {
                            // The elements holding a vertex or an edge cell
                            List<int[]> nodeGroups = new List<int[]>();
                            if (type == GeometryType.Vertex)
                            {
                                nodeGroups.Add(new int[] { visualization.VertexNodeIds[itemTypePartIds[0]] });
                            }
                            else
                            {
                                foreach (int edgeCellId in visualization.EdgeCellIdsByEdge[itemTypePartIds[0]])
                                    nodeGroups.Add(visualization.EdgeCells[edgeCellId].Take(2).ToArray());
                            }
                            foreach (int elementId in part.Labels)
                            {
                                int[] nodeIds = _elements[elementId].NodeIds;
                                if (nodeGroups.Any(group => group.All(nodeIds.Contains))) ids.Add(elementId);
                            }
                        }
                        break;
                    case vtkSelectItem.Surface:
                        IEnumerable<int> cellIds = isPart ? Enumerable.Range(0, visualization.Cells.Length) :
                                                   type.IsSurface() ? visualization.CellIdsByFace[itemTypePartIds[0]] :
                                                   Enumerable.Empty<int>();
                        foreach (int cellId in cellIds) ids.Add(GetCellFaceId(visualization, cellId));
                        break;
                    case vtkSelectItem.Part:
                        ids.Add(part.PartId);
                        break;
                    default:
                        ids.Add(geometryId);
                        break;
                }
            }
            return ids.OrderBy(id => id).ToArray();
        }
        /// <summary>
        /// The element face ids (see FeSurface.GetFaceId) of the visualization cells of the parts: of all parts or only
        /// of the visible and/or the active ones.
        /// </summary>
        public int[] GetActiveVisualizationFaceIds(bool onlyVisibleParts, bool onlyActiveParts)
        {
            List<int> faceIds = new List<int>();
            foreach (BasePart part in _parts.Values)
            {
                if ((onlyVisibleParts && !part.Visible) || (onlyActiveParts && !part.Active)) continue;
                for (int cellId = 0; cellId < part.Visualization.Cells.Length; cellId++)
                    faceIds.Add(GetCellFaceId(part.Visualization, cellId));
            }
            return faceIds.ToArray();
        }
        /// <summary>
        /// The names of the parts of the geometry ids.
        /// </summary>
        public string[] GetPartNamesFromGeometryIds(int[] geometryIds)
        {
            return geometryIds.Select(GetPartFromGeometryId).Where(part => part != null).Select(part => part.Name)
                              .Distinct().ToArray();
        }
        /// <summary>
        /// The element face id (see FeSurface.GetFaceId) of a visualization cell.
        /// </summary>
        public int GetCellFaceId(VisualizationData visualization, int cellId)
        {
            int[] cell = visualization.Cells[cellId];
            FeElement element = _elements[visualization.CellIds[cellId]];
            HashSet<int> cellNodeIds = new HashSet<int>(cell);
            for (int i = 0; i < element.NumOfFaces; i++)
            {
                int[] faceNodeIds = element.GetNodeIdsFromFaceName((FeFaceName)i);
                if (faceNodeIds.Length == cell.Length && faceNodeIds.All(cellNodeIds.Contains))
                {
                    // The S2 face of a shell element is the element itself
                    if (element is FeElement2D) return FeSurface.GetFaceId(element.Id, FeFaceName.S2);
                    return FeSurface.GetFaceId(element.Id, (FeFaceName)i);
                }
            }
            return -1;
        }
        /// <summary>
        /// The node ids of a vertex, an edge, a surface or a part given by a geometry id.
        /// </summary>
        public int[] GetNodeIdsFromGeometryId(int geometryId)
        {
            int[] itemTypePartIds = GetItemTypePartIdsFromGeometryId(geometryId);
            BasePart part = GetPartFromId(itemTypePartIds[2]);
            if (part == null) return new int[0];
            if (IsPartGeometryId(geometryId)) return part.NodeLabels.ToArray();
            VisualizationData visualization = part.Visualization;
            switch ((GeometryType)itemTypePartIds[1])
            {
                case GeometryType.Vertex:
                    return new int[] { visualization.VertexNodeIds[itemTypePartIds[0]] };
                case GeometryType.Edge:
                    return visualization.GetNodeIdsForEdgeId(itemTypePartIds[0]).ToArray();
                default:
                    return visualization.GetNodeIdsForFaceId(itemTypePartIds[0]);
            }
        }

        #endregion
    }
}

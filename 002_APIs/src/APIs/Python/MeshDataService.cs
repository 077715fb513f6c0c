/*
 * Reads the mesh of a named finite-element result and hands it to Python wrappers, either as
 * copied bulk arrays or as lightweight wrapper objects that keep only names. Every lookup starts
 * in ResolveResultWithMesh, which asks the resolver for the result by name and rejects a result
 * without a mesh. As a result, each call sees the mesh as it is at that moment, not a cached copy.
 * Node sets, element sets and surfaces flagged Internal are left out of name lists and reported as
 * nonexistent when looked up. Missing names, IDs or regions surface as PythonAPIException.
 */
using CaeGlobals;
using CaeMesh;
using CaeResults;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python
{
    internal class MeshDataService
    {
        /// <summary>
        /// This is the only state: every query goes back through this resolver by result name, so
        /// the service itself caches nothing.
        /// </summary>
        private readonly ResultResolver _resolver;

        public MeshDataService(ResultResolver resolver)
        {
            _resolver = resolver;
        }

        /// <summary>
        /// Guard for callers that intend to change parts: it throws unless the resolver reports the
        /// named result as the current one, and otherwise it returns without touching any state.
        /// </summary>
        public void EnsureCurrentResult(string resultName)
        {
            if (!_resolver.IsCurrentResult(resultName))
                throw new PythonAPIException("The result '" + resultName + "' is not the current one, and only the parts of the current result can be changed.");
        }

        /// <summary>
        /// Copies the undeformed node table into parallel arrays, where row i of coordinates
        /// belongs to ids[i], in the dictionary's enumeration order. A coordinate stays zero where
        /// a node has no Coor array or fewer than three components, and components beyond the third
        /// are dropped; for example, a Coor of [1, 2] yields the row [1, 2, 0].
        /// </summary>
        public NodeDataAPI GetNodeData(string resultName)
        {
            var nodes = ResolveResultWithMesh(resultName).UndeformedNodes;
            int i = nodes.Count;
            int[] ids = new int[i];
            double[,] coordinates = new double[i, 3];

            int row = 0;
            foreach (var entry in nodes)
            {
                ids[row] = entry.Key;
                if (entry.Value.Coor != null)
                {
                    for (int column = 0; column < 3 && column < entry.Value.Coor.Length; column++)
                    {
                        coordinates[row, column] = entry.Value.Coor[column];
                    }
                }
                row++;
            }

            return new NodeDataAPI(ids, coordinates);
        }

        public object GetNodeCoordinates(string resultName, int nodeId)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            if (!result.UndeformedNodes.TryGetValue(nodeId, out var node))
                throw new PythonAPIException("The node ID " + nodeId + " does not exist in result '" + resultName + "'.");

            double[] coordinates = new double[3];
            if (node.Coor != null)
            {
                for (int i = 0; i < coordinates.Length && i < node.Coor.Length; i++)
                    coordinates[i] = node.Coor[i];
            }
            return PythonListConverter.ToPythonList(coordinates);
        }

        /// <summary>
        /// Builds a compressed layout in which the node IDs of all elements are concatenated in
        /// nodeIds, and element row r owns positions offsets[r] up to offsets[r+1] exclusive. For
        /// two elements with 4 and 3 nodes, offsets is [0, 4, 7] and nodeIds holds 7 entries.
        /// </summary>
        public ElementDataAPI GetElementData(string resultName)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            int elementCount = result.Mesh.Elements.Count;
            int[] ids = new int[elementCount];
            // The extra slot holds the end position of the last element.
            int[] offsets = new int[elementCount + 1];
            List<int> nodeIds = new List<int>();

            int row = 0;
            foreach (var entry in result.Mesh.Elements)
            {
                int[] elementNodeIds = entry.Value.NodeIds;
                ids[row] = entry.Key;
                // The start is recorded before appending, so an element whose NodeIds is null gets
                // equal start and end, which is an empty span.
                offsets[row] = nodeIds.Count;
                if (elementNodeIds != null)
                    nodeIds.AddRange(elementNodeIds);
                row++;
            }
            // Closing entry; for an empty mesh, offsets is [0] and nodeIds is empty.
            offsets[elementCount] = nodeIds.Count;

            return new ElementDataAPI(ids, offsets, nodeIds.ToArray());
        }

        public int[] GetElementIds(string resultName)
        {
            return ResolveResultWithMesh(resultName).Mesh.Elements.Keys.ToArray();
        }

        /// <summary>
        /// The info is built only for validation: GetElementInfo throws when the element is
        /// missing, so no wrapper is created for a bad ID. The wrapper stores only the names and
        /// this service.
        /// </summary>
        public ElementAPI GetElement(string resultName, int elementId)
        {
            GetElementInfo(resultName, elementId);
            return new ElementAPI(resultName, elementId, this);
        }

        /// <summary>
        /// Reports the element's runtime class name as its type, and copies NodeIds so the caller
        /// cannot alter the mesh's array; null node IDs become an empty array.
        /// </summary>
        public ElementInfo GetElementInfo(string resultName, int elementId)
        {
            FeElement element = ResolveElement(resultName, elementId);
            return new ElementInfo(
                element.Id,
                element.GetType().Name,
                element.Dimension,
                element.NodeIds != null ? element.NodeIds.ToArray() : new int[0]);
        }

        public string[] GetPartNames(string resultName)
        {
            return ResolveResultWithMesh(resultName).Mesh.Parts.Keys.ToArray();
        }

        /// <summary>
        /// Existence is checked now, but the returned wrapper keeps only the result and part names
        /// and re-resolves the part through this service on each later use.
        /// </summary>
        public PartAPI GetPart(string resultName, string partName)
        {
            RequireName(partName, "part");
            if (!ResolveResultWithMesh(resultName).Mesh.Parts.TryGetValue(partName, out var part))
                throw new PythonAPIException("The part '" + partName + "' does not exist in result '" + resultName + "'.");
            return new PartAPI(resultName, part.Name, this);
        }

        /// <summary>
        /// Returns copies of the part's node and element labels, with null label arrays replaced by
        /// empty ones so consumers can read Length without a null check.
        /// </summary>
        public PartData GetPartData(string resultName, string partName)
        {
            RequireName(partName, "part");
            if (!ResolveResultWithMesh(resultName).Mesh.Parts.TryGetValue(partName, out var part))
                throw new PythonAPIException("The part '" + partName + "' does not exist in result '" + resultName + "'.");
            return new PartData(
                part.NodeLabels != null ? part.NodeLabels.ToArray() : new int[0],
                part.Labels != null ? part.Labels.ToArray() : new int[0]);
        }

        /// <summary>
        /// Returns the live part object, not a copy, for wrappers that read its mass properties,
        /// bounding box or metadata.
        /// </summary>
        public BasePart GetPartObject(string resultName, string partName)
        {
            RequireName(partName, "part");
            if (!ResolveResultWithMesh(resultName).Mesh.Parts.TryGetValue(partName, out var part))
                throw new PythonAPIException("The part '" + partName + "' does not exist in result '" + resultName + "'.");
            return part;
        }

        public FeMesh GetMeshObject(string resultName)
        {
            return ResolveResultWithMesh(resultName).Mesh;
        }

        /// <summary>
        /// Returns the names of node sets not flagged Internal, in dictionary order;
        /// GetElementSetNames and GetSurfaceNames filter their collections the same way.
        /// </summary>
        public string[] GetNodeSetNames(string resultName)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            return result.Mesh.NodeSets
                .Where(entry => !entry.Value.Internal)
                .Select(entry => entry.Key)
                .ToArray();
        }

        /// <summary>
        /// ValidateUserRegion resolves the same node set that the next line resolves again; both
        /// throw for a null name, a missing set or an internal one.
        /// </summary>
        public ResultNodeSetAPI GetNodeSet(string resultName, string nodeSetName)
        {
            ValidateUserRegion(resultName, RegionTypeEnum.NodeSetName, nodeSetName);
            FeNodeSet nodeSet = ResolveUserNodeSet(resultName, nodeSetName);
            return new ResultNodeSetAPI(resultName, nodeSet.Name, this);
        }

        /// <summary>
        /// Returns a copy of the labels, or an empty array when the set has none.
        /// </summary>
        public int[] GetNodeSetIds(string resultName, string nodeSetName)
        {
            FeNodeSet nodeSet = ResolveUserNodeSet(resultName, nodeSetName);
            return nodeSet.Labels != null ? nodeSet.Labels.ToArray() : new int[0];
        }

        public string[] GetElementSetNames(string resultName)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            return result.Mesh.ElementSets
                .Where(entry => !entry.Value.Internal)
                .Select(entry => entry.Key)
                .ToArray();
        }

        public ResultElementSetAPI GetElementSet(string resultName, string elementSetName)
        {
            ValidateUserRegion(resultName, RegionTypeEnum.ElementSetName, elementSetName);
            FeElementSet elementSet = ResolveUserElementSet(resultName, elementSetName);
            return new ResultElementSetAPI(resultName, elementSet.Name, this);
        }

        public int[] GetElementSetIds(string resultName, string elementSetName)
        {
            FeElementSet elementSet = ResolveUserElementSet(resultName, elementSetName);
            return elementSet.Labels != null ? elementSet.Labels.ToArray() : new int[0];
        }

        public string[] GetSurfaceNames(string resultName)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            return result.Mesh.Surfaces
                .Where(entry => !entry.Value.Internal)
                .Select(entry => entry.Key)
                .ToArray();
        }

        public ResultSurfaceAPI GetSurface(string resultName, string surfaceName)
        {
            ValidateUserRegion(resultName, RegionTypeEnum.SurfaceName, surfaceName);
            FeSurface surface = ResolveUserSurface(resultName, surfaceName);
            return new ResultSurfaceAPI(resultName, surface.Name, this);
        }

        public int[] GetSurfaceFaceIds(string resultName, string surfaceName)
        {
            FeSurface surface = ResolveUserSurface(resultName, surfaceName);
            return surface.FaceIds != null ? surface.FaceIds.ToArray() : new int[0];
        }

        /// <summary>
        /// The node IDs of a surface come from the node set named by the surface. That node set is
        /// looked up directly in the mesh without the Internal check, and a null or absent
        /// NodeSetName gives an empty array rather than an error.
        /// </summary>
        public int[] GetSurfaceNodeIds(string resultName, string surfaceName)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            FeSurface surface = ResolveUserSurface(resultName, surfaceName);
            if (surface.NodeSetName == null || !result.Mesh.NodeSets.ContainsKey(surface.NodeSetName))
                return new int[0];

            int[] nodeSetIds = result.Mesh.NodeSets[surface.NodeSetName].Labels;
            return nodeSetIds != null ? nodeSetIds.ToArray() : new int[0];
        }

        /// <summary>
        /// Returns the Area stored on the surface; nothing is computed here.
        /// </summary>
        public double GetSurfaceArea(string resultName, string surfaceName)
        {
            return ResolveUserSurface(resultName, surfaceName).Area;
        }

        /// <summary>
        /// Dispatches on the region type to the matching resolver only for its exceptions. Only
        /// node set, element set and surface names are accepted; any other type throws.
        /// </summary>
        public void ValidateUserRegion(string resultName, RegionTypeEnum regionType, string regionName)
        {
            if (regionType == RegionTypeEnum.NodeSetName)
            {
                ResolveUserNodeSet(resultName, regionName);
                return;
            }
            if (regionType == RegionTypeEnum.ElementSetName)
            {
                ResolveUserElementSet(resultName, regionName);
                return;
            }
            if (regionType == RegionTypeEnum.SurfaceName)
            {
                ResolveUserSurface(resultName, regionName);
                return;
            }
            throw new PythonAPIException("Unsupported result mesh region type '" + regionType + "'.");
        }

        /// <summary>
        /// Single entry point for result lookup, used by every other member here and by the
        /// wrappers. This method adds one check on top of ResolveResult: that a mesh is present.
        /// </summary>
        public FeResults ResolveResultWithMesh(string resultName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            if (result.Mesh == null)
                throw new PythonAPIException("The result '" + resultName + "' does not contain a mesh.");
            return result;
        }

        /// <summary>
        /// Throws with the ID and result name when the element is absent.
        /// </summary>
        private FeElement ResolveElement(string resultName, int elementId)
        {
            FeResults result = ResolveResultWithMesh(resultName);
            if (!result.Mesh.Elements.TryGetValue(elementId, out var element))
                throw new PythonAPIException("The element ID " + elementId + " does not exist in result '" + resultName + "'.");
            return element;
        }

        /// <summary>
        /// The null check runs before the result is resolved, so a None name is reported even when
        /// the result name is also bad. An internal set gets the same "does not exist" message as a
        /// missing one.
        /// </summary>
        private FeNodeSet ResolveUserNodeSet(string resultName, string nodeSetName)
        {
            RequireName(nodeSetName, "node set");
            FeResults result = ResolveResultWithMesh(resultName);
            if (!result.Mesh.NodeSets.TryGetValue(nodeSetName, out var nodeSet) || nodeSet.Internal)
                throw new PythonAPIException("The user-visible node set '" + nodeSetName + "' does not exist in result '" + resultName + "'.");
            return nodeSet;
        }

        private FeElementSet ResolveUserElementSet(string resultName, string elementSetName)
        {
            RequireName(elementSetName, "element set");
            FeResults result = ResolveResultWithMesh(resultName);
            if (!result.Mesh.ElementSets.TryGetValue(elementSetName, out var elementSet) || elementSet.Internal)
                throw new PythonAPIException("The user-visible element set '" + elementSetName + "' does not exist in result '" + resultName + "'.");
            return elementSet;
        }

        private FeSurface ResolveUserSurface(string resultName, string surfaceName)
        {
            RequireName(surfaceName, "surface");
            FeResults result = ResolveResultWithMesh(resultName);
            if (!result.Mesh.Surfaces.TryGetValue(surfaceName, out var surface) || surface.Internal)
                throw new PythonAPIException("The user-visible surface '" + surfaceName + "' does not exist in result '" + resultName + "'.");
            return surface;
        }

        /// <summary>
        /// Only null is rejected; an empty string is passed on to the lookup.
        /// </summary>
        private static void RequireName(string name, string itemDescription)
        {
            if (name == null)
                throw new PythonAPIException("The " + itemDescription + " name must not be None.");
        }
    }
}

/*
 * Turns a Selection, which is an ordered list of selection nodes each carrying an operation, into
 * sorted item ids on the mesh of its view, and then draws the nodes of those items as a highlight.
 * ResolveSelectionItemIds turns each node into a set of ids and merges it into a running set. The
 * node can be an id list, a select-all, an inversion or a mouse pick. Mouse picks find the closest
 * node or element to a point, take one picked geometry item, or gather what lies inside a set of
 * planes through GetAreaNodeIds. HighlightSelection resolves the ids and converts them to node ids
 * for drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Selection items  ###################################################################################################

        // The mesh of a view: the geometry, the model mesh or the mesh of the current results
        public FeMesh GetViewMesh(ViewGeometryModelResults view)
        {
            // When no result is loaded, the results view yields null, and callers then return
            // early.
            if (view == ViewGeometryModelResults.Geometry) return _model.Geometry;
            else if (view == ViewGeometryModelResults.Model) return _model.Mesh;
            else return CurrentResult?.Mesh;
        }
        // The items of the selection as its select item counts them: node ids, element ids, element face ids, part ids or
        // geometry ids; the selection is resolved on the mesh of its view, over the visible parts
        public int[] ResolveSelectionItemIds(Selection selection)
        {
            FeMesh mesh = GetViewMesh((ViewGeometryModelResults)selection.CurrentView);
            // A missing mesh gives an empty selection instead of an exception.
            if (mesh == null) return new int[0];
            vtkSelectItem selectItem = selection.SelectItem;
            // The running set starts empty, so an And node at the start leaves it empty, and a
            // union or replace node simply fills it.
            HashSet<int> ids = new HashSet<int>();
            // Nodes are applied in order. A Remove node subtracts its ids, And intersects, None
            // replaces the set, and any other operation unions. For example, {1,2,3} followed by
            // Remove {2} gives {1,3}.
            foreach (SelectionNode node in selection.Nodes)
            {
                HashSet<int> nodeIds;
                // An invert replaces the set with its complement over all visible items, with no
                // operation applied. For example, with all items {1..5} and set {2,3}, the result
                // is {1,4,5}.
                if (node is SelectionNodeInvert)
                {
                    nodeIds = new HashSet<int>(GetAllItemIds(mesh, selectItem));
                    nodeIds.ExceptWith(ids);
                    ids = nodeIds;
                    continue;
                }
                if (node is SelectionNodeIds idsNode)
                {
                    // Geometry-based ids are translated into item ids of the select item kind. Any
                    // node type not handled here contributes an empty set, so an And or None on it
                    // clears the selection.
                    if (idsNode.SelectAll) nodeIds = new HashSet<int>(GetAllItemIds(mesh, selectItem));
                    else if (idsNode.IsGeometryBased) nodeIds = new HashSet<int>(mesh.GetIdsFromGeometryIds(idsNode.ItemIds, selectItem, true));
                    else nodeIds = new HashSet<int>(idsNode.ItemIds);
                }
                else if (node is SelectionNodeMouse mouseNode) nodeIds = new HashSet<int>(PickItemIds(mesh, selectItem, mouseNode));
                else nodeIds = new HashSet<int>();
                //
                if (node.SelectOperation == vtkSelectOperation.Remove) ids.ExceptWith(nodeIds);
                else if (node.SelectOperation == vtkSelectOperation.And) ids.IntersectWith(nodeIds);
                else if (node.SelectOperation == vtkSelectOperation.None) ids = nodeIds;
                else ids.UnionWith(nodeIds);
            }
            // The set holds no duplicates, and the result is sorted ascending.
            return ids.OrderBy(id => id).ToArray();
        }
        // All the items of the visible parts
        private static int[] GetAllItemIds(FeMesh mesh, vtkSelectItem selectItem)
        {
            // Hidden parts are excluded from select-all and invert.
            BasePart[] parts = mesh.Parts.Values.Where(part => part.Visible).ToArray();
            switch (selectItem)
            {
                // Distinct drops node labels that occur in more than one part; element labels are
                // taken as they are.
                case vtkSelectItem.Node: return parts.SelectMany(part => part.NodeLabels).Distinct().ToArray();
                case vtkSelectItem.Element: return parts.SelectMany(part => part.Labels).ToArray();
                // Surface face ids come from the mesh method and not from the filtered part list.
                case vtkSelectItem.Surface: return mesh.GetActiveVisualizationFaceIds(true, false);
                case vtkSelectItem.Part:
                case vtkSelectItem.Body: return parts.Select(part => part.PartId).ToArray();
                // Other kinds use geometry ids, kept only when the part owning them is visible.
                default: return GetAllGeometryIds(mesh, selectItem).Where(id => mesh.GetPartFromGeometryId(id).Visible).ToArray();
            }
        }
        // A pick at a point: the closest node or element, or the items of the closest vertex, edge, surface or part
        private static int[] PickItemIds(FeMesh mesh, vtkSelectItem selectItem, SelectionNodeMouse node)
        {
            // A null or empty PartIds list means no restriction on the parts.
            HashSet<int> partIds = node.PartIds == null || node.PartIds.Length == 0 ? null : new HashSet<int>(node.PartIds);
            BasePart[] parts = mesh.Parts.Values.Where(p => p.Visible && (partIds == null || partIds.Contains(p.PartId))).ToArray();
            // Plane parameters mark an area pick, which takes precedence over any point pick.
            if (node.PlaneParameters != null) return AreaItemIds(mesh, selectItem, node, parts);
            if (selectItem == vtkSelectItem.Node && (node.SelectBy == vtkSelectBy.Node || node.SelectBy == vtkSelectBy.Pick))
            {
                // Every visible node is ordered by distance to the picked point, and the nearest
                // is taken. With no nodes, FirstOrDefault yields 0, which is returned as an empty
                // pick.
                int nodeId = parts.SelectMany(part => part.NodeLabels).Distinct()
                                  .OrderBy(id => Distance(node.PickedPoint, mesh.Nodes[id].Coor)).FirstOrDefault();
                return nodeId == 0 ? new int[0] : new int[] { nodeId };
            }
            if (selectItem == vtkSelectItem.Element && (node.SelectBy == vtkSelectBy.Element || node.SelectBy == vtkSelectBy.Pick))
            {
                // Elements are ranked by the distance from the picked point to the mean of their
                // node coordinates.
                int elementId = parts.SelectMany(part => part.Labels)
                                     .OrderBy(id => Distance(node.PickedPoint, GetElementCenter(mesh, id))).FirstOrDefault();
                return elementId == 0 ? new int[0] : new int[] { elementId };
            }
            // A negative geometry id means nothing was hit.
            int geometryId = PickGeometryId(mesh, selectItem, node);
            if (geometryId < 0) return new int[0];
            return mesh.GetIdsFromGeometryIds(new int[] { geometryId }, selectItem, true);
        }
        // An area pick: the nodes, elements, element faces or parts of the parts that lie inside the planes (wholly when
        // completely inside, else with any node), or the items of the geometry that lies inside them
        private static int[] AreaItemIds(FeMesh mesh, vtkSelectItem selectItem, SelectionNodeMouse node, BasePart[] parts)
        {
            // An area pick works on geometry when the select-by mode name starts with "Geometry"
            // or the item itself is an edge or geometry kind.
            bool byGeometry = node.SelectBy.ToString().StartsWith("Geometry") || selectItem == vtkSelectItem.Edge ||
                              selectItem == vtkSelectItem.Geometry || selectItem == vtkSelectItem.GeometrySurface;
            if (byGeometry)
                return mesh.GetIdsFromGeometryIds(AreaGeometryIds(mesh, selectItem, node), selectItem, true);
            //
            HashSet<int> insideNodeIds = GetAreaNodeIds(mesh, node, parts);
            // With CompletelyInside, every node must be inside; otherwise one is enough. An
            // element with nodes {1,2,3}, where only 1 is inside, counts only in the second case.
            Func<IEnumerable<int>, bool> inside = nodeIds => node.CompletelyInside ? nodeIds.All(insideNodeIds.Contains) :
                                                                                     nodeIds.Any(insideNodeIds.Contains);
            switch (selectItem)
            {
                case vtkSelectItem.Node: return insideNodeIds.ToArray();
                case vtkSelectItem.Element:
                    return parts.SelectMany(part => part.Labels).Where(id => inside(mesh.Elements[id].NodeIds)).ToArray();
                case vtkSelectItem.Surface:
                    // Visualization cells are tested by their node ids, and passing cell indices
                    // are mapped to element face ids.
                    return parts.SelectMany(part => Enumerable.Range(0, part.Visualization.Cells.Length)
                                                              .Where(cellId => inside(part.Visualization.Cells[cellId]))
                                                              .Select(cellId => mesh.GetCellFaceId(part.Visualization, cellId)))
                                .ToArray();
                // Parts, bodies and any remaining kinds return the ids of the parts whose nodes
                // pass the test.
                default: return parts.Where(part => inside(part.NodeLabels)).Select(part => part.PartId).ToArray();
            }
        }
        // The geometry ids of the vertices, edges, surfaces or parts of the visible parts that lie inside the planes
        private static int[] AreaGeometryIds(FeMesh mesh, vtkSelectItem selectItem, SelectionNodeMouse node)
        {
            HashSet<int> partIds = node.PartIds == null || node.PartIds.Length == 0 ? null : new HashSet<int>(node.PartIds);
            BasePart[] parts = mesh.Parts.Values.Where(p => p.Visible && (partIds == null || partIds.Contains(p.PartId))).ToArray();
            HashSet<int> insideNodeIds = GetAreaNodeIds(mesh, node, parts);
            // The select-by mode chooses which geometry kind is tested, falling back to the select
            // item.
            vtkSelectItem geometryItem = node.SelectBy == vtkSelectBy.GeometryVertex ? vtkSelectItem.Node :
                                         node.SelectBy == vtkSelectBy.GeometryEdge ? vtkSelectItem.Edge :
                                         node.SelectBy == vtkSelectBy.GeometrySurface ? vtkSelectItem.Surface :
                                         node.SelectBy == vtkSelectBy.GeometryPart ? vtkSelectItem.Part : selectItem;
            List<int> geometryIds = new List<int>();
            foreach (BasePart part in parts)
            {
                VisualizationData visualization = part.Visualization;
                // Vertices are tested directly through their node, and the geometry id is built
                // from the vertex index, the vertex type and the part id.
                if (geometryItem == vtkSelectItem.Node && visualization.VertexNodeIds != null)
                {
                    for (int i = 0; i < visualization.VertexNodeIds.Length; i++)
                        if (insideNodeIds.Contains(visualization.VertexNodeIds[i]))
                            geometryIds.Add(FeMesh.GetGeometryId(i, (int)GeometryType.Vertex, part.PartId));
                    continue;
                }
                // Each geometry item of the part is kept when its nodes pass the inside test.
                foreach (int geometryId in GetAllGeometryIds(new BasePart[] { part }, geometryItem))
                {
                    int[] nodeIds = mesh.GetNodeIdsFromGeometryId(geometryId);
                    if (node.CompletelyInside ? nodeIds.All(insideNodeIds.Contains) : nodeIds.Any(insideNodeIds.Contains))
                        geometryIds.Add(geometryId);
                }
            }
            return geometryIds.ToArray();
        }
        // The nodes of the parts inside all the planes [ox, oy, oz, nx, ny, nz], whose normals point out; a part is moved by
        // its offset of the exploded view
        private static HashSet<int> GetAreaNodeIds(FeMesh mesh, SelectionNodeMouse node, BasePart[] parts)
        {
            HashSet<int> nodeIds = new HashSet<int>();
            foreach (BasePart part in parts)
            {
                // The offset is found at the same position in PartOffsets as the part id in
                // PartIds; a missing entry means no offset.
                int index = node.PartIds == null ? -1 : Array.IndexOf(node.PartIds, part.PartId);
                double[] offset = index >= 0 && node.PartOffsets != null && index < node.PartOffsets.Length &&
                                  node.PartOffsets[index] != null ? node.PartOffsets[index] : new double[3];
                foreach (int nodeId in part.NodeLabels)
                {
                    double[] coor = mesh.Nodes[nodeId].Coor;
                    // A point is inside a plane when (point + offset − origin)·normal ≤ 0, and it
                    // must be inside every plane. For a plane at the origin with normal (1,0,0), x
                    // = −2 gives −2 and is inside, x = 3 is outside, and points on the plane count
                    // as inside.
                    if (node.PlaneParameters.All(plane => (coor[0] + offset[0] - plane[0]) * plane[3] +
                                                          (coor[1] + offset[1] - plane[1]) * plane[4] +
                                                          (coor[2] + offset[2] - plane[2]) * plane[5] <= 0))
                        nodeIds.Add(nodeId);
                }
            }
            return nodeIds;
        }
        /// <summary>
        /// Returns the arithmetic mean of the element's node coordinates, used as its position when
        /// picking by distance.
        /// </summary>
        private static double[] GetElementCenter(FeMesh mesh, int elementId)
        {
            int[] nodeIds = mesh.Elements[elementId].NodeIds;
            double[] center = new double[3];
            foreach (int nodeId in nodeIds)
            {
                double[] coor = mesh.Nodes[nodeId].Coor;
                // Each coordinate is divided by the node count as it is summed. For example, nodes
                // at x = 0 and x = 2 give a center x of 1.
                for (int i = 0; i < 3; i++) center[i] += coor[i] / nodeIds.Length;
            }
            return center;
        }
        // Highlights the nodes of the items of the selection
        public void HighlightSelection(Selection selection)
        {
            FeMesh mesh = GetViewMesh((ViewGeometryModelResults)selection.CurrentView);
            // Without a form or a mesh, nothing is drawn.
            if (_form == null || mesh == null) return;
            int[] ids = ResolveSelectionItemIds(selection);
            IEnumerable<int> nodeIds;
            switch (selection.SelectItem)
            {
                case vtkSelectItem.Node: nodeIds = ids; break;
                // Element, part and surface ids are each converted to the node ids they contain.
                case vtkSelectItem.Element: nodeIds = mesh.GetNodeIdsFromElementIds(ids); break;
                case vtkSelectItem.Part:
                case vtkSelectItem.Body: nodeIds = ids.Select(mesh.GetPartFromId).Where(part => part != null)
                                                      .SelectMany(part => part.NodeLabels); break;
                // A surface face id is converted to the node ids of its cell; the two out values
                // are not needed.
                case vtkSelectItem.Surface: nodeIds = ids.SelectMany(id => mesh.GetCellFromFaceId(id, out _, out _)); break;
                default: nodeIds = ids.SelectMany(mesh.GetNodeIdsFromGeometryId); break;
            }
            // The previous drawn selection is cleared first, so only this highlight remains.
            _form.Clear3DSelection();
            // Distinct draws nodes shared between items once, using the primary highlight color
            // and node symbol size from the pre-processing settings.
            DrawNodes("highlight", nodeIds.Distinct().Select(id => mesh.Nodes[id].Coor).ToArray(), _settings.Pre.PrimaryHighlightColor,
                      vtkControl.vtkRendererLayer.Selection, _settings.Pre.HighlightNodeSymbolSize, false, false);
        }

        #endregion  ################################################################################################################
    }
}

/*
 * Turns the stored selection into sorted geometry ids and shows them in the viewport.
 * ResolveSelectionIds replays the selection nodes in order. Each node's ids come from a stored
 * list, from all items of the select item, or from a single pick that PickGeometryId finds as the
 * closest vertex, edge segment or face triangle of the visible parts. HighlightItemsByGeometryIds
 * turns the ids into node coordinates and hands them to DrawNodes, which draws them on the
 * selection layer with lighting from the pre-processing settings. RemoveLastSelectionNode drops
 * the newest node and replays the rest, because later nodes can depend on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using vtkControl;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Selection  #########################################################################################################

        // The geometry ids of the current selection
        private int[] GetSelectionIds(bool onlyVisibleParts)
        {
            return ResolveSelectionIds(_selection, onlyVisibleParts);
        }
        // The geometry ids of the selection, from its nodes in order: ids given, picks at a point and inversions
        public int[] ResolveSelectionIds(Selection selection, bool onlyVisibleParts)
        {
            // Ids are resolved against the mesh of the current view; with no mesh, inversions and
            // select-all give no ids and picks miss.
            FeMesh mesh = DisplayedMesh;
            HashSet<int> ids = new HashSet<int>();
            foreach (SelectionNode node in selection.Nodes)
            {
                HashSet<int> nodeIds;
                // An inversion takes every item of the select item that is not selected so far;
                // e.g. ids {2} against all {1,2,3,4} become {1,3,4}.
                if (node is SelectionNodeInvert)
                {
                    nodeIds = new HashSet<int>(GetAllGeometryIds(mesh, selection.SelectItem));
                    nodeIds.ExceptWith(ids);
                    ids = nodeIds;
                    continue;
                }
                nodeIds = new HashSet<int>(GetSelectionNodeIds(mesh, selection.SelectItem, node));
                // Remove subtracts, And keeps the common ids, None starts over with this node's
                // ids, and any other operation adds them; e.g. None {1,2,3}, then Remove {2}, then
                // And {3,5} leave {3}.
                if (node.SelectOperation == vtkSelectOperation.Remove) ids.ExceptWith(nodeIds);
                else if (node.SelectOperation == vtkSelectOperation.And) ids.IntersectWith(nodeIds);
                else if (node.SelectOperation == vtkSelectOperation.None) ids = nodeIds;
                else ids.UnionWith(nodeIds);
            }
            // Filtering runs after all nodes, so ids of hidden parts still take part in the set
            // operations above.
            if (onlyVisibleParts && mesh != null)
                ids.RemoveWhere(id => { BasePart part = mesh.GetPartFromGeometryId(id); return part == null || !part.Visible; });
            // Sorted ascending, so the same selection always gives the same order.
            return ids.OrderBy(id => id).ToArray();
        }
        private int[] GetSelectionNodeIds(FeMesh mesh, vtkSelectItem selectItem, SelectionNode node)
        {
            // SelectAll ignores the stored ids and takes every item of the select item.
            if (node is SelectionNodeIds nodeIds)
                return nodeIds.SelectAll ? GetAllGeometryIds(mesh, selectItem) : nodeIds.ItemIds;
            if (node is SelectionNodeMouse nodeMouse)
            {
                // A mouse node with plane parameters is an area pick; without them it is a single
                // pick, and a miss (-1) gives no id.
                if (nodeMouse.PlaneParameters != null) return AreaGeometryIds(mesh, selectItem, nodeMouse);
                int id = PickGeometryId(mesh, selectItem, nodeMouse);
                return id < 0 ? new int[0] : new int[] { id };
            }
            // Any other node kind contributes no ids, which a None operation turns into an empty
            // set.
            return new int[0];
        }
        // The geometry ids of the vertices, edges, surfaces or parts the select item picks
        private static int[] GetAllGeometryIds(FeMesh mesh, vtkSelectItem selectItem)
        {
            if (mesh == null) return new int[0];
            return GetAllGeometryIds(mesh.Parts.Values, selectItem);
        }
        private static int[] GetAllGeometryIds(IEnumerable<BasePart> parts, vtkSelectItem selectItem)
        {
            List<int> ids = new List<int>();
            foreach (BasePart part in parts)
            {
                VisualizationData visualization = part.Visualization;
                // Parts and bodies, and any part without visualization data, give one part id
                // each; edges give one id per edge; any other select item gives one surface id per
                // face.
                if (selectItem == vtkSelectItem.Part || selectItem == vtkSelectItem.Body || visualization == null)
                    ids.Add(FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId));
                else if (selectItem == vtkSelectItem.Edge)
                    for (int i = 0; i < visualization.EdgeCount; i++)
                        ids.Add(FeMesh.GetGeometryId(i, (int)GeometryType.Edge, part.PartId));
                else
                    for (int i = 0; i < visualization.FaceCount; i++)
                        ids.Add(FeMesh.GetGeometryId(i, (int)GetSurfaceType(part), part.PartId));
            }
            return ids.ToArray();
        }
        private static GeometryType GetSurfaceType(BasePart part)
        {
            // Solid parts have solid surfaces; every other part type is counted as a shell front
            // surface.
            return part.PartType == PartType.Solid ? GeometryType.SolidSurface : GeometryType.ShellFrontSurface;
        }
        // The item closest to the picked point: a vertex, an edge or a surface of the visualization, or a part
        private static int PickGeometryId(FeMesh mesh, vtkSelectItem selectItem, SelectionNodeMouse node)
        {
            // No mesh or no picked point means nothing is picked, returned as -1.
            if (mesh == null || node.PickedPoint == null) return -1;
            double[] point = node.PickedPoint;
            // A missing or empty part list means every visible part is searched.
            HashSet<int> partIds = node.PartIds == null || node.PartIds.Length == 0 ? null : new HashSet<int>(node.PartIds);
            double minDistance = double.MaxValue;
            int pickedId = -1;
            foreach (BasePart part in mesh.Parts.Values.Where(p => p.Visible && (partIds == null || partIds.Contains(p.PartId))))
            {
                VisualizationData visualization = part.Visualization;
                // Parts without visualization cells have nothing to measure against and are
                // skipped.
                if (visualization == null || visualization.Cells == null) continue;
                Func<int, double[]> coor = nodeId => mesh.Nodes[nodeId].Coor;
                //
                if (node.SelectBy == vtkSelectBy.GeometryVertex && visualization.VertexNodeIds != null)
                {
                    // Vertex mode measures to the vertex node itself; when the vertex ids are
                    // missing, the checks below fall through to edges or faces.
                    for (int i = 0; i < visualization.VertexNodeIds.Length; i++)
                        Closer(Distance(point, coor(visualization.VertexNodeIds[i])),
                               FeMesh.GetGeometryId(i, (int)GeometryType.Vertex, part.PartId), ref minDistance, ref pickedId);
                }
                else if ((node.SelectBy == vtkSelectBy.GeometryEdge || selectItem == vtkSelectItem.Edge) &&
                         visualization.EdgeCellIdsByEdge != null)
                {
                    // Each edge is a chain of two-node cells, and the edge takes the distance of
                    // its closest segment.
                    for (int i = 0; i < visualization.EdgeCount; i++)
                        foreach (int cellId in visualization.EdgeCellIdsByEdge[i])
                        {
                            int[] cell = visualization.EdgeCells[cellId];
                            Closer(SegmentDistance(point, coor(cell[0]), coor(cell[1])),
                                   FeMesh.GetGeometryId(i, (int)GeometryType.Edge, part.PartId), ref minDistance, ref pickedId);
                        }
                }
                else if (visualization.CellIdsByFace != null)
                {
                    // With a part or body select item, a face hit yields the whole part's id
                    // instead of the face's.
                    bool pickPart = selectItem == vtkSelectItem.Part || selectItem == vtkSelectItem.Body;
                    for (int i = 0; i < visualization.FaceCount; i++)
                        foreach (int cellId in visualization.CellIdsByFace[i])
                        {
                            int[] cell = visualization.Cells[cellId];
                            // Cells with fewer than three nodes have no area and are skipped.
                            if (cell.Length < 3) continue;
                            double distance = double.MaxValue;
                            // Each polygon is split into a fan of triangles from its first node: a
                            // quad a,b,c,d gives (a,b,c) and (a,c,d), and the cell keeps the
                            // smallest triangle distance.
                            for (int j = 2; j < cell.Length; j++)
                                distance = Math.Min(distance, Geometry.PointToTriangleDistance(point,
                                    new double[][] { coor(cell[0]), coor(cell[j - 1]), coor(cell[j]) }));
                            Closer(distance, pickPart ? FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) :
                                             FeMesh.GetGeometryId(i, (int)GetSurfaceType(part), part.PartId),
                                   ref minDistance, ref pickedId);
                        }
                }
            }
            return pickedId;
        }
        private static void Closer(double distance, int id, ref double minDistance, ref int pickedId)
        {
            // The strict comparison keeps the first item found when two are at the same distance.
            if (distance < minDistance)
            {
                minDistance = distance;
                pickedId = id;
            }
        }
        private static double Distance(double[] a, double[] b)
        {
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]));
        }
        private static double SegmentDistance(double[] p, double[] a, double[] b)
        {
            double[] ab = new double[] { b[0] - a[0], b[1] - a[1], b[2] - a[2] };
            double length2 = ab[0] * ab[0] + ab[1] * ab[1] + ab[2] * ab[2];
            // t is the projection of p onto the segment as a fraction of its length; a zero-length
            // segment uses t = 0, which is the distance to a.
            double t = length2 == 0 ? 0 : ((p[0] - a[0]) * ab[0] + (p[1] - a[1]) * ab[1] + (p[2] - a[2]) * ab[2]) / length2;
            // Clamping keeps the closest point on the segment: p (2,1,0) with a (0,0,0) and b
            // (1,0,0) gives t 2, clamped to 1, and a distance of √2.
            t = Math.Max(0, Math.Min(1, t));
            return Distance(p, new double[] { a[0] + t * ab[0], a[1] + t * ab[1], a[2] + t * ab[2] });
        }
        // Highlights the nodes of the items in the viewport
        private void HighlightItemsByGeometryIds(int[] geometryIds, bool onlyVisibleParts, bool useSecondaryHighlightColor,
                                                 bool clear)
        {
            if (_form == null) return;
            // Clearing happens before the mesh check, so a call with no mesh still empties the
            // highlight.
            if (clear) _form.Clear3DSelection();
            FeMesh mesh = DisplayedMesh;
            if (mesh == null) return;
            //
            HashSet<int> nodeIds = new HashSet<int>();
            foreach (int geometryId in geometryIds)
            {
                // A missing part, or a hidden one when only visible parts count, adds no nodes.
                BasePart part = mesh.GetPartFromGeometryId(geometryId);
                if (part == null || (onlyVisibleParts && !part.Visible)) continue;
                // The set keeps nodes shared by several items only once.
                nodeIds.UnionWith(mesh.GetNodeIdsFromGeometryId(geometryId));
            }
            double[][] coor = nodeIds.Select(nodeId => mesh.Nodes[nodeId].Coor).ToArray();
            DrawNodes("highlight", coor, useSecondaryHighlightColor ? _settings.Pre.SecondaryHighlightColor :
                                                                       _settings.Pre.PrimaryHighlightColor,
                      vtkRendererLayer.Selection, _settings.Pre.HighlightNodeSymbolSize, useSecondaryHighlightColor, false);
        }
        public void ClearAllSelection()
        {
            _selection.Clear();
            _form?.Clear3DSelection();
        }
        private void RemoveLastSelectionNode()
        {
            // An empty selection has nothing to remove and leaves the highlight as it is.
            if (_selection.Nodes.Count == 0) return;
            _selection.Nodes.RemoveAt(_selection.Nodes.Count - 1);
            // The whole selection is resolved again, because an And, Remove or inversion node
            // makes the result depend on every earlier node; hidden parts are included here.
            HighlightItemsByGeometryIds(GetSelectionIds(false), false, false, true);
        }

        #endregion  ################################################################################################################

        #region Drawing  ###########################################################################################################

        private void DrawNodes(string name, double[][] nodeCoor, Color color, vtkRendererLayer layer, int nodeSize,
                               bool useSecondaryHighlightColor, bool pickable)
        {
            // Nothing is drawn without a form or with no coordinates.
            if (_form == null || nodeCoor == null || nodeCoor.Length == 0) return;
            //
            vtkMaxActorData data = new vtkMaxActorData();
            data.Name = name;
            data.Color = color;
            data.UseSecondaryHighlightColor = useSecondaryHighlightColor;
            data.Layer = layer;
            data.NodeSize = nodeSize;
            data.Pickable = pickable;
            data.Geometry.Nodes.Coor = nodeCoor;
            ApplyLighting(data);
            //
            _form.Add3DNodes(data);
        }
        /// <summary>
        /// Ambient and diffuse come from the pre-processing settings, shared by the highlight nodes
        /// and the split tool symbols.
        /// </summary>
        private void ApplyLighting(vtkMaxActorData data)
        {
            data.Ambient = _settings.Pre.AmbientComponent;
            data.Diffuse = _settings.Pre.DiffuseComponent;
        }

        #endregion  ################################################################################################################
    }
}

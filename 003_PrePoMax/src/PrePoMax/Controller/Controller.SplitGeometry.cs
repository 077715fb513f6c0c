/*
 * Supports picking and drawing of the splitting tool of geometry features. Picks are matched
 * against the model geometry and turned into kernel ids and point tests. Plane and extrusion
 * helpers compute the directions, ranges and offsets that the tool surface spans. Tool surfaces
 * and borders go through DrawSplitGeometryToolSurface and DrawSplitGeometryToolBorder. While a
 * SplitToolSymbolRecorder is set, these helpers hand surfaces to it and drop borders; otherwise
 * they draw both as unpickable actors whose names are kept, so the actors can be removed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using vtkControl;

namespace PrePoMax
{
    // The symbols of a splitting tool, recorded instead of drawn
    internal class SplitToolSymbolRecorder
    {
        /// <summary>
        /// Points are collected in one flat list, while each surface keeps its points and its cells
        /// at the same index of the two lists below.
        /// </summary>
        public List<double[]> Points = new List<double[]>();
        public List<double[][]> SurfacePoints = new List<double[][]>();
        public List<int[][]> SurfaceCells = new List<int[][]>();

        public void AddPoints(double[][] points)
        {
            Points.AddRange(points);
        }
        public void AddSurface(double[][] points, int[][] cells)
        {
            SurfacePoints.Add(points);
            SurfaceCells.Add(cells);
        }
    }

    public partial class Controller
    {
        // Variables                                                                                                                
        private SplitToolSymbolRecorder _splitToolSymbolRecorder;
        private double[] _geometryFeatureSymbolOffset;          // the exploded view offset of the parts the symbol stands on
        /// <summary>
        /// Names of the drawn symbol actors, each kept once.
        /// </summary>
        private List<string> _geometryFeatureSymbolActorNames = new List<string>();


        #region Split geometry  ####################################################################################################

        // The id the geometry kernel gives the face or edge of the geometry id; a vertex has its own number
        private int GetSplitGeometryKernelId(int geometryId)
        {
            // The geometry id decodes to item index, geometry type and part id, in that order.
            int[] ids = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
            BasePart part = _model.Geometry.GetPartFromId(ids[2]);
            GeometryType geometryType = (GeometryType)ids[1];
            VisualizationData visualization = part == null ? null : part.Visualization;
            if (visualization != null)
            {
                // Faces and edges map through the kernel id tables of the part's visualization;
                // e.g. face index 3 returns FaceKernelIds[3].
                if (geometryType.IsSurface() && visualization.FaceKernelIds != null) return visualization.FaceKernelIds[ids[0]];
                if (geometryType.IsEdge() && visualization.EdgeKernelIds != null) return visualization.EdgeKernelIds[ids[0]];
            }
            // Vertices, and faces or edges without a part or a table, fall back to the index plus
            // one: index 4 gives 5.
            return ids[0] + 1;      // the kernel counts from 1
        }
        // The mouse picks of the selection by the geometry ids they picked
        private Dictionary<int, SelectionNodeMouse> GetSplitGeometryPickNodes(Selection selection)
        {
            Dictionary<int, SelectionNodeMouse> pickNodes = new Dictionary<int, SelectionNodeMouse>();
            if (selection == null) return pickNodes;
            foreach (SelectionNodeMouse node in selection.Nodes.OfType<SelectionNodeMouse>())
            {
                // Area picks are left out, since only single picks have one picked item.
                if (node.PlaneParameters != null) continue;
                // Picks run on the model geometry, whatever view is current.
                int id = PickGeometryId(_model.Geometry, selection.SelectItem, node);
                // A miss is dropped, and a later pick of the same item replaces the earlier node.
                if (id >= 0) pickNodes[id] = node;
            }
            return pickNodes;
        }
        // Whether the item gives a point of the splitter: a vertex, or a circular edge (its center) of a splitter
        // defined by points
        private bool IsSplitGeometryPickOnThePoint(int geometryId, Dictionary<int, SelectionNodeMouse> pickNodes,
                                                   GeometryFeature geometryFeature)
        {
            int[] ids = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
            GeometryType geometryType = (GeometryType)ids[1];
            // A vertex is always a point.
            if (geometryType == GeometryType.Vertex) return true;
            //
            bool pointFeature = geometryFeature is SplitByLineTwoPoints || geometryFeature is SplitByPlaneThreePoints;
            SelectionNodeMouse node;
            // A pick made in vertex mode counts as a point for any kind of splitter.
            if (pickNodes.TryGetValue(geometryId, out node) && node.SelectBy == vtkSelectBy.GeometryVertex) return true;
            // Otherwise only an edge of a two-point line or three-point plane splitter can
            // qualify, and only when its curve is a circle.
            if (!pointFeature || !geometryType.IsEdge()) return false;
            BasePart part = _model.Geometry.GetPartFromId(ids[2]);
            return part != null && part.Visualization != null && part.Visualization.EdgeTypes != null &&
                   part.Visualization.EdgeTypes[ids[0]] == GeomCurveType.Circle;
        }
        // The point of the item as it is drawn: moved with its part in an exploded view
        private bool TryGetSplitGeometryDisplayPoint(int geometryId, out double[] point)
        {
            if (!TryGetSplitGeometryPoint(geometryId, out point)) return false;
            BasePart part = _model.Geometry.GetPartFromId(FeMesh.GetPartIdFromGeometryId(geometryId));
            // In an exploded view the part is drawn moved by its offset, so the point is shifted
            // the same way; the new array leaves the point first obtained untouched.
            if (IsExplodedViewActive() && part != null && part.Offset != null)
                point = new double[] { point[0] + part.Offset[0], point[1] + part.Offset[1], point[2] + part.Offset[2] };
            return true;
        }
        // The parts the splitter is picked on
        private string[] GetSplitGeometryPickedPartNames(GeometryFeature geometryFeature)
        {
            // The feature's own part names come first; parts from the picks follow in pick order,
            // each name once.
            List<string> partNames = new List<string>(geometryFeature.PartNames ?? new string[0]);
            if (geometryFeature.SplitterData != null)
            {
                foreach (SelectionNodeMouse node in geometryFeature.SplitterData.Nodes.OfType<SelectionNodeMouse>())
                {
                    if (node.PartIds == null) continue;
                    foreach (int partId in node.PartIds)
                    {
                        BasePart part = _model.Geometry.GetPartFromId(partId);
                        if (part != null && !partNames.Contains(part.Name)) partNames.Add(part.Name);
                    }
                }
            }
            return partNames.ToArray();
        }
        // Adds the names of the parts of the items; a compound part gives its sub parts
        private void AddSplitGeometryPartNames(int[] geometryIds, List<string> partNames)
        {
            if (geometryIds == null) return;
            foreach (int geometryId in geometryIds)
            {
                BasePart part = _model.Geometry.GetPartFromId(FeMesh.GetPartIdFromGeometryId(geometryId));
                if (part == null) continue;
                // A compound part stands for its sub parts, so their names are added instead of
                // its own; each name is added only once.
                string[] names = part is CompoundGeometryPart compoundPart ? compoundPart.SubPartNames : new string[] { part.Name };
                foreach (string name in names) if (!partNames.Contains(name)) partNames.Add(name);
            }
        }
        // Two unit directions that span the plane with the normal
        private static void GetSplitGeometryPlaneDirections(double[] normal, out double[] first, out double[] second)
        {
            // A normal that can't be normalized is replaced by the z axis.
            double[] n = NormalizeSplitGeometryDirection(normal) ?? new double[] { 0, 0, 1 };
            // Start from the axis least aligned with the normal
            double[] axis = Math.Abs(n[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            double dot = axis[0] * n[0] + axis[1] * n[1] + axis[2] * n[2];
            // Removing the normal's share of the axis leaves a vector in the plane, and the 0.9
            // limit keeps that remainder far from zero; e.g. n (0,0,1) with axis (1,0,0) gives dot
            // 0 and first (1,0,0).
            first = NormalizeSplitGeometryDirection(new double[] { axis[0] - dot * n[0], axis[1] - dot * n[1], axis[2] - dot * n[2] });
            // second is n × first, so first, second and n form a right-handed set: for n (0,0,1)
            // second is (0,1,0).
            second = new double[] { n[1] * first[2] - n[2] * first[1], n[2] * first[0] - n[0] * first[2],
                                    n[0] * first[1] - n[1] * first[0] };
        }
        // The range of the corners of the extent box (xmin, xmax, ymin, ymax, zmin, zmax) along the two plane directions
        private static void GetSplitGeometryExtentOnPlane(double[] origin, double[] first, double[] second, double[] extent,
                                                          out double minFirst, out double maxFirst,
                                                          out double minSecond, out double maxSecond)
        {
            GetSplitGeometryAxisRange(origin, first, extent, out minFirst, out maxFirst);
            GetSplitGeometryAxisRange(origin, second, extent, out minSecond, out maxSecond);
        }
        // The shift of the edges to where the extruded surface starts (first) and the extrusion itself (second)
        private void GetSplitGeometryExtrusion(SplitByExtrudedEdges extrudedEdges, double[] extent,
                                               out double[] first, out double[] second)
        {
            double[] direction = NormalizeSplitGeometryDirection(extrudedEdges.GetExtrusionDirection());
            double start;
            double length;
            if (extrudedEdges.LengthType == SplitExtrusionLengthTypeEnum.Value)
            {
                // A length value runs from the edges, and both directions centre it on them:
                // length 5 gives start -5 and an extrusion of 10.
                start = extrudedEdges.BothDirections ? -extrudedEdges.Length : 0;
                length = extrudedEdges.BothDirections ? 2 * extrudedEdges.Length : extrudedEdges.Length;
            }
            else
            {
                // Through the region: from the edges past the extent box
                double[] edgeRange = GetSplitGeometryEdgeRange(extrudedEdges.SplitterIds, direction);
                // With a zero origin, tMin and tMax are the positions of the extent box along the
                // direction, in the same measure as the edge range.
                GetSplitGeometryAxisRange(new double[3], direction, extent, out double tMin, out double tMax);
                // One way starts at the edges and reaches the far end of the box; both ways shifts
                // the surface so the farthest edge point starts at the box. E.g. edges at 2..3 and
                // box 0..10: one way gives start 0 and length 8, both ways gives start -3 and
                // length 11, so the point at 3 spans 0..11 and the point at 2 spans -1..10.
                start = extrudedEdges.BothDirections ? tMin - edgeRange[1] : 0;
                length = tMax - (extrudedEdges.BothDirections ? tMin + edgeRange[0] - edgeRange[1] : edgeRange[0]);
            }
            // Both results are scalars times the unit direction.
            first = new double[] { start * direction[0], start * direction[1], start * direction[2] };
            second = new double[] { length * direction[0], length * direction[1], length * direction[2] };
        }
        // The smallest and the largest position of the edge points along the direction
        private double[] GetSplitGeometryEdgeRange(int[] geometryIds, double[] direction)
        {
            double min = double.MaxValue;
            double max = double.MinValue;
            foreach (int geometryId in geometryIds ?? new int[0])
            {
                double[][] points = GetSplitGeometryEdgeCoor(geometryId);
                if (points == null) continue;
                foreach (double[] p in points)
                {
                    // t is the position of the point along the direction.
                    double t = p[0] * direction[0] + p[1] * direction[1] + p[2] * direction[2];
                    min = Math.Min(min, t);
                    max = Math.Max(max, t);
                }
            }
            // With no edge points, min stays above max and the range is [0, 0].
            return min > max ? new double[2] : new double[] { min, max };
        }
        private void DrawSplitGeometryToolSurface(string name, double[][] points, int[][] cells)
        {
            // While a recorder is set, surfaces are captured instead of drawn.
            if (_splitToolSymbolRecorder != null)
            {
                _splitToolSymbolRecorder.AddSurface(points, cells);
                return;
            }
            DrawSplitGeometryToolCells(name, points, cells);
        }
        private void DrawSplitGeometryToolBorder(string name, double[][] points, int[][] lines)
        {
            // While recording, borders are neither recorded nor drawn.
            if (_splitToolSymbolRecorder != null) return;
            DrawSplitGeometryToolCells(name, points, lines);
        }
        private void DrawSplitGeometryToolCells(string name, double[][] points, int[][] cells)
        {
            if (_form == null) return;
            vtkMaxActorData data = new vtkMaxActorData();
            data.Name = name;
            data.Color = _settings.Pre.SplitToolSymbolColor;
            data.Layer = vtkRendererLayer.UserGeometry;
            // The actor keeps the split tool color and isn't pickable, so it can't be selected in
            // place of the geometry.
            data.KeepOwnColor = true;
            data.Pickable = false;
            data.Geometry.Nodes.Coor = GetSplitGeometrySymbolCoor(points);
            data.Geometry.Cells = cells;
            ApplyLighting(data);
            _form.Add3DNodes(data);
            // The name is kept so the actor can be removed with the other symbol actors.
            RememberGeometryFeatureSymbolActor(data);
        }
        // The symbol actors are removed together when the tool changes
        private void RememberGeometryFeatureSymbolActor(vtkMaxActorData data)
        {
            // A name is added only once, even if an actor of the same name is drawn again.
            if (!_geometryFeatureSymbolActorNames.Contains(data.Name)) _geometryFeatureSymbolActorNames.Add(data.Name);
        }

        #endregion  ################################################################################################################
    }
}

/*
 * Paints the main window's viewport with GDI+ and keeps the window's state, camera and result
 * settings. The camera is an eye point, a target point, an up vector and a parallel scale. Each
 * paint projects the 3D points orthographically along the camera. Camera, actor and result methods
 * change the shared fields and then call Render. Render asks the controller for the result display
 * when the Results view is current, then invalidates the viewport so Viewport_Paint draws from
 * those fields. Any change to a tree item rebuilds the whole model tree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CaeGlobals;
using CaeMesh;
using CaeResults;
using vtkControl;

namespace PrePoMax
{
    // The viewport, the model tree and the state of the main window. The viewport stands in for the VTK view:
    // it keeps the camera, the actors and the result settings and draws the nodes of the displayed mesh
    // and of the actors as points, seen along the camera
    public partial class FrmMain
    {
        // Variables                                                                                                                
        private Dictionary<string, vtkMaxActorData> _actors = new Dictionary<string, vtkMaxActorData>();
        /// <summary>
        /// Replaced as a whole by DrawAnnotations and drawn again on every paint.
        /// </summary>
        private ArrowAnnotation[] _annotations = new ArrowAnnotation[0];
        /// <summary>
        /// The camera: eye minus target gives the direction from the target to the eye, and its
        /// length is the viewing distance that SetStandardView keeps.
        /// </summary>
        private double[] _eyePosition = new double[] { 0, 0, 1 };
        private double[] _targetPosition = new double[] { 0, 0, 0 };
        private double[] _upVector = new double[] { 0, 1, 0 };
        /// <summary>
        /// Half of the world extent shown across the shorter side of the viewport: with a 400 x 300
        /// viewport and a parallel scale of 1, the paint uses 300 / 2 = 150 pixels per unit.
        /// </summary>
        private double _parallelScale = 1;
        /// <summary>
        /// Passed with the factor to the controller on each render; setting a factor switches the
        /// type to UserDefined.
        /// </summary>
        private DeformationScaleFactorTypeEnum _deformationType = DeformationScaleFactorTypeEnum.Automatic;
        private float _deformationFactor = 1;
        /// <summary>
        /// The field and component picked in the results tree, used by SelectStepAndIncrement when
        /// nothing is plotted yet.
        /// </summary>
        private string _selectedFieldName;
        private string _selectedComponentName;
        /// <summary>
        /// Recomputed by Render; null outside the Results view. When set, the paint draws it
        /// instead of the displayed mesh, and zoom to fit uses its deformed coordinates.
        /// </summary>
        private vtkMaxActorData _resultData;
        private bool _screenUpdating = true;
        // Mono's ExpandAll selects the nodes it expands: those selections show no view
        private bool _treeRegenerating;
        /// <summary>
        /// Turning rendering back on renders once, so several changes made while it is off cost a
        /// single redraw.
        /// </summary>
        private bool _renderingOn = true;
        /// <summary>
        /// The text of the call that currently shows as working, or null while ready.
        /// </summary>
        private string _workingText;
        /// <summary>
        /// Written by StartPythonEngine when loading fails and returned as the error of every later
        /// Python request.
        /// </summary>
        private string _pythonEngineError;
        private bool _pythonEngineStarted;


        // Properties                                                                                                               
        // While off, the model tree is not regenerated
        public bool ScreenUpdating { get { return _screenUpdating; } set { _screenUpdating = value; } }
        // While off, the viewport is not redrawn
        public bool RenderingOn
        {
            get { return _renderingOn; }
            set
            {
                _renderingOn = value;
                if (_renderingOn) Render();
            }
        }


        #region State  #############################################################################################################

        // Shows that a call is running on the model; false when another one already shows it
        public bool SetStateWorking(string text, bool showProgress)
        {
            // Only one working state shows at a time: a second call leaves the label alone and
            // returns false.
            if (_workingText != null) return false;
            _workingText = text;
            InvokeIfRequired(() => { _stateLabel.Text = text + " ..."; UseWaitCursor = true; });
            return true;
        }
        public void SetStateReady(string text)
        {
            // Only the text that set the working state can clear it, so a nested call whose
            // SetStateWorking returned false cannot reset the outer state.
            if (_workingText != text) return;
            _workingText = null;
            InvokeIfRequired(() => { _stateLabel.Text = "Ready"; UseWaitCursor = false; });
        }

        #endregion  ################################################################################################################

        #region Model tree  ########################################################################################################

        public void SetCurrentView(ViewGeometryModelResults view)
        {
            InvokeIfRequired(() =>
            {
                // Indexed by the integer value of the view, so the order of this array must match
                // the order of the enum values.
                string[] names = new string[] { "Geometry", "FE Model", "Results" };
                Text = Globals.ProgramName + " - " + names[(int)view];
                RegenerateTree();
                Render();
            });
        }
        public void RegenerateTree(bool blockRendering = false)
        {
            // Skipped while screen updating is off or before the controller exists; no render
            // happens in that case either.
            if (!_screenUpdating || _controller == null) return;
            InvokeIfRequired(() =>
            {
                // Raised for the whole rebuild, so the selections that ExpandAll makes are ignored
                // as described at the field.
                _treeRegenerating = true;
                // BeginUpdate and EndUpdate keep the tree from repainting while it is cleared,
                // refilled and expanded.
                _modelTree.BeginUpdate();
                _modelTree.Nodes.Clear();
                AddTreeNodes();
                _modelTree.ExpandAll();
                _modelTree.EndUpdate();
                _treeRegenerating = false;
            });
            // Callers that render on their own pass true to avoid a second redraw.
            if (!blockRendering) Render();
        }
        // The old item is null when the item changed in place
        public void UpdateTreeNode(ViewGeometryModelResults view, string oldItemName, NamedClass item, NamedClass old,
                                   bool setSelected = false)
        {
            // The whole tree is rebuilt and rendered, whatever item changed.
            RegenerateTree();
        }
        public void UpdateTreeNodeLayout(ViewGeometryModelResults view, string itemName, NamedClass item, string parentName)
        {
            RegenerateTree();
        }

        #endregion  ################################################################################################################

        #region Viewport  ##########################################################################################################

        public void Clear3D()
        {
            // Removes every actor, selection actors included.
            _actors.Clear();
            Render();
        }
        public void Clear3DSelection()
        {
            // ToArray collects the names first, because removing entries from a dictionary while
            // enumerating it throws.
            foreach (string name in _actors.Where(entry => entry.Value.Layer == vtkRendererLayer.Selection)
                                           .Select(entry => entry.Key).ToArray())
                _actors.Remove(name);
            Render();
        }
        public void Add3DNodes(vtkMaxActorData data)
        {
            string name = data.Name;
            // An unnamed actor gets the first free name from actor_<count> upward. With two actors
            // named a and actor_2, actor_2 is taken and actor_3 is used. An actor with an existing
            // name replaces the old one.
            for (int i = _actors.Count; name == null; i++) if (!_actors.ContainsKey("actor_" + i)) name = "actor_" + i;
            _actors[name] = data;
            Render();
        }
        public void AddOrientedArrowsActor(vtkMaxActorData data, double symbolSize, bool invert, double relativeSize)
        {
            // The arrows are drawn as their start and end points
            double length = symbolSize * relativeSize * _parallelScale / 200 * (invert ? -1 : 1);
            // The length above is proportional to the parallel scale at the time of the call: a
            // symbol size of 40, a relative size of 1 and a parallel scale of 10 give 40 * 1 * 10
            // / 200 = 2 units, and inverting makes it -2.
            List<double[]> points = new List<double[]>();
            // Missing coordinates or normals count as empty arrays.
            double[][] coor = data.Geometry.Nodes.Coor ?? new double[0][];
            double[][] normals = data.Geometry.Nodes.Normals ?? new double[0][];
            for (int i = 0; i < coor.Length; i++)
            {
                points.Add(coor[i]);
                // A node with a normal adds its own point and the arrow tip; a node beyond the
                // normals adds only its own point.
                if (i < normals.Length)
                    points.Add(new double[] { coor[i][0] + normals[i][0] * length, coor[i][1] + normals[i][1] * length,
                                              coor[i][2] + normals[i][2] * length });
            }
            // The coordinates of the given data are replaced, so the caller's object is changed
            // before it is stored as an actor.
            data.Geometry.Nodes.Coor = points.ToArray();
            Add3DNodes(data);
        }
        public void DrawAnnotations(ArrowAnnotation[] annotations)
        {
            // The array is kept as given and replaces the previous annotations.
            _annotations = annotations;
            Render();
        }
        public void RedrawResults()
        {
            // The result display is recomputed inside Render from the current deformation
            // settings.
            Render();
        }
        // Smooths the surface of a geometry part and writes it to an stl file
        public void SmoothPart(string partName, double smoothFactor, string fileName)
        {
            FeMesh geometry = _controller.Model.Geometry;
            BasePart part = geometry.Parts[partName];
            // Laplacian smoothing of the part nodes: each node moves towards the center of its neighbours
            Dictionary<int, double[]> coor = part.NodeLabels.ToDictionary(id => id, id => geometry.Nodes[id].Coor.ToArray());
            Dictionary<int, HashSet<int>> neighbours = part.NodeLabels.ToDictionary(id => id, id => new HashSet<int>());
            foreach (int elementId in part.Labels)
            {
                int[] nodeIds = geometry.Elements[elementId].NodeIds;
                // All nodes of an element become neighbours of each other, so a quadrilateral also
                // links its diagonal corners. Every node id of the part's elements must be a key
                // here, or the dictionary throws.
                foreach (int nodeId in nodeIds) neighbours[nodeId].UnionWith(nodeIds.Where(id => id != nodeId));
            }
            // A factor of zero or less falls back to 0.5. A node at x = 0 with neighbours at x = 1
            // and x = 3 moves by 0.5 * (2 - 0) to x = 1; a factor of 1 moves it onto the neighbour
            // average.
            double factor = smoothFactor > 0 ? smoothFactor : 0.5;
            Dictionary<int, double[]> smoothed = new Dictionary<int, double[]>();
            foreach (KeyValuePair<int, HashSet<int>> entry in neighbours)
            {
                double[] position = coor[entry.Key].ToArray();
                // A node without neighbours keeps its position.
                if (entry.Value.Count > 0)
                {
                    for (int i = 0; i < 3; i++)
                        position[i] += factor * (entry.Value.Average(id => coor[id][i]) - position[i]);
                }
                smoothed.Add(entry.Key, position);
            }
            // Write the triangles
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // ASCII STL: each facet gets a zero normal and three vertices.
            sb.AppendLine("solid " + partName);
            foreach (int elementId in part.Labels)
            {
                FeElement element = geometry.Elements[elementId];
                int[] nodeIds = element.NodeIds;
                // Elements with fewer than three nodes give no facet.
                if (nodeIds.Length < 3) continue;
                // Quadrilaterals are split along the diagonal from node 0 to node 2; any other
                // element gives one triangle from its first three nodes.
                int[][] triangles = element is LinearQuadrilateralElement || element is ParabolicQuadrilateralElement ?
                                    new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } } : new[] { new[] { 0, 1, 2 } };
                foreach (int[] triangle in triangles)
                {
                    sb.AppendLine("facet normal 0 0 0");
                    sb.AppendLine("outer loop");
                    for (int i = 0; i < 3; i++)
                    {
                        double[] p = smoothed[nodeIds[triangle[i]]];
                        // The invariant culture writes a dot as the decimal separator in every
                        // locale.
                        sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                    "vertex {0} {1} {2}", p[0], p[1], p[2]));
                    }
                    sb.AppendLine("endloop");
                    sb.AppendLine("endfacet");
                }
            }
            sb.AppendLine("endsolid " + partName);
            // An existing file is overwritten.
            System.IO.File.WriteAllText(fileName, sb.ToString());
        }
        // The result display is computed by the controller for the deformation and the plotted component of the view
        private void Render()
        {
            // While rendering is off, the result display is not recomputed either, so it can be
            // stale until rendering is turned on again.
            if (!_renderingOn) return;
            _resultData = _controller?.CurrentView == ViewGeometryModelResults.Results ?
                          _controller.GetResultActorData(_deformationType, _deformationFactor) : null;
            // Before the window handle exists, the data is updated but no paint is requested.
            if (!IsHandleCreated) return;
            InvokeIfRequired(() => _viewport.Invalidate());
        }
        private void Viewport_Paint(object sender, PaintEventArgs e)
        {
            if (_controller == null) return;
            // The camera axes
            double[] view = Normalize(Subtract(_targetPosition, _eyePosition));
            // The screen axes are rebuilt from the view direction, so a stored up vector that is
            // not perpendicular to it still gives an orthonormal right and up pair.
            double[] right = Normalize(Cross(view, _upVector));
            double[] up = Cross(right, view);
            double scale = Math.Min(_viewport.Width, _viewport.Height) / (2 * Math.Max(_parallelScale, 1e-30));
            // The target maps to the viewport center. Screen y grows downwards, so the up
            // component is subtracted: a point 1 unit up at 150 pixels per unit in a
            // 300-pixel-high viewport lands at y = 150 - 150 = 0.
            Func<double[], PointF> project = p =>
            {
                double[] d = Subtract(p, _targetPosition);
                return new PointF((float)(_viewport.Width / 2 + Dot(d, right) * scale),
                                  (float)(_viewport.Height / 2 - Dot(d, up) * scale));
            };
            // The result display: the deformed cells colored by the plotted values and the min/max marks
            if (_resultData != null) PaintResults(e.Graphics, project, view);
            // The displayed mesh: the cells of the visualization filled with the part color and its model edges
            FeMesh mesh = _controller.DisplayedMesh;
            // The mesh is drawn only when no result display is painted instead.
            if (mesh != null && _resultData == null)
            {
                // Hidden parts and parts without visualization data are skipped.
                foreach (BasePart part in mesh.Parts.Values.Where(part => part.Visible && part.Visualization != null))
                {
                    VisualizationData visualization = part.Visualization;
                    Func<int, PointF> nodePoint = nodeId => project(mesh.Nodes[nodeId].Coor);
                    // The cells from the back to the front, lighter the more they face the camera
                    if (visualization.Cells != null)
                    {
                        // Cells of 6 or 8 nodes keep their first 3 or 4. The depth is the mean
                        // position along the view direction, and sorting it descending draws far
                        // cells first so near cells cover them.
                        var cells = visualization.Cells.Where(cell => cell.Length >= 3)
                                                       .Select(cell => cell.Take(cell.Length == 6 || cell.Length == 8 ? cell.Length / 2 :
                                                                                 cell.Length).ToArray())
                                                       .Select(cell => new { Cell = cell, Depth = cell.Average(id => Dot(mesh.Nodes[id].Coor, view)) })
                                                       .OrderByDescending(item => item.Depth);
                        foreach (var item in cells)
                        {
                            double[] a = mesh.Nodes[item.Cell[0]].Coor;
                            double[] normal = Normalize(Cross(Subtract(mesh.Nodes[item.Cell[1]].Coor, a), Subtract(mesh.Nodes[item.Cell[2]].Coor, a)));
                            // The shade runs from 0.4 edge-on to 1 when facing the camera, and the
                            // absolute value lights both sides. A normal 60 degrees from the view
                            // gives 0.4 + 0.6 * 0.5 = 0.7.
                            double light = 0.4 + 0.6 * Math.Abs(Dot(normal, view));
                            Color color = Color.FromArgb(part.Color.A, (int)(part.Color.R * light), (int)(part.Color.G * light),
                                                         (int)(part.Color.B * light));
                            using (Brush brush = new SolidBrush(color)) e.Graphics.FillPolygon(brush, item.Cell.Select(nodePoint).ToArray());
                        }
                    }
                    // Each edge cell is drawn as a line between its first two nodes.
                    if (visualization.EdgeCells != null)
                        foreach (int[] edgeCell in visualization.EdgeCells)
                            e.Graphics.DrawLine(Pens.Black, nodePoint(edgeCell[0]), nodePoint(edgeCell[1]));
                }
            }
            // The actors
            foreach (vtkMaxActorData actor in _actors.Values)
            {
                // Actors without coordinates are skipped.
                if (actor.Geometry.Nodes.Coor == null) continue;
                // Points are drawn at least 2 pixels wide.
                int size = Math.Max(actor.NodeSize, 2);
                // The cells of an actor index its own coordinate array, not mesh node ids.
                if (actor.Geometry.Cells != null)
                {
                    // Polygons and lines are drawn by their outlines
                    using (Pen pen = new Pen(actor.Color))
                    {
                        foreach (int[] cell in actor.Geometry.Cells)
                        {
                            PointF[] points = cell.Select(index => project(actor.Geometry.Nodes.Coor[index])).ToArray();
                            // A cell with a single point draws nothing.
                            if (points.Length > 2) e.Graphics.DrawPolygon(pen, points);
                            else if (points.Length == 2) e.Graphics.DrawLine(pen, points[0], points[1]);
                        }
                    }
                    // The nodes of an actor with cells are not drawn as dots.
                    continue;
                }
                using (Brush brush = new SolidBrush(actor.Color))
                {
                    foreach (double[] coor in actor.Geometry.Nodes.Coor)
                    {
                        PointF point = project(coor);
                        e.Graphics.FillEllipse(brush, point.X - size / 2f, point.Y - size / 2f, size, size);
                    }
                }
            }
            // The annotations
            foreach (ArrowAnnotation annotation in _annotations)
            {
                PointF point = project(annotation.AnchorPoint);
                // A fixed leader runs 30 pixels up and right from the anchor, with the text just
                // beyond its end.
                e.Graphics.DrawLine(Pens.Black, point, new PointF(point.X + 30, point.Y - 30));
                e.Graphics.DrawString(annotation.Text, Font, Brushes.Black, point.X + 32, point.Y - 40);
            }
        }

        private void PaintResults(Graphics graphics, Func<double[], PointF> project, double[] view)
        {
            double[][] coor = _resultData.Geometry.Nodes.Coor;
            float[] values = _resultData.Geometry.Nodes.Values;
            // The cells must not be null here. They are thinned and ordered back to front like the
            // mesh cells.
            var cells = _resultData.Geometry.Cells.Where(cell => cell.Length >= 3)
                                   .Select(cell => cell.Take(cell.Length == 6 || cell.Length == 8 ? cell.Length / 2 : cell.Length)
                                                       .ToArray())
                                   .OrderByDescending(cell => cell.Average(index => Dot(coor[index], view)));
            foreach (int[] cell in cells)
            {
                // A cell gets the color of the average of its node values; without values it is
                // white.
                Color color = values == null ? Color.White : GetSpectrumColor(cell.Average(index => values[index]));
                using (Brush brush = new SolidBrush(color))
                    graphics.FillPolygon(brush, cell.Select(index => project(coor[index])).ToArray());
                graphics.DrawPolygon(Pens.Black, cell.Select(index => project(coor[index])).ToArray());
            }
            //
            int[] marks = { _resultData.MinNodeIndex, _resultData.MaxNodeIndex };
            // A negative node index means the result has no such mark.
            string[] texts = { "Min: ", "Max: " };
            for (int i = 0; i < 2; i++)
            {
                if (marks[i] < 0) continue;
                PointF point = project(coor[marks[i]]);
                graphics.FillEllipse(Brushes.Black, point.X - 4, point.Y - 4, 8, 8);
                // Marks exist only together with node values, which the value lookup here depends
                // on.
                string text = texts[i] + values[marks[i]].ToString("G4");
                // Left of the mark where the text would leave the viewport
                float width = graphics.MeasureString(text, Font).Width;
                // With a 500-pixel-wide viewport, a mark at x = 450 and text 80 pixels wide, 450 +
                // 6 + 80 exceeds 500, so the text starts at 450 - 6 - 80 = 364.
                float x = point.X + 6 + width > _viewport.Width ? point.X - 6 - width : point.X + 6;
                graphics.DrawString(text, Font, Brushes.Black, x, point.Y + 6);
            }
        }
        // The color of the band of the legend the value is in, from blue at the minimum to red at the maximum
        private Color GetSpectrumColor(double value)
        {
            // At least two colors, so the division by the number of colors minus one stays valid.
            int numberOfColors = Math.Max(_resultData.NumberOfColors, 2);
            double range = _resultData.MaxValue - _resultData.MinValue;
            // A zero range puts every value in the middle band.
            double position = range > 0 ? (value - _resultData.MinValue) / range : 0.5;
            // The clamp keeps the maximum in the last band. With 5 colors, position 0.5 gives band
            // 2 and hue 240 * (1 - 2 / 4) = 120, green. The minimum gives band 0 and hue 240,
            // blue; the maximum gives band 4 and hue 0, red.
            int band = (int)Math.Floor(Math.Max(0, Math.Min(0.999999, position)) * numberOfColors);
            double hue = 240 * (1 - (double)band / (numberOfColors - 1));
            // Fully saturated hue to RGB
            double h = hue / 60;
            // The middle component of the hue sector: hue 120 gives h = 2 and x = 0, so the h < 3
            // branch returns pure green.
            double x = 1 - Math.Abs(h % 2 - 1);
            double[] rgb = h < 1 ? new[] { 1, x, 0 } : h < 2 ? new[] { x, 1, 0 } : h < 3 ? new[] { 0, 1, x } :
                           h < 4 ? new[] { 0, x, 1 } : new[] { x, 0, 1 };
            return Color.FromArgb((int)(255 * rgb[0]), (int)(255 * rgb[1]), (int)(255 * rgb[2]));
        }

        #endregion  ################################################################################################################

        #region Camera  ############################################################################################################

        public void SetStandardView(string orientation, bool animate)
        {
            double[] direction;     // from the target to the eye
            double[] up = new double[] { 0, 1, 0 };
            switch (orientation)
            {
                case "Front": direction = new double[] { 0, 0, 1 }; break;
                case "Back": direction = new double[] { 0, 0, -1 }; break;
                // Looking along the Y axis needs an up vector other than Y.
                case "Top": direction = new double[] { 0, 1, 0 }; up = new double[] { 0, 0, -1 }; break;
                case "Bottom": direction = new double[] { 0, -1, 0 }; up = new double[] { 0, 0, 1 }; break;
                case "Left": direction = new double[] { -1, 0, 0 }; break;
                case "Right": direction = new double[] { 1, 0, 0 }; break;
                case "Isometric": direction = new double[] { 1, 1, 1 }; break;
                case "IsometricNegative": direction = new double[] { -1, -1, -1 }; break;
                // Normal snaps the view direction to the nearest axis and keeps the up vector;
                // Vertical keeps the direction and snaps the up vector.
                case "Normal": direction = SnapToAxis(Subtract(_eyePosition, _targetPosition)); up = _upVector; break;
                case "Vertical": direction = Subtract(_eyePosition, _targetPosition); up = SnapToAxis(_upVector); break;
                // Any other string throws.
                default: throw new ArgumentException("The orientation " + orientation + " is not known.");
            }
            // The distance from the eye to the target stays as it was.
            double distance = Length(Subtract(_eyePosition, _targetPosition));
            direction = Normalize(direction);
            // The up vector perpendicular to the view direction
            double[] right = Cross(up, direction);
            // When the up vector is parallel to the direction, for example Normal snapping onto Y
            // while up is Y, the Z axis builds the right vector instead.
            if (Length(right) < 1e-9) right = Cross(new double[] { 0, 0, 1 }, direction);
            // The up vector is rebuilt perpendicular to the direction from the right vector.
            _upVector = Normalize(Cross(direction, Normalize(right)));
            _eyePosition = Add(_targetPosition, Scale(direction, distance));
            Render();
        }
        public void SetZoomToFit(bool animate)
        {
            FeMesh mesh = _controller.DisplayedMesh;
            BoundingBox box = null;
            // The result display takes priority over the mesh, so the deformed shape is framed.
            if (_resultData != null)
            {
                // The deformed result display
                box = new BoundingBox();
                foreach (double[] coor in _resultData.Geometry.Nodes.Coor) box.IncludeCoor(coor);
            }
            else if (mesh != null)
            {
                foreach (BasePart part in mesh.Parts.Values.Where(part => part.Visible && part.BoundingBox != null))
                {
                    // A copy is taken so that IncludeBox does not grow the part's own box.
                    if (box == null) box = part.BoundingBox.DeepCopy();
                    else box.IncludeBox(part.BoundingBox);
                }
            }
            // With nothing visible, the camera stays unchanged.
            if (box == null) return;
            //
            double[] direction = Normalize(Subtract(_eyePosition, _targetPosition));
            // The minimum keeps a model of a single point from giving a parallel scale of zero.
            double diagonal = Math.Max(box.GetDiagonal(), 1e-6);
            _targetPosition = new double[] { (box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2 };
            // The current view direction is kept. A diagonal of 10 puts the eye 20 units from the
            // box center and sets the parallel scale to 5, so at min(width, height) / 10 pixels
            // per unit the diagonal spans the shorter viewport side.
            _eyePosition = Add(_targetPosition, Scale(direction, 2 * diagonal));
            _parallelScale = diagonal / 2;
            Render();
        }
        public void GetViewParameters(out double[] eyePosition, out double[] targetDisplayCoor, out double[] upVector,
                                      out double parallelScale)
        {
            // Copies are returned, so callers cannot change the camera through these arrays.
            eyePosition = _eyePosition.ToArray();
            targetDisplayCoor = _targetPosition.ToArray();
            upVector = _upVector.ToArray();
            parallelScale = _parallelScale;
        }
        public void SetViewParameters(bool animate, double[] eyePosition, double[] targetDisplayCoor, double[] upVector,
                                      double parallelScale)
        {
            _eyePosition = eyePosition.ToArray();
            _targetPosition = targetDisplayCoor.ToArray();
            // The arrays are copied and the up vector is normalized but not made perpendicular;
            // the paint does that.
            _upVector = Normalize(upVector);
            _parallelScale = parallelScale;
            Render();
        }
        // Rotates the camera around the target: the azimuth around the up vector, the elevation around the
        // horizontal axis of the view and the roll around the view direction; in degrees
        public void Rotate(double azimuthAngle, double elevationAngle, double rollAngle)
        {
            // The eye as an offset from the target, so the rotations turn it around the target.
            double[] eye = Subtract(_eyePosition, _targetPosition);
            eye = RotateAround(eye, _upVector, azimuthAngle);
            // The horizontal axis is taken after the azimuth turn.
            double[] right = Normalize(Cross(Scale(eye, -1), _upVector));
            // Elevation turns the eye and the up vector by the same angle around the same axis, so
            // they stay as perpendicular as before.
            eye = RotateAround(eye, right, -elevationAngle);
            _upVector = Normalize(RotateAround(_upVector, right, -elevationAngle));
            // Roll turns only the up vector around the direction from the eye to the target.
            _upVector = Normalize(RotateAround(_upVector, Normalize(Scale(eye, -1)), rollAngle));
            // Rotations keep lengths, so the distance to the target is unchanged.
            _eyePosition = Add(_targetPosition, eye);
            Render();
        }
        private static double[] RotateAround(double[] v, double[] axis, double angleDeg)
        {
            // Rodrigues' rotation formula
            double a = angleDeg * Math.PI / 180;
            // Rotating (1, 0, 0) by 90 degrees around (0, 0, 1): the cosine terms vanish and the
            // cross product gives (0, 1, 0).
            double[] k = Normalize(axis);
            double[] cross = Cross(k, v);
            double dot = Dot(k, v);
            double[] r = new double[3];
            for (int i = 0; i < 3; i++) r[i] = v[i] * Math.Cos(a) + cross[i] * Math.Sin(a) + k[i] * dot * (1 - Math.Cos(a));
            return r;
        }
        private static double[] SnapToAxis(double[] v)
        {
            int index = 0;
            // The component with the largest magnitude wins, and a tie keeps the lower index:
            // (0.3, -0.8, 0.5) becomes (0, -1, 0).
            for (int i = 1; i < 3; i++) if (Math.Abs(v[i]) > Math.Abs(v[index])) index = i;
            double[] axis = new double[3];
            // A zero vector gives (1, 0, 0).
            axis[index] = Math.Sign(v[index]) == 0 ? 1 : Math.Sign(v[index]);
            return axis;
        }
        private static double[] Add(double[] a, double[] b) { return new double[] { a[0] + b[0], a[1] + b[1], a[2] + b[2] }; }
        private static double[] Subtract(double[] a, double[] b) { return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] }; }
        private static double[] Scale(double[] a, double s) { return new double[] { a[0] * s, a[1] * s, a[2] * s }; }
        private static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        private static double Length(double[] a) { return Math.Sqrt(Dot(a, a)); }
        private static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        private static double[] Normalize(double[] a)
        {
            double length = Length(a);
            // A zero vector comes back as a zero copy instead of NaN components.
            return length == 0 ? a.ToArray() : Scale(a, 1 / length);
        }

        #endregion  ################################################################################################################

        #region Results  ###########################################################################################################

        public DeformationScaleFactorTypeEnum GetDeformationType()
        {
            return _deformationType;
        }
        public void SetDeformationType(DeformationScaleFactorTypeEnum deformationType)
        {
            _deformationType = deformationType;
            RedrawResults();
        }
        public float GetDeformationFactor()
        {
            return _deformationFactor;
        }
        public void SetDeformationFactor(float deformationFactor)
        {
            // Setting a factor always switches to the user-defined type.
            _deformationType = DeformationScaleFactorTypeEnum.UserDefined;
            _deformationFactor = deformationFactor;
            RedrawResults();
        }
        public void SetResultsUndeformedModelType(UndeformedModelTypeEnum undeformedModelType)
        {
            // The setting is written into the controller's post-processing settings.
            _controller.Settings.Post.UndeformedModel.Type = undeformedModelType;
            RedrawResults();
        }
        public void SetViewResultsType(ViewResultsTypeEnum viewResultsType)
        {
            _controller.ViewResultsType = viewResultsType;
            RedrawResults();
        }
        // Selects the field output component in the results tree
        public void SelectFieldOutputComponent(string fieldName, string componentName)
        {
            // Only stored; nothing is plotted or redrawn here.
            _selectedFieldName = fieldName;
            _selectedComponentName = componentName;
        }
        // Plots the component of the field at the current increment (the last one when none is plotted)
        public void SetFieldData(string fieldName, string componentName)
        {
            FeResults results = _controller.CurrentResult;
            FieldData current = _controller.CurrentFieldData;
            int stepId;
            int incrementId;
            // Without a plotted field, the last step is the largest step id, and its largest
            // increment id is used. Without any increments, Max throws.
            if (current != null)
            {
                stepId = current.StepId;
                incrementId = current.StepIncrementId;
            }
            else
            {
                Dictionary<int, int[]> increments = results.GetAllExistingIncrementIds();
                stepId = increments.Keys.Max();
                incrementId = increments[stepId].Max();
            }
            _controller.CurrentFieldData = results.GetFieldData(fieldName, componentName, stepId, incrementId);
            RedrawResults();
        }
        public void SelectStepAndIncrement(int stepId, int incrementId)
        {
            FieldData current = _controller.CurrentFieldData;
            // The field comes from the current plot, else from the tree selection, else the first
            // field of that increment with its first component.
            string fieldName = current != null ? current.Name : _selectedFieldName;
            string componentName = current != null ? current.Component : _selectedComponentName;
            if (fieldName == null)
            {
                fieldName = _controller.CurrentResult.GetFieldNames(stepId, incrementId).First();
                componentName = _controller.CurrentResult.GetFieldComponentNames(fieldName).First();
            }
            _controller.CurrentFieldData = _controller.CurrentResult.GetFieldData(fieldName, componentName, stepId, incrementId);
            RedrawResults();
        }

        #endregion  ################################################################################################################
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace PrePoMax
{
    public partial class Controller
    {
        // Variables                                                                                                                
        private Dictionary<ViewGeometryModelResults, ExplodedViewParameters> _explodedViewParameters =
            new Dictionary<ViewGeometryModelResults, ExplodedViewParameters>();
        private Dictionary<string, double[]> _explodedViewSuppressedOffsets = new Dictionary<string, double[]>();


        // Properties                                                                                                               
        public ViewGeometryModelResults CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                _form?.SetCurrentView(_currentView);
            }
        }
        // The mesh drawn in the current view
        public FeMesh DisplayedMesh
        {
            get
            {
                if (_currentView == ViewGeometryModelResults.Geometry) return _model.Geometry;
                else if (_currentView == ViewGeometryModelResults.Model) return _model.Mesh;
                else return CurrentResult?.Mesh;
            }
        }


        #region View  ##############################################################################################################

        public UndeformedModelTypeEnum GetUndeformedModelType()
        {
            return _settings.Post.UndeformedModel.Type;
        }
        // Draws what a script changed while the drawing was deferred
        public void UpdateDeferredScriptView()
        {
            if (_form == null) return;
            _form.InvokeIfRequired(() =>
            {
                _form.SetCurrentView(_currentView);
                _form.RegenerateTree();
                _form.RedrawResults();
            });
        }
        public void HighlightNodes(double[][] coordinates, bool useSecondaryHighlightColor)
        {
            if (_form == null || coordinates == null || coordinates.Length == 0) return;
            //
            vtkControl.vtkMaxActorData data = new vtkControl.vtkMaxActorData();
            data.Name = "highlightedNodes";
            data.Color = useSecondaryHighlightColor ? _settings.Pre.SecondaryHighlightColor : _settings.Pre.PrimaryHighlightColor;
            data.UseSecondaryHighlightColor = useSecondaryHighlightColor;
            data.Layer = vtkControl.vtkRendererLayer.Selection;
            data.NodeSize = _settings.Pre.HighlightNodeSymbolSize;
            data.Pickable = false;
            data.Geometry.Nodes.Coor = coordinates;
            //
            _form.Add3DNodes(data);
        }

        #endregion  ################################################################################################################

        #region Exploded view  #####################################################################################################

        // The exploded view moves the nodes of each part of the displayed mesh by the offset it keeps in BasePart.Offset
        public bool IsExplodedViewActive()
        {
            return _explodedViewParameters.ContainsKey(_currentView);
        }
        public void ApplyExplodedView(ExplodedViewParameters parameters, string[] partNames, bool update)
        {
            RemovePartOffsets(DisplayedMesh);
            _explodedViewParameters[_currentView] = parameters.DeepClone();
            ApplyPartOffsets(DisplayedMesh, GetExplodedViewOffsets(parameters, partNames));
            if (update) _form?.RedrawResults();
        }
        public void RemoveExplodedView(bool update, string[] partNames)
        {
            RemovePartOffsets(DisplayedMesh);
            _explodedViewParameters.Remove(_currentView);
            if (update) _form?.RedrawResults();
        }
        // Meshing runs without the exploded view: the parts being meshed are put back for the time being
        public void SuppressExplodedView(string[] partNames)
        {
            FeMesh geometry = _model.Geometry;
            if (geometry == null || partNames == null) return;
            foreach (string partName in partNames)
            {
                BasePart part;
                if (!geometry.Parts.TryGetValue(partName, out part) || part.Offset == null) continue;
                TranslatePart(geometry, part, part.Offset, -1);
                _explodedViewSuppressedOffsets[partName] = part.Offset;
                part.Offset = null;
            }
        }
        public void ResumeExplodedViews(bool update)
        {
            FeMesh geometry = _model.Geometry;
            foreach (KeyValuePair<string, double[]> entry in _explodedViewSuppressedOffsets)
            {
                BasePart part;
                if (geometry == null || !geometry.Parts.TryGetValue(entry.Key, out part)) continue;
                part.Offset = entry.Value;
                TranslatePart(geometry, part, part.Offset, 1);
            }
            _explodedViewSuppressedOffsets.Clear();
            if (update) _form?.RedrawResults();
        }
        // The offset of a part in the exploded view of the current view; null when it is not moved
        public double[] GetExplodedViewOffsetForGeneratedMeshPart(BasePart part, string[] partNames)
        {
            if (part == null || !IsExplodedViewActive()) return null;
            return part.Offset;
        }
        private Dictionary<string, double[]> GetExplodedViewOffsets(ExplodedViewParameters parameters, string[] partNames)
        {
            Dictionary<string, double[]> offsets = new Dictionary<string, double[]>();
            FeMesh mesh = DisplayedMesh;
            if (mesh == null) return offsets;
            //
            HashSet<string> names = partNames == null ? null : new HashSet<string>(partNames);
            BasePart[] parts = mesh.Parts.Values.Where(part => part.Visible && part.BoundingBox != null &&
                                                               (names == null || names.Contains(part.Name)))
                                                .ToArray();
            if (parts.Length == 0) return offsets;
            // The center the parts move away from
            double[] center;
            if (parameters.Method == ExplodedViewMethodEnum.CenterPoint) center = parameters.Center;
            else
            {
                BoundingBox box = parts[0].BoundingBox.DeepCopy();
                foreach (BasePart part in parts) box.IncludeBox(part.BoundingBox);
                center = GetCenter(box);
            }
            // The axes along which the parts move
            string axes = parameters.Direction.ToString();
            double[] mask = new double[] { axes.Contains("X") ? 1 : 0, axes.Contains("Y") ? 1 : 0, axes.Contains("Z") ? 1 : 0 };
            double factor = parameters.ScaleFactor * (parameters.Magnification - 1);
            //
            foreach (BasePart part in parts)
            {
                double[] partCenter = GetCenter(part.BoundingBox);
                double[] offset = new double[3];
                for (int i = 0; i < 3; i++) offset[i] = (partCenter[i] - center[i]) * mask[i] * factor;
                offsets.Add(part.Name, offset);
            }
            return offsets;
        }
        private static double[] GetCenter(BoundingBox box)
        {
            return new double[] { (box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2 };
        }
        private static void ApplyPartOffsets(FeMesh mesh, Dictionary<string, double[]> offsets)
        {
            if (mesh == null) return;
            foreach (KeyValuePair<string, double[]> entry in offsets)
            {
                BasePart part = mesh.Parts[entry.Key];
                part.Offset = entry.Value;
                TranslatePart(mesh, part, part.Offset, 1);
            }
        }
        private static void RemovePartOffsets(FeMesh mesh)
        {
            if (mesh == null) return;
            foreach (BasePart part in mesh.Parts.Values.Where(part => part.Offset != null))
            {
                TranslatePart(mesh, part, part.Offset, -1);
                part.Offset = null;
            }
        }
        private static void TranslatePart(FeMesh mesh, BasePart part, double[] offset, double sign)
        {
            foreach (int nodeId in part.NodeLabels)
            {
                FeNode node;
                if (!mesh.Nodes.TryGetValue(nodeId, out node)) continue;
                mesh.Nodes[nodeId] = new FeNode(nodeId, node.X + sign * offset[0], node.Y + sign * offset[1],
                                                node.Z + sign * offset[2]);
            }
            BoundingBox box = part.BoundingBox;
            if (box == null) return;
            box.MinX += sign * offset[0]; box.MaxX += sign * offset[0];
            box.MinY += sign * offset[1]; box.MaxY += sign * offset[1];
            box.MinZ += sign * offset[2]; box.MaxZ += sign * offset[2];
        }

        #endregion  ################################################################################################################
    }
}

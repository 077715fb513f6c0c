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
        private HashSet<string> _explodedViewSuppressedPartNames = new HashSet<string>();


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
                DrawExplodedView();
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

        public bool IsExplodedViewActive()
        {
            return _explodedViewParameters.ContainsKey(_currentView);
        }
        public void ApplyExplodedView(ExplodedViewParameters parameters, string[] partNames, bool update)
        {
            _explodedViewParameters[_currentView] = parameters.DeepClone();
            if (update) DrawExplodedView();
        }
        public void RemoveExplodedView(bool update, string[] partNames)
        {
            _explodedViewParameters.Remove(_currentView);
            if (update) DrawExplodedView();
        }
        // Meshing runs without the exploded view: the parts being meshed are put back for the time being
        public void SuppressExplodedView(string[] partNames)
        {
            if (partNames != null) _explodedViewSuppressedPartNames.UnionWith(partNames);
            DrawExplodedView();
        }
        public void ResumeExplodedViews(bool update)
        {
            _explodedViewSuppressedPartNames.Clear();
            if (update) DrawExplodedView();
        }
        // The offset of a part in the exploded view of the current view; null when it is not moved
        public double[] GetExplodedViewOffsetForGeneratedMeshPart(BasePart part, ExplodedViewParameters parameters)
        {
            if (part == null) return null;
            Dictionary<string, double[]> offsets = GetExplodedViewOffsets(parameters);
            double[] offset;
            if (offsets.TryGetValue(part.Name, out offset)) return offset;
            return null;
        }
        private Dictionary<string, double[]> GetExplodedViewOffsets(ExplodedViewParameters parameters)
        {
            Dictionary<string, double[]> offsets = new Dictionary<string, double[]>();
            if (parameters == null) _explodedViewParameters.TryGetValue(_currentView, out parameters);
            FeMesh mesh = DisplayedMesh;
            if (parameters == null || mesh == null) return offsets;
            //
            BasePart[] parts = mesh.Parts.Values.Where(part => part.Visible && part.BoundingBox != null &&
                                                               !_explodedViewSuppressedPartNames.Contains(part.Name))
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
        private void DrawExplodedView()
        {
            _form?.SetPartOffsets(GetExplodedViewOffsets(null));
        }

        #endregion  ################################################################################################################
    }
}

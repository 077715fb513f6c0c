/*
 * Keeps the current view and the exploded view of the mesh it displays. An exploded view is active
 * for a view while parameters are stored for that view. Applying one removes the earlier offsets
 * and computes a new offset for each part. It then moves the part's nodes and bounding box and
 * records the offset in BasePart.Offset, so the move can be undone. Offsets either push parts away
 * from a center, or, in a disassembly, pull clusters of connected parts out stage by stage along
 * their contacts, with the stages cached until the parts or settings change. SuppressExplodedView
 * puts chosen geometry parts back, and ResumeExplodedViews restores only what it stored.
 */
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
        /// <summary>
        /// Offsets taken off geometry parts by SuppressExplodedView, keyed by part name, until
        /// ResumeExplodedViews puts them back.
        /// </summary>
        private Dictionary<string, double[]> _explodedViewSuppressedOffsets = new Dictionary<string, double[]>();
        /// <summary>
        /// Staged disassembly offsets, reused while the direction, tolerance, part names and part
        /// state match.
        /// </summary>
        private DisassemblyExplodedViewCache _disassemblyExplodedViewCache;


        // Properties                                                                                                               
        public ViewGeometryModelResults CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                // The form is told of each change so that it shows the same view.
                _form?.SetCurrentView(_currentView);
            }
        }
        // The mesh drawn in the current view
        public FeMesh DisplayedMesh
        {
            get
            {
                // The Geometry and Model views show the model's geometry and mesh; any other view
                // shows the current result's mesh, which is null when there is no result.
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
            // The updates run through the form's InvokeIfRequired in the order view, tree,
            // results.
            _form.InvokeIfRequired(() =>
            {
                _form.SetCurrentView(_currentView);
                _form.RegenerateTree();
                _form.RedrawResults();
            });
        }
        public void HighlightNodes(double[][] coordinates, bool useSecondaryHighlightColor)
        {
            // Nothing is drawn without a form or coordinates; the nodes aren't pickable, and no
            // lighting is applied to them here.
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
            // Active means parameters are stored for the current view; each view keeps its own
            // parameters.
            return _explodedViewParameters.ContainsKey(_currentView);
        }
        public void ApplyExplodedView(ExplodedViewParameters parameters, string[] partNames, bool update)
        {
            // Old offsets come off first, so applying again replaces the explosion instead of
            // adding to it.
            RemovePartOffsets(DisplayedMesh);
            // A deep copy is stored, so later changes to the caller's parameters don't alter the
            // stored ones.
            _explodedViewParameters[_currentView] = parameters.DeepClone();
            // Only the named parts are moved; null names means all visible parts.
            ApplyPartOffsets(DisplayedMesh, GetExplodedViewOffsets(parameters, partNames));
            if (update) _form?.RedrawResults();
        }
        public void RemoveExplodedView(bool update, string[] partNames)
        {
            // The nodes of every moved part of the displayed mesh go back before the parameters
            // are dropped.
            RemovePartOffsets(DisplayedMesh);
            _explodedViewParameters.Remove(_currentView);
            if (update) _form?.RedrawResults();
        }
        // Meshing runs without the exploded view: the parts being meshed are put back for the time being
        public void SuppressExplodedView(string[] partNames)
        {
            // Only the model geometry is handled, whatever view is current.
            FeMesh geometry = _model.Geometry;
            if (geometry == null || partNames == null) return;
            // The set is shared, so a node used by several of these parts moves back only once.
            HashSet<int> movedNodeIds = new HashSet<int>();
            foreach (string partName in partNames)
            {
                BasePart part;
                if (!geometry.Parts.TryGetValue(partName, out part) || part.Offset == null) continue;
                TranslatePart(geometry, part, part.Offset, -1, movedNodeIds);
                // The offset is kept by name and Offset is cleared, so the part looks unmoved
                // until ResumeExplodedViews.
                _explodedViewSuppressedOffsets[partName] = part.Offset;
                part.Offset = null;
            }
        }
        public void ResumeExplodedViews(bool update)
        {
            FeMesh geometry = _model.Geometry;
            HashSet<int> movedNodeIds = new HashSet<int>();
            foreach (KeyValuePair<string, double[]> entry in _explodedViewSuppressedOffsets)
            {
                BasePart part;
                // Parts no longer in the geometry are skipped, and their offsets are dropped by
                // the clear below.
                if (geometry == null || !geometry.Parts.TryGetValue(entry.Key, out part)) continue;
                part.Offset = entry.Value;
                // The part moves again by its stored offset.
                TranslatePart(geometry, part, part.Offset, 1, movedNodeIds);
            }
            _explodedViewSuppressedOffsets.Clear();
            if (update) _form?.RedrawResults();
        }
        // The offset of a part in the exploded view of the current view; null when it is not moved
        public double[] GetExplodedViewOffsetForGeneratedMeshPart(BasePart part, string[] partNames)
        {
            // The offset is returned only while the current view's exploded view is active;
            // otherwise the result is null.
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
            // With no eligible parts the result is empty, which moves nothing.
            if (parts.Length == 0) return offsets;
            if (parameters.Method == ExplodedViewMethodEnum.Disassembly) return GetDisassemblyOffsets(mesh, parts, parameters);
            // The center the parts move away from
            double[] center;
            if (parameters.Method == ExplodedViewMethodEnum.CenterPoint) center = parameters.Center;
            else
            {
                // The box is a copy, so growing it to enclose every part leaves the first part's
                // box unchanged; its center is the center of all chosen parts.
                BoundingBox box = parts[0].BoundingBox.DeepCopy();
                foreach (BasePart part in parts) box.IncludeBox(part.BoundingBox);
                center = GetCenter(box);
            }
            // The axes along which the parts move
            double[] mask = GetExplodedViewAxesMask(parameters);
            // Magnification 1 gives factor 0 and no movement.
            double factor = parameters.ScaleFactor * (parameters.Magnification - 1);
            //
            foreach (BasePart part in parts)
            {
                double[] partCenter = GetCenter(part.BoundingBox);
                double[] offset = new double[3];
                // Each part moves along the line from the center through its own center: part
                // center (4,0,0), center at the origin, X mask, scale 1 and magnification 2 give
                // offset (4,0,0), so the part center ends at (8,0,0).
                for (int i = 0; i < 3; i++) offset[i] = (partCenter[i] - center[i]) * mask[i] * factor;
                offsets.Add(part.Name, offset);
            }
            return offsets;
        }
        // The parts are pulled apart in the order of their removal; the offsets of each stage are kept while the parts,
        // the direction and the tolerance stay the same
        private Dictionary<string, double[]> GetDisassemblyOffsets(FeMesh mesh, BasePart[] parts, ExplodedViewParameters parameters)
        {
            // Names are sorted ordinally so that the cache key doesn't depend on the order of the
            // parts.
            string[] sortedPartNames = parts.Select(part => part.Name).OrderBy(name => name, StringComparer.Ordinal).ToArray();
            double[] partState = DisassemblyExplodedViewCache.GetPartState(mesh, sortedPartNames);
            int direction = (int)parameters.Direction;
            // The staged offsets are rebuilt only when the direction, tolerance, part names or
            // part state differ from the cached ones.
            if (_disassemblyExplodedViewCache == null ||
                !_disassemblyExplodedViewCache.IsValidFor(direction, parameters.Tolerance, sortedPartNames, partState))
            {
                _disassemblyExplodedViewCache = new DisassemblyExplodedViewCache(direction, parameters.Tolerance, sortedPartNames,
                                                                                 partState, GetDisassemblyStagedOffsets(mesh, parts,
                                                                                                                        parameters));
            }
            // The staged offsets move each part by its own size: the magnification scales them
            Dictionary<string, double[]> offsets = _disassemblyExplodedViewCache.GetPartOffsets(parameters.ScaleFactor,
                                                                                                parameters.Sequential);
            foreach (double[] offset in offsets.Values)
            {
                // With magnification 1 every offset becomes zero and the parts stay in place.
                for (int i = 0; i < 3; i++) offset[i] *= parameters.Magnification - 1;
            }
            return offsets;
        }
        // The largest cluster of parts stays; in each stage the clusters that touch the fewest of the remaining ones are
        // pulled out of their contact, along its direction, by their size, and carry the clusters pulled out of them before
        private static ExplodedViewStagedOffsets GetDisassemblyStagedOffsets(FeMesh mesh, BasePart[] parts,
                                                                             ExplodedViewParameters parameters)
        {
            // Parts that share nodes form one group.
            List<List<BasePart>> connectedParts = GetConnectedParts(parts);
            // A tolerance of zero or less is replaced by a default computed from the part bounding
            // boxes.
            double tolerance = parameters.Tolerance > 0 ? parameters.Tolerance :
                               DisassemblyContactGraph.GetDefaultTolerance(parts.Select(part => part.BoundingBox));
            DisassemblyContactGraph graph = DisassemblyContactGraph.Create(mesh, connectedParts, tolerance);
            ExplodedViewCluster[] clusters = graph.Clusters;
            double[] mask = GetExplodedViewAxesMask(parameters);
            //
            int baseId = clusters.OrderByDescending(cluster => cluster.Volume).First().Id;
            HashSet<int> remaining = new HashSet<int>(clusters.Select(cluster => cluster.Id));
            // carried[i] lists the clusters that move with the cluster of Id i; both arrays are
            // looked up by Id.
            List<int>[] carried = clusters.Select(cluster => new List<int> { cluster.Id }).ToArray();
            List<Dictionary<string, double[]>> stages = new List<Dictionary<string, double[]>>();
            // Each pass removes at least one cluster other than the base, so there are at most as
            // many stages as clusters less one.
            while (remaining.Count > 1)
            {
                // Only contacts with clusters still present count, largest area first.
                Dictionary<int, ExplodedViewInterface[]> contacts = remaining.Where(id => id != baseId).ToDictionary(
                    id => id, id => graph.GetInterfaces(id).Where(contact => remaining.Contains(contact.GetOtherClusterId(id)))
                                                           .OrderByDescending(contact => contact.Area).ToArray());
                int minDegree = contacts.Values.Min(contact => contact.Length);
                // The clusters with the fewest remaining contacts leave in this stage; a cluster
                // with no contacts left has degree 0 and leaves at once.
                int[] removed = contacts.Keys.Where(id => contacts[id].Length == minDegree).ToArray();
                // In a ring of contacts the smallest cluster goes first
                if (minDegree > 1) removed = new int[] { removed.OrderBy(id => clusters[id].Volume).First() };
                //
                Dictionary<string, double[]> stage = new Dictionary<string, double[]>();
                foreach (int id in removed)
                {
                    // The largest contact gives the cluster it is pulled from; with no contact it
                    // moves away from the base.
                    ExplodedViewInterface contact = contacts[id].FirstOrDefault();
                    int otherId = contact == null ? baseId : contact.GetOtherClusterId(id);
                    Vec3D direction;
                    // A contact's direction is kept when the removed cluster is its second cluster
                    // and reversed otherwise; without one, the line between the two cluster
                    // centers is used.
                    if (contact != null && contact.HasDirection)
                        direction = contact.SecondClusterId == id ? new Vec3D(contact.Direction) : -contact.Direction;
                    else direction = new Vec3D(clusters[id].Center) - new Vec3D(clusters[otherId].Center);
                    direction = new Vec3D(direction.X * mask[0], direction.Y * mask[1], direction.Z * mask[2]);
                    // If the axes mask reduces the direction to zero, the cluster gets no offset
                    // in this stage and its carried clusters aren't passed on.
                    if (direction.Normalize() == 0) continue;
                    BoundingBox box = clusters[id].BoundingBox;
                    // size is the width of the box along the direction: direction (1,0,0) and a
                    // box 2 wide in x give 2; (0.6,0.8,0) and a box 2 by 1 give 1.2 + 0.8 = 2.
                    double size = Math.Abs(direction.X) * (box.MaxX - box.MinX) + Math.Abs(direction.Y) * (box.MaxY - box.MinY) +
                                  Math.Abs(direction.Z) * (box.MaxZ - box.MinZ);
                    foreach (int carriedId in carried[id])
                    {
                        // Every part of every carried cluster gets the same offset, so clusters
                        // pulled out earlier move along.
                        foreach (BasePart part in clusters[carriedId].Parts) stage[part.Name] = (direction * size).Coor;
                    }
                    // The carried clusters join the cluster pulled from, so they move with it in
                    // later stages.
                    carried[otherId].AddRange(carried[id]);
                }
                remaining.ExceptWith(removed);
                stages.Add(stage);
            }
            return new ExplodedViewStagedOffsets(stages.ToArray());
        }
        // The parts that share nodes move as one
        private static List<List<BasePart>> GetConnectedParts(BasePart[] parts)
        {
            List<List<BasePart>> connectedParts = new List<List<BasePart>>();
            Dictionary<int, List<BasePart>> nodeIdParts = new Dictionary<int, List<BasePart>>();
            foreach (BasePart part in parts)
            {
                // A new part starts a group and absorbs every existing group that shares a node
                // with it.
                List<BasePart> group = new List<BasePart> { part };
                // Each group reached through the part's nodes is taken once, since Distinct
                // compares the lists by reference; e.g. A {1,2}, B {3}, then C {2,3} merge into
                // one group C, A, B.
                foreach (List<BasePart> other in part.NodeLabels.Where(nodeIdParts.ContainsKey).Select(id => nodeIdParts[id])
                                                                .Distinct().ToArray())
                {
                    group.AddRange(other);
                    connectedParts.Remove(other);
                }
                connectedParts.Add(group);
                foreach (BasePart groupPart in group)
                {
                    // All nodes of the merged group point to it, so later parts find the merged
                    // group and not the groups removed.
                    foreach (int nodeId in groupPart.NodeLabels) nodeIdParts[nodeId] = group;
                }
            }
            return connectedParts;
        }
        // 1 for the axes along which the parts move, else 0
        private static double[] GetExplodedViewAxesMask(ExplodedViewParameters parameters)
        {
            // The direction's enum name gives the axes: a name containing X and Y gives (1,1,0).
            string axes = parameters.Direction.ToString();
            return new double[] { axes.Contains("X") ? 1 : 0, axes.Contains("Y") ? 1 : 0, axes.Contains("Z") ? 1 : 0 };
        }
        private static double[] GetCenter(BoundingBox box)
        {
            return new double[] { (box.MinX + box.MaxX) / 2, (box.MinY + box.MaxY) / 2, (box.MinZ + box.MaxZ) / 2 };
        }
        private static void ApplyPartOffsets(FeMesh mesh, Dictionary<string, double[]> offsets)
        {
            if (mesh == null) return;
            // The set is shared, so a node used by several parts moves once, by the offset of the
            // first part that reaches it.
            HashSet<int> movedNodeIds = new HashSet<int>();
            foreach (BasePart part in mesh.Parts.Values.Where(part => offsets.ContainsKey(part.Name)))
            {
                part.Offset = offsets[part.Name];
                TranslatePart(mesh, part, part.Offset, 1, movedNodeIds);
            }
        }
        private static void RemovePartOffsets(FeMesh mesh)
        {
            if (mesh == null) return;
            HashSet<int> movedNodeIds = new HashSet<int>();
            // Every part with an offset is moved back and its offset cleared, whichever parts were
            // exploded.
            foreach (BasePart part in mesh.Parts.Values.Where(part => part.Offset != null))
            {
                TranslatePart(mesh, part, part.Offset, -1, movedNodeIds);
                part.Offset = null;
            }
        }
        private static void TranslatePart(FeMesh mesh, BasePart part, double[] offset, double sign, HashSet<int> movedNodeIds)
        {
            foreach (int nodeId in part.NodeLabels)
            {
                // A node already moved in this pass is skipped, and one missing from the mesh is
                // only marked.
                if (!movedNodeIds.Add(nodeId)) continue;
                FeNode node;
                if (!mesh.Nodes.TryGetValue(nodeId, out node)) continue;
                // The node is replaced by a new one at the shifted place; sign -1 undoes an
                // offset.
                mesh.Nodes[nodeId] = new FeNode(nodeId, node.X + sign * offset[0], node.Y + sign * offset[1],
                                                node.Z + sign * offset[2]);
            }
            BoundingBox box = part.BoundingBox;
            if (box == null) return;
            // The bounding box moves with the nodes, so later centers and boxes use the moved
            // position.
            box.MinX += sign * offset[0]; box.MaxX += sign * offset[0];
            box.MinY += sign * offset[1]; box.MaxY += sign * offset[1];
            box.MinZ += sign * offset[2]; box.MaxZ += sign * offset[2];
        }

        #endregion  ################################################################################################################
    }
}

/*
 * Changes mesh setup items and the parts of the geometry or model mesh, each in two layers: the
 * public methods ending in Command wrap a change in a command object handed to _commands, and the
 * plain methods of the same names apply it to _model and refresh the form. Default meshing
 * parameters and shell Mmg settings are scaled by the diagonal of the bounding box of the parts
 * that the creation ids point to. Parts actions, property changes, transformations and renumbering
 * all finish with UpdateAfterPartsChanged or a tree regeneration, so the view matches the mesh.
 * Meshing is the one case that runs first and is recorded afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using PrePoMax.Commands;

namespace PrePoMax
{
    // What a parts command does
    public enum PartsActionEnum
    {
        Hide,
        Show,
        SetColor,
        ResetColor,
        /// <summary>
        /// SetTransparency changes only the alpha of a part's color and keeps its red, green and
        /// blue.
        /// </summary>
        SetTransparency,
        Remove,
        Merge
    }

    public partial class Controller
    {
        #region Mesh setup commands  ###############################################################################################

        /// <summary>
        /// The command is passed to _commands.AddAndExecute instead of calling AddMeshSetupItem
        /// directly; the mesh setup commands below follow the same pattern.
        /// </summary>
        public void AddMeshSetupItemCommand(MeshSetupItem meshSetupItem)
        {
            _commands.AddAndExecute(new CAddMeshSetupItem(meshSetupItem));
        }
        public void ReplaceMeshSetupItemCommand(string oldMeshSetupItemName, MeshSetupItem meshSetupItem)
        {
            _commands.AddAndExecute(new CReplaceMeshSetupItem(oldMeshSetupItemName, meshSetupItem));
        }
        public void DuplicateMeshSetupItemsCommand(string[] meshSetupItemNames)
        {
            _commands.AddAndExecute(new CDuplicateMeshSetupItems(meshSetupItemNames));
        }
        public void RemoveMeshSetupItemsCommand(string[] meshSetupItemNames)
        {
            _commands.AddAndExecute(new CRemoveMeshSetupItems(meshSetupItemNames));
        }
        public void RenameMeshSetupItemCommand(string oldMeshSetupItemName, string newName)
        {
            _commands.AddAndExecute(new CRenameMeshSetupItem(oldMeshSetupItemName, newName));
        }
        // Meshes the parts; the command is recorded only when a part was meshed. Returns the reason each part was not meshed,
        // empty for a meshed part
        public Dictionary<string, string> CreateMeshesCommand(string[] partNames)
        {
            string[] successfulPartNames;
            // Meshing runs before anything is recorded, and AddExecuted stores the command without
            // running it again. A call in which every part fails leaves the history unchanged.
            CreateMeshes(partNames, out successfulPartNames);
            if (successfulPartNames.Length > 0) _commands.AddExecuted(new CCreateMesh(partNames));
            //
            Dictionary<string, string> reasons = new Dictionary<string, string>();
            foreach (string partName in partNames)
            {
                // An empty string marks a part that meshed.
                if (successfulPartNames.Contains(partName)) reasons[partName] = "";
                else
                {
                    // Errors are matched by a "name: " prefix. For part "A" and the error "A: bad
                    // edge", the Substring skips 1 + 2 characters and gives "bad edge".
                    string error = _lastMeshingErrors.FirstOrDefault(item => item.StartsWith(partName + ": "));
                    // When no error names the part, the first error of the batch is used, and a
                    // generic message when there is none.
                    reasons[partName] = error == null ? (_lastMeshingErrors.FirstOrDefault() ?? "Mesh generation failed.")
                                                      : error.Substring(partName.Length + 2);
                }
            }
            return reasons;
        }
        /// <summary>
        /// A single command covers every PartsActionEnum action; color is used only by SetColor and
        /// alpha only by SetTransparency.
        /// </summary>
        public void PartsActionCommand(ViewGeometryModelResults view, PartsActionEnum action, string[] partNames, Color color,
                                       byte alpha)
        {
            _commands.AddAndExecute(new CPartsAction(view, action, partNames, color, alpha));
        }
        public void ReplacePartPropertiesCommand(ViewGeometryModelResults view, string oldPartName, PartProperties properties)
        {
            _commands.AddAndExecute(new CReplacePartProperties(view, oldPartName, properties));
        }
        public void TransformPartsCommand(ViewGeometryModelResults view, string[] partNames, double[][] matrix)
        {
            _commands.AddAndExecute(new CTransformParts(view, partNames, matrix));
        }
        public void RenumberMeshCommand(bool nodes, int startId)
        {
            _commands.AddAndExecute(new CRenumberMesh(nodes, startId));
        }

        #endregion  ################################################################################################################

        #region Mesh setup  ########################################################################################################

        // The meshing parameters sized for the parts of the creation ids; null without parts
        public MeshingParameters GetPartDefaultMeshingParameters(string name, int[] creationIds)
        {
            // Null when no creation id leads to a part with a bounding box, so callers must handle
            // a null result.
            BoundingBox box = GetCreationIdsBoundingBox(creationIds);
            if (box == null) return null;
            MeshingParameters meshingParameters = GetDefaultMeshingParameters(name);
            double diagonal = box.GetDiagonal();
            // Sizes scale with the diagonal of the parts. With a diagonal of 200, a FactorMax of
            // 0.1 and a FactorMin of 0.01, MaxH becomes 20 and MinH becomes 2.
            meshingParameters.MaxH = meshingParameters.FactorMax * diagonal;
            meshingParameters.MinH = meshingParameters.FactorMin * diagonal;
            return meshingParameters;
        }
        public ShellMmg GetPartDefaultShellMmg(string name, int[] creationIds)
        {
            BoundingBox box = GetCreationIdsBoundingBox(creationIds);
            if (box == null) return null;
            ShellMmg shellMmg = new ShellMmg(name);
            // The Hausdorff distance is relative in the same way, as the diagonal times
            // RelativeHausdorff.
            shellMmg.Hausdorff = shellMmg.RelativeHausdorff * box.GetDiagonal();
            return shellMmg;
        }
        private BoundingBox GetCreationIdsBoundingBox(int[] creationIds)
        {
            // Also null when no geometry is loaded.
            if (creationIds == null || _model.Geometry == null) return null;
            BoundingBox box = null;
            foreach (int geometryId in creationIds)
            {
                BasePart part = _model.Geometry.GetPartFromGeometryId(geometryId);
                // Ids with no part, or with a part that has no bounding box, are skipped rather
                // than treated as errors.
                if (part == null || part.BoundingBox == null) continue;
                // The first box is copied because IncludeBox grows the box it is called on, and
                // enlarging the part's own BoundingBox would corrupt it.
                if (box == null) box = part.BoundingBox.DeepCopy();
                else box.IncludeBox(part.BoundingBox);
            }
            return box;
        }
        // Null when the item is fine, else what is wrong with it
        public string IsMeshSetupItemProperlyDefined(MeshSetupItem meshSetupItem)
        {
            if (meshSetupItem.CreationIds == null || meshSetupItem.CreationIds.Length == 0)
                return "The mesh setup item " + meshSetupItem.Name + " is not applied to any geometry.";
            // Any id that no longer resolves to a part makes the item invalid, and with no
            // geometry every id fails.
            if (meshSetupItem.CreationIds.Any(id => _model.Geometry == null || _model.Geometry.GetPartFromGeometryId(id) == null))
                return "The mesh setup item " + meshSetupItem.Name + " is applied to geometry that does not exist.";
            // Sizes are checked only for absolute sizing. !(MaxH > 0) also rejects NaN, and MinH
            // equal to MaxH is allowed.
            if (meshSetupItem is MeshingParameters meshingParameters && !meshingParameters.RelativeSize &&
                (!(meshingParameters.MaxH > 0) || meshingParameters.MinH > meshingParameters.MaxH))
                return "The maximum element size must be larger than 0 and not smaller than the minimum element size.";
            return null;
        }
        public void AddMeshSetupItem(MeshSetupItem meshSetupItem)
        {
            // Add on the item's name; what it does with a duplicate name depends on
            // MeshSetupItems.
            _model.Geometry.MeshSetupItems.Add(meshSetupItem.Name, meshSetupItem);
            // Validity is rechecked because the model's validity can depend on the new item.
            CheckAndUpdateModelValidity(true);
        }
        public void ReplaceMeshSetupItem(string oldMeshSetupItemName, MeshSetupItem meshSetupItem)
        {
            // Replace both renames and swaps the item, so a changed Name stays consistent with its
            // key.
            _model.Geometry.MeshSetupItems.Replace(oldMeshSetupItemName, meshSetupItem.Name, meshSetupItem);
            CheckAndUpdateModelValidity(true);
        }
        public void DuplicateMeshSetupItems(string[] meshSetupItemNames)
        {
            Duplicate(_model.Geometry.MeshSetupItems, meshSetupItemNames);
        }
        public void RemoveMeshSetupItems(string[] meshSetupItemNames)
        {
            // Unlike add and replace, removal only regenerates the tree and does not recheck
            // validity.
            foreach (string name in meshSetupItemNames) _model.Geometry.MeshSetupItems.Remove(name);
            _form?.RegenerateTree();
        }
        public void RenameMeshSetupItem(string oldMeshSetupItemName, string newName)
        {
            // The existing item is looked up under the old name before RenameItem re-keys it.
            RenameItem(_model.Geometry.MeshSetupItems, oldMeshSetupItemName, newName,
                       _model.Geometry.MeshSetupItems[oldMeshSetupItemName]);
            _form?.RegenerateTree();
        }
        // A regeneration of the history meshes the parts again
        public void CreateMeshesForCommand(string[] partNames)
        {
            // Unlike CreateMeshesCommand, this records nothing and discards the names of the parts
            // that meshed.
            CreateMeshes(partNames, out _);
        }

        #endregion  ################################################################################################################

        #region Parts  #############################################################################################################

        public FeMesh GetPartsMesh(ViewGeometryModelResults view)
        {
            FeMesh mesh = GetViewMesh(view);
            // The message names the geometry for the Geometry view and the model for every other
            // view.
            if (mesh == null) throw new CaeException("The " + (view == ViewGeometryModelResults.Geometry ? "geometry" : "model") +
                                                     " has no parts.");
            return mesh;
        }
        public void PartsAction(ViewGeometryModelResults view, PartsActionEnum action, string[] partNames, Color color, byte alpha)
        {
            FeMesh mesh = GetPartsMesh(view);
            if (action == PartsActionEnum.Remove)
            {
                // Geometry parts are removed with RemoveGeometryParts as a soft delete. Model
                // parts first lose their arrow annotations, so none keeps pointing at a removed
                // part.
                if (view == ViewGeometryModelResults.Geometry) RemoveGeometryParts(partNames, softDelete: true, validInvalid: true);
                else
                {
                    _annotations.RemoveCurrentArrowAnnotationsByParts(partNames, view);
                    mesh.RemoveParts(partNames, out _);
                    UpdateAfterPartsChanged();
                    CheckAndUpdateModelValidity(true);
                }
                return;
            }
            if (action == PartsActionEnum.Merge)
            {
                mesh.MergeParts(partNames);
                UpdateAfterPartsChanged();
                return;
            }
            // The other actions change the parts in place, so only the tree and drawing are
            // refreshed, without UpdateAfterPartsChanged.
            foreach (string partName in partNames)
            {
                BasePart part = mesh.Parts[partName];
                if (action == PartsActionEnum.Hide) part.Visible = false;
                else if (action == PartsActionEnum.Show) part.Visible = true;
                else if (action == PartsActionEnum.SetColor) part.Color = color;
                else if (action == PartsActionEnum.SetTransparency) part.Color = Color.FromArgb(alpha, part.Color);
                else if (action == PartsActionEnum.ResetColor)
                {
                    // A model part takes the color of its geometry part; a geometry part is opaque again
                    BasePart geometryPart;
                    if (view == ViewGeometryModelResults.Model && _model.Geometry != null &&
                        _model.Geometry.Parts.TryGetValue(partName, out geometryPart)) part.Color = geometryPart.Color;
                    else part.Color = Color.FromArgb(255, part.Color);
                }
            }
            _form?.RegenerateTree();
            _form?.RedrawResults();
        }
        public void ReplacePartProperties(ViewGeometryModelResults view, string oldPartName, PartProperties properties)
        {
            FeMesh mesh = GetPartsMesh(view);
            BasePart part = mesh.Parts[oldPartName];
            // SetProperties may change the part's name, so the dictionary is re-keyed from the old
            // name to the new one afterwards.
            part.SetProperties(properties);
            if (part.Name != oldPartName) mesh.Parts.Replace(oldPartName, part.Name, part);
            // In the model view, element types are updated because the new properties may change
            // them.
            if (view == ViewGeometryModelResults.Model) _model.UpdateMeshPartsElementTypes(false);
            UpdateAfterPartsChanged();
        }
        // Moves the nodes of the parts by the 4x4 transformation matrix (rows of a homogeneous transformation)
        public void TransformParts(ViewGeometryModelResults view, string[] partNames, double[][] matrix)
        {
            FeMesh mesh = GetPartsMesh(view);
            // A compound part's sub parts are added, and Distinct keeps each name once, so a sub
            // part that is also selected is not handled twice.
            partNames = partNames.Concat(partNames.SelectMany(name => (mesh.Parts[name] as CompoundGeometryPart)?.SubPartNames ??
                                                                      new string[0])).Distinct().ToArray();
            // Node ids are collected in a set, so a node shared by two parts is moved once, not
            // twice.
            HashSet<int> nodeIds = new HashSet<int>(partNames.SelectMany(name => mesh.Parts[name].NodeLabels));
            foreach (int nodeId in nodeIds)
            {
                FeNode node = mesh.Nodes[nodeId];
                double[] p = new double[] { node.X, node.Y, node.Z, 1 };
                double[] q = new double[3];
                // Only the first three rows are used, with no division by a fourth coordinate. For
                // the row {1, 0, 0, 5}, a node at x = 2 moves to x = 7.
                for (int i = 0; i < 3; i++) q[i] = matrix[i][0] * p[0] + matrix[i][1] * p[1] + matrix[i][2] * p[2] + matrix[i][3];
                // Each node is replaced by a new FeNode with the same id rather than changed in
                // place.
                mesh.Nodes[nodeId] = new FeNode(nodeId, q[0], q[1], q[2]);
            }
            // A reflection would turn the solid elements inside out
            if (Determinant(matrix) < 0)
                foreach (int elementId in partNames.SelectMany(name => mesh.Parts[name].Labels)) ReflectElementNodes(mesh.Elements[elementId]);
            foreach (string partName in partNames)
            {
                BasePart part = mesh.Parts[partName];
                if (!(part is GeometryPart cadPart) || !cadPart.IsCADPart)
                {
                    // Face types are detected again only if the part had them before its
                    // visualization was rebuilt.
                    bool faceTypes = part.Visualization?.FaceTypes != null;
                    mesh.UpdatePartVisualization(part);
                    if (faceTypes) mesh.DetectPartFaceTypes(part, true);
                    continue;
                }
                // A CAD part keeps its CAD faces and edges; the CAD data is moved by the CAD kernel
                mesh.ComputeAreasAndLengths(part.Visualization);
                // A CAD part's box and mass properties are recomputed from its moved nodes, then
                // its CAD file is transformed and read back into CADFileData.
                part.BoundingBox = mesh.GetBoundingBox(part.NodeLabels);
                part.MassProperties = mesh.ComputeMassProperties(part);
                string transformedFileName = TransformCadFile(cadPart, matrix);
                cadPart.CADFileData = File.ReadAllText(transformedFileName);
                SetCadPartData(part, transformedFileName);
            }
            // The mesh box is recomputed after all parts have moved.
            mesh.ComputeBoundingBox();
            UpdateAfterPartsChanged();
        }
        public void RenumberMesh(bool nodes, int startId)
        {
            // Renumbering works only on the model mesh; nodes selects renumbering nodes, otherwise
            // elements are renumbered, starting at startId.
            if (_model.Mesh == null) throw new CaeException("The model has no mesh.");
            if (nodes) _model.Mesh.RenumberNodes(startId);
            else _model.Mesh.RenumberElements(startId);
            UpdateAfterPartsChanged();
        }

        #endregion  ################################################################################################################
    }
}

/*
 * Geometry part operations of the controller: removing parts along with the sub parts of compound
 * parts, and replacing a part's or a compound's geometry with a brep file. They also repair CAD
 * parts through the netgen runner, read and draw preview polylines, and delete faces of stl parts.
 * The replacements share one pattern: remember name, id, color and group, hold part ids, import
 * the tessellated file, then rename, restore and release the ids before UpdateAfterPartsChanged.
 * Counts of the last operation go to _lastGeometryOperationCounts, which each operation resets and
 * reports per part.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using PrePoMax.Commands;
using vtkControl;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Geometry parts  ####################################################################################################

        // The compound part of each sub part
        private Dictionary<string, string> GetCompoundPartNamesBySubPartName()
        {
            // A sub part listed in two compound parts maps to the one visited last, since later
            // entries overwrite earlier ones.
            Dictionary<string, string> compoundPartNames = new Dictionary<string, string>();
            foreach (CompoundGeometryPart compoundPart in _model.Geometry.Parts.Values.OfType<CompoundGeometryPart>())
                foreach (string subPartName in compoundPart.SubPartNames) compoundPartNames[subPartName] = compoundPart.Name;
            return compoundPartNames;
        }
        // The compound part the face of the sub part belongs to and the number of its solid (from 1)
        private bool GetOffsetFaceSource(GeometryPart part, Dictionary<string, string> compoundPartNames,
                                         out string compoundPartName, out int solidIndex)
        {
            // Set before any early return, so a false result always leaves -1.
            solidIndex = -1;
            if (!compoundPartNames.TryGetValue(part.Name, out compoundPartName)) return false;
            CompoundGeometryPart compoundPart = _model.Geometry.Parts[compoundPartName] as CompoundGeometryPart;
            if (compoundPart == null || compoundPart.CADFileData == null) return false;
            // IndexOf gives -1 for a name not listed, which becomes 0 and returns false; the third
            // sub part gives 3.
            solidIndex = Array.IndexOf(compoundPart.SubPartNames, part.Name) + 1;
            return solidIndex > 0;
        }
        // Removes the geometry parts with the sub parts of compound parts; without the soft delete the mesh parts of the
        // same names go too. The items defined on them are checked again
        private void RemoveGeometryParts(string[] partNames, bool softDelete, bool validInvalid)
        {
            // Names not found in the geometry are skipped quietly; a compound part brings all its
            // sub parts along.
            List<string> names = new List<string>();
            foreach (string partName in partNames)
            {
                BasePart part;
                if (!_model.Geometry.Parts.TryGetValue(partName, out part)) continue;
                names.Add(partName);
                if (part is CompoundGeometryPart compoundPart) names.AddRange(compoundPart.SubPartNames);
            }
            // Distinct drops a sub part that was also asked for by name.
            _model.Geometry.RemoveParts(names.Distinct().ToArray(), out _);
            // Only mesh parts that exist are removed; a soft delete leaves the mesh untouched.
            if (!softDelete && _model.Mesh != null)
                _model.Mesh.RemoveParts(names.Where(_model.Mesh.Parts.ContainsKey).ToArray(), out _);
            UpdateAfterPartsChanged();
            // Callers making further changes pass false and check validity once at the end.
            if (validInvalid) CheckAndUpdateModelValidity(true);
        }
        // Replaces the geometry of the part with the CAD model of the file; the part keeps its name, id, color and place
        private void ReplacePartGeometryFromFile(GeometryPart part, string brepFileName, bool refreshMesh)
        {
            // Name, id, color and group are read before the part is removed, since the new part
            // must get them back.
            string name = part.Name;
            int partId = part.PartId;
            Color color = part.Color;
            Guid? groupId = GetLastOrderedDictionaryItemParentGroupId(_model.Geometry.Parts, new string[] { name });
            FeMesh mesh = TessellateBrepFile(brepFileName, name);
            // A file with several solids is merged into one part, so the first added name below is
            // the whole geometry.
            if (mesh.Parts.Count > 1) mesh.MergeParts(mesh.Parts.Keys.ToArray());
            //
            _model.HoldPartIds(new int[] { partId });
            try
            {
                _model.Geometry.RemoveParts(new string[] { name }, out _);
                string newName = AddGeometryParts(mesh)[0];
                GeometryPart newPart = (GeometryPart)_model.Geometry.Parts[newName];
                newPart.Name = name;
                // Replace moves the part from the import name's key to the old name's key, so
                // other items can find it by its old name.
                _model.Geometry.Parts.Replace(newName, name, newPart);
                // The brep text is stored on the part as its CAD data.
                newPart.CADFileData = File.ReadAllText(brepFileName);
                newPart.Color = color;
            }
            finally { _model.ReleaseHeldPartIds(); }
            _model.Geometry.ChangePartId(name, partId);
            // The part goes back into the group it was in before.
            MoveOrderedDictionaryItemsToGroup(_model.Geometry.Parts, new string[] { name }, groupId);
            UpdateAfterPartsChanged();
            // Only a part that already had a mesh part is meshed again.
            if (refreshMesh && _model.Mesh != null && _model.Mesh.Parts.ContainsKey(name)) CreateMeshes(new string[] { name }, out _);
        }
        // The compound part keeps the solids of the file, which are its sub parts with the numbers (from 1); the other
        // sub parts are removed
        private void ReplaceCompoundKeepingSubParts(CompoundGeometryPart compoundPart, string brepFileName, int[] solidNumbers,
                                                    string operationName, int[] removedPartIds)
        {
            // Solid numbers start at 1: numbers {1, 3} with sub parts A, B, C keep A and C and
            // remove B.
            string[] keptNames = solidNumbers.Select(i => compoundPart.SubPartNames[i - 1]).ToArray();
            string[] removedNames = compoundPart.SubPartNames.Except(keptNames).ToArray();
            // Cell sub part names are filtered by the same numbers, so they stay paired with the
            // kept sub parts.
            if (compoundPart.HasCellSubParts)
                compoundPart.CellSubPartNames = solidNumbers.Select(i => compoundPart.CellSubPartNames[i - 1]).ToArray();
            _model.Geometry.RemoveParts(removedNames, out _);
            compoundPart.SubPartNames = keptNames;
            compoundPart.CADFileData = File.ReadAllText(brepFileName);
            WriteDataToOutput(operationName + ": the compound part " + compoundPart.Name + " keeps the parts " +
                              string.Join(", ", keptNames) + ".");
            UpdateAfterPartsChanged();
        }
        // The compound part with the untouched solids the origins file beside the brep file lists
        private CompoundGeometryPart ReplaceSplitGeometryPart(CompoundGeometryPart compoundPart, string brepFileName,
                                                              int[] removedPartIds)
        {
            // The origins file lies beside the brep file, with ".origins" appended, and holds one
            // solid number per line.
            string originsFileName = GetSplitGeometryOriginsFileName(brepFileName);
            if (!File.Exists(originsFileName) || !File.Exists(brepFileName)) return null;
            // Blank lines are skipped; int.Parse throws on a line that is not a whole number.
            int[] solidNumbers = File.ReadAllLines(originsFileName).Where(line => line.Trim().Length > 0)
                                     .Select(line => int.Parse(line.Trim(), CultureInfo.InvariantCulture)).ToArray();
            // No numbers, or any number outside 1 to the sub part count, returns null and leaves
            // the compound part as it was.
            if (solidNumbers.Length == 0 || solidNumbers.Any(i => i < 1 || i > compoundPart.SubPartNames.Length)) return null;
            ReplaceCompoundKeepingSubParts(compoundPart, brepFileName, solidNumbers, "Split", removedPartIds);
            return compoundPart;
        }
        private static string GetSplitGeometryOriginsFileName(string brepFileName)
        {
            return brepFileName + ".origins";
        }
        // The compound part is replaced by the one solid left in the file, as a part of the sub part's name, id and color
        private void ReplaceCompoundWithPart(CompoundGeometryPart compoundPart, string brepFileName, string partName, int partId,
                                             Color color, string operationName, int[] removedPartIds)
        {
            string compoundName = compoundPart.Name;
            Guid? groupId = GetLastOrderedDictionaryItemParentGroupId(_model.Geometry.Parts, new string[] { compoundName });
            // The ids of the removed parts and the kept id are held while the compound part goes
            // and the file is imported.
            _model.HoldPartIds(removedPartIds.Concat(new int[] { partId }).ToArray());
            string importedName;
            try
            {
                // A soft delete keeps the mesh parts, and validity is not checked in the middle of
                // the swap.
                RemoveGeometryParts(new string[] { compoundName }, softDelete: true, validInvalid: false);
                FeMesh mesh = TessellateBrepFile(brepFileName, partName);
                if (mesh.Parts.Count > 1) mesh.MergeParts(mesh.Parts.Keys.ToArray());
                importedName = AddGeometryParts(mesh)[0];
            }
            finally { _model.ReleaseHeldPartIds(); }
            GeometryPart part = (GeometryPart)_model.Geometry.Parts[importedName];
            part.Name = partName;
            _model.Geometry.Parts.Replace(importedName, partName, part);
            part.CADFileData = File.ReadAllText(brepFileName);
            part.Color = color;
            // The old id is given back only when the model does not list it as reserved.
            if (!_model.GetReservedPartIds().Contains(partId)) _model.Geometry.ChangePartId(partName, partId);
            MoveOrderedDictionaryItemsToGroup(_model.Geometry.Parts, new string[] { partName }, groupId);
            WriteDataToOutput(operationName + ": the compound part " + compoundName + " was replaced by the part " + partName + ".");
            UpdateAfterPartsChanged();
        }
        // Writes how many items the last geometry operation changed on each part
        private void WriteGeometryOperationReport(string operationName, string what)
        {
            // One line per part, such as "Repair geometry: 3 faces were removed on the part
            // Part-1."
            foreach (KeyValuePair<string, int> entry in _lastGeometryOperationCounts)
                WriteDataToOutput(operationName + ": " + entry.Value + " " + what + " on the part " + entry.Key + ".");
        }
        // The CAD parts of the parts a geometry repair works on; the others are skipped
        private string[] GetRepairGeometryPartNames(string[] partNames, GeometryRepair geometryRepair, out List<string> skippedPartNames)
        {
            // Parts that are missing, not geometry parts or not CAD parts go to the skipped list.
            List<string> names = new List<string>();
            skippedPartNames = new List<string>();
            foreach (string partName in partNames)
            {
                BasePart part;
                if (_model.Geometry.Parts.TryGetValue(partName, out part) && part is GeometryPart geometryPart &&
                    geometryPart.IsCADPart) names.Add(partName);
                else skippedPartNames.Add(partName);
            }
            return names.ToArray();
        }
        public void RepairGeometryCommand(string[] partNames, GeometryRepair geometryRepair)
        {
            CRepairGeometry command = new CRepairGeometry(partNames, geometryRepair);
            _commands.AddAndExecute(command);
        }
        // Repairs the CAD parts: each repaired part gets the repaired CAD model in place of its own, the way the faces of a
        // CAD part are deleted; a refused repair leaves the part as it was. The counts are the faces each part lost
        public void RepairGeometry(string[] partNames, GeometryRepair geometryRepair)
        {
            List<string> skippedPartNames;
            string[] geometryPartNames = GetRepairGeometryPartNames(partNames, geometryRepair, out skippedPartNames);
            // Counts of the earlier operation are dropped before any part is repaired.
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            foreach (string partName in geometryPartNames)
            {
                GeometryPart part = (GeometryPart)_model.Geometry.Parts[partName];
                // Face count before the repair; a part without visualization counts 0.
                int numOfFaces = part.Visualization == null ? 0 : part.Visualization.FaceCount;
                // A refused repair keeps this 0, so the report still lists the part.
                _lastGeometryOperationCounts[partName] = 0;
                double tolerance = GetGeometryRepairTolerance(part, geometryRepair);
                // A null file name means the repair was refused.
                string repairedFileName = _netgenRunner.Repair(part, geometryRepair.KernelOptions, tolerance, false);
                if (repairedFileName == null)
                {
                    WriteDataToOutput("Repair geometry: the part " + partName + " was left as it was.");
                    continue;
                }
                //
                ReplacePartGeometryFromFile(part, repairedFileName, refreshMesh: true);
                // The replacement creates a new part object, so it is looked up again by name.
                BasePart repairedPart = _model.Geometry.Parts[partName];
                // The faces lost: 120 before and 117 after gives 3.
                _lastGeometryOperationCounts[partName] = numOfFaces -
                                                         (repairedPart.Visualization == null ? 0 : repairedPart.Visualization.FaceCount);
            }
            // The report is written only when at least one CAD part was tried.
            if (geometryPartNames.Length > 0) WriteGeometryOperationReport("Repair geometry", "faces were removed");
            if (skippedPartNames.Count > 0)
            {
                WriteDataToOutput("Repair geometry: " + string.Join(", ", skippedPartNames) +
                                  " are not CAD parts and were skipped.");
            }
            // Validity is checked once, after all parts.
            CheckAndUpdateModelValidity(false);
        }
        // The polylines of a preview file: "Edge: x1 y1 z1 x2 y2 z2 ..." lines; null when the file cannot be read
        private static double[][][] ReadSplitGeometryPreviewEdges(string previewFileName)
        {
            // A missing file gives null; lines not starting with "Edge:" are ignored.
            if (!File.Exists(previewFileName)) return null;
            List<double[][]> edges = new List<double[][]>();
            foreach (string line in File.ReadLines(previewFileName))
            {
                if (!line.StartsWith("Edge:")) continue;
                string[] words = line.Substring(5).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Coordinates must come in triples: 6 numbers give 2 points, while 7 numbers make
                // the whole file give null.
                if (words.Length == 0 || words.Length % 3 != 0) return null;
                double[] values = new double[words.Length];
                for (int i = 0; i < words.Length; i++)
                {
                    // Invariant culture reads "1.5" the same in every locale; one unreadable
                    // number makes the whole file give null.
                    if (!double.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return null;
                }
                edges.Add(Enumerable.Range(0, values.Length / 3).Select(i => new double[] { values[3 * i], values[3 * i + 1],
                                                                                            values[3 * i + 2] }).ToArray());
            }
            return edges.ToArray();
        }
        private void DrawPreviewPolylines(string name, List<double[][]> polylines, double[] offset)
        {
            // Nothing is drawn without a window or without polylines.
            if (_form == null || polylines.Count == 0) return;
            List<double[]> points = new List<double[]>();
            List<int[]> lines = new List<int[]>();
            foreach (double[][] polyline in polylines)
            {
                for (int i = 0; i < polyline.Length; i++)
                {
                    double[] p = polyline[i];
                    // The offset shifts each point; with no offset the point array itself is used.
                    points.Add(offset == null ? p : new double[] { p[0] + offset[0], p[1] + offset[1], p[2] + offset[2] });
                    // Only neighbouring points of one polyline are joined: points 0, 1, 2 give
                    // segments (0, 1) and (1, 2), and a new polyline starts with no segment to the
                    // last point before it.
                    if (i > 0) lines.Add(new int[] { points.Count - 2, points.Count - 1 });
                }
            }
            vtkMaxActorData data = new vtkMaxActorData();
            data.Name = name;
            data.Color = _settings.Pre.SecondaryHighlightColor;
            // Drawn in the selection layer and not pickable, so the preview cannot be selected.
            data.Layer = vtkRendererLayer.Selection;
            data.Pickable = false;
            data.Geometry.Nodes.Coor = points.ToArray();
            data.Geometry.Cells = lines.ToArray();
            ApplyLighting(data);
            _form.Add3DNodes(data);
        }
        private void DrawGeometry(bool repairTree)
        {
            if (_form == null) return;
            // The tree is rebuilt only when asked for; the view is always redrawn.
            if (repairTree) _form.RegenerateTree();
            _form.RedrawResults();
        }
        // Deletes the selected faces of stl parts: their triangles go; a part without triangles goes too
        public void DeleteStlPartFaces(GeometrySelection geometrySelection)
        {
            // Stored creation data is turned back into geometry ids through a copy of the saved
            // selection, and the selection is then cleared.
            if (geometrySelection.CreationData != null)
            {
                _selection = geometrySelection.CreationData.DeepCopy(true);
                geometrySelection.GeometryIds = GetSelectionIds(true);
                _selection.Clear();
            }
            Dictionary<BasePart, HashSet<int>> partElementIds = new Dictionary<BasePart, HashSet<int>>();
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            foreach (int geometryId in geometrySelection.GeometryIds)
            {
                // ids[0] is the face, ids[1] the geometry type and ids[2] the part id, as they are
                // used below.
                int[] ids = FeMesh.GetItemTypePartIdsFromGeometryId(geometryId);
                GeometryPart part = _model.Geometry.GetPartFromId(ids[2]) as GeometryPart;
                // CAD parts, non-surface items and ids without a geometry part are skipped.
                if (part == null || part.IsCADPart || !((GeometryType)ids[1]).IsSurface()) continue;
                if (!partElementIds.ContainsKey(part)) partElementIds.Add(part, new HashSet<int>());
                // Each face maps to visualization cells, and CellIds turns each cell into its
                // element id; the set drops repeats.
                foreach (int cellId in part.Visualization.CellIdsByFace[ids[0]])
                    partElementIds[part].Add(part.Visualization.CellIds[cellId]);
            }
            foreach (KeyValuePair<BasePart, HashSet<int>> entry in partElementIds)
            {
                // The count is the number of distinct triangles deleted from the part.
                _lastGeometryOperationCounts[entry.Key.Name] = entry.Value.Count;
                int[] remaining = entry.Key.Labels.Where(id => !entry.Value.Contains(id)).ToArray();
                // A part losing all its triangles is removed with its mesh part (no soft delete)
                // instead of being left empty.
                if (remaining.Length == 0)
                {
                    RemoveGeometryParts(new string[] { entry.Key.Name }, softDelete: false, validInvalid: false);
                    continue;
                }
                // The elements are removed before the free-edge check, which looks only at the
                // remaining triangles.
                foreach (int elementId in entry.Value) _model.Geometry.Elements.Remove(elementId);
                // A closed surface opened by the deletion is a shell
                if (FeMesh.GetFreeEdges(remaining.Select(id => _model.Geometry.Elements[id].NodeIds)).Length > 0)
                    entry.Key.PartType = PartType.Shell;
                _model.Geometry.UpdatePartElements(entry.Key, remaining);
                // Face types are found again because the part's faces changed.
                _model.Geometry.DetectPartFaceTypes(entry.Key, true);
                WriteDataToOutput("Delete stl part faces: " + entry.Value.Count + " triangles were deleted from the part " +
                                  entry.Key.Name + ".");
            }
            // Selection, part updates and the validity check happen once, after all parts.
            ClearAllSelection();
            UpdateAfterPartsChanged();
            CheckAndUpdateModelValidity(false);
        }

        #endregion  ################################################################################################################
    }
}

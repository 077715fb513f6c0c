/*
 * Previews geometry repair, deletes selected faces from CAD parts and compound parts, and runs a
 * few whole-part operations on geometry parts. Face deletion groups the selected face ids by part
 * or by compound solid. It writes the part's CAD data to a brep file in the work directory and
 * runs the Netgen executable on it. It then reads the result files that run leaves next to the
 * brep: `.pieces`, `.opened`, `.removed` and numbered `_0001` files. From these it replaces or
 * removes parts, imports the loose pieces as new parts and keeps them in the part tree group of
 * the original. Per-part counts of removed faces are collected in `_lastGeometryOperationCounts`
 * for the final report. Stale result files are deleted before each run, so the files read
 * afterwards always come from the current run.
 */
using CaeGlobals;
using System;
using System.CodeDom;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using CaeModel;
using System.Drawing;
using vtkControl;
using CaeMesh;
using System.Text.RegularExpressions;
using CaeResults;
using PrePoMax.Commands;
using CaeJob;
using PrePoMax.Settings;
using Python.Runtime;

namespace PrePoMax
{
    public partial class Controller
    {
        #region  Preview ///////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Draws one set of preview polylines and one set of preview points for each part whose
        /// preview has edges or points. Parts with an empty preview are not drawn, and
        /// `_repairGeometryPreviewDrawn` is set only when at least one part was drawn.
        /// </summary>
        private void PreviewRepairGeometry(string[] partNames, GeometryRepair geometryRepair)
        {
            Dictionary<string, GeometryRepairPreview> previews = GetRepairGeometryPreview(partNames, geometryRepair);
            foreach (KeyValuePair<string, GeometryRepairPreview> pair in previews)
            {
                if (pair.Value.Edges.Length != 0 || pair.Value.Points.Length != 0)
                {
                    // The exploded view offset moves the preview by the same amount as the
                    // displayed part, so the preview lines up with what is on screen.
                    double[] offset = GetExplodedViewOffsetForGeneratedMeshPart(_model.Geometry.Parts[pair.Key], null);
                    DrawPreviewPolylines("repairGeometryPreview_" + pair.Key, pair.Value.Edges.ToList(), offset);
                    DrawRepairGeometryPreviewPoints("repairGeometryPreviewPoints_" + pair.Key, pair.Value.Points, offset);
                    _repairGeometryPreviewDrawn = true;
                }
            }
        }
        /// <summary>
        /// For each part accepted by `GetRepairGeometryPartNames`, runs the repair in preview mode
        /// with a per-part tolerance and reads the edges and points from the file it returns. The
        /// result holds every processed part, including refused ones. Each part also gets one
        /// output line, followed by a summary line.
        /// </summary>
        public Dictionary<string, GeometryRepairPreview> GetRepairGeometryPreview(string[] partNames, GeometryRepair geometryRepair)
        {
            List<string> skippedPartNames;
            string[] geometryPartNames = GetRepairGeometryPartNames(partNames, geometryRepair, out skippedPartNames);
            Dictionary<string, GeometryRepairPreview> previews = new Dictionary<string, GeometryRepairPreview>();
            int modifiedParts = 0;
            foreach (string partName in geometryPartNames)
            {
                GeometryPart part = (GeometryPart)_model.Geometry.Parts[partName];
                // An explicit tolerance in `geometryRepair` is used as it is; a NaN tolerance is
                // replaced by one derived from the part size.
                double tolerance = GetGeometryRepairTolerance(part, geometryRepair);
                string previewFileName = _netgenRunner.Repair(part, geometryRepair.KernelOptions, tolerance, true);
                // A null file name from the runner gives a preview built from nulls; otherwise the
                // edges and the points are both read from the same preview file.
                GeometryRepairPreview preview = previewFileName == null
                    ? new GeometryRepairPreview((double[][][])null, (double[][])null)
                    : new GeometryRepairPreview(ReadSplitGeometryPreviewEdges(previewFileName),
                                                ReadRepairGeometryPreviewPoints(previewFileName));
                // `Dictionary.Add` throws if the same part name appears twice in
                // `geometryPartNames`.
                previews.Add(partName, preview);
                //
                if (preview.Refused)
                {
                    _form.WriteDataToOutput("Repair preview: the part " + partName + " would be left as it was.");
                }
                else if (preview.Edges.Length == 0 && preview.Points.Length == 0)
                {
                    _form.WriteDataToOutput("Repair preview: nothing would change on the part " + partName + ".");
                }
                else modifiedParts++;
            }
            if (skippedPartNames.Count > 0)
            {
                _form.WriteDataToOutput("Repair preview: " + string.Join(", ", skippedPartNames) +
                                        " are not CAD parts and would be skipped.");
            }
            _form.WriteDataToOutput("Repair preview finished: the repair would change " + modifiedParts +
                                    " of the " + geometryPartNames.Length + " selected parts.");
            return previews;
        }

        /// <summary>
        /// Collects every line starting with "Point:" as a 3D point. Returns null if the file is
        /// missing, or if any point line does not hold exactly three numbers that parse. Returns an
        /// empty array if the file has no point lines.
        /// </summary>
        private static double[][] ReadRepairGeometryPreviewPoints(string previewFileName)
        {
            if (!File.Exists(previewFileName)) return null;
            var points = new List<double[]>();
            char[] sep = new char[] { ' ', '\t' };
            foreach (var line in File.ReadLines(previewFileName))
            {
                if (line.StartsWith("Point:"))
                {
                    // `Substring(6)` drops the six characters of "Point:"; spaces and tabs both
                    // separate values. For example, "Point: 1.5 0 -2e-3" gives {1.5, 0, -0.002}.
                    string[] words = line.Substring(6).Split(sep, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length != 3) return null;
                    double[] point = new double[3];
                    for (int i = 0; i < 3; i++)
                    {
                        // Invariant culture makes '.' the decimal separator whatever the user's
                        // locale is; the `Float` style accepts exponents.
                        if (!double.TryParse(words[i], System.Globalization.NumberStyles.Float,
                                             System.Globalization.CultureInfo.InvariantCulture, out point[i]))
                            return null;
                    }
                    points.Add(point);
                }
            }
            return points.ToArray();
        }

        /// <summary>
        /// Shows the points as non-pickable nodes in the selection layer, in the secondary
        /// highlight colour and with the highlight node size. Returns without drawing when there
        /// are no points.
        /// </summary>
        private void DrawRepairGeometryPreviewPoints(string name, double[][] points, double[] offset)
        {
            if (points.Length == 0) return;
            //
            vtkMaxActorData data = new vtkMaxActorData();
            data.Name = name;
            data.Color = _settings.Pre.SecondaryHighlightColor;
            data.UseSecondaryHighlightColor = true;
            data.Layer = vtkControl.vtkRendererLayer.Selection;
            data.NodeSize = _settings.Pre.HighlightNodeSymbolSize;
            data.Pickable = false;
            // Offset points are built as new arrays, so the preview data itself is not shifted.
            data.Geometry.Nodes.Coor = points.Select(point =>
                offset == null ? point : new double[] { point[0] + offset[0], point[1] + offset[1], point[2] + offset[2] })
                .ToArray();
            ApplyLighting(data);
            //
            _form.Add3DNodes(data);
        }

        /// <summary>
        /// Returns the user tolerance when it is not NaN. Otherwise it returns 0.0001 of the
        /// bounding box diagonal; for example, a 3 x 4 x 0 box has diagonal 5 and gives 0.0005.
        /// </summary>
        private double GetGeometryRepairTolerance(GeometryPart part, GeometryRepair geometryRepair)
        {
            if (!double.IsNaN(geometryRepair.Tolerance)) return geometryRepair.Tolerance;
            BoundingBox boundingBox = part.BoundingBox;
            if (boundingBox == null) return 1e-7;
            double diagonal = Math.Sqrt((boundingBox.MaxX - boundingBox.MinX) * (boundingBox.MaxX - boundingBox.MinX) +
                                        (boundingBox.MaxY - boundingBox.MinY) * (boundingBox.MaxY - boundingBox.MinY) +
                                        (boundingBox.MaxZ - boundingBox.MinZ) * (boundingBox.MaxZ - boundingBox.MinZ));
            // Written as `!(diagonal > 0)` so that a zero diagonal and a NaN diagonal both fall
            // back to 1e-7, like a missing bounding box.
            if (!(diagonal > 0)) return 1e-7;
            return 0.0001 * diagonal;
        }
        /// <summary>
        /// Deletes the selected faces from single CAD parts and from the solids of compound parts,
        /// then reports per-part counts and skipped faces. A part losing all its faces is removed
        /// outright; pieces that fall off are imported as new parts. Throws if the selection has no
        /// creation data.
        /// </summary>
        public void DeleteCadPartFaces(GeometrySelection geometrySelection)
        {
            // Update the selection, used in the command history
            if (geometrySelection.CreationData != null)
            {
                // The creation data is replayed into `_selection` to resolve it to current
                // geometry ids, which are stored back into `geometrySelection` for the command
                // history. The temporary selection is then cleared.
                _selection = geometrySelection.CreationData.DeepCopy(true);
                geometrySelection.GeometryIds = GetSelectionIds(true);
                _selection.Clear();
            }
            else throw new NotSupportedException("The geometry selection does not contain any selection data.");

            // Group the selected shell faces by their CAD parts
            var partIds = new List<int>();
            // Kernel face ids per part id. `partIds` keeps the parts in the order their first face
            // was met, which is the order they are processed below.
            var kernelFaceIds = new Dictionary<int, List<int>>();
            // Selected faces of compound parts belong to their solids - group them by the total part
            var compoundKernelFaceIds = new Dictionary<string, SortedDictionary<int, List<int>>>();  // total part name -> solids
            var partNamesByCompound = new Dictionary<string, List<string>>();                        // total part name -> part names
            // Maps the name of each sub part to the name of the compound part that owns it; faces
            // of such sub parts go through the compound branch.
            Dictionary<string, string> compoundPartNames = GetCompoundPartNamesBySubPartName();
            var compoundNames = new List<string>();
            int numOfSkippedFaces = 0;
            foreach (int geomId in geometrySelection.GeometryIds)
            {
                // Element [1] of the result is read as the geometry type and element [2] as the
                // part id. Items that are not surfaces, or whose part is not found, are ignored
                // without counting them as skipped.
                int[] itemPartIds = FeMesh.GetItemTypePartIdsFromGeometryId(geomId);
                BasePart part = _model.Geometry.GetPartFromId(itemPartIds[2]);
                if (part is null || !((GeometryType)itemPartIds[1]).IsSurface()) continue;
                //
                string compoundPartName;
                if (compoundPartNames.TryGetValue(part.Name, out compoundPartName))
                {
                    GeometryPart geometryPart = part as GeometryPart;
                    // A sub-part face that is not on a geometry part, or whose source solid cannot
                    // be found, is counted as skipped.
                    if (geometryPart == null ||
                        !GetOffsetFaceSource(geometryPart, compoundPartNames, out compoundPartName, out int solidIndex))
                    {
                        numOfSkippedFaces++;
                        continue;
                    }
                    //
                    if (!compoundKernelFaceIds.TryGetValue(compoundPartName, out var kernelFaceIdsBySolid))
                    {
                        kernelFaceIdsBySolid = new SortedDictionary<int, List<int>>();
                        compoundKernelFaceIds.Add(compoundPartName, kernelFaceIdsBySolid);
                        partNamesByCompound.Add(compoundPartName, new List<string>());
                        compoundNames.Add(compoundPartName);
                    }
                    if (!kernelFaceIdsBySolid.TryGetValue(solidIndex, out var solidKernelIds))
                    {
                        solidKernelIds = new List<int>();
                        kernelFaceIdsBySolid.Add(solidIndex, solidKernelIds);
                        // The sub part name is recorded once per solid, so its removed-face count
                        // can be reset before the compound is processed.
                        partNamesByCompound[compoundPartName].Add(part.Name);
                    }
                    int kernelFaceId = GetSplitGeometryKernelId(geomId);
                    // Several selected ids can map to one kernel face, so each kernel id is stored
                    // only once per solid (and, below, once per part).
                    if (!solidKernelIds.Contains(kernelFaceId)) solidKernelIds.Add(kernelFaceId);
                    continue;
                }
                //
                GeometryPart cadPart = part as GeometryPart;
                // Mesh parts, non-CAD geometry parts and faces selected directly on a compound
                // part are counted as skipped.
                if (cadPart == null || !cadPart.IsCADPart || cadPart is CompoundGeometryPart)
                {
                    numOfSkippedFaces++;        // mesh parts and not deletable compound parts are skipped
                    continue;
                }
                if (!kernelFaceIds.TryGetValue(part.PartId, out var partKernelIds))
                {
                    partKernelIds = new List<int>();
                    kernelFaceIds.Add(part.PartId, partKernelIds);
                    partIds.Add(part.PartId);
                }
                int geomKernelId = GetSplitGeometryKernelId(geomId);
                if (!partKernelIds.Contains(geomKernelId)) partKernelIds.Add(geomKernelId);
            }
            // Remove the faces from the kernel and replace the parts
            _lastGeometryOperationCounts = new Dictionary<string, int>();
            List<string> messages = new List<string>();
            foreach (int partId in partIds)
            {
                GeometryPart part = (GeometryPart)_model.Geometry.GetPartFromId(partId); 
                string partName = part.Name;
                // With no visualization the face count is 0, so any selection makes the check
                // below true and the whole part is removed.
                int numOfFaces = part.Visualization == null ? 0 : part.Visualization.FaceCount;
                _lastGeometryOperationCounts[partName] = 0;
                // For example, selecting all 6 faces of a 6-face part removes the part without
                // running the kernel and records 6.
                if (kernelFaceIds[partId].Count >= numOfFaces)      // the selection contains every face of the part
                {
                    RemoveGeometryParts(new string[] { partName }, softDelete: false, validInvalid: true);
                    _lastGeometryOperationCounts[partName] = numOfFaces;
                    messages.Add("Delete cad part faces: the part " + partName + " was deleted with its last face.");
                    continue;
                }
                // A null result (no work directory or a failed job) leaves the part untouched,
                // with its count at 0.
                string faceFileName = DeleteCadPartFaces(part, kernelFaceIds[partId].ToArray());
                if (faceFileName == null) continue;
                // Get the file names of the pieces that fell apart from the part
                string[] pieceFileNames = GetDeleteFacesPieceFileNames(faceFileName, 1, ReadDeleteFacesNumber(faceFileName + ".pieces"));
                // Replace the CAD file and the name of the part
                ReplacePartGeometryFromFile(part, faceFileName, refreshMesh: true);
                int numOfFacesLeft = 0;
                if (_model.Geometry.Parts.TryGetValue(partName, out BasePart resizedPart) && resizedPart.Visualization != null)
                    numOfFacesLeft = resizedPart.Visualization.FaceCount;
                if (pieceFileNames.Length > 0)
                {
                    // The pieces are imported as new geometry parts - make sure that they start right behind the
                    // original part in the part tree, and not at the end of it
                    Guid? insertionGroupId = GetLastOrderedDictionaryItemParentGroupId(_model.Geometry.Parts, new string[] { partName });
                    HashSet<string> reservedPartNames = CaptureOrderedDictionaryItemNamesForGroupPlacement(_model.Geometry.Parts, insertionGroupId);
                    //
                    string[] pieceNames = ImportDeleteFacesPieces(partName, pieceFileNames, ref numOfFacesLeft);
                    MoveAddedOrderedDictionaryItemsToGroup(_model.Geometry.Parts, reservedPartNames, insertionGroupId);
                    UpdateAfterImport(".brep");
                    messages.Add(GetDeleteFacesPiecesMessage(partName, pieceNames));
                }
                // For example, with 10 faces before, 5 left on the body and 2 on a piece, 10 - 7 =
                // 3 faces are recorded as deleted.
                _lastGeometryOperationCounts[partName] = numOfFaces - numOfFacesLeft;
            }
            // Compound parts - remove the faces from the solids they belong to. 
            foreach (string compoundPartName in compoundNames)
            {
                // Every sub part with selected faces starts at 0, so it appears in the report even
                // if the kernel run fails.
                foreach (string partName in partNamesByCompound[compoundPartName])
                    _lastGeometryOperationCounts[partName] = 0;
                DeleteCompoundPartFaces((CompoundGeometryPart)_model.Geometry.Parts[compoundPartName],
                                        compoundKernelFaceIds[compoundPartName], messages);
            }
            // The report is written only when at least one part or compound was processed.
            if (partIds.Count + compoundNames.Count > 0)
                WriteGeometryOperationReport("Delete cad part faces", "faces were deleted");
            // Write messages
            foreach (string message in messages) _form.WriteDataToOutput(message);
            if (numOfSkippedFaces > 0)
            {
                _form.WriteDataToOutput("Delete cad part faces: " + numOfSkippedFaces +
                                        " selected faces do not belong to a CAD part and were skipped.");
            }
            if (partIds.Count + compoundNames.Count == 0)
                MessageBoxes.ShowWarning("Only faces of CAD parts can be deleted.");

            ClearAllSelection();
            CheckAndUpdateModelValidity(false);
        }
        /// <summary>
        /// Runs the kernel once for the whole compound part. It then rebuilds the compound from the
        /// untouched solids and imports each opened solid, with any loose pieces, as a shell part.
        /// Sub-part face counts are read first because the sub parts are replaced below.
        /// </summary>
        private void DeleteCompoundPartFaces(CompoundGeometryPart compoundPart,
                                             SortedDictionary<int, List<int>> kernelFaceIdsBySolid,
                                             List<string> openedMessages)
        {
            string compoundName = compoundPart.Name;
            int numOfSolids = compoundPart.SubPartNames.Length;
            BasePart[] subParts = compoundPart.SubPartNames.Select(name => _model.Geometry.Parts[name]).ToArray();
            int[] numOfFacesSubPart = subParts.Select(subPart => subPart.Visualization == null ? 0 : subPart.Visualization.FaceCount).ToArray();
            //
            string faceFileName = DeleteCompoundPartFaces(compoundPart, kernelFaceIdsBySolid);
            if (faceFileName == null) return;
            // Which solids were opened by the deletion
            int[][] opened = ReadDeleteCompoundFacesLines(faceFileName + ".opened");
            int[] openedSolidNumbers = opened.Select(line => line[0]).ToArray();
            // A missing or non-positive file count is treated as 1, meaning the shell only. For
            // example, "2 3" means solid 2 has a shell file and two piece files.
            int[] numOfFilesPerSolid = opened.Select(line => line.Length > 1 ? Math.Max(line[1], 1) : 1).ToArray();
            int[] removedSolidNumbers = ReadDeleteCompoundFacesLines(faceFileName + ".removed").Select(line => line[0]).ToArray();
            // Throws when neither file names a solid, or when any solid number lies outside
            // 1..number of solids.
            if (openedSolidNumbers.Length + removedSolidNumbers.Length == 0 ||
                openedSolidNumbers.Concat(removedSolidNumbers).Any(i => i < 1 || i > numOfSolids))
            {
                throw new CaeException("Delete cad part faces: the modelling kernel did not say which solids of the compound part " +
                                        compoundName + " were opened.");
            }
            // Solids named in neither file are kept. For example, with 4 solids, opened {2} and
            // removed {4}, the untouched solids are {1, 3}.
            int[] untouchedSolidNumbers = Enumerable.Range(1, numOfSolids)
                .Where(i => !openedSolidNumbers.Contains(i) && !removedSolidNumbers.Contains(i)).ToArray();
            // Solids whose last faces were deleted are gone, together with the rest of the compound part
            foreach (int solidNumber in removedSolidNumbers)
            {
                _lastGeometryOperationCounts[subParts[solidNumber - 1].Name] = numOfFacesSubPart[solidNumber - 1];
                openedMessages.Add("Delete cad part faces: the part " + subParts[solidNumber - 1].Name +
                                   " of the compound part " + compoundName +
                                   " was deleted with its last face.");
            }
            // Ids of the opened solids - the imports below would grab them
            int[] removedPartIds = openedSolidNumbers.Select(i => subParts[i - 1].PartId).ToArray();
            // Keep the new parts in the part tree group of the compound part
            Guid? insertionGroupId = GetLastOrderedDictionaryItemParentGroupId(_model.Geometry.Parts, new string[] { compoundName });
            HashSet<string> reservedPartNames = CaptureOrderedDictionaryItemNamesForGroupPlacement(_model.Geometry.Parts, insertionGroupId);
            // Redraw once - the parts are removed and added individually below      
            bool previousRenderingOn = _form.RenderingOn;
            bool previousScreenUpdating = _form.ScreenUpdating;
            _form.RenderingOn = false;
            _form.ScreenUpdating = false;
            try
            {
                // Replace the compound part
                if (untouchedSolidNumbers.Length > 1 && compoundPart.HasCellSubParts)   // rebuild the compound part
                {
                    File.WriteAllLines(GetSplitGeometryOriginsFileName(faceFileName),
                                       untouchedSolidNumbers.Select(i => i.ToString()));
                    if (ReplaceSplitGeometryPart(compoundPart, faceFileName, removedPartIds) == null)
                        throw new CaeException("Delete cad part faces: the compound part " + compoundName + " could not be replaced.");
                }
                else if (untouchedSolidNumbers.Length > 1)              // rebuild a mesh-system compound part
                {
                    ReplaceCompoundKeepingSubParts(compoundPart, faceFileName, untouchedSolidNumbers,
                                                   "Delete cad part faces", removedPartIds);
                }
                else if (untouchedSolidNumbers.Length == 1)             // only one solid left
                {
                    BasePart subPart = subParts[untouchedSolidNumbers[0] - 1];
                    string subPartName = subPart.Name;
                    int subPartId = subPart.PartId;
                    if (compoundPart.HasCellSubParts)
                    {
                        subPartName = compoundPart.CellSubPartNames[untouchedSolidNumbers[0] - 1];
                        subPartId = GetSplitSubPartId(compoundPart, subPartName);
                    }
                    ReplaceCompoundWithPart(compoundPart, faceFileName, subPartName, subPartId, subPart.Color,
                                            "Delete cad part faces", removedPartIds);
                }
                else                                                    // the whole body is gone
                {
                    // No solid is left, so the compound is removed while the opened solids' ids
                    // are held.
                    _model.HoldPartIds(removedPartIds);
                    try
                    {
                        RemoveGeometryParts(new string[] { compoundName }, softDelete: false, validInvalid: false);
                    }
                    finally { _model.ReleaseHeldPartIds(); }
                }
                // Import the opened solids as shell parts
                string[] importedNames = new string[openedSolidNumbers.Length];
                string[][] pieceNames = new string[openedSolidNumbers.Length][];
                _model.HoldPartIds(removedPartIds);                     // the ids of the opened solids would be grabbed by the imports
                try
                {
                    // The file numbers run across all opened solids. For example, counts 1 and 3
                    // give the first shell `_0001`, the second shell `_0002` and its pieces
                    // `_0003` and `_0004`.
                    int solidStartFileNumber = 1;
                    for (int i = 0; i < openedSolidNumbers.Length; i++)
                    {
                        string[] importedParts = ImportBrepPartFile(GetDeleteCompoundFacesFileName(faceFileName, solidStartFileNumber), true);
                        // Each shell file must import as exactly one part, or the whole operation
                        // throws.
                        if (importedParts == null || importedParts.Length != 1)
                        {
                            throw new CaeException("Delete cad part faces: the part " + subParts[openedSolidNumbers[i] - 1].Name +
                                                   " of the compound part " + compoundName +
                                                   " could not be imported as a shell part.");
                        }
                        importedNames[i] = importedParts[0];
                        pieceNames[i] = GetDeleteFacesPieceFileNames(faceFileName, solidStartFileNumber + 1, numOfFilesPerSolid[i] - 1);
                        solidStartFileNumber += numOfFilesPerSolid[i];
                    }
                }
                finally { _model.ReleaseHeldPartIds(); }
                for (int i = 0; i < openedSolidNumbers.Length; i++)
                {
                    BasePart subPart = subParts[openedSolidNumbers[i] - 1];
                    // The imported shell takes the original sub part's id unless that id is still
                    // in the model's reserved set.
                    if (!_model.GetReservedPartIds().Contains(subPart.PartId))  // put the id of the original sub part to the imported body
                        _model.Geometry.ChangePartId(importedNames[i], subPart.PartId);
                    // The shell is renamed after its sub part, with a numeric suffix if that name
                    // is taken, and takes the sub part's colour.
                    string partName = GetDeleteCompoundFacesPartName(subPart.Name, importedNames[i]);
                    BasePart importedPart = _model.Geometry.Parts[importedNames[i]];
                    importedPart.Name = partName;
                    importedPart.Color = subPart.Color;
                    _model.Geometry.Parts.Replace(importedNames[i], partName, importedPart);
                    int numOfFacesPart = importedPart.Visualization == null ? 0 : importedPart.Visualization.FaceCount;
                    openedMessages.Add("Delete cad part faces: the part " + partName + " left the compound part " + compoundName +
                                       " as a shell part.");
                    if (pieceNames[i].Length > 0)
                    {
                        string[] pieces = ImportDeleteFacesPieces(partName, pieceNames[i], ref numOfFacesPart);
                        openedMessages.Add(GetDeleteFacesPiecesMessage(partName, pieces));
                    }
                    // Removed faces equal the sub part's original face count minus the faces of
                    // its shell and of its pieces.
                    _lastGeometryOperationCounts[partName] = numOfFacesSubPart[openedSolidNumbers[i] - 1] - numOfFacesPart;
                }
                // Put the imported parts into the part tree group of the original part
                MoveAddedOrderedDictionaryItemsToGroup(_model.Geometry.Parts, reservedPartNames, insertionGroupId);
                UpdateAfterImport(".brep");
            }
            finally
            {
                _form.ScreenUpdating = previousScreenUpdating;
                if (previousScreenUpdating) _form.RegenerateTree(blockRendering: false);
                _form.RenderingOn = previousRenderingOn;
            }
        }

        /// <summary>
        /// Returns an empty array for a missing file and skips blank lines. Every other line
        /// becomes the integers it holds, separated by spaces or tabs; `int.Parse` throws on a
        /// token that is not an integer.
        /// </summary>
        private static int[][] ReadDeleteCompoundFacesLines(string fileName)
        {
            if (!File.Exists(fileName)) return new int[][] { };
            return File.ReadAllLines(fileName)
                       .Where(line => line.Trim().Length > 0)
                       .Select(line => line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(int.Parse).ToArray())
                       .ToArray();
        }
        /// <summary>
        /// Returns the first integer of the file, or 0 when the file is missing or empty.
        /// </summary>
        private static int ReadDeleteFacesNumber(string fileName)
        {
            int[][] values = ReadDeleteCompoundFacesLines(fileName);
            if (values.Length == 0 || values[0].Length == 0) return 0;
            return values[0][0];
        }
        /// <summary>
        /// A zero or negative count gives no names. For example, first number 3 and count 2 give
        /// the files numbered `_0003` and `_0004`.
        /// </summary>
        private static string[] GetDeleteFacesPieceFileNames(string brepFileName, int firstFileNumber, int numOfFiles)
        {
            string[] fileNames = new string[Math.Max(numOfFiles, 0)];
            for (int i = 0; i < fileNames.Length; i++)
                fileNames[i] = GetDeleteCompoundFacesFileName(brepFileName, firstFileNumber + i);
            return fileNames;
        }
        /// <summary>
        /// Imports each piece file as a single part and renames it after `bodyName`. Each piece's
        /// face count is added to `numOfFaces` through the `ref` parameter. Throws if a file does
        /// not import as exactly one part.
        /// </summary>
        private string[] ImportDeleteFacesPieces(string bodyName, string[] pieceFileNames, ref int numOfFaces)
        {
            var pieceNames = new List<string>();
            foreach (string pieceFileName in pieceFileNames)
            {
                string[] importedParts = ImportBrepPartFile(pieceFileName, true);
                if (importedParts == null || importedParts.Length != 1)
                {
                    throw new CaeException("Delete cad part faces: a piece of the part " + bodyName +
                                           " could not be imported as a shell part.");
                }
                string pieceName = GetDeleteCompoundFacesPartName(bodyName, importedParts[0]);
                BasePart piecePart = _model.Geometry.Parts[importedParts[0]];
                piecePart.Name = pieceName;
                _model.Geometry.Parts.Replace(importedParts[0], pieceName, piecePart);
                if (piecePart.Visualization != null) numOfFaces += piecePart.Visualization.FaceCount;
                pieceNames.Add(pieceName);
            }
            return pieceNames.ToArray();
        }
        private static string GetDeleteFacesPiecesMessage(string bodyName, string[] pieceNames)
        {
            return "Delete cad part faces: the part " + bodyName + " fell apart, and its pieces that no longer " +
                   "touch it became the parts " + string.Join(", ", pieceNames) + ".";
        }
        /// <summary>
        /// Tries `subPartName`, then "-2", "-3" and so on until the name is not reserved; for
        /// example, if "Solid" and "Solid-2" are taken, the result is "Solid-3". The imported
        /// part's own name is not counted as reserved, so it can keep that name.
        /// </summary>
        private string GetDeleteCompoundFacesPartName(string subPartName, string importedPartName)
        {
            HashSet<string> reservedNames = _model.GetReservedPartNames();
            reservedNames.Remove(importedPartName);
            string name = subPartName;
            for (int i = 1; reservedNames.Contains(name); i++) name = subPartName + "-" + (i + 1);
            return name;
        }
        /// <summary>
        /// Adds a four-digit number before the extension, for example "a.brep" with 7 becomes
        /// "a_0007.brep", in the same folder.
        /// </summary>
        private static string GetDeleteCompoundFacesFileName(string brepFileName, int openedNumber)
        {
            return Path.Combine(Path.GetDirectoryName(brepFileName),
                                Path.GetFileNameWithoutExtension(brepFileName) + "_" + openedNumber.ToString("0000") +
                                Path.GetExtension(brepFileName));
        }
        /// <summary>
        /// Writes only the compound part to a brep file and removes the selected faces of its solids
        /// </summary>
        private string DeleteCompoundPartFaces(CompoundGeometryPart compoundPart, SortedDictionary<int, List<int>> kernelFaceIdsBySolid)
        {
            // Returns null and shows an error when the work directory is not set or does not
            // exist.
            string workDirectory = _settings.GetWorkDirectory();
            if (workDirectory == null || !Directory.Exists(workDirectory))
            {
                MessageBoxes.ShowWorkDirectoryError();
                return null;
            }
            string netgenExeFileName = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Globals.NetGenMesher;
            string brepFileName = Path.Combine(workDirectory, Globals.BrepFileName);
            // Hidden file names for communication with Netgen
            string faceFileName = brepFileName;
            //
            string arguments = kernelFaceIdsBySolid.Count + "";
            foreach (KeyValuePair<int, List<int>> pair in kernelFaceIdsBySolid)
            {
                arguments += " " + pair.Key + " " + pair.Value.Count;
                foreach (int kernelFaceId in pair.Value) arguments += " " + kernelFaceId;
            }
            // Delete existing initial and communication files
            if (File.Exists(brepFileName)) File.Delete(brepFileName);
            if (File.Exists(faceFileName + ".opened")) File.Delete(faceFileName + ".opened");
            if (File.Exists(faceFileName + ".removed")) File.Delete(faceFileName + ".removed");
            DeleteDeleteFacesPieceFiles(faceFileName);
            // Write the cad to a file
            File.WriteAllText(brepFileName, compoundPart.CADFileData);
            // Create a command string
            string cmd = "BREP_REMOVE_COMPOUND_FACES \"" + brepFileName.ToUTF8() +
                         "\" \"" + faceFileName.ToUTF8() + "\" " + arguments;
            // Run the job
            if (_jobRunner.Run(compoundPart.Name, netgenExeFileName, cmd,
                               workDirectory, _form.WriteDataToOutput) == JobStatus.OK && File.Exists(faceFileName + ".opened"))
            {
                return faceFileName;
            }
            return null;
        }
        /// <summary>
        /// "_????" matches exactly four characters, the width of the "0000" numbering used for
        /// piece and shell files.
        /// </summary>
        private static void DeleteDeleteFacesPieceFiles(string brepFileName)
        {
            string pattern = Path.GetFileNameWithoutExtension(brepFileName) + "_????" + Path.GetExtension(brepFileName);
            foreach (string fileName in Directory.GetFiles(Path.GetDirectoryName(brepFileName), pattern)) File.Delete(fileName);
        }
        /// <summary>
        /// Same kernel protocol as the compound version but for one body: the arguments "1 0 n"
        /// declare one solid with index 0 and n face ids, for example [3, 8] gives "1 0 2 3 8".
        /// Success depends only on the job status.
        /// </summary>
        private string DeleteCadPartFaces(GeometryPart part, int[] kernelFaceIds)
        {
            string workDirectory = _settings.GetWorkDirectory();
            if (workDirectory == null || !Directory.Exists(workDirectory))
            {
                MessageBoxes.ShowWorkDirectoryError();
                return null;
            }
            string netgenExeFileName = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Globals.NetGenMesher;
            string brepFileName = Path.Combine(workDirectory, Globals.BrepFileName);
            // Hidden file names for communication with Netgen
            string faceFileName = brepFileName;
            // Delete the existing initial part file, delete the existing body files and then write the new initial part file
            string arguments = "1 0 " + kernelFaceIds.Length;
            foreach (int kernelFaceId in kernelFaceIds) arguments += " " + kernelFaceId;
            if (File.Exists(brepFileName)) File.Delete(brepFileName);
            if (File.Exists(faceFileName + ".pieces")) File.Delete(faceFileName + ".pieces");
            DeleteDeleteFacesPieceFiles(faceFileName);
            File.WriteAllText(brepFileName, part.CADFileData);
            // Create a command string
            string cmd = "BREP_REMOVE_FACES \"" + brepFileName.ToUTF8() + "\" \"" + faceFileName.ToUTF8() + "\" " + arguments;
            // Run the job
            if (_jobRunner.Run(part.Name, netgenExeFileName, cmd, workDirectory,
                               _form.WriteDataToOutput) == JobStatus.OK)
            {
                return faceFileName;
            }
            return null;
        }
        /// <summary>
        /// This and the next two methods wrap the operation in a command and run it through
        /// `AddAndExecute`, so it is added to the command list.
        /// </summary>
        public void FindEdgesByAngleForGeometryPartsCommand(string[] partNames, double edgeAngle)
        {
            CFindEdgesByAngleForGeometryParts command = new CFindEdgesByAngleForGeometryParts(partNames, edgeAngle);
            _commands.AddAndExecute(command);
        }
        public void FlipStlPartSurfacesNormalCommand(string[] partNames)
        {
            CFlipStlPartSurfacesNormal command = new CFlipStlPartSurfacesNormal(partNames);
            _commands.AddAndExecute(command);
        }
        public void DeleteStlPartFacesCommand(GeometrySelection geometrySelection)
        {
            CDeleteStlPartFaces command = new CDeleteStlPartFaces(geometrySelection);
            _commands.AddAndExecute(command);
        }
        /// <summary>
        /// Rebuilds each part's visualization with the given edge angle and updates its tree node.
        /// The model update, validity check and redraw run once after the loop.
        /// </summary>
        public void FindEdgesByAngleForGeometryParts(string[] partNames, double edgeAngle)
        {
            GeometryPart part;
            foreach (string partName in partNames)
            {
                part = (GeometryPart)_model.Geometry.Parts[partName];
                _model.Geometry.ExtractShellPartVisualization(part, part.IsCADPart, edgeAngle);
                _form.UpdateTreeNode(ViewGeometryModelResults.Geometry, part.Name, part, old: null, setSelected: true);
            }
            UpdateAfterPartsChanged();
            CheckAndUpdateModelValidity(emptySelectionsAreOK: false);
            DrawGeometry(repairTree: false);
        }
        /// <summary>
        /// Only non-CAD parts made solely of linear triangles are flipped; any other part is left
        /// unchanged without a message.
        /// </summary>
        public void FlipStlPartSurfacesNormal(string[] partNames)
        {
            GeometryPart part;
            foreach (string partName in partNames)
            {
                part = (GeometryPart)_model.Geometry.Parts[partName];
                if (!part.IsCADPart && part.ElementTypes.Length == 1 && part.ElementTypes[0] == typeof(LinearTriangleElement))
                {
                    // Both the triangle elements and the visualization triangles are flipped, so
                    // the mesh and its display stay consistent.
                    foreach (var label in part.Labels)
                    {
                        ((LinearTriangleElement)_model.Geometry.Elements[label]).FlipNormal();
                    }
                    part.Visualization.FlipTriangleNormals();
                }
            }
            UpdateAfterPartsChanged();
            CheckAndUpdateModelValidity(emptySelectionsAreOK: false);
            DrawGeometry(repairTree: false);
        }
        /// <summary>
        /// The form smooths the part into an STL file in the work directory, which is then imported
        /// with `ImportFile`.
        /// </summary>
        public void SmoothGeometryPart(string partName)
        {
            GeometryPart part = (GeometryPart)_model.Geometry.Parts[partName];
            if (part != null)
            {
                string fileName = Path.Combine(_settings.GetWorkDirectory(), Globals.StlFileName);
                _form.SmoothPart(partName, 0, fileName);
                ImportFile(fileName, false);
            }
        }

        #endregion //////////////////////////////////////////////////////////////////////////////////////////////////
    }
}

/*
 * Meshes a batch of selected geometry parts and commits the results into the model mesh.
 * CreateMeshes runs each distinct part in its own numbered subfolder of one batch directory. For
 * each part it calls GenerateMesh, then PrepareGeneratedMesh, ApplyThickenShellMesh and
 * AddQuadWildDebugVisualization, recording per-part errors instead of stopping, except on
 * cancellation. The successful meshes are then committed together by CommitGeneratedMeshes, which
 * removes old related mesh parts, imports the new ones, reassigns part ids, restores the tree
 * layout and redraws. Outcomes are left in the _last* fields, and phase timings are gathered in a
 * MeshBatchPerformance. The remaining helpers map mesh parts back to geometry parts and copy group
 * paths between ordered-dictionary layouts, so that new, duplicated or propagated items land in
 * matching groups.
 */
using CaeGlobals;
using CaeJob;
using CaeMesh;
using CaeModel;
using CaeResults;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using vtkControl;
using Vec3D = CaeGlobals.Vec3D;
using BasePart = CaeMesh.BasePart;

namespace PrePoMax
{
    public partial class Controller
    {
        // Methods
        public bool CreateMeshes(string[] partNames, out string[] successfulPartNames)
        {
            // Total time spans the whole batch. Per-phase times are added to performance as each
            // step runs, and Total is set only after the batch directory has been kept or deleted.
            Stopwatch totalStopwatch = Stopwatch.StartNew();
            MeshBatchPerformance performance = new MeshBatchPerformance();
            List<GeneratedMeshData> generatedMeshes = new List<GeneratedMeshData>();
            List<string> errors = new List<string>();
            // Mesh part names already produced by earlier parts of this batch, used to detect two
            // selected parts that would produce a mesh part of the same name.
            HashSet<string> generatedMeshPartNames = new HashSet<string>();
            // Set when a failed part asks to keep its files or a generated mesh asks for
            // retention. The finally block reads it to decide whether the batch folder is kept or
            // deleted.
            bool preserveFilesForDebugging = false;

            // Results of the previous run are cleared first, so an early return on a missing work
            // directory leaves empty arrays rather than stale names.
            _lastMeshedPartNames = new string[0];
            _lastMeshedModelPartNames = new string[0];
            _lastMeshingErrors = new string[0];
            _lastInvertedElementPartNames = new string[0];
            successfulPartNames = new string[0];

            string workDirectory = _settings.GetWorkDirectory();
            if (workDirectory == null || !Directory.Exists(workDirectory))
            {
                _lastMeshingErrors = new[] { "The work directory does not exist." };
                MessageBoxes.ShowWorkDirectoryError();
                return false;
            }

            // Every part gets a subfolder under this batch folder. The finally block below retains
            // or deletes it even if an exception escapes the loop or the commit.
            MeshBatchDirectory batchDir = MeshBatchDirectory.Create(workDirectory);
            string meshingRoot = batchDir.Path;
            try
            {
                // Null names are dropped and duplicates collapsed. For input {"A", null, "A", "B"}
                // the loop runs for "A" then "B", with indexes 0 and 1.
                var uniquePartNames = partNames.Where(name => name != null).Distinct().ToArray();

                for (int i = 0; i < uniquePartNames.Length; i++)
                {
                    string geometryPartName = uniquePartNames[i];
                    bool preserveCurrentFilesOnFailure = false;
                    // Each part has its own try, so a failure of one part is logged and the loop
                    // goes on with the next part.
                    try
                    {
                        // A name missing from the geometry, or one that belongs to a part that is
                        // not a GeometryPart, becomes a per-part error through the catch below.
                        if (!_model.Geometry.Parts.TryGetValue(geometryPartName, out BasePart basePart) ||
                            !(basePart is GeometryPart geometryPart))
                            throw new CaeException("The geometry part does not exist.");

                        // Only the first active ShellQuadWild item of the part decides whether its
                        // files are kept on failure.
                        ShellQuadWild shellQuadWild = GetActiveValidMesherSetupItems(geometryPart.Name, null)
                            .OfType<ShellQuadWild>().FirstOrDefault();
                        preserveCurrentFilesOnFailure = shellQuadWild != null && shellQuadWild.KeepFilesOnFailure;

                        // The index is formatted with four digits, so the eighth part (i = 7) uses
                        // folder "0007". Folders therefore follow the order of uniquePartNames.
                        string batchItemDirectory = Path.Combine(meshingRoot, i.ToString("D4"));
                        Directory.CreateDirectory(batchItemDirectory);
                        // The runner's last-job state is cleared so that WasKilled and
                        // WasTimedOut, read below, describe only this part's run.
                        _jobRunner.ClearLastJob();

                        Stopwatch stopwatch = Stopwatch.StartNew();
                        GeneratedMeshData generatedMesh;
                        // Generation time is added even when GenerateMesh throws, because the
                        // stopwatch is stopped in finally.
                        try { generatedMesh = GenerateMesh(geometryPart, batchItemDirectory); }
                        finally { stopwatch.Stop(); performance.Generation += stopwatch.Elapsed.TotalSeconds; }

                        // A null result means no mesh was produced. A killed run stops the whole
                        // batch, while a timeout or other failure records an error and continues
                        // with the next part.
                        if (generatedMesh == null)
                        {
                            if (preserveCurrentFilesOnFailure)
                                preserveFilesForDebugging = true;
                            if (_jobRunner.WasKilled)
                            {
                                errors.Add("Mesh generation canceled.");
                                break;
                            }
                            errors.Add(geometryPartName + ": " + (_jobRunner.WasTimedOut ?
                                GetMesherTimeLimitError() : "Mesh generation failed."));
                            continue;
                        }
                        if (generatedMesh.RetainWorkDirectory)
                            preserveFilesForDebugging = true;

                        stopwatch.Restart();
                        try
                        {
                            // The order matters: the mesh is first read from the mesh file, then
                            // thickened, then debug items are added. AddQuadWildDebugVisualization
                            // skips parts that have an active thicken setup.
                            PrepareGeneratedMesh(generatedMesh);
                            ApplyThickenShellMesh(generatedMesh);
                            AddQuadWildDebugVisualization(generatedMesh);
                        }
                        finally { stopwatch.Stop(); performance.Validation += stopwatch.Elapsed.TotalSeconds; }

                        // Example: if part A produced "Solid-1" and part B also produces
                        // "Solid-1", B fails with this error and only A's mesh is kept.
                        string duplicateMeshPartName = generatedMesh.Mesh.Parts.Keys
                            .FirstOrDefault(name => generatedMeshPartNames.Contains(name));
                        if (duplicateMeshPartName != null)
                            throw new CaeException("More than one selected geometry part generates the mesh part '" +
                                duplicateMeshPartName + "'.");
                        // Names are recorded only after the duplicate check passes, so a rejected
                        // part does not block later parts.
                        generatedMeshPartNames.UnionWith(generatedMesh.Mesh.Parts.Keys);
                        generatedMeshes.Add(generatedMesh);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from any step above land here. A timed-out run reports the
                        // time-limit message instead of the exception text.
                        if (preserveCurrentFilesOnFailure)
                            preserveFilesForDebugging = true;
                        errors.Add(geometryPartName + ": " + (_jobRunner.WasTimedOut ?
                            GetMesherTimeLimitError() : ex.Message));
                        // Cancellation is checked after the error is recorded, so a killed run
                        // logs both the part's error and the cancel message.
                        if (_jobRunner.WasKilled)
                        {
                            errors.Add("Mesh generation canceled.");
                            break;
                        }
                    }
                }

                // Meshes are committed together only after the loop, so parts finished before a
                // cancellation are still committed.
                if (generatedMeshes.Count > 0)
                    CommitGeneratedMeshes(generatedMeshes, performance);
            }
            finally
            {
                // Retention wins over deletion when any part asked to keep files. A failed delete
                // is only reported and does not fail the call.
                if (preserveFilesForDebugging)
                {
                    batchDir.Retain();
                    WriteDataToOutput("QuadWild meshing files retained for debugging: " + meshingRoot);
                }
                else if (!batchDir.Delete())
                    WriteDataToOutput("The meshing folder could not be deleted and will be deleted at the next start: " + meshingRoot);
            }

            totalStopwatch.Stop();
            performance.Total = totalStopwatch.Elapsed.TotalSeconds;
            // Successful names follow the processing order of uniquePartNames, leaving out failed
            // parts.
            successfulPartNames = generatedMeshes.Select(item => item.GeometryPart.Name).ToArray();
            _lastMeshedPartNames = successfulPartNames;
            _lastMeshedModelPartNames = generatedMeshes.SelectMany(item => item.Mesh.Parts.Keys).ToArray();
            _lastMeshingErrors = errors.ToArray();
            WriteMeshBatchPerformance(performance);

            // Errors are written after the timing report. During history replay in batch
            // regeneration mode they are raised as one exception, after any successful meshes have
            // already been committed.
            if (errors.Count > 0)
            {
                WriteDataToOutput("");
                foreach (var item in errors)
                {
                    WriteDataToOutput("Error: " + item);
                }
                if (_batchRegenerationMode && _commands.IsReplayingHistory)
                    throw new CaeException(string.Join(Environment.NewLine, errors));
            }
            // True when at least one part was meshed, even if other parts failed.
            return generatedMeshes.Count > 0;
        }
        private string GetMesherTimeLimitError()
        {
            // The message quotes the current time limit setting, in minutes.
            return "The mesher was still running after the time limit of " +
                _settings.Meshing.MesherTimeLimit + " min and was stopped. Change the mesh " +
                "settings of the part or raise the time limit in Tools - Settings - Meshing.";
        }
        private GeneratedMeshData GenerateMesh(CaeMesh.GeometryPart part, string workDirectory)
        {
            // Local mesh sizes are checked before any mesher runs. CAD parts take the BREP path
            // and all others take the STL path.
            CheckLocalMeshSizes(part.Name, _model.Geometry.MeshSetupItems);

            if (part.IsCADPart)
                return CreateMeshFromBrep(part, workDirectory);
            else
                return CreateMeshFromStl(part, workDirectory);
        }
        //
        private void PrepareGeneratedMesh(GeneratedMeshData generatedMesh)
        {
            CaeMesh.GeometryPart part = generatedMesh.GeometryPart;
            MeshingParameters meshingParameters = GetPartMeshingParameters(part.Name, null);
            string extension = Path.GetExtension(generatedMesh.MeshFileName);
            // An explicit value from the generator wins. Otherwise the file extension picks the
            // rule: a ".inp" file is never converted, while an unknown extension converts only
            // when SecondOrder is set and MidsideNodesOnGeometry is not.
            bool convertToSecondOrder;
            if (generatedMesh.ConvertToSecondOrder.HasValue)
                convertToSecondOrder = generatedMesh.ConvertToSecondOrder.Value;
            else if (extension == ".mesh")
                convertToSecondOrder = meshingParameters.SecondOrder;       // MMG mesher
            else if (extension == ".inp")
                convertToSecondOrder = false;                               // Gmsh or NETGEN internally
            else if (extension == ".obj")
                convertToSecondOrder = meshingParameters.SecondOrder;       // Quad mesher
            else
                convertToSecondOrder = meshingParameters.SecondOrder && !meshingParameters.MidsideNodesOnGeometry;  // Gmsh mesher

            if (convertToSecondOrder) WriteDataToOutput("Converting mesh to second order...");

            // A symmetric sweep setup, if the part has one, is passed to the mesh preparation;
            // otherwise null is passed.
            CaeMesh.SweepMesh symmetricSweepMesh = GetSymmetricSweepMesh(part.Name);
            generatedMesh.Mesh = _model.PrepareGeneratedMeshFromMeshFile(generatedMesh.MeshFileName, part,
                convertToSecondOrder, meshingParameters.SplitCompoundMesh, meshingParameters.MergeCompoundParts,
                meshingParameters.MergeCells, out Dictionary<int, string> elementIdMaterialName, symmetricSweepMesh);

            if (convertToSecondOrder)
                WriteDataToOutput("Done.");

            // The element-to-material map is kept on the generated mesh because the QuadWild debug
            // visualization reads it later.
            generatedMesh.ElementIdMaterialName = elementIdMaterialName;

            // Edge recovery runs only for QuadWild output. Both an unsuccessful result and an
            // exception become warnings, so the mesh is still used with automatically detected
            // edges.
            if (generatedMesh.QuadWildInputFileInfo != null)
            {
                WriteDataToOutput("Recovering QuadWild model edges...");
                try
                {
                    var edgeRecovery = QuadWildEdgeRecovery.Restore(generatedMesh.Mesh, part.Name,
                        generatedMesh.QuadWildInputFileInfo.ModelEdges,
                        generatedMesh.QuadWildInputFileInfo.ModelFaceEdgeIds,
                        elementIdMaterialName);
                    if (edgeRecovery.Success)
                    {
                        string fallback = edgeRecovery.UsedFallback ?
                            " (adaptive fallback used: " + edgeRecovery.Warning + ")" : "";
                        WriteDataToOutput("QuadWild model edges: " + edgeRecovery.EdgeCount +
                            " edges, " + edgeRecovery.SegmentCount + " mesh segments" + fallback + ".");
                        if (edgeRecovery.FreeEdgeCount > 0)
                            WriteDataToOutput("QuadWild free boundary: " + edgeRecovery.FreeEdgeCount +
                                " model edge/s recovered from the mesh boundary.");
                        if (edgeRecovery.FaceCount > 0)
                            WriteDataToOutput("QuadWild model faces: " + edgeRecovery.FaceCount + " faces.");
                        if (edgeRecovery.FaceWarning != null)
                            WriteDataToOutput("Warning: " + edgeRecovery.FaceWarning);
                    }
                    else
                    {
                        WriteDataToOutput("Warning: QuadWild model edges could not be reconstructed. " +
                            edgeRecovery.Warning + " The mesh will use automatically detected edges.");
                    }
                }
                catch (Exception ex)
                {
                    WriteDataToOutput("Warning: QuadWild model edges could not be reconstructed. " +
                        ex.Message + " The mesh will use automatically detected edges.");
                }
            }

            // These are the mesh part names this geometry part may already own in the model.
            // CommitGeneratedMeshes removes all of them before importing, so a compound, its
            // sub-parts and its split sub-parts are all replaced.
            List<string> relatedPartNames = new List<string>();
            CompoundGeometryPart compoundPart = part as CompoundGeometryPart;
            if (compoundPart != null)
            {
                relatedPartNames.Add(compoundPart.Name);
                relatedPartNames.AddRange(compoundPart.SubPartNames);
                relatedPartNames.AddRange(compoundPart.GetSplitSubPartNames());
            }
            else
            {
                relatedPartNames.Add(part.Name);
            }
            // QuadWild debug parts left in the model mesh by an earlier run of this part are added
            // too, so they are removed on commit.
            if (generatedMesh.QuadWildInputFileInfo != null && _model.Mesh != null)
            {
                relatedPartNames.AddRange(_model.Mesh.Parts.Keys.Where(name =>
                    QuadWildDebugVisualization.IsDebugItemName(name, part.Name)));
            }
            generatedMesh.RelatedPartNames = relatedPartNames.ToArray();
        }
        private void AddQuadWildDebugVisualization(GeneratedMeshData generatedMesh)
        {
            string debugTracePrefix = generatedMesh.QuadWildDebugTracePrefix;
            // Without a trace prefix, no debug visualization was requested for this mesh.
            if (debugTracePrefix == null) return;

            var thickenShellMeshSetup = GetActiveValidMeshSetupItems<ThickenShellMesh>(
                generatedMesh.GeometryPart.Name, null);
            // An active ThickenShellMesh setup on the part skips the visualization with a warning.
            // A failure inside Add is also only a warning, so the part still meshes.
            if (thickenShellMeshSetup.Length > 0)
            {
                WriteDataToOutput("Warning: the QuadWild debug visualization is skipped for a " +
                    "thickened shell mesh.");
                return;
            }
            try
            {
                QuadWildDebugVisualization.Add(generatedMesh.Mesh, generatedMesh.GeometryPart.Name,
                    debugTracePrefix, generatedMesh.QuadWildTriangularPreview,
                    generatedMesh.QuadWildInputFileInfo, generatedMesh.ElementIdMaterialName,
                    msg => WriteDataToOutput(msg));
            }
            catch (Exception ex)
            {
                WriteDataToOutput("Warning: the QuadWild debug visualization could not be created. " + ex.Message);
            }
        }
        private SweepMesh GetSymmetricSweepMesh(string partName)
        {
            MeshSetupItem[] meshSetupItems = GetActiveValidMesherSetupItems(partName, null);
            // Only the first active mesher setup item is checked. It is returned only when it is a
            // SweepMesh with symmetry.
            if (meshSetupItems.Length > 0 && meshSetupItems[0] is SweepMesh sm && sm.HasSymmetry)
                return sm;
            return null;
        }
        //
        private void ApplyThickenShellMesh(GeneratedMeshData generatedMesh)
        {
            var meshSetupItems = GetActiveValidMeshSetupItems<ThickenShellMesh>(generatedMesh.GeometryPart.Name, null);
            if (meshSetupItems == null || meshSetupItems.Length == 0)
                return;

            // When several thicken items are active, the last one in the array is used.
            ThickenShellMesh thickenShellMesh = meshSetupItems[meshSetupItems.Length - 1];

            string[] meshedPartNames = generatedMesh.Mesh.Parts.Keys.ToArray();
            Dictionary<int, Vec3D> normals;
            string[] cadPartNames = _model.Geometry.GetAllCADPartNames();
            // Example: meshed parts {"A","B"} with CAD parts {"A","B","C"} intersect in 2 names,
            // equal to the count, so normals come from the geometry. If "B" were not a CAD part,
            // the mesh's own normals would be used.
            if (cadPartNames.Intersect(meshedPartNames).Count() == meshedPartNames.Length)   // test if there are only cad parts
            {
                normals = _model.Geometry.GetNodeNormals(meshedPartNames, generatedMesh.Mesh,
                    thickenShellMesh.KeepModelEdges, _gmshRunner.GeNormalsFromGeometryAtMeshNodes);
            }
            else
            {
                normals = generatedMesh.Mesh.GetNodeNormals(meshedPartNames, generatedMesh.Mesh,
                    thickenShellMesh.KeepModelEdges, _gmshRunner.GeNormalsFromGeometryAtMeshNodes);
            }

            string[] warnings = generatedMesh.Mesh.ThickenShellMesh(meshedPartNames, normals,
                thickenShellMesh.Thickness, thickenShellMesh.NumberOfLayers, thickenShellMesh.Offset,
                debug: false, out double[][][] layerCoor);

            // Only the first warning is thrown, which makes this part fail in CreateMeshes with
            // that message.
            if (warnings.Length > 0)
                throw new CaeException(warnings[0]);
        }
        //
        private CaeMesh.GeometryPart GetGeometryPartOfMeshPart(string meshPartName)
        {
            // A mesh part that shares its name with a geometry part maps directly. If the part
            // under that name is not a GeometryPart, the cast gives null.
            if (_model.Geometry.Parts.TryGetValue(meshPartName, out BasePart part)) return part as GeometryPart;
            // Split mesh part
            CompoundGeometryPart compoundGeomPart = GetSplitCompoundOfSubPart(meshPartName);
            if (compoundGeomPart != null)
            {
                string cellName = compoundGeomPart.GetCellNames(meshPartName).FirstOrDefault();
                if (cellName != null) return GetGeometryPart(cellName);
            }
            // No geometry part
            return null;
        }
        private int GetPartIdOfMeshPart(string meshPartName, CaeMesh.GeometryPart geometryPart)
        {
            CompoundGeometryPart compoundGeomPart = GetSplitCompoundOfSubPart(meshPartName);
            // A part that is not a split sub-part gets -1 and so uses the geometry part's id. A
            // positive split sub-part id is used as is, and zero also falls back to the geometry
            // part's id.
            int splitSubPartId = compoundGeomPart == null ? -1 : GetSplitSubPartId(compoundGeomPart, meshPartName);

            if (splitSubPartId <= 0) return geometryPart.PartId;
            else return splitSubPartId;
        }
        //
        public string GetSplitSubPartNameOfCell(string cellName)
        {
            foreach (var entry in _model.Geometry.Parts)
            {
                if (entry.Value is CompoundGeometryPart compoundGeomPart && compoundGeomPart.HasCellSubParts)
                {
                    // SubPartNames and CellSubPartNames are read as parallel arrays: the cell's
                    // index in one gives the split sub-part name in the other.
                    int index = Array.IndexOf(compoundGeomPart.SubPartNames, cellName);
                    if (index >= 0) return compoundGeomPart.CellSubPartNames[index];
                }
            }
            return null;
        }
        private CompoundGeometryPart GetSplitCompoundOfSubPart(string subPartName)
        {
            // The first compound in dictionary order that lists the name is returned.
            foreach (var entry in _model.Geometry.Parts)
            {
                if (entry.Value is CompoundGeometryPart compoundGeomPart && compoundGeomPart.HasCellSubParts &&
                    compoundGeomPart.CellSubPartNames.Contains(subPartName)) return compoundGeomPart;
            }
            return null;
        }
        //
        private void CommitGeneratedMeshes(List<GeneratedMeshData> generatedMeshes, MeshBatchPerformance performance)
        {
            // Existing mesh part names and the tree layout are captured before removal. This lets
            // the layout be restored after import and lets re-created parts be told apart from new
            // ones.
            OrderedDictionaryItemLayout<string> previousMeshPartsLayout = null;
            HashSet<string> previousMeshPartNames = new HashSet<string>();
            if (_model.Mesh != null)
            {
                // The dictionary's own comparer is reused, so later lookups match the mesh's key
                // comparison.
                previousMeshPartNames = new HashSet<string>(_model.Mesh.Parts.Keys, _model.Mesh.Parts.Comparer);
                previousMeshPartsLayout = _model.Mesh.Parts.GetItemLayoutSnapshot();
            }

            // Related names of all generated meshes are united, so parts are removed once for the
            // whole batch.
            HashSet<string> removedOrRegeneratedMeshPartNames = new HashSet<string>();
            foreach (var generatedMesh in generatedMeshes)
            {
                removedOrRegeneratedMeshPartNames.UnionWith(generatedMesh.RelatedPartNames);
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            if (_model.Mesh != null)
            {
                var removedMeshViewName = ViewGeometryModelResults.Model;
                string[] removedMeshPartNames = removedOrRegeneratedMeshPartNames.ToArray();
                // Arrow annotations and selections tied to the parts are handled before the parts
                // themselves are removed.
                _annotations.RemoveCurrentArrowAnnotationsByParts(removedMeshPartNames, removedMeshViewName);
                ReturnSelectionsToRemeshedParts(removedMeshPartNames);
                _model.Mesh.RemoveParts(removedMeshPartNames, out _);

                // QuadWild node and element sets of each QuadWild part are removed, so sets from a
                // previous run do not remain beside the newly recovered ones.
                foreach (var generatedMesh in generatedMeshes.Where(item => item.QuadWildInputFileInfo != null))
                {
                    string partName = generatedMesh.GeometryPart.Name;
                    string[] generatedNodeSetNames = _model.Mesh.NodeSets.Keys
                        .Where(name => QuadWildEdgeRecovery.IsQuadWildSetForPart(name, partName)).ToArray();
                    foreach (var setName in generatedNodeSetNames)
                        _model.Mesh.NodeSets.Remove(setName);
                    string[] generatedElementSetNames = _model.Mesh.ElementSets.Keys
                        .Where(name => QuadWildEdgeRecovery.IsQuadWildSetForPart(name, partName)).ToArray();
                    foreach (var setName in generatedElementSetNames)
                        _model.Mesh.ElementSets.Remove(setName);
                }
            }
            stopwatch.Stop();
            performance.Removal = stopwatch.Elapsed.TotalSeconds;

            bool geometryChanged = false;
            int importedPartsCount = 0;
            List<string> invertedElementPartsList = new List<string>();
            stopwatch.Restart();
            foreach (var generatedMesh in generatedMeshes)
            {
                _model.TransferMissingGeometryDataToMesh(generatedMesh.GeometryPart, generatedMesh.Mesh);
                _model.ImportGeneratedMesh(generatedMesh.Mesh, false);
                // Only related names present after import are counted and reported. A name that
                // was only removed is skipped.
                foreach (var relMPart in generatedMesh.RelatedPartNames)
                {
                    if (_model.Mesh.Parts.TryGetValue(relMPart, out CaeMesh.BasePart part))
                    {
                        importedPartsCount++;

                        WriteDataToOutput(relMPart + ": " + part.NodeLabels.Length + " nodes, " +
                                                               part.Labels.Length + " elements");

                        int invertedCount = InvertedElements.GetElementIds(_model.Mesh, part).Length;
                        if (invertedCount > 0)
                        {
                            WriteDataToOutput(MessageInvertedElements.GetMessage(relMPart, invertedCount));
                            invertedElementPartsList.Add(relMPart);
                        }

                        CaeMesh.GeometryPart geomPart = GetGeometryPartOfMeshPart(relMPart);
                        if (geomPart != null)
                        {
                            // The part id comes from GetPartIdOfMeshPart. geometryChanged later
                            // triggers the update of geometry-based items.
                            _model.Mesh.ChangePartId(relMPart, GetPartIdOfMeshPart(relMPart, geomPart));
                            geometryChanged = true;
                            // A mesh part whose name differs from its geometry part, such as a
                            // split sub-part, takes the geometry part's color.
                            if (geomPart.Name != relMPart) part.Color = geomPart.Color;
                        }

                        // A part that existed before this commit takes its element types from the
                        // geometry part.
                        if (previousMeshPartNames.Contains(relMPart))
                        {
                            if (part is CaeMesh.MeshPart meshPart && geomPart != null)
                                meshPart.SetElementTypeEnums(geomPart.GetElementTypeEnums());
                        }

                        if (generatedMesh.SmoothShaded)
                            part.SmoothShaded = true;
                    }
                }
            }
            stopwatch.Stop();
            performance.Import = stopwatch.Elapsed.TotalSeconds;

            // Whole-mesh totals are printed only when more than one part was imported.
            if (importedPartsCount > 1)
                WriteDataToOutput("Model mesh: " + _model.Mesh.Nodes.Count + " nodes, " +
                                                         _model.Mesh.Elements.Count + " elements");

            stopwatch.Restart();
            // Node-to-element adjacency is rebuilt once for the whole batch, after all imports.
            _model.Mesh.UpdateNodeIdElementIds();
            stopwatch.Stop();
            performance.Adjacency = stopwatch.Elapsed.TotalSeconds;

            // Restoring the layout keeps re-created parts at their previous tree position. Parts
            // new to the mesh are placed into groups next.
            if (previousMeshPartsLayout != null)
                _model.Mesh.Parts.RestoreItemLayout(previousMeshPartsLayout);
            CreateNewMeshPartGroups(generatedMeshes, previousMeshPartNames);

            _model.UpdateMeshPartsElementTypes(false);

            // Finalization
            stopwatch.Restart();
            UpdateAfterPartsChanged();
            stopwatch.Stop();
            performance.Finalization += stopwatch.Elapsed.TotalSeconds;

            // Draw
            stopwatch.Restart();
            // The 3D view is cleared and switched to the model view before the model is drawn.
            // _form may be null, and then only the model update runs.
            _form?.Clear3D();
            _currentView = ViewGeometryModelResults.Model;
            _form?.SetCurrentView(_currentView);
            FeModelUpdate(UpdateType.DrawModel);
            stopwatch.Stop();
            performance.Drawing = stopwatch.Elapsed.TotalSeconds;

            // Finalization
            stopwatch.Restart();
            // geometry based items
            if (geometryChanged)
                UpdateGeometryBasedItems(checkMeshJob: false, checkMeshItems: true);

            FeModelUpdate(UpdateType.Check | UpdateType.RedrawSymbols);
            _form?.RegenerateTree();
            // Inverted elements
            _lastInvertedElementPartNames = invertedElementPartsList.ToArray();
            stopwatch.Stop();
            performance.Finalization += stopwatch.Elapsed.TotalSeconds;
        }
        private void CreateNewMeshPartGroups(List<GeneratedMeshData> generatedMeshes,
                                             HashSet<string> oldMeshPartNames)
        {
            foreach (var generatedMesh in generatedMeshes)
            {
                // New names are those absent from the mesh before the commit. Parts that already
                // existed keep their restored placement.
                string[] meshPartNames = generatedMesh.Mesh.Parts.Keys.ToArray();
                string[] newMeshPartNames = meshPartNames.Where(name => !oldMeshPartNames.Contains(name)).ToArray();
                if (newMeshPartNames.Length > 0)
                    PlaceNewMeshedPartsInLinkedGroups(generatedMesh.GeometryPart, meshPartNames, newMeshPartNames);
            }
        }
        private void PlaceNewMeshedPartsInLinkedGroups(CaeMesh.GeometryPart geometryPart, string[] meshPartNames,
                                                       string[] newMeshPartNames)
        {
            if (geometryPart == null || newMeshPartNames == null || newMeshPartNames.Length == 0 ||
                _model.Geometry?.Parts == null || _model.Mesh?.Parts == null) return;

            // The geometry part's group path is recreated in the model tree, from outermost to
            // innermost group, each group's id becoming the parent of the next.
            var geometryLayout = _model.Geometry.Parts.GetItemLayoutSnapshot();
            List<OrderedDictionaryItemNode<string>> sourceGroupPath = new List<OrderedDictionaryItemNode<string>>();
            TryGetOrderedDictionaryItemGroupPath(geometryLayout.Nodes, geometryPart.Name,
                _model.Geometry.Parts.Comparer, sourceGroupPath);

            Guid? parentGroupId = null;
            foreach (var sourceGroup in sourceGroupPath)
                parentGroupId = EnsureModelPartGroup(sourceGroup.Id, sourceGroup.Name, parentGroupId);

            // A compound that produced more than one mesh part gets its own group under that path.
            // Its id is stored on the compound and passed back to EnsureModelPartGroup on the next
            // run.
            if (geometryPart is CompoundGeometryPart compoundGeomPart && meshPartNames.Length > 1)
            {
                parentGroupId = EnsureModelPartGroup(compoundGeomPart.LinkedGroupId, compoundGeomPart.Name, parentGroupId);
                compoundGeomPart.LinkedGroupId = parentGroupId.Value;
            }

            // New parts go into the innermost group, or get a null parent when no group applies.
            MoveOrderedDictionaryItemsToGroup(_model.Mesh.Parts, newMeshPartNames, parentGroupId);
        }
        private static bool TryGetOrderedDictionaryItemGroupPath(IEnumerable<OrderedDictionaryItemNode<string>> nodes,
                                                                 string itemName, IEqualityComparer<string> comparer,
                                                                 List<OrderedDictionaryItemNode<string>> groupPath)
        {
            // Depth-first search: each group is pushed before descending and popped if the item is
            // not found beneath it. On success groupPath holds the groups from the root down to
            // the item's parent. For example, an item in G1/G2 gives [G1, G2], and a top-level
            // item gives an empty list with true.
            foreach (var node in nodes)
            {
                if (node.IsItem)
                {
                    if (comparer.Equals(node.Key, itemName)) return true;
                    continue;
                }

                groupPath.Add(node);
                if (TryGetOrderedDictionaryItemGroupPath(node.Children, itemName, comparer, groupPath)) return true;
                groupPath.RemoveAt(groupPath.Count - 1);
            }
            return false;
        }
        private void PlaceDuplicatedOrderedDictionaryItem(IOrderedDictionaryItemLayout<string> dictionary,
                                                          string sourceItemName, NamedClass duplicatedItem,
                                                          ViewGeometryModelResults view, string parentName = null)
        {
            // When the source item is in no group, no parent id is found and the duplicate stays
            // where it is.
            Guid? parentGroupId = GetLastOrderedDictionaryItemParentGroupId(dictionary, new[] { sourceItemName });
            if (!parentGroupId.HasValue) return;

            MoveOrderedDictionaryItemsToGroup(dictionary, new[] { duplicatedItem.Name }, parentGroupId);
            _form.UpdateTreeNodeLayout(view, duplicatedItem.Name, duplicatedItem, parentName);
        }
        private bool PlacePropagatedOrderedDictionaryItem(IOrderedDictionaryItemLayout<string> sourceDictionary,
                                                          IOrderedDictionaryItemLayout<string> targetDictionary,
                                                          string itemName, NamedClass propagatedItem,
                                                          string targetStepName)
        {
            List<OrderedDictionaryItemNode<string>> sourceGroupPath = new List<OrderedDictionaryItemNode<string>>();
            // The source item must exist in the source layout, so an item that cannot be found
            // throws instead of being placed silently at the top level.
            if (!TryGetOrderedDictionaryItemGroupPath(sourceDictionary.GetItemLayoutSnapshot().Nodes, itemName,
                sourceDictionary.Comparer, sourceGroupPath))
                throw new KeyNotFoundException("The source item was not found in the ordered dictionary layout.");

            Guid? parentGroupId = EnsureOrderedDictionaryGroupPath(targetDictionary, sourceGroupPath,
                out bool groupsCreated);
            MoveOrderedDictionaryItemsToParent(targetDictionary, new[] { itemName }, parentGroupId);
            // The tree node layout is updated for just this item only when no groups were created.
            // Otherwise the caller gets true back.
            if (!groupsCreated)
                _form.UpdateTreeNodeLayout(ViewGeometryModelResults.Model, itemName, propagatedItem, targetStepName);

            return groupsCreated;
        }
        private static Guid? EnsureOrderedDictionaryGroupPath(IOrderedDictionaryItemLayout<string> targetDictionary,
                                                              IEnumerable<OrderedDictionaryItemNode<string>> sourceGroupPath,
                                                              out bool groupsCreated)
        {
            groupsCreated = false;
            Guid? parentGroupId = null;
            foreach (var sourceGroup in sourceGroupPath)
            {
                // A fresh snapshot is taken at each level because CreateGroup at the previous
                // level changed the layout.
                var targetLayout = targetDictionary.GetItemLayoutSnapshot();
                var siblings = parentGroupId == null ? targetLayout.Nodes :
                    GetOrderedDictionaryGroupNode(targetLayout.Nodes, parentGroupId.Value)?.Children;
                if (siblings == null)
                    throw new KeyNotFoundException("The propagated parent group was not found.");

                // Groups are matched by name, ignoring case, among the siblings at the current
                // level only.
                var targetGroup = siblings.FirstOrDefault(node => node.IsGroup &&
                    string.Equals(node.Name, sourceGroup.Name, StringComparison.OrdinalIgnoreCase));
                if (targetGroup == null)
                {
                    // A missing group is created at index siblings.Count, after the existing
                    // siblings, and becomes the parent for the next level.
                    parentGroupId = targetDictionary.CreateGroup(sourceGroup.Name, parentGroupId, siblings.Count);
                    groupsCreated = true;
                }
                else parentGroupId = targetGroup.Id;
            }
            return parentGroupId;
        }
    }
}

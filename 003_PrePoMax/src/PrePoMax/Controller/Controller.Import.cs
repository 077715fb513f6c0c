/*
 * Turns CAD and STL files into geometry parts of the model. STEP and IGES files are first
 * converted by gmsh to a .brep in the work directory. The .brep is tessellated by gmsh into an
 * .inp file that is read back, and its Surface and Line element sets link the triangles and edge
 * cells to CAD face and edge kernel ids. A brep with several connected bodies is cut by a gmsh
 * script into one brep per body, and each body is tessellated again so that it can carry its own
 * CAD data. Each gmsh run goes through RunGeometryTool, and both public imports end in
 * UpdateAfterImport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using GmshCommon;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Import  ############################################################################################################

        // Imports the CAD geometry of a .brep, .step, .stp, .iges or .igs file; STEP and IGES are converted to .brep
        public string[] ImportCadFile(string fileName)
        {
            // The extension is lowercased so that ".STEP" and ".step" take the same path.
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Any extension other than .brep, for example ".stp" or ".IGS", is converted first,
            // and the converted brep is written to the work directory.
            string brepFileName = extension == ".brep" ? fileName : ConvertCadFileToBrep(fileName);
            // The part name comes from the file the user chose, not from the converted brep, so
            // "bracket.step" gives parts named from "bracket".
            string[] partNames = ImportBrepPartFile(brepFileName, false, Path.GetFileNameWithoutExtension(fileName));
            // The original extension is passed on; since it is not one of the mesh formats, the
            // view switches to Geometry.
            UpdateAfterImport(extension);
            return partNames;
        }
        // The triangles of an stl file as geometry parts
        public string[] ImportStlFile(string fileName)
        {
            FeMesh mesh = FileInOut.Input.StlFileReader.Read(fileName);
            // Elements of the stl mesh that are not linear triangles are dropped by
            // ToGeometryMesh.
            string[] partNames = AddGeometryParts(ToGeometryMesh(mesh, Path.GetFileNameWithoutExtension(fileName)));
            foreach (string partName in partNames) _model.Geometry.DetectPartFaceTypes(_model.Geometry.Parts[partName], true);
            UpdateAfterImport(".stl");
            return partNames;
        }
        // Imports the CAD parts of a .brep file: each connected body of its tessellation becomes a geometry part that keeps
        // the CAD data; its faces and edges are those of the CAD model
        private string[] ImportBrepPartFile(string brepFileName, bool silent)
        {
            // With no part name given, the brep's own file name is used.
            return ImportBrepPartFile(brepFileName, silent, Path.GetFileNameWithoutExtension(brepFileName));
        }
        private string[] ImportBrepPartFile(string brepFileName, bool silent, string partName)
        {
            // The first tessellation is of the whole file, with one part for each connected body.
            FeMesh mesh = TessellateBrepFile(brepFileName, partName);
            // Only files with several bodies are split. When WriteBodyBrepFiles returns null, the
            // whole tessellation is added as it is, and none of its parts get CAD data, because
            // TessellateBrepFile attaches it only to a one-part result.
            string[] bodyFileNames = mesh.Parts.Count > 1 ? WriteBodyBrepFiles(brepFileName, mesh) : null;
            // Body file i is tessellated again under the name of part i of the first tessellation,
            // so each body keeps its name. A body file that tessellates to a single part gets its
            // own CAD data.
            string[] partNames = bodyFileNames == null ? AddGeometryParts(mesh) :
                                 bodyFileNames.SelectMany((bodyFileName, i) => AddGeometryParts(TessellateBrepFile(bodyFileName,
                                                                                                mesh.Parts.Keys.ElementAt(i))))
                                              .ToArray();
            // Callers pass silent to skip the output message.
            if (!silent) WriteDataToOutput("Imported the parts " + string.Join(", ", partNames) + " from " + brepFileName + ".");
            return partNames;
        }
        private string[] AddGeometryParts(FeMesh mesh)
        {
            // The geometry mesh is created on the first import, and later imports add their parts
            // to it.
            if (_model.Geometry == null) _model.Geometry = new FeMesh(MeshRepresentation.Geometry);
            return _model.Geometry.AddMesh(mesh);
        }
        // The triangles of a mesh as geometry parts, one for each connected body
        private static FeMesh ToGeometryMesh(FeMesh mesh, string partName)
        {
            // Only linear triangles are kept. The line elements of the CAD edges and any other
            // elements are left out, and the result is keyed by element id.
            Dictionary<int, FeElement> triangles = mesh.Elements.Values.Where(element => element is LinearTriangleElement)
                                                                       .ToDictionary(element => element.Id);
            // Nodes are limited to those used by the kept triangles, so nodes used only by edge
            // lines are dropped.
            HashSet<int> nodeIds = new HashSet<int>(triangles.Values.SelectMany(element => element.NodeIds));
            Dictionary<int, FeNode> nodes = mesh.Nodes.Where(entry => nodeIds.Contains(entry.Key))
                                                      .ToDictionary(entry => entry.Key, entry => entry.Value);
            FeMesh geometry = new FeMesh(nodes, triangles, MeshRepresentation.Geometry, partName);
            // With exactly one part, that part takes the given name. Replace keeps the dictionary
            // key in step with part.Name. With several parts, the names given by the constructor
            // stay.
            if (geometry.Parts.Count == 1)
            {
                BasePart part = geometry.Parts.Values.First();
                string oldName = part.Name;
                part.Name = partName;
                geometry.Parts.Replace(oldName, partName, part);
            }
            return geometry;
        }
        // Gmsh tessellates the CAD model: its surface triangles are grouped by the CAD faces and its line elements
        // give the CAD edges
        private FeMesh TessellateBrepFile(string brepFileName, string partName)
        {
            string workDirectory = _settings.GetWorkDirectory();
            string tessellationFileName = Path.Combine(workDirectory, "tessellation.inp");
            // gmsh option -2 makes a surface mesh, and "-format inp" writes it as an Abaqus input
            // file to the -o path.
            string argument = "\"" + brepFileName + "\" -2 -format inp -o \"" + tessellationFileName + "\"";
            // The file name tessellation.inp is the same for each call, and RunGeometryTool
            // deletes it first so that an old tessellation is never read.
            RunGeometryTool("Gmsh tessellation", MesherRunnerTools.FindExecutable("gmsh"), argument, tessellationFileName);
            FeMesh mesh = FileInOut.Input.InpFileReader.Read(tessellationFileName);
            FeMesh geometry = ToGeometryMesh(mesh, partName);
            // The whole brep text is kept so that it can become the CAD data of a one-part result.
            string cadFileData = File.ReadAllText(brepFileName);
            // The CAD faces and edges by their kernel ids
            Dictionary<int, int> elementIdFaceKernelId = new Dictionary<int, int>();
            Dictionary<int, List<int[]>> edgeKernelIdEdgeCells = new Dictionary<int, List<int[]>>();
            foreach (FeElementSet elementSet in mesh.ElementSets.Values)
            {
                int kernelId;
                // A set named "Surface12" maps its elements to CAD face 12, since Substring(7)
                // skips "Surface". A set named "Line5" gives CAD edge 5. For edges only the first
                // two node ids of each line element are taken, so a quadratic line gives its end
                // nodes. Sets with other names, or with a tail that is not a number, are skipped.
                if (elementSet.Name.StartsWith("Surface") && int.TryParse(elementSet.Name.Substring(7), out kernelId))
                    foreach (int elementId in elementSet.Labels) elementIdFaceKernelId[elementId] = kernelId;
                else if (elementSet.Name.StartsWith("Line") && int.TryParse(elementSet.Name.Substring(4), out kernelId))
                    edgeKernelIdEdgeCells[kernelId] = elementSet.Labels.Select(id => mesh.Elements[id].NodeIds.Take(2).ToArray())
                                                                       .ToList();
            }
            // CAD faces and edges are set for every part, but the CAD text is attached only when
            // the tessellation holds a single part.
            foreach (GeometryPart part in geometry.Parts.Values.OfType<GeometryPart>())
            {
                SetCadVisualization(geometry, part, elementIdFaceKernelId, edgeKernelIdEdgeCells);
                // With several bodies, the brep text describes all of them, so it is not attached
                // to any one part here.
                if (geometry.Parts.Count != 1) continue;
                part.CADFileData = cadFileData;
                SetCadPartData(part, brepFileName);
            }
            return geometry;
        }
        // A brep of several bodies: the volumes and free surfaces of each part, found by the CAD faces of the part, are
        // written by gmsh to a brep of their own, which is the CAD data of the part; null when a part has no CAD faces
        private string[] WriteBodyBrepFiles(string brepFileName, FeMesh mesh)
        {
            BasePart[] parts = mesh.Parts.Values.ToArray();
            // Every part needs its CAD face ids before the gmsh entities can be given to it. A
            // part whose CAD edges did not close its faces has none, and then the caller adds the
            // tessellation without splitting it.
            if (parts.Any(part => part.Visualization.FaceKernelIds == null)) return null;
            // One list of gmsh (dimension, tag) pairs for each part, in the same order as parts.
            List<Tuple<int, int>>[] partDimTags = parts.Select(part => new List<Tuple<int, int>>()).ToArray();
            // Finalize runs in the finally block, so the gmsh session is closed even when opening
            // the file or reading its entities fails.
            Gmsh.Initialize();
            try
            {
                // Setting General.Terminal to 0 turns off gmsh's console output.
                Gmsh.Option.SetNumber("General.Terminal", 0);
                Gmsh.Open(brepFileName);
                // A dimension of -1 returns the entities of all dimensions.
                Gmsh.Model.GetEntities(out Tuple<int, int>[] dimTags, -1);
                foreach (Tuple<int, int> dimTag in dimTags.Where(dimTag => dimTag.Item1 >= 2))
                {
                    Gmsh.Model.GetAdjacencies(dimTag.Item1, dimTag.Item2, out int[] upward, out int[] downward);
                    // A surface with upward adjacencies bounds a volume and goes with that volume.
                    // Only free surfaces are assigned on their own.
                    if (dimTag.Item1 == 2 && upward.Length > 0) continue;
                    // A volume is located by the first surface of its boundary, and Math.Abs drops
                    // the orientation sign; downward tags of -7, 8 give face 7.
                    int faceId = dimTag.Item1 == 2 ? dimTag.Item2 : Math.Abs(downward[0]);
                    // An entity goes to the first part whose CAD faces include the face. When no
                    // part includes it, the index is -1 and the entity is assigned to no part.
                    int i = Array.FindIndex(parts, part => part.Visualization.FaceKernelIds.Contains(faceId));
                    if (i >= 0) partDimTags[i].Add(dimTag);
                }
            }
            finally
            {
                Gmsh.Finalize();
            }
            //
            string[] bodyFileNames = new string[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                // For body i, all entities of the other parts are deleted. Entities assigned to no
                // part are never deleted, so they stay in every body file.
                Tuple<int, int>[] others = partDimTags.Where((dimTags, k) => k != i).SelectMany(dimTags => dimTags).ToArray();
                string volumeIds = string.Join(", ", others.Where(dimTag => dimTag.Item1 == 3).Select(dimTag => dimTag.Item2));
                string surfaceIds = string.Join(", ", others.Where(dimTag => dimTag.Item1 == 2).Select(dimTag => dimTag.Item2));
                // Other volumes 2 and 3 and free surface 9 give "Volume{2, 3}; Surface{9}; ". With
                // nothing to delete, the string is empty.
                string deleted = (volumeIds.Length > 0 ? "Volume{" + volumeIds + "}; " : "") +
                                 (surfaceIds.Length > 0 ? "Surface{" + surfaceIds + "}; " : "");
                // Each body brep is named after its part and written to the work directory.
                bodyFileNames[i] = Path.Combine(_settings.GetWorkDirectory(), parts[i].Name + ".brep");
                string scriptFileName = bodyFileNames[i] + ".geo";
                // The script merges the original brep with the OpenCASCADE factory and uses
                // Recursive Delete, which also removes the boundary entities of each deleted
                // entity. It then saves what is left as the body's brep.
                File.WriteAllText(scriptFileName, "SetFactory(\"OpenCASCADE\");\nMerge \"" + brepFileName + "\";\n" +
                                                  "Recursive Delete { " + deleted + " }\n" +
                                                  "Save \"" + bodyFileNames[i] + "\";\n");
                // -0 runs the script without meshing, and the -o target is only gmsh's unrolled
                // script. The success check looks for the body brep written by Save.
                RunGeometryTool("Gmsh body", MesherRunnerTools.FindExecutable("gmsh"), "\"" + scriptFileName + "\" -0 -o \"" +
                                scriptFileName + "_unrolled\"", bodyFileNames[i]);
            }
            // The array follows the order of mesh.Parts, which ImportBrepPartFile relies on when
            // it pairs each file with ElementAt(i).
            return bodyFileNames;
        }
        // The faces of the part are bounded by its CAD edges and keep the kernel ids of the CAD faces and edges
        private static void SetCadVisualization(FeMesh geometry, BasePart part, Dictionary<int, int> elementIdFaceKernelId,
                                                Dictionary<int, List<int[]>> edgeKernelIdEdgeCells)
        {
            HashSet<int> nodeIds = new HashSet<int>(part.NodeLabels);
            // A CAD edge belongs to the part only if each node of each of its cells is a node of
            // the part. Sorting by kernel id fixes the order of the edges.
            int[] edgeKernelIds = edgeKernelIdEdgeCells.Keys.Where(id => edgeKernelIdEdgeCells[id].All(cell => cell.All(nodeIds.Contains)))
                                                            .OrderBy(id => id).ToArray();
            // With no CAD edges in the part, the visualization is left unchanged.
            if (edgeKernelIds.Length == 0) return;
            Dictionary<int, List<int[]>> edgeIdEdgeCells = new Dictionary<int, List<int[]>>();
            // Edges are renumbered 0 to n-1, and EdgeKernelIds keeps the kernel id of each one, so
            // kernel ids 3, 8 and 11 become edges 0, 1 and 2.
            for (int i = 0; i < edgeKernelIds.Length; i++) edgeIdEdgeCells.Add(i, edgeKernelIdEdgeCells[edgeKernelIds[i]]);
            try
            {
                geometry.SetPartVisualizationModelEdges(part, edgeIdEdgeCells);
            }
            catch (CaeException)
            {
                return;     // the edges do not close the faces: the faces found by the angle are kept
            }
            VisualizationData visualization = part.Visualization;
            visualization.EdgeKernelIds = edgeKernelIds;
            // Each face takes the kernel id that most of its cells map to, through CellIds from
            // cell index to element id. Cells that are in no Surface set count as -1. For cells
            // mapped to 5, 5 and -1 the face gets 5, and on a tie the id met first wins.
            visualization.FaceKernelIds = visualization.CellIdsByFace.Select(cellIds =>
                cellIds.Select(cellId => elementIdFaceKernelId.TryGetValue(visualization.CellIds[cellId], out int id) ? id : -1)
                       .GroupBy(id => id).OrderByDescending(group => group.Count()).First().Key).ToArray();
            // Face and edge types are detected again because the faces and edges have just
            // changed.
            geometry.DetectPartFaceTypes(part, true);
            geometry.DetectPartEdgeTypes(part, true);
        }
        // Gmsh writes the CAD model of a STEP or IGES file as .brep
        private string ConvertCadFileToBrep(string fileName)
        {
            string brepFileName = Path.Combine(_settings.GetWorkDirectory(), Path.GetFileNameWithoutExtension(fileName) + ".brep");
            // -0 converts without meshing, and the brep is named after the input file.
            string argument = "\"" + fileName + "\" -0 -format brep -o \"" + brepFileName + "\"";
            RunGeometryTool("Gmsh conversion", MesherRunnerTools.FindExecutable("gmsh"), argument, brepFileName);
            return brepFileName;
        }
        private void RunGeometryTool(string name, string executable, string argument, string outputFileName)
        {
            // Deleting an earlier output first means that the existence check afterwards shows
            // that this run wrote the file.
            if (File.Exists(outputFileName)) File.Delete(outputFileName);
            CaeJob.JobStatus status = _jobRunner.Run(name, executable, argument, _settings.GetWorkDirectory(), null);
            // The run fails when the status is not OK or no output was written, and the exception
            // carries the runner's error data.
            if (status != CaeJob.JobStatus.OK || !File.Exists(outputFileName))
                throw new CaeException(name + " failed (" + status + "). " + _jobRunner.ErrorData);
        }
        private void UpdateAfterImport(string extension)
        {
            // Every extension other than the four mesh formats counts as geometry, so ".stl",
            // ".brep" and ".step" open the Geometry view.
            bool geometry = extension != ".inp" && extension != ".unv" && extension != ".vol" && extension != ".mesh";
            // The bounding box is recomputed only when a geometry mesh exists.
            _model.Geometry?.ComputeBoundingBox();
            UpdateAfterPartsChanged();
            CheckAndUpdateModelValidity(true);
            CurrentView = geometry ? ViewGeometryModelResults.Geometry : ViewGeometryModelResults.Model;
        }

        #endregion  ################################################################################################################
    }
}

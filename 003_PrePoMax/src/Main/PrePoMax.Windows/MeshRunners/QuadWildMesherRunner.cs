/*
 * Builds a quad-dominant shell mesh for a shell geometry part by chaining a triangular pre-mesh
 * with two external executables. CreateMesh deletes files left by earlier runs and has the Gmsh,
 * Netgen or MMG runner triangulate the part. It writes that triangulation and its sharp edges to
 * OBJ-based input files, runs the preparation and patch-tracing stage, and then runs the
 * quad-generation stage on the traced patches. When the input had seams, it merges the duplicated
 * seam nodes back together, and it validates the resulting OBJ before returning it as
 * GeneratedMeshData. The two preview modes return early with the triangulation or the traced
 * patches, and the edge-node previews only highlight nodes through the controller.
 */
using CaeGlobals;
using CaeJob;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrePoMax
{
    internal class QuadWildMesherRunner : IMesherRunner
    {
        /// <summary>
        /// A face counts as degenerate when GetFaceArea2 is at most its longest squared edge times
        /// this factor. Because the threshold is relative, it does not depend on model scale: a
        /// face whose longest edge is 2 is flagged at or below 4e-10.
        /// </summary>
        private const double DegenerateFaceAreaFactor = 1e-10;

        /// <summary>
        /// The controller supplies output logging, the job runner, the model geometry and
        /// exploded-view handling. The three runners are used only to build the triangular pre-mesh
        /// and the edge-node previews.
        /// </summary>
        private Controller _controller;
        private NetgenMesherRunner _netgenRunner;
        private MmgMesherRunner _mmgRunner;
        private GmshMesherRunner _gmshRunner;

        public MesherTypeEnum MesherType { get { return MesherTypeEnum.QuadWild; } }


        public QuadWildMesherRunner(Controller controller,
                                    NetgenMesherRunner netgenRunner,
                                    MmgMesherRunner mmgRunner,
                                    GmshMesherRunner gmshRunner)
        {
            _controller = controller;
            _netgenRunner = netgenRunner;
            _mmgRunner = mmgRunner;
            _gmshRunner = gmshRunner;
        }

        /// <summary>
        /// Only shell parts are accepted. BREP and STL input take the same path, because the
        /// triangulation is delegated to another mesher.
        /// </summary>
        public bool CanCreateMeshFromBrep(GeometryPart part)
        {
            return part != null && part.PartType == PartType.Shell;
        }

        public bool CanCreateMeshFromStl(GeometryPart part)
        {
            return part != null && part.PartType == PartType.Shell;
        }

        /// <summary>
        /// The edge-node preview depends only on the chosen triangulation mesher, so this method
        /// and the STL variant below share PreviewEdgeNodes.
        /// </summary>
        public bool PreviewEdgeMeshFromBrep(GeometryPart part, MeshSetupItem[] mesherSetupItems, OrderedDictionary<string, MeshSetupItem> meshSetupItems,
                                            bool previewSweepSourceMesh)
        {
            return PreviewEdgeNodes(part, mesherSetupItems, meshSetupItems);
        }

        public bool PreviewEdgeMeshFromStl(GeometryPart part, MeshSetupItem[] mesherSetupItems, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            return PreviewEdgeNodes(part, mesherSetupItems, meshSetupItems);
        }

        public GeneratedMeshData CreateMeshFromBrep(GeometryPart part, MeshSetupItem[] mesherSetupItems, string workDirectory)
        {
            return CreateMesh(part, mesherSetupItems, workDirectory);
        }

        public GeneratedMeshData CreateMeshFromStl(GeometryPart part, MeshSetupItem[] mesherSetupItems, string workDirectory)
        {
            return CreateMesh(part, mesherSetupItems, workDirectory);
        }

        /// <summary>
        /// Validates the inputs in order: part, shell type, setup item, work directory, then alpha.
        /// No file is touched before all of these checks pass, so a bad request leaves the work
        /// directory unchanged.
        /// </summary>
        private GeneratedMeshData CreateMesh(GeometryPart part, MeshSetupItem[] mesherSetupItems, string workDirectory)
        {
            if (part == null) throw new ArgumentNullException("part");
            if (part.PartType != PartType.Shell) throw new CaeException("QuadWild can only mesh shell geometry parts.");

            ShellQuadWild shellQuadWild = GetShellQuadWild(mesherSetupItems);
            if (string.IsNullOrWhiteSpace(workDirectory) || !Directory.Exists(workDirectory))
                throw new CaeException("The QuadWild work directory does not exist.");
            // The explicit NaN test is needed because every comparison with NaN is false, so NaN
            // would pass both range checks.
            if (double.IsNaN(shellQuadWild.Alpha) || double.IsInfinity(shellQuadWild.Alpha) || shellQuadWild.Alpha < 0 || shellQuadWild.Alpha > 1)
                throw new CaeException("The QuadWild alpha value must be a finite number from 0 to 1.");

            // The executables write their outputs next to their inputs, using the input base name
            // plus fixed suffixes. For an input named a.obj, the remeshed file is <dir>/a_rem.obj,
            // the patch-trace prefix is <dir>/a_rem_p0, and the smoothed quad output is
            // <dir>/a_rem_p0_1_quadrangulation_smooth.obj.
            string triangularMeshFileName = Path.Combine(workDirectory, Globals.QuadWildInputObjFileName);
            string sharpConstraintsFileName = Path.Combine(workDirectory, Globals.QuadWildSharpFileName);
            string preparationConfigFileName = Path.Combine(workDirectory, Globals.QuadWildPrepConfigFileName);
            string flowConfigFileName = Path.Combine(workDirectory, Globals.QuadWildFlowConfigFileName);
            string inputMeshName = Path.GetFileNameWithoutExtension(Globals.QuadWildInputObjFileName);
            string preparedMeshFileName = Path.Combine(workDirectory, inputMeshName);
            string featureNodesFileName = preparedMeshFileName + ".cnodes";
            string remeshedFileName = preparedMeshFileName + "_rem.obj";
            string patchTracePrefix = preparedMeshFileName + "_rem_p0";
            string patchTraceFileName = patchTracePrefix + ".obj";
            string[] patchTraceFileNames = new[] { patchTraceFileName, patchTracePrefix + ".patch", patchTracePrefix + ".corners",
                                                   patchTracePrefix + ".feature", patchTracePrefix + ".c_feature" };
            string smoothOutputFileName = patchTracePrefix + "_1_quadrangulation_smooth.obj";
            string rawOutputFileName = patchTracePrefix + "_1_quadrangulation.obj";
            // Both the raw and the smoothed output are produced by the same run. The Smooth
            // setting only chooses which file is imported.
            string outputFileName = shellQuadWild.Smooth ? smoothOutputFileName : rawOutputFileName;
            string mergedOutputFileName = patchTracePrefix + "_merged.obj";
            // Every expected output is removed first. RunStage and EnsureNoPatchesErased judge
            // success by which files exist, so a file left by an earlier run could otherwise be
            // taken for this run's result.
            QuadWildRuntime.DeleteIfExists(triangularMeshFileName);
            QuadWildRuntime.DeleteIfExists(sharpConstraintsFileName);
            QuadWildRuntime.DeleteIfExists(featureNodesFileName);
            QuadWildRuntime.DeleteIfExists(preparationConfigFileName);
            QuadWildRuntime.DeleteIfExists(flowConfigFileName);
            QuadWildRuntime.DeleteIfExists(remeshedFileName);
            foreach (string fileName in patchTraceFileNames)
                QuadWildRuntime.DeleteIfExists(fileName);
            QuadWildRuntime.DeleteIfExists(smoothOutputFileName);
            QuadWildRuntime.DeleteIfExists(rawOutputFileName);
            QuadWildRuntime.DeleteIfExists(mergedOutputFileName);

            // Passing null for the mesh setup items lets the chosen runner use its own defaults
            // for the pre-mesh.
            FeMesh triangularMesh = CreateTriangularMesh(part, shellQuadWild, workDirectory, null);
            FileInOut.Output.QuadWildInputFileInfo inputInfo =
                FileInOut.Output.QuadWildInputWriter.Write(triangularMeshFileName, sharpConstraintsFileName, featureNodesFileName, triangularMesh, part.Name,
                                                           shellQuadWild.PinEdgeNodes);
            _controller.WriteDataToOutput("QuadWild input: " + inputInfo.NodeCount + " nodes, " + inputInfo.FaceCount + " triangles, " +
                                               inputInfo.SharpEdgeCount + " sharp-edge segments.");
            // Edges shared by more than two faces were split into detached sheets by the writer.
            // The split node coordinates recorded here are what MergeSplitNodes uses later to join
            // the sheets again.
            if (inputInfo.SeamEdgeCount > 0)
                _controller.WriteDataToOutput("QuadWild shell compound: " + inputInfo.SeamEdgeCount + " model edge/s shared by more than two faces are " +
                                                   "meshed as seams between detached sheets (" + inputInfo.SplitNodeCoordinates.Length + " split nodes).");
            // This is only a warning. With Netgen or MMG the run continues, and an odd seam count
            // shows up later as a failed or erased patch.
            if (inputInfo.SeamEdgeCount > 0 && shellQuadWild.TriangulationMesher != MesherTypeEnum.Gmsh)
                _controller.WriteDataToOutput("Warning: only the Gmsh triangulation gives every seam an even number of elements. " +
                                                   "With " + GetMesherName(shellQuadWild.TriangulationMesher) + " a sheet bounded only by seams can have an " +
                                                   "odd number of seam segments, which QuadWild cannot mesh with quads.");
            // The plain preview stops before any executable runs, so the runtime is not validated.
            // The triangulation written above is imported as the mesh.
            if (shellQuadWild.Preview && !shellQuadWild.DebugVisualization)
            {
                _controller.WriteDataToOutput("QuadWild preview is enabled: importing the " + GetMesherName(shellQuadWild.TriangulationMesher) +
                                                   " triangular pre-mesh and skipping QuadWild.");
                return new GeneratedMeshData()
                {
                    GeometryPart = part,
                    MeshFileName = triangularMeshFileName,
                    ConvertToSecondOrder = false,
                    SmoothShaded = true,
                    QuadWildInputFileInfo = inputInfo
                };
            }

            // Both executables are resolved relative to the application start-up folder. The
            // folder of the first one also serves as the library directory for the runtime check
            // and the config templates.
            string executable = System.Windows.Forms.Application.StartupPath + Globals.QuadWildMesher;
            string patchExecutable = System.Windows.Forms.Application.StartupPath + Globals.QuadWildPatchMesher;
            string libraryDirectory = Path.GetDirectoryName(executable);
            QuadWildRuntime.ValidateRuntime(executable, patchExecutable, libraryDirectory);
            // The preparation config must exist before the first stage runs, because its path is
            // part of the command line built just below.
            QuadWildRuntime.WritePrepConfig(libraryDirectory, preparationConfigFileName, shellQuadWild.OldAlgorithm);
            if (shellQuadWild.PinEdgeNodes)
                _controller.WriteDataToOutput("QuadWild edge nodes: pinned, every node of the triangulation on the model edges is kept.");
            if (shellQuadWild.OldAlgorithm)
                _controller.WriteDataToOutput("QuadWild algorithm: old, without the patch layout and mesh quality improvements.");
            _controller.WriteDataToOutput("Running QuadWild preparation and patch tracing...");
            // The command line is made of the triangular OBJ, the literal mode argument 2, the
            // preparation config and the sharp-edge file, each quoted by QuadWildRuntime.Quote.
            string preparationArgument = QuadWildRuntime.Quote(triangularMeshFileName) + " 2 " +
                         QuadWildRuntime.Quote(preparationConfigFileName) + " " +
                         QuadWildRuntime.Quote(sharpConstraintsFileName);
            // This is true only when the stage returned a failure status but still wrote all of
            // its patch-trace files. It later decides whether the work directory may be kept.
            bool canRetainAfterPreparation = RunStage(part, "preparation and patch tracing", executable, preparationArgument, workDirectory,
                                                      patchTraceFileNames);
            // The hint for a smaller element size is passed only for shell compounds, where sheets
            // bounded by short seams are the likely cause of erased patches.
            QuadWildRuntime.EnsureNoPatchesErased(remeshedFileName, patchTraceFileName,
                                                  inputInfo.SeamEdgeCount > 0 ?
                                                  "In a shell compound a sheet bounded only by short seams can need more elements per seam: " +
                                                  "try a smaller maximum element size." : null);

            // In a debug preview the run stops after tracing. The traced triangle patches are
            // imported together with the trace prefix, so the patch files can be visualized.
            if (shellQuadWild.Preview)
            {
                _controller.WriteDataToOutput("QuadWild preview with debug visualization: importing the traced triangle patches and skipping quad generation.");
                return new GeneratedMeshData()
                {
                    GeometryPart = part,
                    MeshFileName = patchTraceFileName,
                    ConvertToSecondOrder = false,
                    SmoothShaded = true,
                    QuadWildInputFileInfo = inputInfo,
                    QuadWildDebugTracePrefix = patchTracePrefix,
                    QuadWildTriangularPreview = true,
                    RetainWorkDirectory = shellQuadWild.KeepFilesOnFailure && canRetainAfterPreparation
                };
            }

            // With the old algorithm, the extra options (edge rotations, singularity position,
            // count search, boundary layer and transfinite options) are all suppressed. The
            // old-algorithm option set is used instead, and the boundary layer is forced off.
            List<string> flowOptions = new List<string>();
            if (shellQuadWild.OldAlgorithm)
                flowOptions.AddRange(QuadWildRuntime.OldAlgorithmFlowOptions);
            if (shellQuadWild.EdgeRotations && !shellQuadWild.OldAlgorithm)
                flowOptions.Add("rotate_edges 0.05");
            if (shellQuadWild.SingularityPosition > 0 && !shellQuadWild.OldAlgorithm)
                flowOptions.Add("singularity_position " + shellQuadWild.SingularityPosition.ToString("R", CultureInfo.InvariantCulture));
            if (shellQuadWild.CountSearch > 0 && !shellQuadWild.OldAlgorithm)
                flowOptions.Add("count_search " + shellQuadWild.CountSearch.ToString(CultureInfo.InvariantCulture));
            // The boundary_layer line is always written, as the integer value of the enum, so the
            // config never relies on a default for it.
            flowOptions.Add("boundary_layer " + (shellQuadWild.OldAlgorithm ? (int)QuadWildBoundaryLayerEnum.Off : (int)shellQuadWild.BoundaryLayer));
            if (!shellQuadWild.OldAlgorithm)
                flowOptions.AddRange(QuadWildRuntime.GetTransfiniteFlowOptions(shellQuadWild.IsTransfiniteThreeSided,
                                                                               shellQuadWild.TransfiniteFourSided,
                                                                               shellQuadWild.TransfiniteAngleDeg));
            QuadWildRuntime.WriteFlowConfig(libraryDirectory, flowConfigFileName, shellQuadWild.FlowProfile, shellQuadWild.Alpha, flowOptions);
            // The structured-face file is deleted on every run. A file from an earlier run
            // therefore cannot remain when this run requests no structured faces or does not write
            // it.
            string transfiniteFileName = preparedMeshFileName + ".tfaces";
            QuadWildRuntime.DeleteIfExists(transfiniteFileName);
            // The structured layout belongs to the generation stage; the preview above imports the traced
            // triangles and never reads the request.
            if (!shellQuadWild.OldAlgorithm && part.IsCADPart &&
                (shellQuadWild.IsTransfiniteThreeSided || shellQuadWild.TransfiniteFourSided))
            {
                // Exploded view is suppressed while the structured faces are computed from the
                // model geometry. The finally block resumes it even when
                // QuadWildTransfiniteFile.Write throws.
                string[] meshablePartNames = _controller.GetMeshablePartNames(new[] { part.Name });
                _controller.SuppressExplodedView(meshablePartNames);
                int transfiniteFaceCount;
                try
                {
                    transfiniteFaceCount =
                        QuadWildTransfiniteFile.Write(transfiniteFileName, _controller.Model.Geometry,
                                                      meshablePartNames.Select(name => _controller.Model.Geometry.Parts[name]),
                                                      shellQuadWild.TransfiniteThreeSided, shellQuadWild.TransfiniteFourSided,
                                                      shellQuadWild.TransfiniteAngleDeg);
                }
                finally
                {
                    _controller.ResumeExplodedViews(false);
                }
                _controller.WriteDataToOutput("QuadWild transfinite faces: " + transfiniteFaceCount +
                                                   " structured faces of " + part.Name + " given.");
            }
            // This summary mirrors the options written to the flow config above, so the log shows
            // what the generation stage received.
            _controller.WriteDataToOutput("Running QuadWild quad generation (" + GetFlowProfileName(shellQuadWild.FlowProfile) +
                                               ", alpha " + shellQuadWild.Alpha.ToString("R", CultureInfo.InvariantCulture) +
                                               (shellQuadWild.Smooth ? ", smoothed" : ", not smoothed") +
                                               (shellQuadWild.EdgeRotations && !shellQuadWild.OldAlgorithm ? ", edge rotations" : "") +
                                               ((!shellQuadWild.OldAlgorithm && (shellQuadWild.IsTransfiniteThreeSided || shellQuadWild.TransfiniteFourSided)) ?
                                                ", transfinite " + (shellQuadWild.IsTransfiniteThreeSided && shellQuadWild.TransfiniteFourSided ? "3- and 4-sided" :
                                                shellQuadWild.IsTransfiniteThreeSided ? "3-sided" : "4-sided") + " faces" : "") +
                                               (shellQuadWild.SingularityPosition > 0 ? ", singularity position " +
                                                shellQuadWild.SingularityPosition.ToString("R", CultureInfo.InvariantCulture) : "") +
                                               (shellQuadWild.CountSearch > 0 ? ", count search " +
                                                shellQuadWild.CountSearch.ToString(CultureInfo.InvariantCulture) + " rounds" : "") +
                                               (shellQuadWild.BoundaryLayer != QuadWildBoundaryLayerEnum.Off && !shellQuadWild.OldAlgorithm ? ", boundary layer on " +
                                                (shellQuadWild.BoundaryLayer == QuadWildBoundaryLayerEnum.Holes ? "holes" : "all edges") : "") +
                                               ")...");
            // The generation stage takes the traced patch OBJ, the literal mode argument 1 and the
            // flow config. It runs the second executable, not the first.
            string generationArgument = QuadWildRuntime.Quote(patchTraceFileName) + " 1 " +
                                        QuadWildRuntime.Quote(flowConfigFileName);
            // Both possible outputs are passed as expected files, because the stage writes the raw
            // and the smoothed quadrangulation.
            bool canRetainAfterGeneration = RunStage(part, "quad generation", patchExecutable, generationArgument, workDirectory,
                                                     rawOutputFileName, smoothOutputFileName);

            // With seams, the output still holds separate copies of each split node. They are
            // merged into a new file, and validation then allows edges shared by more than two
            // faces, as the original model edges were.
            bool hasSeams = inputInfo.SeamEdgeCount > 0;
            if (hasSeams)
            {
                int mergedNodeCount = MergeSplitNodes(outputFileName, mergedOutputFileName, inputInfo.SplitNodeCoordinates);
                _controller.WriteDataToOutput("QuadWild seams: " + mergedNodeCount + " node copies merged.");
                outputFileName = mergedOutputFileName;
            }
            QuadWildOutputInfo outputInfo = ValidateOutput(outputFileName, hasSeams);
            _controller.WriteDataToOutput("QuadWild output: " + outputInfo.NodeCount + " nodes, " + outputInfo.QuadCount +
                                               " quadrilaterals, " + outputInfo.TriangleCount + " triangles.");
            WarnAboutDegenerateFaces(outputInfo);
            // The work directory is kept only when the user asked for it and at least one stage
            // ended with a failure status after writing its files.
            return new GeneratedMeshData()
            {
                GeometryPart = part,
                MeshFileName = outputFileName,
                SmoothShaded = true,
                QuadWildInputFileInfo = inputInfo,
                QuadWildDebugTracePrefix = shellQuadWild.DebugVisualization ? patchTracePrefix : null,
                RetainWorkDirectory = shellQuadWild.KeepFilesOnFailure && (canRetainAfterPreparation || canRetainAfterGeneration)
            };
        }

        /// <summary>
        /// Gmsh and Netgen preview the edge nodes they would place themselves. MMG has no such
        /// preview here, so the nodes of the model edges are shown instead.
        /// </summary>
        private bool PreviewEdgeNodes(GeometryPart part, MeshSetupItem[] mesherSetupItems, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            ShellQuadWild shellQuadWild = GetShellQuadWild(mesherSetupItems);
            _controller.WriteDataToOutput("Creating the QuadWild " + GetMesherName(shellQuadWild.TriangulationMesher) + " edge-node preview...");
            if (shellQuadWild.TriangulationMesher == MesherTypeEnum.Gmsh)
                return _gmshRunner.PreviewEdgeNodesForQuadWild(part, meshSetupItems);
            if (shellQuadWild.TriangulationMesher == MesherTypeEnum.Netgen)
                return _netgenRunner.PreviewEdgeNodesForQuadWild(part, meshSetupItems);
            if (shellQuadWild.TriangulationMesher == MesherTypeEnum.Mmg)
                return PreviewModelEdgeNodes(part, "MMG");
            throw new CaeException("The selected QuadWild triangulation mesher is not supported.");
        }

        /// <summary>
        /// The triangulation is checked before it is returned, so the input writer always receives
        /// a single-part mesh of linear triangles.
        /// </summary>
        private FeMesh CreateTriangularMesh(GeometryPart part, ShellQuadWild shellQuadWild, string workDirectory,
                                            OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            _controller.WriteDataToOutput("Creating the triangular QuadWild input mesh using " + GetMesherName(shellQuadWild.TriangulationMesher) + "...");
            FeMesh mesh;
            if (shellQuadWild.TriangulationMesher == MesherTypeEnum.Gmsh)
                mesh = _gmshRunner.CreateFirstOrderShellMeshForQuadWild(part, workDirectory, meshSetupItems);
            else if (shellQuadWild.TriangulationMesher == MesherTypeEnum.Netgen)
                mesh = _netgenRunner.CreateFirstOrderShellMeshForQuadWild(part, workDirectory, meshSetupItems);
            else if (shellQuadWild.TriangulationMesher == MesherTypeEnum.Mmg)
                mesh = _mmgRunner.CreateFirstOrderShellMeshForQuadWild(part, workDirectory, meshSetupItems);
            else
                throw new CaeException("The selected QuadWild triangulation mesher is not supported.");
            ValidateTriangularMesh(mesh, part.Name);
            return mesh;
        }

        /// <summary>
        /// Exactly one setup item is required, and it must be a ShellQuadWild. A null array, an
        /// empty array, several items or any other item type all raise the same error.
        /// </summary>
        private static ShellQuadWild GetShellQuadWild(MeshSetupItem[] mesherSetupItems)
        {
            if (mesherSetupItems == null || mesherSetupItems.Length != 1 || !(mesherSetupItems[0] is ShellQuadWild shellQuadWild))
                throw new CaeException("Exactly one active shell setup item is required for a part.");
            return shellQuadWild;
        }

        /// <summary>
        /// Rejects an empty mesh, a mesh with other or extra parts, and any element that is not a
        /// first-order triangle. A single quad or second-order triangle therefore fails the whole
        /// pre-pass.
        /// </summary>
        private static void ValidateTriangularMesh(FeMesh mesh, string partName)
        {
            if (mesh == null || mesh.Nodes.Count == 0 || mesh.Elements.Count == 0)
                throw new CaeException("The selected mesher did not create a triangular QuadWild input mesh.");
            if (mesh.Parts.Count != 1 || !mesh.Parts.ContainsKey(partName))
                throw new CaeException("The triangular QuadWild pre-pass produced an unexpected mesh part layout.");
            foreach (FeElement element in mesh.Elements.Values)
                if (!(element is LinearTriangleElement))
                    throw new CaeException("The QuadWild pre-pass must contain only first-order triangles.");
        }

        private bool PreviewModelEdgeNodes(GeometryPart part, string mesherName)
        {
            // Only the node coordinates of the model edges are needed; the ids and cell arrays are
            // discarded.
            _controller.Model.Geometry.GetNodesAndCellsForModelEdges(part, out int[] _, out double[][] nodeCoors, out int[][] _, out int[] _);
            if (nodeCoors == null || nodeCoors.Length == 0)
            {
                _controller.WriteDataToOutput("The part has no model-edge nodes to preview.");
                return false;
            }
            // ToArray copies each coordinate array, so adding the exploded-view offset below does
            // not move the geometry's own nodes.
            var previewCoordinates = new double[nodeCoors.Length][];
            for (int i = 0; i < nodeCoors.Length; i++)
                previewCoordinates[i] = nodeCoors[i].ToArray();
            // When exploded view is active, the highlighted nodes are shifted by the same offset
            // as the displayed part, so they line up with it.
            double[] offset = _controller.GetExplodedViewOffsetForGeneratedMeshPart(part, null);
            if (offset != null)
            {
                for (int i = 0; i < previewCoordinates.Length; i++)
                    for (int j = 0; j < 3; j++)
                        previewCoordinates[i][j] += offset[j];
            }
            _controller.HighlightNodes(previewCoordinates, false);
            _controller.WriteDataToOutput("QuadWild " + mesherName + " edge-node preview: " + previewCoordinates.Length + " source model-edge nodes.");
            return true;
        }

        /// <summary>
        /// Returns "MMG" for Mmg and the enum name for every other mesher.
        /// </summary>
        private static string GetMesherName(MesherTypeEnum mesherType)
        {
            return mesherType == MesherTypeEnum.Mmg ? "MMG" : mesherType.ToString();
        }

        /// <summary>
        /// Runs one executable and turns every failure into a CaeException. It returns true only
        /// when the job reported a failure status but still wrote its expected files, so the caller
        /// can tell an accepted failed run from a clean one.
        /// </summary>
        private bool RunStage(GeometryPart part, string stageName, string executable, string argument, string workDirectory,
                              params string[] expectedFileNames)
        {
            // The job output is streamed to the controller output while the job runs.
            JobStatus status = _controller.JobRunner.Run(part.Name, executable, argument, workDirectory, _controller.WriteDataToOutput);
            if (status != JobStatus.OK)
            {
                // Cancellation must take precedence over a file that is already present: a canceled run is not a
                // usable output and its warnings are not imported.
                if (status == JobStatus.Killed)
                    throw new CaeException("QuadWild " + stageName + " was canceled.");
                // A failed run with all expected files is let through. The files are then checked
                // by EnsureFilesWritten below and by the output validation in CreateMesh.
                if (status == JobStatus.Failed || status == JobStatus.FailedWithResults)
                {
                    // As long as the stage wrote its output, the output is accepted and validated.
                    if (QuadWildRuntime.AreFilesWritten(expectedFileNames))
                        _controller.WriteDataToOutput("QuadWild " + stageName + " returned " + status +
                                                           " after writing its output; validating the output...");
                    else
                    {
                        // The last fatal-error line printed by the executable is preferred over
                        // the bare status. Any point coordinates in it are rewritten to surface
                        // names first.
                        string fatalError = GetFatalError(_controller.JobRunner.ErrorData);
                        if (fatalError != null)
                            throw new CaeException("QuadWild " + stageName + " failed: " +
                                                  NameSurfacesAtPoints(fatalError, part));
                        throw new CaeException("QuadWild " + stageName + " failed (" + status + ").");
                    }
                }
                else
                {
                    // Every other non-OK status that is not Killed ends here, even when the files
                    // exist.
                    string fatalError = GetFatalError(_controller.JobRunner.ErrorData);
                    if (fatalError != null)
                        throw new CaeException("QuadWild " + stageName + " failed: " +
                                               NameSurfacesAtPoints(fatalError, part));
                    throw new CaeException("QuadWild " + stageName + " failed (" + status + ").");
                }
            }
            // This check also runs after an OK status, so a run that exits cleanly without writing
            // its output still fails.
            QuadWildRuntime.EnsureFilesWritten(stageName, expectedFileNames);
            return status != JobStatus.OK;
        }

        /// <summary>
        /// Returns the text of the last stderr line that starts with "fatal error: ", with the
        /// prefix removed and the text trimmed. For a line "fatal error:  x ", the result is "x".
        /// It returns null when there is no error data or no such line.
        /// </summary>
        private static string GetFatalError(string errorData)
        {
            if (errorData == null) return null;
            string line = errorData.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                   .LastOrDefault(l => l.StartsWith("fatal error: "));
            return line == null ? null : line.Substring("fatal error: ".Length).Trim();
        }

        /// <summary>
        /// Replaces each "at (x, y, z)" in the message with "on surface N of &lt;part&gt;". The
        /// surface number is 1-based, so a closest surface index of 2 is printed as surface 3. A
        /// match whose numbers do not parse, or for which no surface is found, is left unchanged.
        /// </summary>
        private string NameSurfacesAtPoints(string message, GeometryPart part)
        {
            return Regex.Replace(message, @"at \(([-+0-9.eE]+), ([-+0-9.eE]+), ([-+0-9.eE]+)\)",
                delegate (Match match)
                {
                    double[] point = new double[3];
                    for (int i = 0; i < 3; i++)
                        if (!double.TryParse(match.Groups[i + 1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out point[i]))
                            return match.Value;
                    int surfaceId = GetClosestSurfaceId(part, point, out string partName);
                    if (surfaceId < 0) return match.Value;
                    return "on surface " + (surfaceId + 1) + " of " + partName;
                });
        }

        /// <summary>
        /// Searches the triangle cells of every meshable part behind the given part and returns the
        /// face index of the nearest one. It returns -1, with a null part name, when no part has
        /// triangle visualization cells. Because the comparison is strict, ties keep the first face
        /// found.
        /// </summary>
        private int GetClosestSurfaceId(GeometryPart part, double[] point, out string partName)
        {
            partName = null;
            int closestSurfaceId = -1;
            double minDistance = double.MaxValue;
            foreach (string name in _controller.GetMeshablePartNames(new[] { part.Name }))
            {
                VisualizationData visualization = _controller.Model.Geometry.Parts[name].Visualization;
                if (visualization == null || visualization.CellIdsByFace == null) continue;
                for (int surfaceId = 0; surfaceId < visualization.CellIdsByFace.Length; surfaceId++)
                    foreach (int cellId in visualization.CellIdsByFace[surfaceId])
                    {
                        int[] cell = visualization.Cells[cellId];
                        // Only three-node cells are measured, because PointToTriangleDistance
                        // takes a triangle.
                        if (cell.Length != 3) continue;
                        double[][] triangle = cell.Select(nodeId => _controller.Model.Geometry.Nodes[nodeId].Coor).ToArray();
                        double distance = Geometry.PointToTriangleDistance(point, triangle);
                        if (distance < minDistance)
                        {
                            minDistance = distance;
                            closestSurfaceId = surfaceId;
                            partName = name;
                        }
                    }
            }
            return closestSurfaceId;
        }

        /// <summary>
        /// Gives readable names for the two named profiles and falls back to the enum name for any
        /// other profile.
        /// </summary>
        private static string GetFlowProfileName(QuadWildFlowProfileEnum flowProfile)
        {
            if (flowProfile == QuadWildFlowProfileEnum.Align) return "aligned flow";
            if (flowProfile == QuadWildFlowProfileEnum.NoAlignment) return "no alignment";
            return flowProfile.ToString();
        }

        /// <summary>
        /// Merges the node copies that lie at the split nodes of the seams so that the result is a single shell again.
        /// </summary>
        private static int MergeSplitNodes(string objFileName, string mergedObjFileName, double[][] splitNodeCoordinates)
        {
            // The first pass collects only the vertex lines, in file order. The position of a
            // vertex in this list plus one is its original OBJ index.
            string[] lines = File.ReadAllLines(objFileName);
            List<double[]> nodeCoordinates = new List<double[]>();
            foreach (string line in lines)
            {
                if (line.StartsWith("v "))
                {
                    string[] l = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    nodeCoordinates.Add(new[]
                    {
                        double.Parse(l[1], NumberStyles.Float, CultureInfo.InvariantCulture),
                        double.Parse(l[2], NumberStyles.Float, CultureInfo.InvariantCulture),
                        double.Parse(l[3], NumberStyles.Float, CultureInfo.InvariantCulture)
                    });
                }
            }
            // The merged file must exist, because the caller imports it, so the input is copied
            // unchanged when there is nothing to merge.
            if (nodeCoordinates.Count == 0 || splitNodeCoordinates.Length == 0)
            {
                File.Copy(objFileName, mergedObjFileName, true);
                return 0;
            }
            BoundingBox bounds = new BoundingBox();
            foreach (double[] coor in nodeCoordinates)
                bounds.IncludeCoor(coor);
            // The tolerance is one millionth of the larger of the bounding-box diagonal and the
            // largest absolute coordinate, with a floor of 1e-30. For a diagonal of 100 and a
            // largest coordinate of 80, the tolerance is 1e-4. The coordinate term keeps the
            // tolerance above rounding noise for small parts far from the origin.
            double magnitude = nodeCoordinates.Max(coor => Math.Max(Math.Abs(coor[0]), Math.Max(Math.Abs(coor[1]), Math.Abs(coor[2]))));
            double tolerance = Math.Max(Math.Max(bounds.GetDiagonal(), magnitude), 1e-30) * 1e-6;
            // Maps a coordinate to the integer grid cell of edge length tolerance on each axis.
            // With tolerance 1e-4, x = 1.00005 falls in cell 10000.
            Func<double[], (long, long, long)> key = coor => ((long)Math.Floor(coor[0] / tolerance), (long)Math.Floor(coor[1] / tolerance), (long)Math.Floor(coor[2] / tolerance));
            var cells = new Dictionary<(long, long, long), int>();
            // Each split node claims its own cell and its 26 neighbours. A vertex closer than one
            // tolerance on every axis therefore always lands in a claimed cell, even when it lies
            // across a cell boundary. Where the neighbourhoods of two split nodes overlap, the
            // later split node wins the shared cells.
            for (int i = 0; i < splitNodeCoordinates.Length; i++)
            {
                (long x, long y, long z) cell = key(splitNodeCoordinates[i]);
                for (long dx = -1; dx <= 1; dx++)
                    for (long dy = -1; dy <= 1; dy++)
                        for (long dz = -1; dz <= 1; dz++)
                            cells[(cell.x + dx, cell.y + dy, cell.z + dz)] = i;
            }
            // newNodeIds holds the new 1-based OBJ index of each original vertex. removed marks
            // the copies that are dropped because they are folded into an earlier vertex.
            int[] newNodeIds = new int[nodeCoordinates.Count];
            bool[] removed = new bool[nodeCoordinates.Count];
            var mergedNodeIds = new Dictionary<int, int>();
            int nodeCount = 0;
            int mergedCount = 0;
            for (int i = 0; i < nodeCoordinates.Count; i++)
            {
                // The first vertex found near a split node keeps a new index of its own and is
                // recorded as the canonical copy. Each later vertex near the same split node is
                // removed and maps to that index. If vertices 5 and 9 both lie near split node 0,
                // vertex 9 maps to vertex 5's new index, and every vertex after 9 moves down by
                // one.
                if (cells.TryGetValue(key(nodeCoordinates[i]), out int neighbour))
                {
                    if (mergedNodeIds.TryGetValue(neighbour, out int canonicalId))
                    {
                        newNodeIds[i] = canonicalId;
                        removed[i] = true;
                        mergedCount++;
                        continue;
                    }
                    mergedNodeIds.Add(neighbour, nodeCount + 1);
                }
                newNodeIds[i] = ++nodeCount;
            }
            // Even without any match the merged file is still written, so the caller can always
            // read mergedObjFileName.
            if (mergedCount == 0)
            {
                File.Copy(objFileName, mergedObjFileName, true);
                return 0;
            }
            // The second pass keeps every line in its original order. It drops removed vertex
            // lines, rewrites face lines and copies all other lines verbatim.
            StringBuilder data = new StringBuilder();
            int nodeIndex = 0;
            foreach (string line in lines)
            {
                if (line.StartsWith("v "))
                {
                    // The vertex counter advances in the same order as the first pass, so
                    // removed[] stays aligned with the vertex lines.
                    if (!removed[nodeIndex++]) data.AppendLine(line);
                    continue;
                }
                if (line.StartsWith("f "))
                {
                    // Only the vertex index of each v/vt/vn group is remapped. Texture and normal
                    // indices keep their values, and the face is rebuilt with single spaces.
                    string[] l = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    data.Append("f");
                    for (int i = 1; i < l.Length; i++)
                    {
                        string[] indices = l[i].Split('/');
                        indices[0] = newNodeIds[int.Parse(indices[0], CultureInfo.InvariantCulture) - 1].ToString(CultureInfo.InvariantCulture);
                        data.Append(" ").Append(string.Join("/", indices));
                    }
                    data.AppendLine();
                    continue;
                }
                data.AppendLine(line);
            }
            File.WriteAllText(mergedObjFileName, data.ToString());
            return mergedCount;
        }

        /// <summary>
        /// On top of the structural checks, a result without at least one quadrilateral is
        /// rejected.
        /// </summary>
        private static QuadWildOutputInfo ValidateOutput(string fileName, bool allowSeams)
        {
            QuadWildOutputInfo outputInfo = ReadAndValidateOutput(fileName, allowSeams);
            if (outputInfo.QuadCount == 0) throw new CaeException("The QuadWild output does not contain any quadrilateral elements.");
            return outputInfo;
        }

        /// <summary>
        /// Holds the counts gathered by ReadAndValidateOutput for the log line and for the
        /// degenerate-face warning.
        /// </summary>
        private class QuadWildOutputInfo
        {
            public int NodeCount;
            public int TriangleCount;
            public int QuadCount;
            public int DegenerateFaceCount;

            public QuadWildOutputInfo(int nodeCount, int triangleCount, int quadCount, int degenerateFaceCount)
            {
                NodeCount = nodeCount;
                TriangleCount = triangleCount;
                QuadCount = quadCount;
                DegenerateFaceCount = degenerateFaceCount;
            }
        }

        /// <summary>
        /// Rejects output that cannot be read, has no nodes, elements or parts, has a non-shell
        /// part, a non-finite coordinate, an element that is not a linear triangle or quad, or a
        /// face with repeated nodes. Edges used by more than two faces are also rejected unless
        /// seams are allowed. Degenerate faces are only counted.
        /// </summary>
        private static QuadWildOutputInfo ReadAndValidateOutput(string fileName, bool allowSeams = false)
        {
            FeMesh mesh;
            try
            {
                mesh = FileInOut.Input.ObjFileReader.Read(fileName, false);
            }
            catch (Exception ex)
            {
                throw new CaeException("The QuadWild output OBJ could not be read. " + ex.Message);
            }
            if (mesh == null || mesh.Nodes.Count == 0 || mesh.Elements.Count == 0 || mesh.Parts.Count == 0)
                throw new CaeException("The QuadWild output OBJ does not contain a non-empty shell mesh.");
            if (mesh.Parts.Values.Any(part => part.PartType != PartType.Shell))
                throw new CaeException("The QuadWild output OBJ contains a non-shell mesh part.");
            foreach (FeNode node in mesh.Nodes.Values)
                if (double.IsNaN(node.X) || double.IsInfinity(node.X) || double.IsNaN(node.Y) || double.IsInfinity(node.Y) ||
                    double.IsNaN(node.Z) || double.IsInfinity(node.Z))
                    throw new CaeException("The QuadWild output contains a non-finite node coordinate.");
            int triangleCount = 0;
            int quadCount = 0;
            int degenerateFaceCount = 0;
            Dictionary<(int, int), int> edgeCounts = new Dictionary<(int, int), int>();
            foreach (FeElement element in mesh.Elements.Values)
            {
                int nodeCount;
                if (element is LinearTriangleElement) { triangleCount++; nodeCount = 3; }
                else if (element is LinearQuadrilateralElement) { quadCount++; nodeCount = 4; }
                else throw new CaeException("The QuadWild output contains an unsupported element type.");
                // Only the corner nodes are checked, so repeated-node and edge checks work on
                // exactly 3 or 4 ids.
                int[] nodeIds = element.NodeIds.Take(nodeCount).ToArray();
                if (nodeIds.Distinct().Count() != nodeCount)
                    throw new CaeException("The QuadWild output contains a face with repeated nodes.");
                // A face that collapses onto a straight line has finite coordinates, non-repeated nodes, and
                // every edge length above a purely absolute threshold, yet no area.
                double maxEdgeLength2 = GetMaxEdgeLengthSquared(mesh, nodeIds);
                // Example: for the triangle (0,0,0), (2,0,0), (1,h,0), the left side is 2h and the
                // right side is 4e-10. So h = 1e-6 passes, while h = 1e-10 is counted as
                // degenerate.
                if (GetFaceArea2(mesh, nodeIds) <= maxEdgeLength2 * DegenerateFaceAreaFactor)
                    degenerateFaceCount++;
                // Each edge is counted under an order-independent key, so an edge shared by two
                // faces counts 2 however the faces are oriented.
                for (int i = 0; i < nodeCount; i++)
                {
                    var edge = GetEdgeKey(nodeIds[i], nodeIds[(i + 1) % nodeCount]);
                    if (edgeCounts.TryGetValue(edge, out int count)) edgeCounts[edge] = count + 1;
                    else edgeCounts.Add(edge, 1);
                }
            }
            // When seams are allowed, model edges that joined more than two faces legitimately
            // keep that many faces after merging.
            if (!allowSeams && edgeCounts.Values.Any(count => count > 2))
                throw new CaeException("The QuadWild output is non-manifold; an edge belongs to more than two faces.");
            return new QuadWildOutputInfo(mesh.Nodes.Count, triangleCount, quadCount, degenerateFaceCount);
        }

        /// <summary>
        /// Collapsed faces only produce a warning; the mesh is still returned.
        /// </summary>
        private void WarnAboutDegenerateFaces(QuadWildOutputInfo outputInfo)
        {
            if (outputInfo.DegenerateFaceCount == 0) return;
            _controller.WriteDataToOutput("Warning: " + outputInfo.DegenerateFaceCount + " QuadWild output faces collapsed onto a feature line and have no area.");
        }

        private static double GetFaceArea2(FeMesh mesh, int[] nodeIds)
        {
            // For a planar polygon the squared area is the sum of the squares of the projections onto the
            // three coordinate planes.
            double projX = 0, projY = 0, projZ = 0;
            // Each term is a shoelace sum on one coordinate plane, worth twice the projected area.
            // The result is therefore twice the face area: a unit square in the xy plane gives
            // projZ = 2 and a return value of 2. For a non-planar quad, the result is the
            // magnitude of the summed projections.
            for (int i = 0; i < nodeIds.Length; i++)
            {
                FeNode node1 = mesh.Nodes[nodeIds[i]];
                FeNode node2 = mesh.Nodes[nodeIds[(i + 1) % nodeIds.Length]];
                projX += (node1.Y - node2.Y) * (node1.Z + node2.Z);
                projY += (node1.Z - node2.Z) * (node1.X + node2.X);
                projZ += (node1.X - node2.X) * (node1.Y + node2.Y);
            }
            return Math.Sqrt(projX * projX + projY * projY + projZ * projZ);
        }

        /// <summary>
        /// Includes the closing edge from the last node back to the first. It returns 0 only when
        /// all nodes coincide.
        /// </summary>
        private static double GetMaxEdgeLengthSquared(FeMesh mesh, int[] nodeIds)
        {
            double maxLength2 = 0;
            for (int i = 0; i < nodeIds.Length; i++)
            {
                FeNode node1 = mesh.Nodes[nodeIds[i]];
                FeNode node2 = mesh.Nodes[nodeIds[(i + 1) % nodeIds.Length]];
                double dx = node2.X - node1.X;
                double dy = node2.Y - node1.Y;
                double dz = node2.Z - node1.Z;
                maxLength2 = Math.Max(maxLength2, dx * dx + dy * dy + dz * dz);
            }
            return maxLength2;
        }

        /// <summary>
        /// Puts the smaller id first, so (7, 3) and (3, 7) give the same key.
        /// </summary>
        private static (int, int) GetEdgeKey(int nodeId1, int nodeId2)
        {
            return nodeId1 < nodeId2 ? (nodeId1, nodeId2) : (nodeId2, nodeId1);
        }
    }
}

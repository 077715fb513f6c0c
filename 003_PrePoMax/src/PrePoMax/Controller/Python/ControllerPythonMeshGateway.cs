/*
 * Turns the mesh, part and CAD calls of the scripting side into calls on one Controller. Most
 * methods wrap their call in Run, so a CaeException from the Controller reaches the script as a
 * PythonAPIException with the same message. The property lookups, most mesh setup calls and the
 * direct color and transparency actions are not wrapped. The transform methods build a 3-by-4
 * affine matrix from plain arrays and let Transform choose between moving the parts in place and
 * copying them. The CAD face operations return the counts the Controller holds in
 * LastGeometryOperationCounts once the command has returned.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using APIs.Python;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax.Python
{
    // Connects the pmx mesh and part scripting facade to the Controller; the CAD operations go to the NetGen CAD kernel
    internal class ControllerPythonMeshGateway : IPythonMeshGateway
    {
        /// <summary>
        /// Shared by every method. All state lives in the Controller, so the gateway keeps nothing
        /// between calls.
        /// </summary>
        private readonly Controller _controller;

        public ControllerPythonMeshGateway(Controller controller)
        {
            _controller = controller;
        }

        // Mesh setup
        public MeshingParameters GetDefaultMeshingParameters(string name)
        {
            return _controller.GetDefaultMeshingParameters(name);
        }
        public MeshingParameters GetPartDefaultMeshingParameters(string name, int[] creationIds)
        {
            return _controller.GetPartDefaultMeshingParameters(name, creationIds);
        }
        public ShellMmg GetPartDefaultShellMmg(string name, int[] creationIds)
        {
            return _controller.GetPartDefaultShellMmg(name, creationIds);
        }
        public string IsMeshSetupItemProperlyDefined(MeshSetupItem meshSetupItem)
        {
            return _controller.IsMeshSetupItemProperlyDefined(meshSetupItem);
        }
        public void AddMeshSetupItem(MeshSetupItem meshSetupItem)
        {
            _controller.AddMeshSetupItemCommand(meshSetupItem);
        }
        public void ReplaceMeshSetupItem(string oldMeshSetupItemName, MeshSetupItem meshSetupItem)
        {
            _controller.ReplaceMeshSetupItemCommand(oldMeshSetupItemName, meshSetupItem);
        }
        public void DuplicateMeshSetupItems(string[] meshSetupItemNames)
        {
            _controller.DuplicateMeshSetupItemsCommand(meshSetupItemNames);
        }
        public void RemoveMeshSetupItems(string[] meshSetupItemNames)
        {
            _controller.RemoveMeshSetupItemsCommand(meshSetupItemNames);
        }
        public bool PreviewEdgeMesh(MeshSetupItem meshSetupItem)
        {
            // Unlike the other mesh setup calls, the preview runs inside Run, so its CaeException
            // becomes a PythonAPIException.
            return Run(() => _controller.PreviewEdgeMesh(meshSetupItem));
        }

        // Mesh
        public void RenameMeshSetupItem(NamedClass item, string newName)
        {
            // Only the item's name reaches the Controller, and the call is not wrapped in Run.
            _controller.RenameMeshSetupItemCommand(item.Name, newName);
        }
        public Dictionary<string, string> CreateMeshes(string[] partNames)
        {
            // Returns the Controller's dictionary as it is, adding no meaning to its keys or
            // values.
            return Run(() => _controller.CreateMeshesCommand(partNames));
        }
        public void CreateBoundaryLayer(GeometrySelection geometrySelection, double thickness)
        {
            Run(() => _controller.CreateBoundaryLayerCommand(geometrySelection, thickness));
        }
        public void RemeshElements(RemeshingParameters remeshingParameters)
        {
            Run(() => _controller.RemeshElementsCommand(remeshingParameters));
        }
        public void ThickenShellMesh(string[] partNames, double thickness, int numberOfLayers, double offset, bool keepModelEdges)
        {
            Run(() => _controller.ThickenShellMeshCommand(partNames, thickness, numberOfLayers, offset, keepModelEdges));
        }
        public void SplitPartMeshUsingSurface(SplitPartMeshData splitPartMeshData)
        {
            Run(() => _controller.SplitPartMeshUsingSurfaceCommand(splitPartMeshData));
        }
        public void UpdateNodalCoordinatesFromFile(string fileName)
        {
            Run(() => _controller.UpdateNodalCoordinatesFromFileCommand(fileName));
        }
        public void RenumberNodes(int startId)
        {
            // One Controller command renumbers nodes when its flag is true and elements when it is
            // false; startId is passed unchanged.
            Run(() => _controller.RenumberMeshCommand(true, startId));
        }
        public void RenumberElements(int startId)
        {
            Run(() => _controller.RenumberMeshCommand(false, startId));
        }
        public void MergeCoincidentNodes(MergeCoincidentNodes mergeCoincidentNodes)
        {
            Run(() => _controller.MergeCoincidentNodesCommand(mergeCoincidentNodes));
        }
        public void CreateElementSetFromElementQuality(string name, string elementQualityMetric, string[] partNames, bool largerThan,
                                                       double limit)
        {
            // The element ids are computed inside the lambda. So Run converts a CaeException from
            // the quality query as well as one from adding the set. The new FeElementSet is added
            // under the 'element_sets' key.
            Run(() => _controller.AddModelItemCommand("element_sets", null, new FeElementSet(name,
                _controller.GetElementIdsFromElementQuality(elementQualityMetric, partNames, largerThan, limit), false), false));
        }

        // Parts geometry
        public PartProperties GetModelPartProperties(string partName)
        {
            // The part is looked up by name in the Model mesh's Parts outside Run. Any error from
            // this lookup reaches the caller without conversion.
            return _controller.GetPartsMesh(ViewGeometryModelResults.Model).Parts[partName].GetProperties();
        }
        public PartProperties GetGeometryPartProperties(string partName)
        {
            // The same lookup, here in the Geometry view's mesh.
            return _controller.GetPartsMesh(ViewGeometryModelResults.Geometry).Parts[partName].GetProperties();
        }
        public void ReplaceGeometryPartProperties(string oldPartName, PartProperties newPartProperties)
        {
            _controller.ReplacePartPropertiesCommand(ViewGeometryModelResults.Geometry, oldPartName, newPartProperties);
        }
        public bool IsExplodedViewActive()
        {
            return _controller.IsExplodedViewActive();
        }
        public void TranslateGeometryParts(string[] partNames, double[] translateVector, int numberOfCopies)
        {
            // The matrix is built before Transform runs. A vector with fewer than three entries
            // therefore throws IndexOutOfRangeException outside Run.
            Transform(ViewGeometryModelResults.Geometry, partNames, numberOfCopies, TranslationMatrix(translateVector));
        }
        public void RotateGeometryParts(string[] partNames, double[] rotateCenter, double[] rotateAxis, double rotateAngle,
                                        int numberOfCopies)
        {
            Transform(ViewGeometryModelResults.Geometry, partNames, numberOfCopies,
                      RotationMatrix(rotateCenter, rotateAxis, rotateAngle));
        }
        public void MirrorGeometryParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection, bool copy)
        {
            // The copy flag becomes one copy when true, or 0 when false, which Transform treats as
            // mirroring in place.
            Transform(ViewGeometryModelResults.Geometry, partNames, copy ? 1 : 0, MirrorMatrix(mirrorPoint, mirrorDirection));
        }
        public void ScaleGeometryParts(string[] partNames, double[] scaleCenter, double[] scaleFactors, bool copy)
        {
            Transform(ViewGeometryModelResults.Geometry, partNames, copy ? 1 : 0, ScaleMatrix(scaleCenter, scaleFactors));
        }
        public void HideGeometryParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Geometry, PartsActionEnum.Hide, partNames);
        }
        public void ShowGeometryParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Geometry, PartsActionEnum.Show, partNames);
        }
        public void SetColorForGeometryParts(string[] partNames, Color color)
        {
            // Goes to PartsActionCommand directly, because the PartsAction helper always passes
            // Color.Empty and 0. This call is therefore not wrapped in Run.
            _controller.PartsActionCommand(ViewGeometryModelResults.Geometry, PartsActionEnum.SetColor, partNames, color, 0);
        }
        public void ResetColorForGeometryParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Geometry, PartsActionEnum.ResetColor, partNames);
        }
        public void SetTransparencyForGeometryParts(string[] partNames, byte alpha)
        {
            // Passes the alpha together with Color.Empty, also outside Run.
            _controller.PartsActionCommand(ViewGeometryModelResults.Geometry, PartsActionEnum.SetTransparency, partNames,
                                           Color.Empty, alpha);
        }
        public void RemoveGeometryParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Geometry, PartsActionEnum.Remove, partNames);
        }
        public void CreateAndImportCompoundPart(string[] partNames)
        {
            Run(() => _controller.CreateAndImportCompoundPartCommand(partNames));
        }
        public void RegenerateCompoundParts(string[] compoundPartNames)
        {
            Run(() => _controller.RegenerateCompoundPartsCommand(compoundPartNames));
        }
        public void SwapPartGeometries(string partName1, string partName2)
        {
            Run(() => _controller.SwapPartGeometriesCommand(partName1, partName2));
        }
        public void ConvertShellToSolid(string[] partNames)
        {
            Run(() => _controller.ConvertShellToSolidCommand(partNames));
        }
        public void ConvertSolidToShell(string[] partNames)
        {
            Run(() => _controller.ConvertSolidToShellCommand(partNames));
        }
        public void FindEdgesByAngleForGeometryParts(string[] partNames, double edgeAngle)
        {
            Run(() => _controller.FindEdgesByAngleForGeometryPartsCommand(partNames, edgeAngle));
        }

        // Parts geometry CAD
        public Dictionary<string, int> FlipFaceOrientations(GeometrySelection geometrySelection)
        {
            // The value argument is 0 for every operation that takes no distance; only OffsetFace
            // passes a nonzero value, its offset.
            return CadFacesOperation("Flip face orientations", geometrySelection, 0);
        }
        public Dictionary<string, int> SplitGeometry(GeometryFeature geometryFeature)
        {
            Run(() => _controller.SplitGeometryCommand(geometryFeature));
            // The counts are read from the Controller after the command returns. If the command
            // throws, Run converts the exception and this line is not reached.
            return _controller.LastGeometryOperationCounts;
        }
        public void RenameSplitSubPart(string compoundPartName, string oldSubPartName, string newSubPartName)
        {
            Run(() => _controller.RenameSplitSubPartCommand(compoundPartName, oldSubPartName, newSubPartName));
        }
        public string GroupSplitCells(string compoundPartName, string[] cellNames, string subPartName)
        {
            return Run(() => _controller.GroupSplitCellsCommand(compoundPartName, cellNames, subPartName));
        }
        public string FuseBodies(string compoundPartName, string[] bodyNames)
        {
            return Run(() => _controller.FuseBodiesCommand(compoundPartName, bodyNames));
        }
        public Dictionary<string, int> Defeature(GeometrySelection geometrySelection)
        {
            return CadFacesOperation("Defeature", geometrySelection, 0);
        }
        public string[] OffsetFace(GeometrySelection geometrySelection, double offset)
        {
            // Only the keys of the counts are returned; the counts themselves are dropped.
            return CadFacesOperation("Offset face", geometrySelection, offset).Keys.ToArray();
        }
        public Dictionary<string, int> DeleteCadPartFaces(GeometrySelection geometrySelection)
        {
            // Calls DeleteCadPartFaces rather than a command method, then reads the counts like
            // the other CAD operations.
            Run(() => _controller.DeleteCadPartFaces(geometrySelection));
            return _controller.LastGeometryOperationCounts;
        }
        public Dictionary<string, int> FuseFaces(GeometrySelection geometrySelection)
        {
            return CadFacesOperation("Fuse faces", geometrySelection, 0);
        }
        public Dictionary<string, int> RepairGeometry(string[] partNames, GeometryRepair geometryRepair)
        {
            Run(() => _controller.RepairGeometryCommand(partNames, geometryRepair));
            return _controller.LastGeometryOperationCounts;
        }
        public Dictionary<string, int> SplitPeriodicFaces(string[] partNames, int numOfFaces)
        {
            Run(() => _controller.SplitPeriodicFacesCommand(partNames, numOfFaces));
            return _controller.LastGeometryOperationCounts;
        }
        public Dictionary<string, GeometryRepairPreview> PreviewRepairGeometry(string[] partNames, GeometryRepair geometryRepair)
        {
            // Returns the Controller's preview per part name and reads no counts.
            return Run(() => _controller.GetRepairGeometryPreview(partNames, geometryRepair));
        }
        public void FlipStlPartSurfacesNormal(string[] partNames)
        {
            Run(() => _controller.FlipStlPartSurfacesNormalCommand(partNames));
        }
        public Dictionary<string, int> DeleteStlPartFaces(GeometrySelection geometrySelection)
        {
            Run(() => _controller.DeleteStlPartFacesCommand(geometrySelection));
            return _controller.LastGeometryOperationCounts;
        }

        // Parts model
        public void ReplaceModelPartProperties(string oldPartName, PartProperties newPartProperties)
        {
            _controller.ReplacePartPropertiesCommand(ViewGeometryModelResults.Model, oldPartName, newPartProperties);
        }
        public void HideModelParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Model, PartsActionEnum.Hide, partNames);
        }
        public void ShowModelParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Model, PartsActionEnum.Show, partNames);
        }
        public void SetColorForModelParts(string[] partNames, Color color)
        {
            _controller.PartsActionCommand(ViewGeometryModelResults.Model, PartsActionEnum.SetColor, partNames, color, 0);
        }
        public void ResetColorForModelParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Model, PartsActionEnum.ResetColor, partNames);
        }
        public void SetTransparencyForModelParts(string[] partNames, byte alpha)
        {
            _controller.PartsActionCommand(ViewGeometryModelResults.Model, PartsActionEnum.SetTransparency, partNames,
                                           Color.Empty, alpha);
        }
        public void TranslateModelParts(string[] partNames, double[] translateVector, int numberOfCopies)
        {
            Transform(ViewGeometryModelResults.Model, partNames, numberOfCopies, TranslationMatrix(translateVector));
        }
        public void RotateModelParts(string[] partNames, double[] rotateCenter, double[] rotateAxis, double rotateAngle,
                                     int numberOfCopies)
        {
            Transform(ViewGeometryModelResults.Model, partNames, numberOfCopies,
                      RotationMatrix(rotateCenter, rotateAxis, rotateAngle));
        }
        public void MirrorModelParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection, bool copy)
        {
            Transform(ViewGeometryModelResults.Model, partNames, copy ? 1 : 0, MirrorMatrix(mirrorPoint, mirrorDirection));
        }
        public void ScaleModelParts(string[] partNames, double[] scaleCenter, double[] scaleFactors, bool copy)
        {
            Transform(ViewGeometryModelResults.Model, partNames, copy ? 1 : 0, ScaleMatrix(scaleCenter, scaleFactors));
        }
        public void MergeModelParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Model, PartsActionEnum.Merge, partNames);
        }
        public void RemoveModelParts(string[] partNames)
        {
            PartsAction(ViewGeometryModelResults.Model, PartsActionEnum.Remove, partNames);
        }
        public void FindEdgesByAngleForModelParts(string[] partNames, double edgeAngle)
        {
            Run(() => _controller.FindEdgesByAngleForModelPartsCommand(partNames, edgeAngle));
        }

        // Helpers
        private void PartsAction(ViewGeometryModelResults view, PartsActionEnum action, string[] partNames)
        {
            // Serves the actions that need neither a color nor an alpha, passing Color.Empty and 0
            // inside Run.
            Run(() => _controller.PartsActionCommand(view, action, partNames, Color.Empty, 0));
        }
        private void Transform(ViewGeometryModelResults view, string[] partNames, int numberOfCopies, double[][] matrix)
        {
            // Any positive count copies the parts that many times with the matrix. Zero or a
            // negative count transforms the parts in place. Example: MirrorModelParts with copy
            // false passes 0, so the parts are moved.
            if (numberOfCopies > 0) Run(() => _controller.CopyAndTransformPartsCommand(view, partNames, matrix, numberOfCopies));
            else Run(() => _controller.TransformPartsCommand(view, partNames, matrix));
        }
        /// <summary>
        /// The four callers differ only in the label and the value they pass; the label goes to one
        /// Controller command.
        /// </summary>
        private Dictionary<string, int> CadFacesOperation(string operationName, GeometrySelection geometrySelection, double value)
        {
            Run(() => _controller.CadFacesOperationCommand(operationName, geometrySelection, value));
            return _controller.LastGeometryOperationCounts;
        }
        private static T Run<T>(Func<T> action)
        {
            // Only CaeException is converted, and only its message carries over to the
            // PythonAPIException. Any other exception passes through unchanged.
            try { return action(); }
            catch (CaeException ex) { throw new PythonAPIException(ex.Message); }
        }
        private static void Run(Action action)
        {
            // The action is wrapped as a function returning 0, so the single catch in the generic
            // Run serves both forms.
            Run(() => { action(); return 0; });
        }
        private static double[][] TranslationMatrix(double[] vector)
        {
            // Identity in the first three columns and the vector in the fourth, the same 3-by-4
            // layout Affine builds, so x' = x + v. Only the first three entries of the vector are
            // read.
            return new double[][] { new double[] { 1, 0, 0, vector[0] }, new double[] { 0, 1, 0, vector[1] },
                                    new double[] { 0, 0, 1, vector[2] } };
        }
        // The rotation by the angle in radians around the axis through the center (Rodrigues)
        private static double[][] RotationMatrix(double[] center, double[] axis, double angle)
        {
            // The axis is normalized first. A zero axis gives 0/0, so every entry of k and of the
            // matrix becomes NaN instead of an exception.
            double length = Math.Sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]);
            double[] k = new double[] { axis[0] / length, axis[1] / length, axis[2] / length };
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double[,] r = new double[3, 3];
            // kx is the cross-product matrix: kx times v equals k x v.
            double[,] kx = { { 0, -k[2], k[1] }, { k[2], 0, -k[0] }, { -k[1], k[0], 0 } };
            // Example: center (1,0,0), axis (0,0,2), angle pi/2 gives k=(0,0,1), c about 0, s=1
            // and R rows (0,-1,0), (1,0,0), (0,0,1). Affine then adds t=(1,-1,0), so the point
            // (2,0,0) maps to (1,1,0), a quarter turn about the line x=1, y=0.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = (i == j ? c : 0) + s * kx[i, j] + (1 - c) * k[i] * k[j];
            return Affine(r, center);
        }
        // The reflection at the plane through the point with the normal
        private static double[][] MirrorMatrix(double[] point, double[] normal)
        {
            double length = Math.Sqrt(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
            // A zero normal gives NaN entries, just as a zero axis does in the rotation.
            double[] n = new double[] { normal[0] / length, normal[1] / length, normal[2] / length };
            double[,] r = new double[3, 3];
            // R = I - 2nn^T reverses the component along n and keeps the two in the plane.
            // Example: point (0,0,5) and normal (0,0,3) give n=(0,0,1), R=diag(1,1,-1) and
            // translation (0,0,10), so z=7 maps to z=3.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i, j] = (i == j ? 1 : 0) - 2 * n[i] * n[j];
            return Affine(r, point);
        }
        private static double[][] ScaleMatrix(double[] center, double[] factors)
        {
            // Scaling is along the global axes only: a factor of 0 flattens that axis, and a
            // negative factor also reflects. Example: center (1,1,1) and factors (2,2,2) give a
            // translation of -1 on each axis, so (3,1,1) maps to (5,1,1).
            double[,] r = { { factors[0], 0, 0 }, { 0, factors[1], 0 }, { 0, 0, factors[2] } };
            return Affine(r, center);
        }
        // x' = R (x - c) + c
        private static double[][] Affine(double[,] r, double[] center)
        {
            // Each row keeps the three entries of R and adds t_i = c_i - sum_j R_ij c_j in its
            // fourth column, the formula above expanded. The center is thus left in place by the
            // result.
            double[][] matrix = new double[3][];
            for (int i = 0; i < 3; i++)
            {
                // Only the first three entries of center and the 3-by-3 r are read. A shorter
                // array throws outside Run, since the matrix is built before Transform is called.
                double t = center[i];
                for (int j = 0; j < 3; j++) t -= r[i, j] * center[j];
                matrix[i] = new double[] { r[i, 0], r[i, 1], r[i, 2], t };
            }
            return matrix;
        }
    }
}

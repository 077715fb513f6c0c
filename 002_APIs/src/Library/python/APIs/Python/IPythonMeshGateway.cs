using System.Collections.Generic;
using System.Drawing;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python
{
    /// <summary>
    /// Mesh setup, meshing and part operations the Python commands call. Parts are addressed by
    /// name in string arrays, and geometry parts and model parts have parallel members.
    /// </summary>
    public interface IPythonMeshGateway
    {
        #region Mesh setup

        /// <summary>
        /// Defaults are looked up by name alone; the part variant below also takes creation ids.
        /// </summary>
        MeshingParameters GetDefaultMeshingParameters(string name);

        MeshingParameters GetPartDefaultMeshingParameters(string name, int[] creationIds);

        ShellMmg GetPartDefaultShellMmg(string name, int[] creationIds);

        /// <summary>
        /// Returns text rather than a bool, so the check can carry a description back to the
        /// caller.
        /// </summary>
        string IsMeshSetupItemProperlyDefined(MeshSetupItem meshSetupItem);
        
        void AddMeshSetupItem(MeshSetupItem meshSetupItem);

        void ReplaceMeshSetupItem(string oldMeshSetupItemName, MeshSetupItem meshSetupItem);

        void DuplicateMeshSetupItems(string[] meshSetupItemNames);

        void RemoveMeshSetupItems(string[] meshSetupItemNames);

        bool PreviewEdgeMesh(MeshSetupItem meshSetupItem);

        #endregion

        #region Mesh

        /// <summary>
        /// Sits in the mesh region although it renames a mesh setup item. It takes the item, not
        /// its name.
        /// </summary>
        void RenameMeshSetupItem(NamedClass item, string newName);

        /// <summary>
        /// Returns a dictionary mapping the part names of the active fragments.
        /// </summary>
        Dictionary<string, string> CreateMeshes(string[] partNames);

        void CreateBoundaryLayer(GeometrySelection geometrySelection, double thickness);

        void RemeshElements(RemeshingParameters remeshingParameters);

        /// <summary>
        /// Thickness, layer count and offset are separate inputs. The single keepModelEdges flag
        /// applies to every listed part.
        /// </summary>
        void ThickenShellMesh(string[] partNames, double thickness, int numberOfLayers, double offset,
            bool keepModelEdges);

        void SplitPartMeshUsingSurface(SplitPartMeshData splitPartMeshData);

        void UpdateNodalCoordinatesFromFile(string fileName);

        /// <summary>
        /// Nodes and elements are renumbered by separate calls, each with its own start id.
        /// </summary>
        void RenumberNodes(int startId);

        void RenumberElements(int startId);

        void MergeCoincidentNodes(MergeCoincidentNodes mergeCoincidentNodes);

        /// <summary>
        /// The quality metric is passed as a string. largerThan decides on which side of limit an
        /// element must lie to be collected.
        /// </summary>
        void CreateElementSetFromElementQuality(string name, string elementQualityMetric,
            string[] partNames, bool largerThan, double limit);

        #endregion

        #region Parts geometry

        PartProperties GetModelPartProperties(string partName);

        PartProperties GetGeometryPartProperties(string partName);

        void ReplaceGeometryPartProperties(string oldPartName, PartProperties newPartProperties);

        /// <summary>
        /// Also declared on IPythonViewGateway. A class implementing both interfaces can satisfy
        /// both with one public method.
        /// </summary>
        bool IsExplodedViewActive();

        /// <summary>
        /// Apply a transformation only one time per assembly (along with geometric constraints).
        /// </summary>
        void TranslateGeometryParts(string[] partNames, double[] translateVector, int numberOfCopies);

        /// <summary>
        /// Apply a transformation only one time per assembly (along with geometric constraints).
        /// </summary>
        void RotateGeometryParts(string[] partNames, double[] rotateCenter, double[] rotateAxis,
            double rotateAngle, int numberOfCopies);

        /// <summary>
        /// If copy, number of copies=1, else number of copies=0.
        /// </summary>
        void MirrorGeometryParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection,
            bool copy);

        /// <summary>
        /// If copy, number of copies=1, else number of copies=0.
        /// </summary>
        void ScaleGeometryParts(string[] partNames, double[] scaleCenter, double[] scaleFactors,
            bool copy);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideGeometryParts(string[] partNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowGeometryParts(string[] partNames);

        void SetColorForGeometryParts(string[] partNames, Color color);

        void ResetColorForGeometryParts(string[] partNames);

        /// <summary>
        /// Alpha is a byte, which limits it to 0 through 255; the model part variant takes the same
        /// range.
        /// </summary>
        void SetTransparencyForGeometryParts(string[] partNames, byte alpha);

        void RemoveGeometryParts(string[] partNames);

        void CreateAndImportCompoundPart(string[] partNames);

        void RegenerateCompoundParts(string[] compoundPartNames);

        void SwapPartGeometries(string partName1, string partName2);

        void ConvertShellToSolid(string[] partNames);

        void ConvertSolidToShell(string[] partNames);

        void FindEdgesByAngleForGeometryParts(string[] partNames, double edgeAngle);

        #endregion

        #region Parts geometry CAD

        /// <summary>
        /// The returned dictionary maps the old CAD part name to the number of new
        /// generated parts.
        /// </summary>
        Dictionary<string, int> FlipFaceOrientations(GeometrySelection geometrySelection);

        Dictionary<string, int> SplitGeometry(GeometryFeature geometryFeature);

        void RenameSplitSubPart(string compoundPartName, string oldSubPartName, string newSubPartName);

        string GroupSplitCells(string compoundPartName, string[] cellNames, string subPartName);

        string FuseBodies(string compoundPartName, string[] bodyNames);

        /// <summary>
        /// The returned dictionary maps the old CAD part name to the number of CAD parts.
        /// </summary>
        Dictionary<string, int> Defeature(GeometrySelection geometrySelection);

        /// <summary>
        /// Returns a string array, unlike the dictionary results of its neighbours.
        /// </summary>
        string[] OffsetFace(GeometrySelection geometrySelection, double offset);

        Dictionary<string, int> DeleteCadPartFaces(GeometrySelection geometrySelection);

        Dictionary<string, int> FuseFaces(GeometrySelection geometrySelection);

        /// <summary>
        /// The returned dictionary maps the old CAD part name to the number of CAD parts.
        /// </summary>
        Dictionary<string, int> RepairGeometry(string[] partNames, GeometryRepair geometryRepair);

        Dictionary<string, int> SplitPeriodicFaces(string[] partNames, int numOfFaces);

        /// <summary>
        /// Takes the same inputs as RepairGeometry, but returns GeometryRepairPreview values per
        /// string key instead of counts.
        /// </summary>
        Dictionary<string, GeometryRepairPreview> PreviewRepairGeometry(string[] partNames,
            GeometryRepair geometryRepair);

        void FlipStlPartSurfacesNormal(string[] partNames);

        /// <summary>
        /// The returned dictionary maps the old part name to the number new of parts
        /// (number of additional parts).
        /// </summary>
        Dictionary<string, int> DeleteStlPartFaces(GeometrySelection geometrySelection);

        #endregion

        #region Parts model

        /// <summary>
        /// Model part members parallel the geometry part ones, but they add merging and leave out
        /// the CAD operations.
        /// </summary>
        void ReplaceModelPartProperties(string oldPartName, PartProperties newPartProperties);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideModelParts(string[] partNames);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowModelParts(string[] partNames);

        void SetColorForModelParts(string[] partNames, Color color);

        void ResetColorForModelParts(string[] partNames);

        void SetTransparencyForModelParts(string[] partNames, byte alpha);

        /// <summary>
        /// Apply a transformation only one time per assembly (along with geometric constraints).
        /// </summary>
        void TranslateModelParts(string[] partNames, double[] translateVector, int numberOfCopies);

        /// <summary>
        /// Apply a transformation only one time per assembly (along with geometric constraints).
        /// </summary>
        void RotateModelParts(string[] partNames, double[] rotateCenter, double[] rotateAxis,
            double rotateAngle, int numberOfCopies);

        /// <summary>
        /// If copy, number of copies=1, else number of copies = 0.
        /// </summary>
        void MirrorModelParts(string[] partNames, double[] mirrorPoint, double[] mirrorDirection,
            bool copy);

        /// <summary>
        /// If copy, number of copies=1, else number of copies=0.
        /// </summary>
        void ScaleModelParts(string[] partNames, double[] scaleCenter, double[] scaleFactors,
            bool copy);

        void MergeModelParts(string[] partNames);

        void RemoveModelParts(string[] partNames);

        void FindEdgesByAngleForModelParts(string[] partNames, double edgeAngle);

        #endregion
    }
}

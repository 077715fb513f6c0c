/*
 * Edits the nodes of the model mesh. Each *Command method records its edit through _commands. Each
 * plain method takes the model mesh from GetPartsMesh, changes it, refreshes what the change
 * affects, reports to the output and ends with UpdateAfterPartsChanged. Merging and moving nodes
 * redraw the visualization of every part, and thickening updates the element types of the mesh
 * parts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Mesh operations  ###################################################################################################

        public void MergeCoincidentNodesCommand(MergeCoincidentNodes mergeCoincidentNodes)
        {
            _commands.AddAndExecute(new CMergeCoincidentNodes(mergeCoincidentNodes));
        }
        public void ThickenShellMeshCommand(string[] partNames, double thickness, int numberOfLayers, double offset,
                                            bool keepModelEdges)
        {
            _commands.AddAndExecute(new CThickenShellMesh(partNames, thickness, numberOfLayers, offset, keepModelEdges));
        }
        public void UpdateNodalCoordinatesFromFileCommand(string fileName)
        {
            _commands.AddAndExecute(new CUpdateNodalCoordinatesFromFile(fileName));
        }
        // Merges the coincident nodes of the selection of the model mesh
        public void MergeCoincidentNodes(MergeCoincidentNodes mergeCoincidentNodes)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            int[] ids;
            // A saved selection takes priority over the stored ids. Geometry ids with a type id
            // above zero are expanded to their nodes, and the other ids are taken as node ids.
            if (mergeCoincidentNodes.CreationData != null)
            {
                // The copy is set to the Model view and to node items so that it resolves to node
                // ids, whatever it was made with, and the stored selection is left unchanged.
                Selection selection = mergeCoincidentNodes.CreationData.DeepCopy(true);
                selection.CurrentView = (int)ViewGeometryModelResults.Model;
                selection.SelectItem = vtkSelectItem.Node;
                ids = ResolveSelectionItemIds(selection);
            }
            else ids = mergeCoincidentNodes.GeometryIds.SelectMany(id => FeMesh.GetTypeIdFromGeometryId(id) > 0 ?
                                                                        mesh.GetNodeIdsFromGeometryId(id) : new int[] { id })
                                                       .ToArray();
            int count = mesh.MergeCoincidentNodes(ids, mergeCoincidentNodes.Tolerance, mergeCoincidentNodes.NodesToKeep);
            // Every part is refreshed because the merged nodes can belong to several parts.
            foreach (BasePart part in mesh.Parts.Values) mesh.UpdatePartVisualization(part);
            WriteDataToOutput("Merge coincident nodes: " + count + " nodes were merged.");
            UpdateAfterPartsChanged();
        }
        // Thickens the shell parts of the model mesh into solid layers along the normals of the mesh
        public void ThickenShellMesh(string[] partNames, double thickness, int numberOfLayers, double offset, bool keepModelEdges)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            Dictionary<int, Vec3D> normals = mesh.GetNodeNormals(partNames, mesh, keepModelEdges, (part, coor) => null);
            string[] warnings = mesh.ThickenShellMesh(partNames, normals, thickness, numberOfLayers, offset, false, out _);
            foreach (string warning in warnings) WriteDataToOutput("Warning: " + warning);
            // Element types are updated because thickened shells become solid elements.
            _model.UpdateMeshPartsElementTypes(false);
            UpdateAfterPartsChanged();
        }
        // Moves the nodes of the model mesh to the coordinates of the file: lines of node id, x, y, z (commas or spaces)
        public void UpdateNodalCoordinatesFromFile(string fileName)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            int count = 0;
            foreach (string line in File.ReadLines(fileName))
            {
                // Commas, spaces, tabs and semicolons all separate values, so "12, 0.5 1.0;2"
                // moves node 12 to (0.5, 1.0, 2).
                string[] values = line.Split(new char[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
                int id;
                double[] coor = new double[3];
                // A line is skipped when it has fewer than four values, when its first value is
                // not an integer, or when no node has that id. Values after the fourth are
                // ignored.
                if (values.Length < 4 || !int.TryParse(values[0], out id) || !mesh.Nodes.ContainsKey(id)) continue;
                bool valid = true;
                for (int i = 0; i < 3; i++)
                    valid &= double.TryParse(values[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out coor[i]);
                if (!valid) continue;
                // Nodes not named in the file keep their position, and when a node is named on
                // several lines, the last line wins.
                mesh.Nodes[id] = new FeNode(id, coor);
                count++;
            }
            foreach (BasePart part in mesh.Parts.Values) mesh.UpdatePartVisualization(part);
            // The bounding box is recomputed because the nodes may have moved outside it.
            mesh.ComputeBoundingBox();
            WriteDataToOutput("Update nodal coordinates: " + count + " nodes were moved.");
            UpdateAfterPartsChanged();
        }

        #endregion  ################################################################################################################
    }
}

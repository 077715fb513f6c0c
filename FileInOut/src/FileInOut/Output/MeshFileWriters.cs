/*
 * Exports chosen parts of a mesh as text in one of four formats, with CalculiX and Abaqus sharing
 * the .inp writer. Write looks the parts up by name and hands them to one writer per format. The
 * .inp, .msh and .mesh writers start from the same sorted list of the parts' node ids, with no
 * duplicates, while the .stl writer reads the parts' visualization cells instead of their
 * elements. Each writer builds the whole text in memory and writes the file in one call at the
 * end, so an exception while building writes nothing.
 */
using CaeMesh;
using CaeModel;
using FileInOut.Output.Calculix;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FileInOut.Output
{
    /// <summary>
    /// Writes the nodes and elements of mesh parts in the mesh export formats: CalculiX or Abaqus .inp, Gmsh .msh
    /// (version 2.2), Mmg .mesh and the surface of the parts as an ASCII .stl.
    /// </summary>
    public static class MeshFileWriter
    {
        #region Methods

        public static void Write(string fileName, FeMesh mesh, string[] partNames, MeshExportFormatEnum format)
        {
            // The parts keep the order of partNames, which sets the order of their element blocks
            // in the output.
            BasePart[] parts = partNames.Select(name => mesh.Parts[name]).ToArray();
            // A format without a case here writes no file.
            switch (format)
            {
                case MeshExportFormatEnum.Calculix:
                case MeshExportFormatEnum.Abaqus:
                    WriteInp(fileName, mesh, parts);
                    break;
                case MeshExportFormatEnum.Gmsh:
                    WriteMsh(fileName, mesh, parts);
                    break;
                case MeshExportFormatEnum.MMG:
                    WriteMmg(fileName, mesh, parts);
                    break;
                case MeshExportFormatEnum.STL:
                    WriteStl(fileName, mesh, parts);
                    break;
            }
        }
        private static int[] GetNodeIds(BasePart[] parts)
        {
            // Nodes shared by several parts are written once, in ascending order: parts with nodes
            // {3, 1} and {1, 7} give 1, 3, 7.
            return parts.SelectMany(part => part.NodeLabels).Distinct().OrderBy(id => id).ToArray();
        }
        private static void WriteInp(string fileName, FeMesh mesh, BasePart[] parts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("*Node");
            foreach (int nodeId in GetNodeIds(parts))
                sb.Append(nodeId).Append(", ").AppendLine(ToText(mesh.Nodes[nodeId].Coor, ", "));
            foreach (BasePart part in parts)
            {
                // Elements are grouped by their CalculiX type in 3D space, so a part mixing two
                // element types gets two *Element blocks with the same Elset name. The groups come
                // in the order in which their first element appears in the part.
                foreach (var group in part.Labels.Select(id => mesh.Elements[id])
                                          .GroupBy(element => CalculixFileWriter.GetElementType(element, ModelSpaceEnum.ThreeD)))
                {
                    sb.Append("*Element, Type=").Append(group.Key).Append(", Elset=").AppendLine(part.Name);
                    foreach (FeElement element in group.OrderBy(element => element.Id))
                    {
                        List<int> items = new List<int>() { element.Id };
                        items.AddRange(element.NodeIds);
                        // A line holds at most 16 values, and a trailing comma continues it on the
                        // next line. An element id with 20 node ids makes 21 values, written as 16
                        // ending in a comma and then 5.
                        for (int i = 0; i < items.Count; i += 16)
                            sb.AppendLine(string.Join(", ", items.Skip(i).Take(16)) + (i + 16 < items.Count ? "," : ""));
                    }
                }
            }
            File.WriteAllText(fileName, sb.ToString());
        }
        /// <summary>
        /// The element types and the node order of Gmsh: its parabolic tetrahedron has the last two mid nodes swapped.
        /// </summary>
        private static void WriteMsh(string fileName, FeMesh mesh, BasePart[] parts)
        {
            StringBuilder sb = new StringBuilder();
            // Gmsh 2.2 header: the version, 0 for ASCII and 8 for the byte size of a double.
            sb.AppendLine("$MeshFormat").AppendLine("2.2 0 8").AppendLine("$EndMeshFormat");
            int[] nodeIds = GetNodeIds(parts);
            sb.AppendLine("$Nodes").AppendLine(nodeIds.Length.ToString());
            foreach (int nodeId in nodeIds) sb.Append(nodeId).Append(" ").AppendLine(ToText(mesh.Nodes[nodeId].Coor, " "));
            sb.AppendLine("$EndNodes");
            // Element lines are collected first because their count must be written before them.
            List<string> lines = new List<string>();
            foreach (BasePart part in parts)
            {
                foreach (int elementId in part.Labels.OrderBy(id => id))
                {
                    FeElement element = mesh.Elements[elementId];
                    int[] ids = element.NodeIds.ToArray();
                    if (element is ParabolicTetraElement) ids = new[] { ids[0], ids[1], ids[2], ids[3], ids[4], ids[5], ids[6], ids[7], ids[9], ids[8] };
                    // Each line holds the element id, the Gmsh type, a tag count of 2, the part id
                    // as both the physical and the elementary tag, and then the nodes.
                    lines.Add(elementId + " " + GetGmshType(element) + " 2 " + part.PartId + " " + part.PartId + " " + string.Join(" ", ids));
                }
            }
            sb.AppendLine("$Elements").AppendLine(lines.Count.ToString());
            foreach (string line in lines) sb.AppendLine(line);
            sb.AppendLine("$EndElements");
            File.WriteAllText(fileName, sb.ToString());
        }
        /// <summary>
        /// Any element class without a case here throws, and WriteMsh then writes no file because
        /// it writes only after all lines are built.
        /// </summary>
        private static int GetGmshType(FeElement element)
        {
            switch (element)
            {
                case LinearBeamElement _: return 1;
                case LinearTriangleElement _: return 2;
                case LinearQuadrilateralElement _: return 3;
                case LinearTetraElement _: return 4;
                case LinearHexaElement _: return 5;
                case LinearWedgeElement _: return 6;
                case ParabolicBeamElement _: return 8;
                case ParabolicTriangleElement _: return 9;
                case ParabolicTetraElement _: return 11;
                case ParabolicQuadrilateralElement _: return 16;
                default: throw new CaeGlobals.CaeException("The element type " + element.GetType().Name + " cannot be exported to Gmsh.");
            }
        }
        /// <summary>
        /// The corner nodes of the triangles, quadrilaterals, tetrahedra, prisms and hexahedra, the part id as their reference.
        /// </summary>
        private static void WriteMmg(string fileName, FeMesh mesh, BasePart[] parts)
        {
            int[] nodeIds = GetNodeIds(parts);
            Dictionary<int, int> nodeIdIndex = new Dictionary<int, int>();
            // Mmg numbers vertices from 1 in the sorted node order: node ids 5, 9 and 12 become 1,
            // 2 and 3, and elements refer to these numbers.
            for (int i = 0; i < nodeIds.Length; i++) nodeIdIndex.Add(nodeIds[i], i + 1);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MeshVersionFormatted 2").AppendLine("Dimension 3").AppendLine("Vertices").AppendLine(nodeIds.Length.ToString());
            foreach (int nodeId in nodeIds) sb.Append(ToText(mesh.Nodes[nodeId].Coor, " ")).AppendLine(" 0");
            var elements = parts.SelectMany(part => part.Labels.Select(id => (Element: mesh.Elements[id], Reference: part.PartId))).ToArray();
            // Each kind is matched by its corner-node count and dimension, so quadrilaterals and
            // tetrahedra, which both have four corners, differ only by dimension 2 against 3.
            // Elements matching no kind, such as beams, are left out. Parabolic elements are
            // written by their corners only. A kind with no elements writes no keyword.
            foreach (var kind in new[] { ("Triangles", 3, 2), ("Quadrilaterals", 4, 2), ("Tetrahedra", 4, 3), ("Prisms", 6, 3), ("Hexahedra", 8, 3) })
            {
                var items = elements.Where(item => item.Element.Dimension == kind.Item3 && item.Element.NumOfCornerNodes == kind.Item2).ToArray();
                if (items.Length == 0) continue;
                sb.AppendLine(kind.Item1).AppendLine(items.Length.ToString());
                foreach (var item in items)
                    sb.Append(string.Join(" ", item.Element.GetCornerNodeIds().Select(id => nodeIdIndex[id]))).Append(" ")
                      .AppendLine(item.Reference.ToString());
            }
            sb.AppendLine("End");
            File.WriteAllText(fileName, sb.ToString());
        }
        /// <summary>
        /// The visualization surface of the parts; a quadrilateral cell is split into two triangles.
        /// </summary>
        private static void WriteStl(string fileName, FeMesh mesh, BasePart[] parts)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("solid PrePoMax");
            foreach (BasePart part in parts)
            {
                foreach (int[] cell in part.Visualization.Cells)
                {
                    // Cells of 4 or 8 nodes are treated as quadrilaterals and all others as
                    // triangles, keeping only the corner nodes. The fan below gives (0,1,2) for a
                    // triangle, and (0,1,2) and (0,2,3) for a quadrilateral.
                    int[] corners = cell.Length == 4 || cell.Length == 8 ? cell.Take(4).ToArray() : cell.Take(3).ToArray();
                    for (int i = 1; i + 1 < corners.Length; i++)
                    {
                        int[] triangle = { corners[0], corners[i], corners[i + 1] };
                        // The normal is taken per triangle, so the two halves of a non-planar
                        // quadrilateral each get their own.
                        mesh.GetCellAreaAndNormal(triangle, out double[] normal);
                        sb.Append("facet normal ").AppendLine(ToText(normal, " ")).AppendLine("outer loop");
                        foreach (int nodeId in triangle) sb.Append("vertex ").AppendLine(ToText(mesh.Nodes[nodeId].Coor, " "));
                        sb.AppendLine("endloop").AppendLine("endfacet");
                    }
                }
            }
            sb.AppendLine("endsolid PrePoMax");
            File.WriteAllText(fileName, sb.ToString());
        }
        private static string ToText(double[] values, string separator)
        {
            // The round-trip format with the invariant culture uses a point as the decimal
            // separator in any locale and gives enough digits to read back the same double.
            return string.Join(separator, values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)));
        }

        #endregion
    }
}

/*
 * Writes the visible parts as a 3mf package: a zip with a content types entry, a relationships
 * entry pointing at the model, and one XML model file. ExportTo3mf builds the model text part by
 * part. It uses Append3mfObject for each mesh object and AddEdgePrism to turn each edge segment
 * into a closed prism. It then lists every object in the build section and writes the three
 * entries with WriteZipEntry. The unit comes from the model unit system, and coordinates are
 * written in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    public partial class Controller
    {
        #region 3mf  ###############################################################################################################

        // A 3mf package of the visible parts of the mesh, or of the geometry without a mesh: an object of the surface
        // triangles of each part and one of its model edges as thin prisms, as thick as the ratio times a thousandth of
        // the diagonal of the model
        private void ExportTo3mf(string fileName, double edgeThicknessRatio)
        {
            // The mesh is used when it exists, else the geometry, which must then exist or an
            // exception is thrown.
            FeMesh mesh = _model.Mesh ?? GetModelMesh(true);
            BasePart[] parts = mesh.Parts.Values.Where(part => part.Visible && part.Visualization?.Cells != null).ToArray();
            BoundingBox box = new BoundingBox();
            // The box covers every node, hidden parts included, so hidden parts still affect the
            // edge thickness.
            foreach (FeNode node in mesh.Nodes.Values) box.IncludeCoor(node.Coor);
            // E.g. a ratio of 1 and a diagonal of 200 give prisms 0.2 thick.
            double thickness = edgeThicknessRatio * box.GetDiagonal() / 1000;
            //
            StringBuilder model = new StringBuilder();
            model.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            model.AppendLine("<model unit=\"" + Get3mfUnit() + "\" xml:lang=\"en-US\" " +
                             "xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\">");
            model.AppendLine("<resources>");
            int objectId = 0;
            foreach (BasePart part in parts)
            {
                List<double[]> vertices = new List<double[]>();
                List<int[]> triangles = new List<int[]>();
                // Vertex indices are local to each object and start at 0; a node shared by several
                // cells is written once.
                Dictionary<int, int> nodeIdVertexId = new Dictionary<int, int>();
                Func<int, int> vertex = nodeId =>
                {
                    if (!nodeIdVertexId.TryGetValue(nodeId, out int id))
                    {
                        id = vertices.Count;
                        vertices.Add(mesh.Nodes[nodeId].Coor);
                        nodeIdVertexId.Add(nodeId, id);
                    }
                    return id;
                };
                foreach (int[] cell in part.Visualization.Cells)
                {
                    triangles.Add(new[] { vertex(cell[0]), vertex(cell[1]), vertex(cell[2]) });
                    // Four- and eight-node cells add a second triangle on their first four nodes;
                    // other cells give one triangle on their first three.
                    if (cell.Length == 4 || cell.Length == 8) triangles.Add(new[] { vertex(cell[0]), vertex(cell[2]), vertex(cell[3]) });
                }
                // Object ids run from 1 in the order written, which the build loop below counts
                // on.
                Append3mfObject(model, ++objectId, part.Name, vertices, triangles);
                //
                if (part.Visualization.EdgeCells == null || part.Visualization.EdgeCells.Length == 0) continue;
                vertices = new List<double[]>();
                triangles = new List<int[]>();
                foreach (int[] edgeCell in part.Visualization.EdgeCells)
                    AddEdgePrism(mesh.Nodes[edgeCell[0]].Coor, mesh.Nodes[edgeCell[1]].Coor, thickness, vertices, triangles);
                Append3mfObject(model, ++objectId, part.Name + "_Edges", vertices, triangles);
            }
            model.AppendLine("</resources>");
            model.AppendLine("<build>");
            // Every object is placed in the build, edges objects included.
            for (int id = 1; id <= objectId; id++) model.AppendLine("<item objectid=\"" + id + "\"/>");
            model.AppendLine("</build>");
            model.AppendLine("</model>");
            //
            using (ZipArchive archive = new ZipArchive(File.Create(fileName), ZipArchiveMode.Create))
            {
                // File.Create replaces an existing file, and disposing the archive closes it. This
                // entry declares the content types for the rels and model extensions.
                WriteZipEntry(archive, "[Content_Types].xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>" +
                    "</Types>");
                WriteZipEntry(archive, "_rels/.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" " +
                    "Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>" +
                    "</Relationships>");
                // The entry path matches the relationship target written above.
                WriteZipEntry(archive, "3D/3dmodel.model", model.ToString());
            }
        }
        /// <summary>
        /// Meter-based unit systems map to meter, inch-pound to inch, and every other one to
        /// millimeter.
        /// </summary>
        private string Get3mfUnit()
        {
            switch (_model.UnitSystem.UnitSystemType)
            {
                case UnitSystemType.M_KG_S_C:
                case UnitSystemType.M_TON_S_C:
                    return "meter";
                case UnitSystemType.IN_LB_S_F:
                    return "inch";
                default:
                    return "millimeter";
            }
        }
        private static void Append3mfObject(StringBuilder model, int id, string name, List<double[]> vertices,
                                            List<int[]> triangles)
        {
            CultureInfo invariant = CultureInfo.InvariantCulture;
            // The part name is escaped for use inside the XML attribute.
            model.AppendLine("<object id=\"" + id + "\" name=\"" + System.Security.SecurityElement.Escape(name) +
                             "\" type=\"model\"><mesh><vertices>");
            foreach (double[] v in vertices)
                model.AppendLine(string.Format(invariant, "<vertex x=\"{0}\" y=\"{1}\" z=\"{2}\"/>", v[0], v[1], v[2]));
            model.AppendLine("</vertices><triangles>");
            foreach (int[] t in triangles)
                model.AppendLine("<triangle v1=\"" + t[0] + "\" v2=\"" + t[1] + "\" v3=\"" + t[2] + "\"/>");
            model.AppendLine("</triangles></mesh></object>");
        }
        // A closed triangular prism along the segment
        private static void AddEdgePrism(double[] start, double[] end, double thickness, List<double[]> vertices,
                                         List<int[]> triangles)
        {
            double[] axis = { end[0] - start[0], end[1] - start[1], end[2] - start[2] };
            double length = Math.Sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]);
            // Zero-length segments add nothing.
            if (length == 0) return;
            for (int i = 0; i < 3; i++) axis[i] /= length;
            // A helper axis far from parallel to the segment keeps the cross product from
            // vanishing: x, unless the segment runs mostly along x, then y.
            double[] other = Math.Abs(axis[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            double[] u = Cross(axis, other);
            double uLength = Math.Sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
            for (int i = 0; i < 3; i++) u[i] /= uLength;
            // The cross product of two orthogonal unit vectors is already unit length, so v needs
            // no scaling.
            double[] v = Cross(axis, u);
            //
            int first = vertices.Count;
            foreach (double[] point in new[] { start, end })
            {
                for (int k = 0; k < 3; k++)
                {
                    // Three corners at 0, 120 and 240 degrees on a circle of radius half the
                    // thickness, first around the start point, then around the end point; start
                    // corners take indices first to first+2 and end corners first+3 to first+5.
                    double angle = 2 * Math.PI * k / 3;
                    double cos = Math.Cos(angle) * thickness / 2;
                    double sin = Math.Sin(angle) * thickness / 2;
                    vertices.Add(new[] { point[0] + cos * u[0] + sin * v[0], point[1] + cos * u[1] + sin * v[1],
                                         point[2] + cos * u[2] + sin * v[2] });
                }
            }
            // The two end caps use opposite corner orders, so they face opposite ways.
            triangles.Add(new[] { first, first + 2, first + 1 });
            triangles.Add(new[] { first + 3, first + 4, first + 5 });
            for (int k = 0; k < 3; k++)
            {
                int a = first + k;
                int b = first + (k + 1) % 3;
                // Each side rectangle between a corner and the next splits into two triangles;
                // e.g. k=2 joins corner first+2 with first+0 and their end copies first+5 and
                // first+3.
                triangles.Add(new[] { a, b, b + 3 });
                triangles.Add(new[] { a, b + 3, a + 3 });
            }
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        /// <summary>
        /// Writes the text as UTF-8 without a byte order mark; disposing the writer closes the
        /// entry stream.
        /// </summary>
        private static void WriteZipEntry(ZipArchive archive, string name, string text)
        {
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false)))
                writer.Write(text);
        }

        #endregion  ################################################################################################################
    }
}

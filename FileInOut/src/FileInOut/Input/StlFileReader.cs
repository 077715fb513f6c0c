/*
 * Builds a triangle surface mesh from an STL file. The file is first classified as binary or
 * ASCII, then read into a flat list of vertices, three per facet. Vertices with equal coordinates
 * are merged into one node, with ids numbered from 1. Facets that collapse onto fewer than three
 * nodes are dropped. The result is a geometry mesh named after the file.
 */
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FileInOut.Input
{
    /// <summary>
    /// Reads an ASCII or binary .stl file as a geometry of triangles; the vertices of the same coordinates are merged.
    /// </summary>
    public static class StlFileReader
    {
        #region Methods

        public static FeMesh Read(string fileName)
        {
            // Both readers return the corners of each facet as consecutive entries, so every group
            // of three entries is one triangle.
            List<double[]> vertices = IsAscii(fileName) ? ReadAsciiVertices(fileName) : ReadBinaryVertices(fileName);
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            // Merging uses exact equality of the three doubles with no tolerance, so corners that
            // differ in the last digit stay separate nodes.
            Dictionary<(double, double, double), int> coorNodeId = new Dictionary<(double, double, double), int>();
            // The i + 2 bound ignores one or two trailing vertices that do not complete a
            // triangle.
            for (int i = 0; i + 2 < vertices.Count; i += 3)
            {
                int[] nodeIds = new int[3];
                for (int j = 0; j < 3; j++)
                {
                    double[] coor = vertices[i + j];
                    if (!coorNodeId.TryGetValue((coor[0], coor[1], coor[2]), out int nodeId))
                    {
                        // Nodes are only ever added here, so the ids run 1, 2, 3 … without gaps.
                        nodeId = nodes.Count + 1;
                        nodes.Add(nodeId, new FeNode(nodeId, coor));
                        coorNodeId.Add((coor[0], coor[1], coor[2]), nodeId);
                    }
                    nodeIds[j] = nodeId;
                }
                // A facet with two corners on the same node has no area and is skipped; element
                // ids still have no gaps because they come from the count.
                if (nodeIds.Distinct().Count() < 3) continue;
                int id = elements.Count + 1;
                elements.Add(id, new LinearTriangleElement(id, nodeIds));
            }
            return new FeMesh(nodes, elements, MeshRepresentation.Geometry, Path.GetFileNameWithoutExtension(fileName));
        }
        /// <summary>
        /// A binary file has 80 header bytes, the triangle count and 50 bytes for each triangle.
        /// </summary>
        private static bool IsAscii(string fileName)
        {
            long length = new FileInfo(fileName).Length;
            if (length >= 84)
            {
                using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    reader.ReadBytes(80);
                    // The file is binary only if its size matches the count in bytes 80 to 83
                    // exactly; two triangles, for example, give 84 + 100 = 184 bytes. Any other
                    // size, and any file shorter than 84 bytes, is read as ASCII.
                    if (84 + 50L * reader.ReadUInt32() == length) return false;
                }
            }
            return true;
        }
        private static List<double[]> ReadAsciiVertices(string fileName)
        {
            List<double[]> vertices = new List<double[]>();
            foreach (string line in File.ReadLines(fileName))
            {
                // Only lines of exactly "vertex x y z" are used; facet, normal, loop and solid
                // lines do not match and are ignored.
                string[] values = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 4 && values[0].Equals("vertex", StringComparison.OrdinalIgnoreCase))
                    vertices.Add(values.Skip(1).Select(value => double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture))
                                       .ToArray());
            }
            return vertices;
        }
        private static List<double[]> ReadBinaryVertices(string fileName)
        {
            List<double[]> vertices = new List<double[]>();
            using (BinaryReader reader = new BinaryReader(File.OpenRead(fileName), Encoding.ASCII))
            {
                reader.ReadBytes(80);
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    // The 12 skipped bytes are the facet normal (three floats); together with 36
                    // bytes of corners and 2 attribute bytes they make the 50 bytes of a triangle.
                    reader.ReadBytes(12);
                    for (int j = 0; j < 3; j++)
                        vertices.Add(new double[] { reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle() });
                    reader.ReadUInt16();
                }
            }
            return vertices;
        }

        #endregion
    }
}

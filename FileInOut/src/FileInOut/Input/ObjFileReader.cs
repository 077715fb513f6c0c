using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FileInOut.Input
{
    /// <summary>
    /// Reads the vertices (v) and the faces (f) of a Wavefront .obj file as a shell mesh or geometry of triangles and
    /// quadrilaterals; a face of more vertices is split into a fan of triangles.
    /// </summary>
    public static class ObjFileReader
    {
        #region Methods

        public static FeMesh Read(string fileName, bool geometry)
        {
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            foreach (string rawLine in File.ReadLines(fileName))
            {
                string[] values = rawLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (values.Length == 0) continue;
                if (values[0] == "v")
                {
                    int id = nodes.Count + 1;
                    nodes.Add(id, new FeNode(id, Parse(values[1]), Parse(values[2]), Parse(values[3])));
                }
                else if (values[0] == "f")
                {
                    // A vertex is given as v, v/vt, v//vn or v/vt/vn; a negative index counts back from the last vertex
                    int[] nodeIds = values.Skip(1).Select(value =>
                    {
                        int index = int.Parse(value.Split('/')[0], CultureInfo.InvariantCulture);
                        return index < 0 ? nodes.Count + 1 + index : index;
                    }).ToArray();
                    if (nodeIds.Length == 4)
                    {
                        int id = elements.Count + 1;
                        elements.Add(id, new LinearQuadrilateralElement(id, nodeIds));
                    }
                    else
                    {
                        for (int i = 1; i + 1 < nodeIds.Length; i++)
                        {
                            int id = elements.Count + 1;
                            elements.Add(id, new LinearTriangleElement(id, new[] { nodeIds[0], nodeIds[i], nodeIds[i + 1] }));
                        }
                    }
                }
            }
            return new FeMesh(nodes, elements, geometry ? MeshRepresentation.Geometry : MeshRepresentation.Mesh,
                              Path.GetFileNameWithoutExtension(fileName));
        }
        private static double Parse(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}

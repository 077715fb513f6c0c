using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FileInOut.Input
{
    /// <summary>
    /// Reads a Netgen .vol file: the points and the linear or second order surface elements (triangles and quadrilaterals), tetrahedra and
    /// prisms. With volume elements the surface elements are left out. The midside nodes of NetGen's second order elements are in the order of
    /// the edges 12 13 14 23 24 34 of a tetrahedron, 23 13 12 of a triangle and 12 23 34 41 of a quadrilateral.
    /// </summary>
    public static class VolFileReader
    {
        #region Methods

        public static FeMesh Read(string fileName, MeshRepresentation representation)
        {
            string[] lines = File.ReadAllLines(fileName);
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            List<int[]> triangles = new List<int[]>();
            List<int[]> tetrahedra = new List<int[]>();
            List<int> domains = new List<int>();
            for (int i = 0; i < lines.Length; i++)
            {
                string section = lines[i].Trim();
                if (section != "points" && section != "surfaceelements" && section != "surfaceelementsgi" &&
                    section != "surfaceelementsuv" && section != "volumeelements") continue;
                int count = int.Parse(lines[++i].Trim(), CultureInfo.InvariantCulture);
                for (int j = 0; j < count; j++)
                {
                    string[] values = lines[++i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (section == "points")
                    {
                        int id = nodes.Count + 1;
                        nodes.Add(id, new FeNode(id, values.Take(3).Select(Parse).ToArray()));
                    }
                    else if (section == "volumeelements")
                    {
                        // matnr np p1 ...
                        if (values[1] != "4" && values[1] != "6" && values[1] != "10") continue;
                        int[] nodeIds = values.Skip(2).Take(int.Parse(values[1])).Select(int.Parse).ToArray();
                        tetrahedra.Add(nodeIds.Length != 10 ? nodeIds : new[] { 0, 1, 2, 3, 4, 7, 5, 6, 8, 9 }.Select(k => nodeIds[k]).ToArray());
                        domains.Add(int.Parse(values[0]));
                    }
                    else
                    {
                        // surfnr bcnr domin domout np p1 ...
                        if (values[4] == "3" || values[4] == "4" || values[4] == "8")
                            triangles.Add(values.Skip(5).Take(int.Parse(values[4])).Select(int.Parse).ToArray());
                        else if (values[4] == "6")
                            triangles.Add(new[] { 5, 6, 7, 10, 8, 9 }.Select(k => int.Parse(values[k])).ToArray());
                    }
                }
            }
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            if (tetrahedra.Count > 0)
            {
                foreach (int[] nodeIds in tetrahedra)
                    elements.Add(elements.Count + 1, nodeIds.Length == 6 ? (FeElement)new LinearWedgeElement(elements.Count + 1, OrientWedge(nodeIds, nodes))
                                                   : nodeIds.Length == 4 ? new LinearTetraElement(elements.Count + 1, OrientTetra(nodeIds, nodes))
                                                                         : new ParabolicTetraElement(elements.Count + 1, OrientTetra(nodeIds, nodes)));
            }
            else
            {
                foreach (int[] nodeIds in triangles)
                    elements.Add(elements.Count + 1, nodeIds.Length == 4 ? new LinearQuadrilateralElement(elements.Count + 1, nodeIds)
                                                     : nodeIds.Length == 8 ? new ParabolicQuadrilateralElement(elements.Count + 1, nodeIds)
                                                     : nodeIds.Length == 6 ? new ParabolicTriangleElement(elements.Count + 1, nodeIds)
                                                                           : (FeElement)new LinearTriangleElement(elements.Count + 1, nodeIds));
            }
            string partName = Path.GetFileNameWithoutExtension(fileName);
            FeMesh mesh = new FeMesh(nodes, elements, representation, partName);
            // The tetrahedra of several domains (the solids of a compound) are a part for each domain
            if (domains.Distinct().Count() > 1)
            {
                mesh.Parts.Clear();
                foreach (IGrouping<int, int> domain in Enumerable.Range(1, domains.Count).GroupBy(id => domains[id - 1]).OrderBy(g => g.Key))
                    mesh.AddPartFromElements(partName + "-" + domain.Key, domain.ToArray());
            }
            return mesh;
        }
        /// <summary>
        /// The nodes in the .inp order: the fourth node on the side the normal of the first three points to; the
        /// midside nodes of a second order tetrahedron follow its corners.
        /// </summary>
        public static int[] OrientTetra(int[] nodeIds, Dictionary<int, FeNode> nodes)
        {
            if (IsPositive(nodeIds, nodes)) return nodeIds;
            return (nodeIds.Length == 4 ? new[] { 0, 2, 1, 3 } : new[] { 0, 2, 1, 3, 6, 5, 4, 7, 9, 8 }).Select(k => nodeIds[k]).ToArray();
        }
        /// <summary>
        /// The corner nodes of a prism in the .inp order: the second triangle on the side the normal of the first points to.
        /// </summary>
        public static int[] OrientWedge(int[] nodeIds, Dictionary<int, FeNode> nodes)
        {
            return IsPositive(nodeIds, nodes) ? nodeIds : new[] { nodeIds[0], nodeIds[2], nodeIds[1], nodeIds[3], nodeIds[5], nodeIds[4] };
        }
        private static bool IsPositive(int[] nodeIds, Dictionary<int, FeNode> nodes)
        {
            double[][] p = nodeIds.Take(4).Select(id => nodes[id].Coor).ToArray();
            double[] a = { p[1][0] - p[0][0], p[1][1] - p[0][1], p[1][2] - p[0][2] };
            double[] b = { p[2][0] - p[0][0], p[2][1] - p[0][1], p[2][2] - p[0][2] };
            double[] c = { p[3][0] - p[0][0], p[3][1] - p[0][1], p[3][2] - p[0][2] };
            double volume = a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0]);
            return volume >= 0;
        }
        private static double Parse(string value)
        {
            return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        #endregion
    }
}

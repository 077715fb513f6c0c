/*
 * Reads the nodes and elements of a universal file into a mesh with the given representation. The
 * lines are scanned for blocks that open with a "-1" line followed by a dataset number. Records
 * are read until the closing "-1". Dataset 2411 yields nodes; dataset 2412 yields elements,
 * created by CreateElement from their FE descriptor ids. Parabolic node lists are permuted by
 * Reorder with the static position tables. Every other dataset is skipped line by line.
 */
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FileInOut.Input
{
    /// <summary>
    /// Reads the nodes (dataset 2411) and the elements (dataset 2412) of an I-DEAS universal .unv file. The nodes of a
    /// parabolic element run around its edges in the file; they are reordered to the corners first.
    /// </summary>
    public static class UnvFileReader
    {
        #region Fields

        // The .inp position of each file position of the nodes
        private static readonly int[] _triangle6 = { 0, 3, 1, 4, 2, 5 };
        /// <summary>
        /// Quadrilateral example: the file order a, m1, b, m2, c, m3, d, m4 becomes a, b, c, d, m1,
        /// m2, m3, m4.
        /// </summary>
        private static readonly int[] _quadrilateral8 = { 0, 4, 1, 5, 2, 6, 3, 7 };
        private static readonly int[] _tetra10 = { 0, 4, 1, 5, 2, 6, 7, 8, 9, 3 };
        private static readonly int[] _wedge15 = { 0, 6, 1, 7, 2, 8, 12, 13, 14, 3, 9, 4, 10, 5, 11 };
        private static readonly int[] _hexa20 = { 0, 8, 1, 9, 2, 10, 3, 11, 16, 17, 18, 19, 4, 12, 5, 13, 6, 14, 7, 15 };

        #endregion

        #region Methods

        public static FeMesh Read(string fileName, MeshRepresentation representation)
        {
            string[] lines = File.ReadAllLines(fileName);
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            int i = 0;
            while (i < lines.Length)
            {
                // A "-1" on the last line cannot open a dataset and is stepped over like any other
                // line.
                if (lines[i].Trim() != "-1" || i + 1 >= lines.Length)
                {
                    i++;
                    continue;
                }
                // The pre-increment moves to the number line, and the next increment moves to the
                // first record of the dataset.
                string dataset = lines[++i].Trim();
                i++;
                while (i < lines.Length && lines[i].Trim() != "-1")
                {
                    if (dataset == "2411")
                    {
                        // A node takes two lines: the label is the first value of the first line,
                        // and the second line holds the coordinates.
                        int id = int.Parse(Split(lines[i])[0]);
                        // Fortran exponents are rewritten before parsing, so "1.5D+02" is read as
                        // "1.5E+02" = 150.
                        double[] coor = Split(lines[i + 1]).Select(value => double.Parse(value.Replace('D', 'E'), NumberStyles.Float,
                                                                                              CultureInfo.InvariantCulture)).ToArray();
                        // A repeated label replaces the earlier node rather than throwing.
                        nodes[id] = new FeNode(id, coor);
                        i += 2;
                    }
                    else if (dataset == "2412")
                    {
                        // Field 0 of the record line is the element label, field 1 the FE
                        // descriptor and field 5 the node count.
                        int[] record = Split(lines[i++]).Select(int.Parse).ToArray();
                        int feId = record[1];
                        int numOfNodes = record[5];
                        // A beam has a line of its orientation first
                        if (feId == 11 || feId == 21 || feId == 22 || feId == 24) i++;
                        List<int> nodeIds = new List<int>();
                        while (nodeIds.Count < numOfNodes) nodeIds.AddRange(Split(lines[i++]).Select(int.Parse));
                        FeElement element = CreateElement(record[0], feId, nodeIds.ToArray(), nodes);
                        // Descriptors without a case in CreateElement give null and are left out
                        // of the mesh.
                        if (element != null) elements[element.Id] = element;
                    }
                    else i++;
                }
                // Steps past the closing "-1" so the outer loop does not read it as the start of a
                // new dataset.
                i++;
            }
            return new FeMesh(nodes, elements, representation, Path.GetFileNameWithoutExtension(fileName));
        }
        private static FeElement CreateElement(int id, int feId, int[] nodeIds, Dictionary<int, FeNode> nodes)
        {
            switch (feId)
            {
                case 11:
                case 21: return new LinearBeamElement(id, nodeIds);
                case 22:
                // The middle node comes second in the file, so the ids are rearranged as end, end,
                // middle.
                case 24: return new ParabolicBeamElement(id, new[] { nodeIds[0], nodeIds[2], nodeIds[1] });
                case 41:
                case 91: return new LinearTriangleElement(id, nodeIds);
                case 42:
                case 92: return new ParabolicTriangleElement(id, Reorder(nodeIds, _triangle6));
                case 44:
                case 94: return new LinearQuadrilateralElement(id, nodeIds);
                case 45:
                case 95: return new ParabolicQuadrilateralElement(id, Reorder(nodeIds, _quadrilateral8));
                // The linear tetrahedron is passed through OrientTetra, which swaps two corners if
                // needed so the fourth lies on the positive side of the first three.
                case 111: return new LinearTetraElement(id, VolFileReader.OrientTetra(nodeIds, nodes));
                case 118: return new ParabolicTetraElement(id, Reorder(nodeIds, _tetra10));
                case 112: return new LinearWedgeElement(id, nodeIds);
                case 113: return new ParabolicWedgeElement(id, Reorder(nodeIds, _wedge15));
                case 115: return new LinearHexaElement(id, nodeIds);
                case 116: return new ParabolicHexaElement(id, Reorder(nodeIds, _hexa20));
                default: return null;
            }
        }
        /// <summary>
        /// Scatters instead of gathering: file entry i goes to slot positions[i]. With _triangle6,
        /// the file's second entry (the first midside node) lands in slot 3.
        /// </summary>
        private static int[] Reorder(int[] nodeIds, int[] positions)
        {
            int[] reordered = new int[nodeIds.Length];
            for (int i = 0; i < nodeIds.Length; i++) reordered[positions[i]] = nodeIds[i];
            return reordered;
        }
        private static string[] Split(string line)
        {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        #endregion
    }
}

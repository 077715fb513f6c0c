/*
 * Reads a Medit/Mmg .mesh file into an FeMesh by turning the whole file into one stream of tokens
 * and walking it keyword by keyword. Each block is a keyword, an entry count and then that many
 * fixed-length entries, with the length set by GetNumOfValues. Vertices become nodes and the
 * supported cell blocks become linear elements; other blocks are read and dropped. Tetrahedra and
 * prisms are reoriented through VolFileReader using the nodes already read, so their blocks must
 * follow Vertices.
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
    /// Reads a Medit/Mmg .mesh file: the Vertices, and the Triangles, Quadrilaterals, Tetrahedra, Prisms and Hexahedra with
    /// their reference number last.
    /// </summary>
    public static class MmgFileReader
    {
        #region Methods

        public static FeMesh Read(string fileName, MeshRepresentation representation)
        {
            // Text after '#' is dropped before splitting, and line breaks are just separators, so
            // an entry may span lines.
            string[] tokens = File.ReadAllLines(fileName)
                                  .Select(line => line.Split('#')[0])
                                  .SelectMany(line => line.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                                  .ToArray();
            Dictionary<int, FeNode> nodes = new Dictionary<int, FeNode>();
            Dictionary<int, FeElement> elements = new Dictionary<int, FeElement>();
            int position = 0;
            while (position < tokens.Length)
            {
                string keyword = tokens[position++];
                if (keyword == "End") break;
                if (keyword == "MeshVersionFormatted" || keyword == "Dimension")
                {
                    // Skips the single value of these header keywords, e.g. the 3 in "Dimension
                    // 3".
                    position++;
                    continue;
                }
                // When no count follows, the position is not advanced, so that next token is read
                // as the next keyword.
                if (!int.TryParse(tokens[position], out int count)) continue;
                position++;
                int numOfValues = GetNumOfValues(keyword);
                for (int i = 0; i < count; i++)
                {
                    string[] values = tokens.Skip(position).Take(numOfValues).ToArray();
                    position += numOfValues;
                    if (keyword == "Vertices")
                    {
                        // Ids run from 1 in file order, matching the 1-based vertex indices that
                        // element entries refer to; only x, y and z are kept.
                        int nodeId = nodes.Count + 1;
                        nodes.Add(nodeId, new FeNode(nodeId, double.Parse(values[0], CultureInfo.InvariantCulture),
                                                     double.Parse(values[1], CultureInfo.InvariantCulture),
                                                     double.Parse(values[2], CultureInfo.InvariantCulture)));
                        continue;
                    }
                    // The last value of an entry is its reference number, so "1 2 3 4 7" in
                    // Tetrahedra gives nodes 1 2 3 4.
                    int[] nodeIds = values.Take(numOfValues - 1).Select(value => int.Parse(value, CultureInfo.InvariantCulture)).ToArray();
                    int id = elements.Count + 1;
                    FeElement element = keyword == "Triangles" ? new LinearTriangleElement(id, nodeIds) :
                                        keyword == "Quadrilaterals" ? new LinearQuadrilateralElement(id, nodeIds) :
                                        keyword == "Tetrahedra" ? new LinearTetraElement(id, VolFileReader.OrientTetra(nodeIds, nodes)) :
                                        keyword == "Prisms" ? new LinearWedgeElement(id, VolFileReader.OrientWedge(nodeIds, nodes)) :
                                        keyword == "Hexahedra" ? new LinearHexaElement(id, nodeIds) :
                                        (FeElement)null;
                    // Edges, corners and other dropped blocks add nothing, so element ids stay
                    // consecutive.
                    if (element != null) elements.Add(id, element);
                }
            }
            return new FeMesh(nodes, elements, representation, Path.GetFileNameWithoutExtension(fileName));
        }
        private static int GetNumOfValues(string keyword)
        {
            // Counts include the reference number; an unknown keyword with a count throws and ends
            // the read.
            switch (keyword)
            {
                case "Vertices": return 4;
                case "Edges": return 3;
                case "Triangles": return 4;
                case "Quadrilaterals": return 5;
                case "Tetrahedra": return 5;
                case "Prisms": return 7;
                case "Hexahedra": return 9;
                case "Corners":
                case "RequiredVertices":
                case "RequiredEdges":
                case "RequiredTriangles": return 1;
                case "Ridges": return 1;
                default: throw new CaeGlobals.CaeException("The .mesh keyword " + keyword + " is not supported.");
            }
        }

        #endregion
    }
}

/*
 * Builds a structured box of linear hexahedra into the caller's node and element dictionaries.
 * Nodes lie on a regular grid between min and min + size. NodeId gives the numbering used for both
 * the node keys and the element connectivity. Elements are numbered consecutively from
 * firstElementId, with i running fastest.
 */
using CaeMesh;
using System.Collections.Generic;

namespace CaeMesh.Tests
{
    // Small meshes the tests build themselves.
    internal static class TestMeshes
    {
        // A box of nx * ny * nz linear hexahedra, its nodes and elements numbered from the given ids.
        public static void AddHexaBox(Dictionary<int, FeNode> nodes, Dictionary<int, FeElement> elements,
                                      double[] min, double[] size, int nx, int ny, int nz, int firstNodeId, int firstElementId)
        {
            // x runs fastest, then y, then z: with nx = ny = nz = 1 and firstNodeId 1, node
            // (1,1,1) gets 1 + (1*2 + 1)*2 + 1 = 8.
            int NodeId(int i, int j, int k) => firstNodeId + (k * (ny + 1) + j) * (nx + 1) + i;
            // Dictionary.Add throws if an id already exists, so a second box needs ids that do not
            // overlap.
            for (int k = 0; k <= nz; k++)
                for (int j = 0; j <= ny; j++)
                    for (int i = 0; i <= nx; i++)
                        nodes.Add(NodeId(i, j, k), new FeNode(NodeId(i, j, k), min[0] + size[0] * i / nx,
                                                              min[1] + size[1] * j / ny, min[2] + size[2] * k / nz));
            int elementId = firstElementId;
            for (int k = 0; k < nz; k++)
                for (int j = 0; j < ny; j++)
                    for (int i = 0; i < nx; i++)
                    {
                        // Bottom face counterclockwise seen from +z, then the top face in the same
                        // order.
                        elements.Add(elementId, new LinearHexaElement(elementId, new[]
                        {
                            NodeId(i, j, k), NodeId(i + 1, j, k), NodeId(i + 1, j + 1, k), NodeId(i, j + 1, k),
                            NodeId(i, j, k + 1), NodeId(i + 1, j, k + 1), NodeId(i + 1, j + 1, k + 1), NodeId(i, j + 1, k + 1)
                        }));
                        elementId++;
                    }
        }
    }
}

using CaeGlobals;
using GmshCommon;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// Meshes a three-sided surface with three blocks of quads.
    ///
    /// The nodes on its sides are taken from Gmsh and kept, and the rest of the surface is meshed
    /// with a grid on the three-block mapping.
    /// </summary>
    public static class GmshThreeBlockMesher
    {
        #region Methods

        /// <summary>Meshes the surface of an already generated face with quads.</summary>
        public static void Mesh(TransfiniteFace face, bool quads = true)
            => Mesh(face, quads, out _);

        /// <summary>Meshes the surface of an already generated face with quads.</summary>
        /// <param name="face">The generated transfinite face description.</param>
        /// <param name="quads">Writes quads instead of two triangles per grid cell.</param>
        /// <param name="grid">The grid that was written.</param>
        /// <returns>The nodes of the grid, boundary first and in the order the grid is built in.</returns>
        public static nint[] Mesh(TransfiniteFace face, bool quads, out ThreeBlockGrid grid)
        {
            int surfaceId = face.FaceId;

            // Get the nodes on the sides and hand them to the grid.
            var sideTags = new List<nint>[3];
            var sideXyz = new List<double[]>[3];

            // Side i runs from corner i to corner i+1, with the last side wrapping back to corner
            // 0, so the three sides close into a loop.
            for(int i=0;i<3;i++)
            {
                GetSideNodes(surfaceId, face.CornerNodeIds[i], face.CornerNodeIds[(i + 1) % 3],
                    face.SideEdgeIds[i], out sideTags[i], out sideXyz[i]);
            }

            // Each side list holds both of its corners, so its element count is its node count
            // minus one; a side with 5 nodes has 4 elements.
            var sideCounts = sideTags.Select(tags => tags.Count - 1).ToArray();
            if(!TransfiniteSideTriple.AreCountsValid(sideCounts))
            {
                throw new CaeException("The sides of Surface " + surfaceId + " carry " +
                    string.Join(", ", sideCounts) + " elements, which three blocks of quads cannot fill.");
            }

            var sideUv = new double[3][][];

            for(int i=0;i<3;i++)
            {
                sideUv[i] = GetParametricCoordinates(surfaceId, sideXyz[i]);
            }

            // Map on the surface's own parametrization.
            grid = ThreeBlockMapping.Map(sideUv, sideXyz.Select(xyz => xyz.ToArray()).ToArray(),
                uv =>
                {
                    GmshCommon.Gmsh.Model.GetValue(2, surfaceId, uv, out var xyz);
                    return xyz;
                });

            // Inverted quads in the grid stop the mesh from being written.
            if(grid.NumberOfFoldedQuads>0)
            {
                throw new CaeException("The three blocks of quads on Surface " + surfaceId + " fold: " +
                    grid.NumberOfFoldedQuads + " of its " + grid.Quads.Length + " quads are inverted.");
            }

            // The nodes, boundary first.
            var nodeTags = new nint[grid.NumberOfBoundaryNodes + grid.InnerUv.Length];

            for(int i=0;i<3;i++)
            {
                // The last node of each side is the first corner of the next side, so it is
                // skipped here to avoid writing each corner twice.
                for(int j=0;j<sideCounts[i];j++)
                {
                    nodeTags[grid.GetBoundaryNodeId(i, j)] = sideTags[i][j];
                }
            }

            Gmsh.Model.Mesh.GetMaxNodeTag(out var maxNodeTag);
            var nextNodeTag = maxNodeTag.ToInt64();

            var innerTags = new nint[grid.InnerUv.Length];

            for(int i=0;i<innerTags.Length;i++)
            {
                // The pre-increment makes the first new tag one above the current maximum, so the
                // new tags never collide with existing ones.
                innerTags[i] = (nint)(++nextNodeTag);
                // Inner nodes follow the boundary nodes, matching the grid's own node numbering.
                nodeTags[grid.NumberOfBoundaryNodes + i] = innerTags[i];
            }

            // Counter-clockwise in the plane of the parametrization, which in general is not xy.
            var flip = Math.Sign(GetSignedArea(sideUv.SelectMany(
                (uv, side) => uv.Take(sideCounts[side])).ToArray())) != GetGmshOrientation(surfaceId);

            // When the grid's winding in uv differs from that of the existing Gmsh mesh, reversing
            // the corners as 3, 2, 1, 0 makes the new quads match it.
            var gmshNodes = new nint[4*grid.Quads.Length];

            for(int i=0;i<grid.Quads.Length;i++)
            {
                for(int j=0;j<4;j++)
                {
                    gmshNodes[4*i + j] = nodeTags[grid.Quads[i][flip ? 3 - j : j]];
                }
            }

            // The orientation above is read from the surface's current mesh, so it has to be taken
            // before this clears it.
            Gmsh.Model.Mesh.Clear(new[] { new Tuple<int, int>(2, surfaceId) });
            Gmsh.Model.Mesh.AddNodes(2, surfaceId, innerTags, grid.InnerXyz.SelectMany(xyz => xyz).ToArray(),
                grid.InnerUv.SelectMany(uv => uv).ToArray());

            Gmsh.Model.Mesh.GetMaxElementTag(out var maxElementTag);
            var nextElementTag = maxElementTag.ToInt64();

            // Two triangles for every quad if the faces are to be written as triangles.
            var elementType = quads ? 3 : 2;
            // Gmsh element type 3 is the 4-node quad and type 2 is the 3-node triangle.
            var elementNodes = gmshNodes;

            if(!quads)
            {
                elementNodes = new nint[6*grid.Quads.Length];

                for(int i=0;i<grid.Quads.Length;i++)
                {
                    // Splitting along the diagonal from corner 0 to corner 2 keeps both triangles
                    // wound like the quad.
                    var order = new[] { 0, 1, 2, 0, 2, 3 };

                    for(int j=0;j<6;j++)
                    {
                        elementNodes[6*i + j] = gmshNodes[4*i + order[j]];
                    }
                }
            }

            // For example, 10 quads give 40 nodes and 10 elements, or 60 nodes and 20 triangles.
            var elementTags = new nint[elementNodes.Length/(quads ? 4 : 3)];

            for(int i=0;i<elementTags.Length;i++)
            {
                elementTags[i] = (nint)(++nextElementTag);
            }

            Gmsh.Model.Mesh.AddElements(2, surfaceId, new[] { elementType },
                new[] { elementTags }, new[] { elementNodes });

            return nodeTags;
        }

        #endregion

        #region Help

        /// <summary>
        /// Gets the nodes on one side of a surface, from its first corner to its last, and their xyz coordinates.
        /// </summary>
        internal static void GetSideNodes(int surfaceId, int firstCornerId, int lastCornerId,
            int[] edgeIds, out List<nint> tags, out List<double[]> xyz)
        {
            tags = new List<nint>();
            xyz = new List<double[]>();

            var vertexId = firstCornerId;
            AddVertexNode(vertexId, tags, xyz);

            foreach(var edgeId in edgeIds)
            {
                GmshCommon.Gmsh.Model.GetAdjacencies(1, edgeId, out _, out var adjacentVertexIds);

                // An edge must have exactly two end vertices, one of them the current vertex, for
                // the side to chain through it.
                if(adjacentVertexIds.Length!=2 || !adjacentVertexIds.Contains(vertexId))
                {
                    throw new CaeException("The sides of Surface " + surfaceId + " do not run along Edge " + edgeId + ".");
                }

                Sweep.SweepQuadWildInput.GetCurveNodes(edgeId, out var edgeTags, out var edgeXyz);

                var order = Enumerable.Range(0, edgeTags.Length).ToArray();

                // The nodes of the edge run from its first adjacent vertex.
                if(adjacentVertexIds[0]!=vertexId)
                {
                    // The edge is walked backwards when it starts at the far vertex.
                    Array.Reverse(order);
                }

                foreach(var i in order)
                {
                    tags.Add(edgeTags[i]);
                    xyz.Add(new[] { edgeXyz[3*i], edgeXyz[3*i + 1], edgeXyz[3*i + 2] });
                }

                // Step to the edge's other end, which becomes the start of the next edge.
                vertexId = adjacentVertexIds[0]==vertexId ? adjacentVertexIds[1] : adjacentVertexIds[0];
                AddVertexNode(vertexId, tags, xyz);
            }

            // The chain of edges has to end exactly at the side's second corner.
            if(vertexId!=lastCornerId)
            {
                throw new CaeException("The sides of Surface " + surfaceId + " do not end at its corners.");
            }
        }

        private static void AddVertexNode(int vertexId, List<nint> tags, List<double[]> xyz)
        {
            GmshCommon.Gmsh.Model.Mesh.GetNodes(out var tgs, out var coords, 0, vertexId, false, false);

            tags.Add(tgs[0]);
            xyz.Add(new[] { coords[0], coords[1], coords[2] });
        }

        /// <summary>Gets the parametric coordinates on a surface of points lying on it.</summary>
        private static double[][] GetParametricCoordinates(int surfaceId, List<double[]> xyz)
        {
            GmshCommon.Gmsh.Model.GetParametrization(2, surfaceId, xyz.SelectMany(point => point).ToArray(), out var uv);

            // Each point has to get exactly one uv pair, or the side cannot be mapped.
            if(uv.Length!=2*xyz.Count)
            {
                throw new CaeException("The nodes on the sides of Surface " + surfaceId + " could not be placed on it.");
            }

            return Enumerable.Range(0, xyz.Count).Select(i => new[] { uv[2*i], uv[2*i + 1] }).ToArray();
        }

        /// <summary>The signed area of a polygon in a plane.</summary>
        private static double GetSignedArea(double[][] polygon)
        {
            double area = 0;

            for(int i=0;i<polygon.Length;i++)
            {
                var one = polygon[i];
                var other = polygon[(i + 1) % polygon.Length];

                // Shoelace term. The unit square taken counter-clockwise gives 1, and taken
                // clockwise gives -1.
                area += one[0]*other[1] - other[0]*one[1];
            }

            return 0.5*area;
        }

        /// <summary>
        /// The orientation of the generated surface mesh relative to the plane of its parametrization:
        /// 1 for counter-clockwise and -1 for clockwise.
        /// </summary>
        private static int GetGmshOrientation(int surfaceId)
        {
            Gmsh.Model.Mesh.GetNodes(out var tags, out var xyz, 2, surfaceId, true, false);

            var lookup = new Dictionary<nint, int>();

            for(int i=0;i<tags.Length;i++)
            {
                lookup[tags[i]] = i;
            }

            Gmsh.Model.GetParametrization(2, surfaceId, xyz, out var uv);

            if(uv.Length!=2*tags.Length)
            {
                // Without a uv pair for every node, counter-clockwise is assumed.
                return 1;
            }

            Gmsh.Model.Mesh.GetElements(out var types, out var elementTags, out var nodes, 2, surfaceId);

            double area = 0;

            for(int i=0;i<types.Length;i++)
            {
                // Only 3-node triangles and 4-node quads count toward the area; other element
                // types are skipped.
                var nodesPerElement = types[i]==2 ? 3 : types[i]==3 ? 4 : 0;

                if(nodesPerElement==0)
                {
                    continue;
                }

                for(int j=0;j<elementTags[i].Length;j++)
                {
                    var polygon = new double[nodesPerElement][];

                    for(int k=0;k<nodesPerElement;k++)
                    {
                        var index = lookup[nodes[i][j*nodesPerElement + k]];
                        polygon[k] = new[] { uv[2*index], uv[2*index + 1] };
                    }

                    area += GetSignedArea(polygon);
                }
            }

            // A total area of exactly zero counts as counter-clockwise.
            return area<0 ? -1 : 1;
        }

        #endregion
    }
}

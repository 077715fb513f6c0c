using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeMesh.Sweep;
using GmshCommon;

namespace PrePoMax
{
    // The sweep block detection of a part selected as a whole, in the gmsh session of the sweep: the cells are the gmsh
    // volumes. Each cell gets its candidates: each of its surfaces, and each connected group of its surfaces that lie in
    // one plane, is a source; the target is the surfaces of the cell that share no edge with the source and the walls are
    // the rest. A candidate is valid when every wall runs from the source to the target: its source edges and its target
    // edges are each one connected piece and it has direction edges, and its target is one piece that no edge off the walls
    // splits. The score of a candidate is 1 when its source lies in one plane and its target in one plane, plus 1 when all
    // the direction edges of its walls are lines.
    // lp_solve picks one candidate or none for each cell, so that the candidates of the cells that share a surface do not
    // conflict, for the most cells, then the most continuing pairs, then the highest scores
    internal static class GmshSweepBlockDetector
    {
        // Methods                                                                                                                  
        // The blocks of the chosen candidates, each after the block whose target is its source, as the sweep of that
        // block meshes the surface; the volumes given no candidate are the unswept ones
        public static SweepBlocks Detect(Dictionary<int, int[]> surfaceIdEdgeIds, out int[] unsweptVolumeIds)
        {
            Gmsh.Model.GetEntities(out Tuple<int, int>[] volumeDimTags, 3);
            int[] volumeIds = volumeDimTags.Select(dimTag => dimTag.Item2).ToArray();
            unsweptVolumeIds = new int[0];
            if (volumeIds.Length == 0) return null;
            Gmsh.Model.GetBoundingBox(-1, -1, out double xMin, out double yMin, out double zMin, out double xMax, out double yMax,
                                      out double zMax);
            double tolerance = 1e-6 * Math.Max(xMax - xMin, Math.Max(yMax - yMin, zMax - zMin));
            int[][] faceEdgeIds = new int[surfaceIdEdgeIds.Keys.Max() + 1][];
            foreach (var entry in surfaceIdEdgeIds) faceEdgeIds[entry.Key] = entry.Value;
            //
            List<SweepCellCandidate>[] cellCandidates = volumeIds.Select(volumeId => GetCandidates(volumeId, surfaceIdEdgeIds,
                                                                                                   faceEdgeIds, tolerance))
                                                                 .ToArray();
            SweepDirectionProblem problem = new SweepDirectionProblem(cellCandidates.Select(candidates => candidates.Select(c => c.Score)
                                                                                                                    .ToArray())
                                                                                    .ToArray());
            // The cells that share a surface: the last choice of a cell is none, swept by neither
            foreach (int surfaceId in surfaceIdEdgeIds.Keys)
            {
                Gmsh.Model.GetAdjacencies(2, surfaceId, out int[] adjacentVolumeIds, out _);
                if (adjacentVolumeIds.Length != 2) continue;
                int cellA = Array.IndexOf(volumeIds, adjacentVolumeIds[0]);
                int cellB = Array.IndexOf(volumeIds, adjacentVolumeIds[1]);
                int numA = cellCandidates[cellA].Count + 1;
                int numB = cellCandidates[cellB].Count + 1;
                bool[,] compatible = new bool[numA, numB];
                bool[,] continuing = new bool[numA, numB];
                for (int a = 0; a < numA; a++)
                    for (int b = 0; b < numB; b++)
                    {
                        SweepCellCandidate candidateA = a < numA - 1 ? cellCandidates[cellA][a] : null;
                        SweepCellCandidate candidateB = b < numB - 1 ? cellCandidates[cellB][b] : null;
                        compatible[a, b] = SweepCellCandidate.GetConflict(candidateA, surfaceId, candidateB, surfaceId, tolerance,
                                                                          out _) == SweepCellConflictEnum.None;
                        continuing[a, b] = SweepCellCandidate.Continue(candidateA, surfaceId, candidateB, surfaceId, tolerance);
                    }
                problem.AddSurface(cellA, cellB, compatible, continuing);
            }
            int[] choices = problem.Solve();
            if (choices == null) throw new CaeException("lp_solve found no choice of the sweep directions of the cells.");
            //
            List<SweepCellCandidate> chosen = Enumerable.Range(0, volumeIds.Length).Where(i => choices[i] >= 0)
                                                        .Select(i => cellCandidates[i][choices[i]]).ToList();
            unsweptVolumeIds = Enumerable.Range(0, volumeIds.Length).Where(i => choices[i] < 0).Select(i => volumeIds[i]).ToArray();
            List<SweepCellCandidate> ordered = new List<SweepCellCandidate>();
            while (chosen.Count > 0)
            {
                SweepCellCandidate next = chosen.FirstOrDefault(candidate => !chosen.Any(other => other != candidate &&
                                                                            other.TargetSurfaceIds.Overlaps(candidate.SourceSurfaceIds)))
                                          ?? chosen[0];
                ordered.Add(next);
                chosen.Remove(next);
            }
            return ordered.Count > 0 ? SweepBlocks.Merge(ordered.Select(candidate => candidate.Blocks)) : null;
        }
        // The valid candidates of the cell
        private static List<SweepCellCandidate> GetCandidates(int volumeId, Dictionary<int, int[]> surfaceIdEdgeIds,
                                                              int[][] faceEdgeIds, double tolerance)
        {
            int[] surfaceIds = GetBoundaryIds(3, volumeId);
            Dictionary<int, double[][]> planeIdPointNormal = surfaceIds.Where(id => GetEntityType(2, id) == "Plane")
                                                                       .ToDictionary(id => id, id => GetPointAndNormal(id));
            Func<int[], bool> inOnePlane = ids => ids.All(id => planeIdPointNormal.ContainsKey(id) &&
                                                                InOnePlane(planeIdPointNormal[ids[0]], planeIdPointNormal[id],
                                                                           tolerance));
            List<SweepCellCandidate> candidates = new List<SweepCellCandidate>();
            foreach (int[] sourceIds in surfaceIds.Select(id => new[] { id }).Concat(GetPlaneGroups(planeIdPointNormal, surfaceIdEdgeIds,
                                                                                                    tolerance)))
            {
                HashSet<int> sourceEdgeIds = new HashSet<int>(sourceIds.SelectMany(id => surfaceIdEdgeIds[id]));
                int[] targetIds = surfaceIds.Where(id => !sourceIds.Contains(id) && !surfaceIdEdgeIds[id].Any(sourceEdgeIds.Contains))
                                            .ToArray();
                int[] wallIds = surfaceIds.Where(id => !sourceIds.Contains(id) && !targetIds.Contains(id)).ToArray();
                if (targetIds.Length == 0 || wallIds.Length == 0) continue;
                List<SweepWall> walls = SweepWallTopology.Classify(sourceIds, wallIds, targetIds, surfaceIdEdgeIds);
                if (!walls.All(wall => IsConnected(wall.SourceEdgeIds) && IsConnected(wall.TargetEdgeIds) &&
                                       wall.DirectionEdgeIds.Length > 0)) continue;
                //
                int[] directionEdgeIds = walls.SelectMany(wall => wall.DirectionEdgeIds).Distinct().ToArray();
                double score = (inOnePlane(sourceIds) && inOnePlane(targetIds) ? 1 : 0) +
                               (directionEdgeIds.All(id => GetEntityType(1, id) == "Line") ? 1 : 0);
                // The sides of each wall by the centres of their edges: the source side, the target side and the direction
                // edges
                Dictionary<int, double[][][]> wallIdSideCentroids =
                    walls.ToDictionary(wall => wall.SurfaceId,
                                       wall => new[] { wall.SourceEdgeIds, wall.TargetEdgeIds, wall.DirectionEdgeIds }
                                               .Select(edgeIds => edgeIds.Select(GetEdgeCentre).ToArray()).ToArray());
                HashSet<int> wallEdgeIds = new HashSet<int>(wallIds.SelectMany(id => surfaceIdEdgeIds[id]));
                SweepBlocks blocks = new SweepBlocks(new[] { sourceIds }, new[] { wallIds }, new[] { targetIds }, new int[1][][],
                                                     new double[1][], new double[1][]);
                SweepCellCandidate candidate = new SweepCellCandidate(volumeId, sourceIds, wallIds, targetIds, false, wallEdgeIds,
                                                                      faceEdgeIds, wallIdSideCentroids, blocks, score);
                // A target in pieces or split by an edge off the walls, as a blind hole leaves it, is not one extrusion of
                // the source: the cell would have to be split there first
                if (!IsConnected(targetIds, 2) || targetIds.Any(id => candidate.GetEdgeSplittingTarget(id) >= 0)) continue;
                candidates.Add(candidate);
            }
            return candidates;
        }
        // The connected groups of more than one plane surface that lie in one plane
        private static List<int[]> GetPlaneGroups(Dictionary<int, double[][]> planeIdPointNormal, Dictionary<int, int[]> surfaceIdEdgeIds,
                                                  double tolerance)
        {
            List<int[]> groups = new List<int[]>();
            HashSet<int> remainingIds = new HashSet<int>(planeIdPointNormal.Keys);
            while (remainingIds.Count > 0)
            {
                List<int> group = new List<int>() { remainingIds.First() };
                remainingIds.Remove(group[0]);
                for (int i = 0; i < group.Count; i++)
                    foreach (int id in remainingIds.Where(id => surfaceIdEdgeIds[id].Any(surfaceIdEdgeIds[group[i]].Contains) &&
                                                                InOnePlane(planeIdPointNormal[group[i]], planeIdPointNormal[id],
                                                                           tolerance)).ToArray())
                    {
                        group.Add(id);
                        remainingIds.Remove(id);
                    }
                if (group.Count > 1) groups.Add(group.ToArray());
            }
            return groups;
        }
        // True for two planes, each by a point and its normal, that are one
        private static bool InOnePlane(double[][] pointNormalA, double[][] pointNormalB, double tolerance)
        {
            double[] p = pointNormalA[0];
            double[] n = pointNormalA[1];
            double[] q = pointNormalB[0];
            double[] m = pointNormalB[1];
            return Math.Abs(Math.Abs(n[0] * m[0] + n[1] * m[1] + n[2] * m[2]) - 1) < 1e-6 &&
                   Math.Abs(n[0] * (q[0] - p[0]) + n[1] * (q[1] - p[1]) + n[2] * (q[2] - p[2])) < tolerance;
        }
        // True for edges joined by their vertices, or surfaces by their edges, into one piece; false for none
        private static bool IsConnected(int[] edgeIds, int dim = 1)
        {
            if (edgeIds.Length == 0) return false;
            List<int> connectedIds = new List<int>() { edgeIds[0] };
            HashSet<int> vertexIds = new HashSet<int>(GetBoundaryIds(dim, edgeIds[0]));
            for (bool added = true; added; )
            {
                added = false;
                foreach (int edgeId in edgeIds.Where(id => !connectedIds.Contains(id) && GetBoundaryIds(dim, id).Any(vertexIds.Contains))
                                              .ToArray())
                {
                    connectedIds.Add(edgeId);
                    vertexIds.UnionWith(GetBoundaryIds(dim, edgeId));
                    added = true;
                }
            }
            return connectedIds.Count == edgeIds.Length;
        }
        // A point of the surface and its normal there, at the middle of its parametrization
        private static double[][] GetPointAndNormal(int surfaceId)
        {
            Gmsh.Model.GetParametrizationBounds(2, surfaceId, out double[] min, out double[] max);
            double[] uv = new[] { (min[0] + max[0]) / 2, (min[1] + max[1]) / 2 };
            Gmsh.Model.GetValue(2, surfaceId, uv, out double[] point);
            Gmsh.Model.GetNormal(surfaceId, uv, out double[] normal);
            return new[] { point, normal };
        }
        // The centre of the bounding box of the edge
        private static double[] GetEdgeCentre(int edgeId)
        {
            Gmsh.Model.GetBoundingBox(1, edgeId, out double xMin, out double yMin, out double zMin, out double xMax, out double yMax,
                                      out double zMax);
            return new[] { (xMin + xMax) / 2, (yMin + yMax) / 2, (zMin + zMax) / 2 };
        }
        private static string GetEntityType(int dim, int tag)
        {
            Gmsh.Model.GetType(dim, tag, out string entityType);
            return entityType;
        }
        private static int[] GetBoundaryIds(int dim, int tag)
        {
            Gmsh.Model.GetAdjacencies(dim, tag, out _, out int[] ids);
            return ids.Select(Math.Abs).Distinct().ToArray();
        }
    }
}

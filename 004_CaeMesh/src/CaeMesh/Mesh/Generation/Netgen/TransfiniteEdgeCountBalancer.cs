using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// Balances the element counts of the edges of the transfinite surfaces so that the sides of each
    /// surface agree. The counts are solved together as one integer problem.
    /// </summary>
    public static class TransfiniteEdgeCountBalancer
    {
        private const int _timeoutSeconds = 20;
        // Share of the natural count used as the lowest count of the free face edges
        private const double _freeFaceLowestShare = 0.8;
        /// <summary>
        /// Sets the size range in GetElementSizeCountRange. For example, 8 elements allow 7 to 10.
        /// </summary>
        private const double _elementSizeCountFactor = 1.25;
        /// <summary>
        /// Sized edges are drawn strongly to their size count, while the side equalities stay hard
        /// rows.
        /// </summary>
        private const double _elementSizeWeight = 1000.0;

        /// <summary>
        /// Changes the edge counts and returns the side pairs that could not be balanced.
        /// The edges in <paramref name="sizedEdgeIdCounts"/> are kept near the count that came from
        /// their element size.
        /// </summary>
        static public List<TransfiniteSidePair> Balance(Dictionary<int, int> edgeIdCount, Dictionary<int, int> naturalCounts, HashSet<int> pinnedEdgeIds,
                                                        List<TransfiniteSidePair> pairs, List<TransfiniteSideTriple> triples, out List<TransfiniteSideTriple> unbalancedTriples,
                                                        HashSet<int> freeFaceEdgeIds = null, Dictionary<int, int> sizedEdgeIdCounts = null, Dictionary<int, int> maxSizeCounts = null)
        {
            // The counts with a lowest count on the free face edges go first, the counts without
            // it are the fallback.
            if (freeFaceEdgeIds != null)
            {
                // With a natural count of 7 the lowest count is ceil(5.6) = 6. The 1e-9 keeps an
                // exact product from being lifted by rounding error.
                Dictionary<int, int> floorCount = new Dictionary<int, int>();
                foreach (var edgeId in edgeIdCount.Keys)
                {
                    if (freeFaceEdgeIds.Contains(edgeId) && !pinnedEdgeIds.Contains(edgeId) && naturalCounts.TryGetValue(edgeId, out int naturalCount))
                        floorCount[edgeId] = (int)Math.Ceiling(_freeFaceLowestShare * naturalCount - 1e-9);
                }
                if (floorCount.Count > 0)
                {
                    Dictionary<int, int> balancedCounts = new Dictionary<int, int>(edgeIdCount);
                    // The attempt runs on a copy and is taken only when every pair and triple
                    // balances. Otherwise edgeIdCount is untouched and the fallback without lowest
                    // counts runs.
                    if (BalanceBySolve(balancedCounts, naturalCounts, pinnedEdgeIds, floorCount, sizedEdgeIdCounts, maxSizeCounts, pairs, triples, out var floorUnbalanced, out unbalancedTriples) &&
                        floorUnbalanced.Count == 0 && unbalancedTriples.Count == 0)
                    {
                        foreach (var entry in balancedCounts)
                            edgeIdCount[entry.Key] = entry.Value;
                        return floorUnbalanced;
                    }
                }
            }
            // The fallback throws only when the solver gives no counts at all. Unbalanced pairs
            // are returned to the caller.
            if (!BalanceBySolve(edgeIdCount, naturalCounts, pinnedEdgeIds, new Dictionary<int, int>(), sizedEdgeIdCounts, maxSizeCounts, pairs, triples, out var unbalanced, out unbalancedTriples))
                throw new CaeException("lp_solve found no element counts for the structured faces.");
            return unbalanced;
        }

        /// <summary>
        /// Balances the counts of the edges by the integer solver. The pinned edges keep their counts,
        /// the edges in <paramref name="edgeIdLowestCount"/> get a lowest count and those in
        /// <paramref name="sizedEdgeIdCounts"/> are kept in the range of their size count.
        /// </summary>
        static private bool BalanceBySolve(Dictionary<int, int> edgeIdCount, Dictionary<int, int> naturalCounts, HashSet<int> pinnedEdgeIds,
                                           Dictionary<int, int> edgeIdLowestCount, Dictionary<int, int> sizedEdgeIdCounts, Dictionary<int, int> maxSizeCounts,
                                           List<TransfiniteSidePair> pairs, List<TransfiniteSideTriple> triples, out List<TransfiniteSidePair> unbalanced,
                                           out List<TransfiniteSideTriple> unbalancedTriples)
        {
            unbalanced = null;
            unbalancedTriples = null;
            // The target count of an edge is its natural count, else its current count, else 1.
            IntervalProblem problem = new IntervalProblem(edgeId => naturalCounts.TryGetValue(edgeId, out int n) ? n : edgeIdCount.TryGetValue(edgeId, out n) ? n : 1);
            foreach (var edgeId in edgeIdCount.Keys)
            {
                if (pinnedEdgeIds.Contains(edgeId))
                    problem.FixEdge(edgeId, edgeIdCount[edgeId]);
                else if (sizedEdgeIdCounts != null && sizedEdgeIdCounts.TryGetValue(edgeId, out int sizeCount))
                {
                    GetElementSizeCountRange(sizeCount, out int minCount, out int maxCount);
                    if (edgeIdLowestCount.TryGetValue(edgeId, out int lowestCount))
                        minCount = Math.Max(minCount, Math.Min(lowestCount, maxCount));
                    problem.SetMinimum(edgeId, minCount);
                    problem.SetMaximum(edgeId, maxCount);
                    // The count should also fit the element size, but the weld equalities are harder.
                    problem.SetWeight(edgeId, _elementSizeWeight);
                }
                else if (edgeIdLowestCount.TryGetValue(edgeId, out int lowestCount))
                    problem.SetMinimum(edgeId, lowestCount);
                else
                    problem.AddEdge(edgeId);
                // The size cap applies to every non-pinned edge, on top of any range set above.
                if (!pinnedEdgeIds.Contains(edgeId) && maxSizeCounts != null && maxSizeCounts.TryGetValue(edgeId, out int maxSizeCount))
                    problem.SetMaxSizeCount(edgeId, maxSizeCount);
            }
            foreach (var pair in pairs)
                problem.AddEqualSums("Surface " + pair.FaceId, IntervalRowTierEnum.Hard, pair.SideA, pair.SideB, pair.FaceId);
            foreach (var triple in triples)
                problem.AddThreeSided("Surface " + triple.FaceId, IntervalRowTierEnum.Hard, triple.Sides, triple.FaceId);
            var solution = problem.Solve(false, _timeoutSeconds, null);
            if (!solution.HasCounts)
            {
                if (solution.Status != 2)
                    return false;
                // Infeasible relations. The problem is worked out again, this time the relations
                // that cannot be kept are searched for.
                solution = problem.Solve(true, _timeoutSeconds, null);
                if (!solution.HasCounts)
                    return false;
            }
            foreach (var entry in solution.EdgeIdNumOfElements)
            {
                // The solution may hold edges that are not keys of edgeIdCount. Those are not
                // copied, and countOfEdge reads them from the solution.
                if (edgeIdCount.ContainsKey(entry.Key) && !pinnedEdgeIds.Contains(entry.Key))
                    edgeIdCount[entry.Key] = entry.Value;
            }
            Func<int, int> countOfEdge = edgeId => edgeIdCount.TryGetValue(edgeId, out int n) ? n : solution.EdgeIdNumOfElements[edgeId];
            unbalanced = new List<TransfiniteSidePair>();
            unbalancedTriples = new List<TransfiniteSideTriple>();
            // Row index to pair or triple mapping relies on Rows holding exactly one row per pair,
            // then one per triple, in the order added.
            for (int row = 0; row < problem.Rows.Count; row++)
            {
                if (!problem.Rows[row].IsSatisfied(countOfEdge))
                {
                    if (row < pairs.Count)
                        unbalanced.Add(pairs[row]);
                    else
                        unbalancedTriples.Add(triples[row - pairs.Count]);
                }
            }
            return true;
        }

        /// <summary>
        /// The range of counts an edge that is given a number of elements by its size can have.
        /// </summary>
        static public void GetElementSizeCountRange(int numOfElements, out int minCount, out int maxCount)
        {
            // For n = 8 the range is 7 to 10, and for n = 1 it is 1 to 2. For n of 2 or more, n -
            // 1 and n + 1 are always inside.
            minCount = Math.Max(1, Math.Min(numOfElements - 1, (int)Math.Ceiling(numOfElements / _elementSizeCountFactor - 1e-9)));
            maxCount = Math.Max(numOfElements + 1, (int)Math.Floor(numOfElements * _elementSizeCountFactor + 1e-9));
        }
    }
}

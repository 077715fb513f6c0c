/*
 * Builds small IntervalProblem models of element counts on edges and checks how lp_solve settles
 * them. Each model has a target count per edge, pinned edges, bounds and rows of several tiers.
 * Solve returns the status, the counts and the rows that the counts break. A plain solve keeps
 * every hard row, and a relaxed solve may break some of them and then names them. Targets come
 * from a dictionary, so any edge that a model uses needs an entry.
 */
using CaeMesh;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CaeMesh.Interval.Tests
{
    // The numbers of elements on the edges of structured faces settled by lp_solve, set up as
    // TransfiniteEdgeCountBalancer sets up its IntervalProblem: pinned edges fixed, the opposite sides
    // of four-sided faces and the sides of three-sided faces as hard rows.
    public class IntervalProblemTests
    {
        /// <summary>
        /// Time limit in seconds passed to each Solve call.
        /// </summary>
        private const int _timeoutSeconds = 20;

        [Fact]
        public void OppositeSidesOfTwoFacesGetEqualCountsAndThePinnedEdgeKeepsItsCount()
        {
            // Face 1: edges 1 | 3 and 2 | 4 opposite; face 2 shares edge 3: edges 3 | 6 and 5 | 7.
            var targets = new Dictionary<int, int> { { 1, 4 }, { 2, 5 }, { 3, 4 }, { 4, 5 }, { 5, 3 }, { 6, 8 }, { 7, 4 } };
            // The constructor takes a function that gives the target count for an edge id.
            IntervalProblem problem = new IntervalProblem(edgeId => targets[edgeId]);
            // Edge 1 is pinned at 6 against its target of 4; the hard rows carry the 6 to edge 3
            // and from there to edge 6, whose target of 8 gives way.
            problem.FixEdge(1, 6);
            problem.AddEqualSums("Surface 1", IntervalRowTierEnum.Hard, new[] { 1 }, new[] { 3 }, 1);
            problem.AddEqualSums("Surface 1", IntervalRowTierEnum.Hard, new[] { 2 }, new[] { 4 }, 1);
            problem.AddEqualSums("Surface 2", IntervalRowTierEnum.Hard, new[] { 3 }, new[] { 6 }, 2);
            problem.AddEqualSums("Surface 2", IntervalRowTierEnum.Hard, new[] { 5 }, new[] { 7 }, 2);
            //
            IntervalSolution solution = problem.Solve(false, _timeoutSeconds);
            //
            Assert.Equal("optimal", solution.StatusName);
            Assert.Empty(solution.ViolatedRows);
            var counts = solution.EdgeIdNumOfElements;
            Assert.Equal(6, counts[1]);
            Assert.Equal(6, counts[3]);
            Assert.Equal(6, counts[6]);
            // Edges 2 and 4 both have a target of 5, so their row holds without change.
            Assert.Equal(5, counts[2]);
            Assert.Equal(5, counts[4]);
            // 3 against 4: going down on edge 7 costs less than going up on edge 5.
            Assert.Equal(3, counts[5]);
            Assert.Equal(3, counts[7]);
        }

        [Fact]
        public void AThreeSidedFaceGetsAnEvenTotalWithEverySideLessThanHalfOfIt()
        {
            // Each side of the three-sided face is a single edge.
            var targets = new Dictionary<int, int> { { 1, 3 }, { 2, 4 }, { 3, 4 } };
            IntervalProblem problem = new IntervalProblem(edgeId => targets[edgeId]);
            problem.AddThreeSided("Surface 1", IntervalRowTierEnum.Hard, new[] { new[] { 1 }, new[] { 2 }, new[] { 3 } }, 1);
            //
            IntervalSolution solution = problem.Solve(false, _timeoutSeconds);
            //
            Assert.Equal("optimal", solution.StatusName);
            Assert.Empty(solution.ViolatedRows);
            var counts = solution.EdgeIdNumOfElements;
            // The total 11 is odd: the cheapest mend takes one element off one of the sides of 4.
            Assert.Equal(3, counts[1]);
            // With a total of 10 the sides are 3, 4 and 3, each below half of the total, which is
            // 5.
            Assert.Equal(7, counts[2] + counts[3]);
            Assert.Contains(3, new[] { counts[2], counts[3] });
        }

        [Fact]
        public void ConflictingPinnedEdgesAreInfeasibleAndTheRelaxedSolveNamesTheMissedRow()
        {
            var targets = new Dictionary<int, int> { { 1, 4 }, { 2, 5 }, { 3, 7 }, { 4, 5 } };
            IntervalProblem problem = new IntervalProblem(edgeId => targets[edgeId]);
            // Edges 1 and 3 are pinned at 4 and 7, but the first hard row asks them to be equal,
            // so no count satisfies every row.
            problem.FixEdge(1, 4);
            problem.FixEdge(3, 7);
            problem.AddEqualSums("Surface 1", IntervalRowTierEnum.Hard, new[] { 1 }, new[] { 3 }, 1);
            problem.AddEqualSums("Surface 1", IntervalRowTierEnum.Hard, new[] { 2 }, new[] { 4 }, 1);
            //
            IntervalSolution solution = problem.Solve(false, _timeoutSeconds);
            // An infeasible solve gives no counts at all.
            Assert.False(solution.HasCounts);
            Assert.Equal("infeasible", solution.StatusName);
            //
            IntervalSolution relaxed = problem.Solve(true, _timeoutSeconds);
            Assert.True(relaxed.HasCounts);
            Assert.Equal(4, relaxed.EdgeIdNumOfElements[1]);
            Assert.Equal(7, relaxed.EdgeIdNumOfElements[3]);
            Assert.Equal(5, relaxed.EdgeIdNumOfElements[2]);
            Assert.Equal(5, relaxed.EdgeIdNumOfElements[4]);
            // The violated rows are the same objects as those in problem.Rows, so a caller can
            // match them by reference.
            Assert.Same(problem.Rows[0], Assert.Single(relaxed.ViolatedRows));
        }

        [Fact]
        public void SofterRowsAndBoundsShapeTheCountsAndTheModelIsWrittenAsAnLpFile()
        {
            // An even loop (structured), a lowest sum (preferred) and the bounds of two edges.
            var targets = new Dictionary<int, int> { { 1, 3 }, { 2, 3 }, { 3, 3 }, { 4, 10 } };
            IntervalProblem problem = new IntervalProblem(edgeId => targets[edgeId]);
            problem.AddEvenSum("Loop 1", IntervalRowTierEnum.Structured, new[] { 1, 2, 3 });
            // The edge targets sum to 3 + 3 = 6, which falls below the lowest allowed sum of 7.
            problem.AddAtLeastSum("Edges 2 and 3", IntervalRowTierEnum.Preferred, new[] { 2, 3 }, 7);
            // The minimum lifts edge 1 from its target of 3 to 4, and the maximum lowers edge 4
            // from 10 to 8.
            problem.SetMinimum(1, 4);
            problem.SetMaximum(4, 8);
            // The LP file goes to the temporary directory and is written again by each run, with
            // the rows file beside it.
            string lpFileName = Path.Combine(Path.GetTempPath(), "IntervalProblemTests.lp");
            //
            IntervalSolution solution = problem.Solve(false, _timeoutSeconds, lpFileName);
            //
            Assert.Equal("optimal", solution.StatusName);
            Assert.Empty(solution.ViolatedRows);
            var counts = solution.EdgeIdNumOfElements;
            Assert.Equal(4, counts[1]);
            Assert.Equal(8, counts[4]);
            // At least 7 on edges 2 and 3, and an even loop with the 4 on edge 1.
            Assert.Equal(8, counts[2] + counts[3]);
            // The rows file states each row with its name, tier and the target counts, not the
            // solved ones.
            Assert.Contains("row1: Edges 2 and 3 [Preferred]: Edge 2=3 + Edge 3=3 = 6, at least 7",
                            File.ReadAllLines(lpFileName + ".rows.txt"));
            Assert.Contains("row1:", File.ReadAllText(lpFileName));
        }
    }
}

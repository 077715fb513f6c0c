/*
 * Compares the mesher's own edge-count solve with the interval LP built by IntervalProblem, but
 * only while an environment variable names an existing folder. Report takes the problem together
 * with either the settled counts or the refusal, and lists the rows the settled counts break. It
 * then solves the LP with a timeout and writes into that folder the LP file, a per-edge count
 * table, an appended report and a one-line tab-separated summary. When the LP yields no counts, a
 * relaxed solve shows which rows conflict. WriteTopology dumps chains, walls, cross-sections and
 * blocks into one file, and both methods swallow their own failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CaeGlobals;

namespace CaeMesh.Sweep
{
    /// <summary>
    /// A read-only comparison of the num-of-elements solve with the interval LP of IntervalProblem.
    /// 
    /// It only runs when the PMX_INTERVAL_SHADOW environment variable names a folder -
    /// and it never changes what the mesher does, only writes the two findings to files of that folder.
    /// </summary>
    public static class SweepIntervalShadow
    {
        const string _environmentVariable = "PMX_INTERVAL_SHADOW";
        /// <summary>
        /// Seconds allowed for each LP solve, the plain one and the relaxed one alike.
        /// </summary>
        const int _timeoutSeconds = 20;
        /// <summary>
        /// Caps how many rows or differing edges each list in the report prints; a longer list ends
        /// with a line of dots.
        /// </summary>
        const int _maxListed = 40;

        /// <summary>
        /// Static counter shared by all calls. It numbers the reports and their files and keeps
        /// counting for the life of the process.
        /// </summary>
        static int _numOfReports = 0;

        public static string Folder
        {
            // Read again on every access, so setting or clearing the variable takes effect on the
            // next call.
            get { return Environment.GetEnvironmentVariable(_environmentVariable); }
        }

        public static bool Enabled
        {
            // A missing or empty value and a folder that does not exist both turn the comparison
            // off.
            get { return !string.IsNullOrEmpty(Folder) && Directory.Exists(Folder); }
        }

        /// <summary>
        /// Compares the settled counts with an interval LP over the same edges.
        /// 
        /// settledEdgeIdNumOfElements - the counts the solve determined, so nothing is solved twice,
        ///                              and may therefore be null when the solve refused.
        /// refusal - the reason the solve itself refused, and null when it settled.
        /// </summary>
        public static void Report(IntervalProblem problem, Dictionary<int, int> settledEdgeIdNumOfElements,
                                  string refusal, Func<string, string> nameEntities)
        {
            if (problem == null || !Enabled)
                return;

            // The number is taken before anything can fail, so even a failed comparison gets its
            // own numbered line in the summary.
            int reportId = ++_numOfReports;
            StringBuilder report = new StringBuilder();
            string summary;

            try
            {
                // Falls back on the edge's target whenever no settled count exists, either because
                // the dictionary is null after a refusal or because the edge is not in it; for
                // example, an edge with target 8 and no settled entry reads as 8.
                Func<int, int> getSettled = (edgeId) => settledEdgeIdNumOfElements != null &&
                                                        settledEdgeIdNumOfElements.TryGetValue(edgeId, out int settled) ?
                                                        settled : problem.EdgeIdTarget[edgeId];
                Func<int, int> getTarget = (edgeId) => problem.EdgeIdTarget[edgeId];
                // Counts the rows of one tier, used only in the header line.
                Func<IntervalRowTierEnum, int> numOfRows = (tier) => problem.Rows.Count((row) => row.Tier == tier);

                report.AppendLine("=== Solve " + reportId + ": " + problem.EdgeIdTarget.Count + " edges (" +
                                  problem.EdgeIdFixedCount.Count + " fixed), " + problem.Rows.Count + " rows (" +
                                  numOfRows(IntervalRowTierEnum.Hard) + " hard, " +
                                  numOfRows(IntervalRowTierEnum.Structured) + " structured, " +
                                  numOfRows(IntervalRowTierEnum.Preferred) + " preferred)");

                string state;
                List<IntervalRow> broken = null;
                // A refusal skips the check for broken rows, so broken stays null and the summary
                // carries no broken count.
                if (refusal != null)
                {
                    state = "refused";
                    report.AppendLine("Sweep refused: " + nameEntities(refusal));
                }
                else
                {
                    broken = problem.GetViolatedRows(getSettled);
                    state = "settled";
                    report.AppendLine("Sweep settled the counts, deviation " + problem.GetDeviation(getSettled).ToString("0.###") +
                                      ", breaking " + broken.Count + " row/s");
                    AppendRows(report, broken, getSettled, nameEntities);
                }

                string saveLpAs = Path.Combine(Folder, "interval_" + reportId + ".lp");
                // The LP file is named by the report number, so each solve of one run keeps its
                // own file; the relaxed solve below is the call made with true.
                IntervalSolution solution = problem.Solve(false, _timeoutSeconds, saveLpAs);
                report.AppendLine("lp_solve: " + solution.StatusName + " in " + solution.Seconds.ToString("0.###") + " s");

                string outcome = solution.StatusName;
                int numOfDifferent = 0;
                // Counts can only be compared edge by edge when the LP returns them; otherwise the
                // relaxed solve below is tried instead.
                if (solution.HasCounts)
                {
                    // Indexes the dictionary directly, so an edge without a solved count throws,
                    // and the catch below turns that into a failed summary line.
                    Func<int, int> getSolved = (edgeId) => solution.EdgeIdNumOfElements[edgeId];

                    // Every edge with its settled, solved and target count
                    File.WriteAllLines(Path.Combine(Folder, "interval_" + reportId + "_counts.txt"),
                                       problem.EdgeIds.OrderBy((edgeId) => edgeId).Select((edgeId) =>
                                       edgeId + "\t" + getSettled(edgeId) + "\t" + getSolved(edgeId) + "\t" + getTarget(edgeId)));

                    report.AppendLine("Solved counts, deviation " + problem.GetDeviation(getSolved).ToString("0.###") +
                                      ", giving up " + solution.ViolatedRows.Count + " soft row/s");
                    AppendRows(report, solution.ViolatedRows, getSolved, nameEntities);

                    // relative to the targets when the solve refused - because then getSettled falls back on them
                    int[] different = problem.EdgeIds
                                             .Where((edgeId) => getSolved(edgeId) != getSettled(edgeId))
                                             .OrderBy((edgeId) => edgeId).ToArray();
                    numOfDifferent = different.Length;
                    report.AppendLine(numOfDifferent + " edge/s differ from the " + 
                                      (refusal != null ? "targets" : "settled counts"));
                    // At most _maxListed edges are printed; for example, 55 differing edges print
                    // 40 lines and then dots, while the count above still says 55.
                    foreach (int edgeId in different.Take(_maxListed))
                        report.AppendLine("  Edge " + edgeId + " (" + nameEntities("Edge " + edgeId) + "): " +
                                          (refusal != null ? "target " : "settled ") + getSettled(edgeId) +
                                          ", solved " + getSolved(edgeId) + ", target " + getTarget(edgeId));
                    if (numOfDifferent > _maxListed)
                        report.AppendLine("  ...");

                    // The outcome reads as the LP status followed by the number of soft rows it
                    // gave up.
                    outcome += "/" + solution.ViolatedRows.Count + " given up";
                }
                else
                {
                    // No LP file is saved for this second solve.
                    IntervalSolution relaxed = problem.Solve(true, _timeoutSeconds, null);
                    report.AppendLine("Relaxed: " + relaxed.StatusName + ", " + relaxed.ViolatedRows.Count +
                                      " row/s cannot be kept");
                    if (relaxed.HasCounts)
                        AppendRows(report, relaxed.ViolatedRows, (edgeId) => relaxed.EdgeIdNumOfElements[edgeId], nameEntities);
                    // The summary counts only the hard rows the relaxed solve could not keep,
                    // while the report lists all of them.
                    outcome += "/" + relaxed.ViolatedRows.Count((row) => row.Tier == IntervalRowTierEnum.Hard) + " hard in conflict";
                }

                // Tab-separated columns: the report number, settled or refused with any broken
                // count, the outcome, the number of differing edges, and the seconds of the first
                // LP solve. The differing count stays 0 when the LP had no counts.
                summary = reportId + "\t" + state + (broken != null ? "/" + broken.Count + " broken" : "") + "\t" +
                          outcome + "\t" + numOfDifferent + " differ\t" + solution.Seconds.ToString("0.###") + " s";
            }
            catch (Exception exception)
            {
                report.AppendLine("The shadow solve failed: " + exception);
                // The report keeps the whole exception with its stack trace, and the summary only
                // its type and message.
                summary = reportId + "\tfailed\t" + exception.GetType().Name + ": " + exception.Message;
            }

            try
            {
                // Both files are appended to, so the reports of all solves accumulate; any I/O
                // failure here is swallowed.
                File.AppendAllText(Path.Combine(Folder, "interval_shadow.txt"), report.ToString() + Environment.NewLine);
                File.AppendAllText(Path.Combine(Folder, "interval_shadow_summary.txt"), summary + Environment.NewLine);
            }
            catch
            {
                // Never let the comparison disturb the meshing itself.
            }
        }

        /// <summary>
        /// Writes one line per chain, wall, cross-section and block. Unlike Report, it overwrites
        /// topology.txt, so only the last call's topology remains.
        /// </summary>
        public static void WriteTopology(List<SweepChain> chains, List<int> chainBlockIndices,
                                         List<SweepWall> walls,
                                         List<int[]> crossSectionVertexIds, List<int> crossSectionBlockIndices,
                                         List<SweepBlock> blocks)
        {
            if (!Enabled)
                return;

            try
            {
                StringBuilder topology = new StringBuilder();
                // A chain without a matching entry in chainBlockIndices is written with block -1.
                for (int i = 0; i < chains.Count; i++)
                    topology.AppendLine("chain " + i + " block " + (chainBlockIndices != null && i < chainBlockIndices.Count ? chainBlockIndices[i] : -1) +
                                        " edges " + string.Join(",", chains[i].EdgeIds) +
                                        " vertices " + string.Join(",", chains[i].VertexIds));
                foreach (SweepWall wall in walls)
                    topology.AppendLine("wall " + wall.SurfaceId + " src " + string.Join(",", wall.SourceEdgeIds) +
                                        " tgt " + string.Join(",", wall.TargetEdgeIds) +
                                        " dir " + string.Join(",", wall.DirectionEdgeIds));
                // crossSectionBlockIndices is read at the same index, so it needs at least as many
                // entries as crossSectionVertexIds. If it has fewer, the exception is swallowed
                // and no file is written.
                for (int i = 0; i < crossSectionVertexIds.Count; i++)
                    topology.AppendLine("section block " + crossSectionBlockIndices[i] + " vertices " +
                                        string.Join(",", crossSectionVertexIds[i]));
                // A null block list leaves the block lines out.
                if (blocks != null)
                    for (int i = 0; i < blocks.Count; i++)
                        topology.AppendLine("block " + i + " sources " + string.Join(",", blocks[i].SourceSurfaceIds) +
                                            " walls " + string.Join(",", blocks[i].WallSurfaceIds) +
                                            " targets " + string.Join(",", blocks[i].TargetSurfaceIds));
                File.WriteAllText(Path.Combine(Folder, "topology.txt"), topology.ToString());
            }
            catch
            {
                // Same as in Report - never disturbs the meshing.
            }
        }

        static void AppendRows(StringBuilder report, List<IntervalRow> rows, Func<int, int> getCount,
                               Func<string, string> nameEntities)
        {
            // Each row is described with the given count lookup, so the same row shows settled,
            // solved or relaxed counts depending on the caller.
            foreach (IntervalRow row in rows.Take(_maxListed))
                report.AppendLine("  " + row.Describe(getCount));
            if (rows.Count > _maxListed)
                report.AppendLine("  ...");
        }
    }
}

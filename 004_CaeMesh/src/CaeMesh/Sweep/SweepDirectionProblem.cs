using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    /// <summary>
    /// Picks one candidate per cell with a zero-one integer program solved by lp_solve:
    /// each cell takes exactly one of its candidates (the last of them meaning none),
    /// paired cells take compatible candidates only, and excluded combinations are
    /// forbidden.
    /// </summary>
    /// <remarks>
    /// The goals are solved one after another, each kept as a constraint for the next:
    /// the number of cells given a candidate, then the continuity of the pairs, then
    /// the scores of the chosen candidates.
    /// </remarks>
    public class SweepDirectionProblem
    {
        private readonly double[][] _scores;
        // keyed by the two cells, lowest first, as one long number
        private readonly Dictionary<long, bool[,]> _compatibility;
        /// <summary>
        /// Holds the same keys as _compatibility; the two are always added together.
        /// </summary>
        private readonly Dictionary<long, int[,]> _continuity;
        private readonly List<int[][]> _exclusions;
        private readonly int _timeoutSeconds;

        private const double _scoreGap = 1;

        /// <summary>
        /// False when a solve returned a result that is not certified optimal.
        /// </summary>
        public bool IsOptimal { get; private set; }

        /// <param name="scores">
        /// One entry per cell: the score of each of its candidates. A cell with no
        /// candidate gets an empty entry.
        /// </param>
        public SweepDirectionProblem(double[][] scores, int timeoutSeconds = 20)
        {
            _scores = scores;
            _timeoutSeconds = timeoutSeconds;
            _compatibility = new Dictionary<long, bool[,]>();
            _continuity = new Dictionary<long, int[,]>();
            _exclusions = new List<int[][]>();
        }

        /// <summary>
        /// Relates the candidates of two cells. <paramref name="compatible"/>[i, j] is
        /// true when candidates <paramref name="cellA"/> i and <paramref name="cellB"/>
        /// j may both be chosen, and <paramref name="continuing"/>[i, j] counts towards
        /// the continuity of choosing them together. Repeated calls for the same cells
        /// combine the compatibilities and add up the continuities.
        /// </summary>
        public void AddSurface(int cellA, int cellB, bool[,] compatible, bool[,] continuing)
        {
            // A cell paired with itself is ignored.
            if (cellA == cellB)
                return;
            // Stores each pair under the lower cell first, with transposed tables so that [a, b]
            // still means (cellA's a, cellB's b).
            if (cellA > cellB)
            {
                AddSurface(cellB, cellA,
                    Transpose(compatible), Transpose(continuing));
                return;
            }
            var key = GetKey(cellA, cellB);
            bool[,] table;
            int[,] quantity;
            if (!_compatibility.TryGetValue(key, out table))
            {
                // A new table starts all true, so the AND below leaves the first call's values,
                // and later calls can only clear entries. The first call fixes the table size, and
                // later calls must match it.
                table = new bool[compatible.GetLength(0), compatible.GetLength(1)];
                for (int a = 0; a < compatible.GetLength(0); ++a)
                    for (int b = 0; b < compatible.GetLength(1); ++b)
                        table[a, b] = true;
                _compatibility.Add(key, table);
                _continuity.Add(key, new int[compatible.GetLength(0), compatible.GetLength(1)]);
            }
            quantity = _continuity[key];
            for (int a = 0; a < compatible.GetLength(0); ++a)
                for (int b = 0; b < compatible.GetLength(1); ++b)
                {
                    table[a, b] = table[a, b] && compatible[a, b];
                    if (continuing[a, b])
                        ++quantity[a, b];
                }
        }

        /// <summary>
        /// Forbids the combination <paramref name="choices"/> over
        /// <paramref name="cells"/>.
        /// </summary>
        public void AddExclusion(int[] cells, int[] choices)
        {
            // choices[k] is the candidate of cells[k], and may be the last index, meaning none.
            _exclusions.Add(cells.Select((cell, k) => new[] { cell, choices[k] }).ToArray());
        }

        /// <summary>
        /// The chosen candidate of each cell, or null when no result is found. A cell
        /// given no candidate comes back as minus one.
        /// </summary>
        public int[] Solve()
        {
            // Each cell gets one column per candidate plus one for none. For scores {{x, y}, {z}},
            // cell 0 has columns 1, 2, 3 and cell 1 has columns 4, 5.
            var cellCount = _scores.Length;
            // candidate indices are columns of the problem, numbered from one
            var columns = new int[cellCount][];
            int variableCount = 0;
            for (int c = 0; c < cellCount; ++c)
            {
                columns[c] = new int[_scores[c].Length + 1];
                for (int i = 0; i <= _scores[c].Length; ++i)
                    columns[c][i] = ++variableCount;
            }
            // Only these choice columns are declared integer; the pair columns added below are
            // bounded to [0, 1] but left continuous.
            int binaryCount = variableCount;

            // each cell takes exactly one of its candidates
            var marginals = new List<Tuple<int[], double[], int, double>>();
            for (int c = 0; c < cellCount; ++c)
                marginals.Add(GetRow(columns[c], columns[c].Select(_ => 1.0).ToArray(),
                    LpSolve.EQ, 1));

            // the goals: the number of cells given a candidate, the continuity of
            // the pairs and the scores of the chosen candidates
            var objectives = new Dictionary<int, double>();
            var sweptObjectives = new Dictionary<int, double>();
            var continuingObjectives = new Dictionary<int, double>();
            for (int c = 0; c < cellCount; ++c)
                for (int i = 0; i < _scores[c].Length; ++i)
                {
                    // The count goal weighs each real candidate by one and leaves out none. Zero
                    // scores are left out of the score goal.
                    objectives.Add(columns[c][i], 1);
                    if (_scores[c][i] != 0)
                        sweptObjectives.Add(columns[c][i], _scores[c][i]);
                }
            // no cell has a candidate: each takes none
            if (objectives.Count == 0)
                return _scores.Select(_ => -1).ToArray();
            foreach (var pair in _compatibility)
            {
                // Decodes GetKey; this holds for non-negative cell ids.
                var cellA = (int)(pair.Key >> 32);
                var cellB = (int)(pair.Key & 0xffffffff);
                var compatible = pair.Value;
                var continuity = _continuity[pair.Key];
                var pairColumns = new int[compatible.GetLength(0), compatible.GetLength(1)];
                for (int a = 0; a < compatible.GetLength(0); ++a)
                    for (int b = 0; b < compatible.GetLength(1); ++b)
                        if (compatible[a, b])
                        {
                            // Only compatible combinations get a column. A choice must equal the
                            // sum of its pair columns, so an incompatible pairing can never be
                            // taken.
                            pairColumns[a, b] = ++variableCount;
                            if (continuity[a, b] > 0)
                                continuingObjectives.Add(pairColumns[a, b], continuity[a, b]);
                        }
                // each choice of a cell is taken with exactly one of its pairings
                for (int a = 0; a < compatible.GetLength(0); ++a)
                {
                    var pairs = Enumerable.Range(0, compatible.GetLength(1)).
                        Where((b => compatible[a, b])).
                        Select((b => pairColumns[a, b])).ToArray();
                    // With no compatible partner, this row forces the choice to zero.
                    marginals.Add(GetMarginalRow(columns[cellA][a], pairs));
                }
                for (int b = 0; b < compatible.GetLength(1); ++b)
                {
                    var pairs = Enumerable.Range(0, compatible.GetLength(0)).
                        Where((a => compatible[a, b])).
                        Select((a => pairColumns[a, b])).ToArray();
                    marginals.Add(GetMarginalRow(columns[cellB][b], pairs));
                }
            }
            foreach (var exclusion in _exclusions)
            {
                // At most n - 1 of these n choices may be taken together; with three cells, at
                // most two.
                var ids = exclusion.Select((cellChoice =>
                    columns[cellChoice[0]][cellChoice[1]])).ToArray();
                marginals.Add(GetRow(ids, ids.Select(_ => 1.0).ToArray(),
                    LpSolve.LE, ids.Length - 1));
            }

            // Starts with no rows; every constraint is added afterwards.
            var model = LpSolve.make_lp(0, variableCount);
            if (model == IntPtr.Zero)
                return null;
            try
            {
                LpSolve.set_verbose(model, LpSolve.Critical);
                // Row mode speeds up the bulk adds, and must be off again before bounds and
                // objectives are set.
                LpSolve.set_add_rowmode(model, (byte)1);
                foreach (var marginal in marginals)
                    LpSolve.add_constraintex(model, marginal.Item1.Length, marginal.Item2,
                        marginal.Item1, marginal.Item3, marginal.Item4);
                LpSolve.set_add_rowmode(model, (byte)0);
                for (int v = 1; v <= variableCount; ++v)
                {
                    LpSolve.set_bounds(model, v, 0, 1);
                    if (v <= binaryCount)
                        LpSolve.set_int(model, v, (byte)1);
                }
                // The goals are negated below, so minimizing them maximizes the goals.
                LpSolve.set_minim(model);
                LpSolve.set_timeout(model, _timeoutSeconds);

                IsOptimal = true;
                double[] solution = null;
                // three objectives in order: the count, the continuity, the scores
                foreach (var stageObjectives in new[] { objectives, continuingObjectives, sweptObjectives })
                {
                    // A stage with no goals is skipped and adds no constraint.
                    if (stageObjectives.Count == 0)
                        continue;
                    var stageColumns = stageObjectives.Keys.ToArray();
                    // the scores are solved within an absolute gap of one
                    LpSolve.set_mip_gap(model, (byte)1, ReferenceEquals(stageObjectives, sweptObjectives) ?
                        1 : 1e-9);
                    LpSolve.set_obj_fnex(model, stageColumns.Length,
                        stageColumns.Select((column) => -stageObjectives[column]).ToArray(), stageColumns);
                    int result = LpSolve.solve(model);
                    // A failure in a later stage returns the previous stage's choices. A failure
                    // in the first stage returns null.
                    if (result != LpSolve.Optimal && result != LpSolve.SubOptimal)
                        // no result; what is in hand stays
                        return solution != null ? GetChoices(solution, columns) : null;
                    // Reset to true at each Solve, so it speaks only for the last call.
                    IsOptimal = IsOptimal && result == LpSolve.Optimal;
                    solution = new double[variableCount];
                    // get_variables fills from index zero, hence column - 1 below.
                    LpSolve.get_variables(model, solution);
                    var bestValue = stageColumns.Sum((column) => stageObjectives[column] * solution[column - 1]);
                    // goals within this tolerance are one result
                    var tolerance = ReferenceEquals(stageObjectives, sweptObjectives) ? 0.0 : 0.5;
                    var goals = stageColumns.Select((column) => stageObjectives[column]).ToArray();
                    LpSolve.add_constraintex(model, stageColumns.Length, goals, stageColumns,
                        LpSolve.GE, bestValue - tolerance);
                }
                return solution != null ? GetChoices(solution, columns) : null;
            }
            finally
            {
                // Frees the model on every return path, including the early returns above.
                LpSolve.delete_lp(model);
            }
        }

        private int[] GetChoices(double[] solution, int[][] columns)
        {
            var choices = new int[columns.Length];
            for (int c = 0; c < columns.Length; ++c)
            {
                // the candidate of the highest value, the first one on ties
                var chosen = Enumerable.Range(0, columns[c].Length).
                    OrderByDescending((i => solution[columns[c][i] - 1])).First();
                // the last candidate stands for none
                choices[c] = chosen == _scores[c].Length ? -1 : chosen;
            }
            return choices;
        }

        private static Tuple<int[], double[], int, double> GetMarginalRow(
            int choiceColumn, int[] pairColumns)
        {
            var columns = Enumerable.Concat(new[] { choiceColumn }, pairColumns).ToArray();
            // the choice equals the sum of its pair columns
            return GetRow(columns, columns.Select((c, k) => k == 0 ? 1.0 : -1.0).ToArray(),
                LpSolve.EQ, 0);
        }

        private static Tuple<int[], double[], int, double> GetRow(
            int[] columns, double[] values, int type, double rightHandSide)
        {
            return new Tuple<int[], double[], int, double>(columns, values, type, rightHandSide);
        }

        private static T[,] Transpose<T>(T[,] table)
        {
            var transposed = new T[table.GetLength(1), table.GetLength(0)];
            for (int a = 0; a < table.GetLength(0); ++a)
                for (int b = 0; b < table.GetLength(1); ++b)
                    transposed[b, a] = table[a, b];
            return transposed;
        }

        private static long GetKey(int cellA, int cellB)
        {
            // Casting to uint keeps a negative cellB from setting the high bits.
            return (((long)cellA) << 32) | (uint)cellB;
        }
    }
}

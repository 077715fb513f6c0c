using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CaeGlobals;

namespace CaeMesh
{
    // Settles the numbers of elements on curves with an integer program solved by lp_solve: every
    // curve has one integer count, the rows tie the counts of curves together, and the objective is
    // the weighted deviation of the counts from their targets plus the price of every missed row.
    public class IntervalProblem
    {
        /// <summary>
        /// Prices are scaled by each curve's weights and divided by its target, so one element off
        /// a target of 10 costs a tenth of one element off a target of 1.
        /// </summary>
        private const double _upWeight = 1.5;               // every element added above the target
        private const double _downWeight = 1;               // every element removed below the target
        private const double _downBandGrowth = 4;           // price growth from one down band to the next
        private const double _hardPenalty = 1e4;            // a missed hard row, when hard rows are relaxed
        private const double _maxSizePenalty = 1e3;         // exceeding a curve's element size limit
        private const double _structuredPenalty = 1e2;      // a missed structured row
        private const double _preferredPenalty = 5;         // a missed preferred row

        // Reads the target a curve's count should approach.
        private readonly Func<int, int> _getTarget;

        // The target of every curve, its fixed count, its weights and bounds - keyed by the curve's id.
        private readonly Dictionary<int, int> _edgeIdTarget;
        private readonly Dictionary<int, int> _edgeIdFixedCount;
        private readonly Dictionary<int, double> _edgeIdWeight;
        private readonly Dictionary<int, double> _edgeIdDownWeight;
        private readonly Dictionary<int, int> _edgeIdMinimum;
        private readonly Dictionary<int, int> _edgeIdMaximum;
        private readonly Dictionary<int, int> _edgeIdMaxSizeCount;

        // The rows that tie the counts of the curves together.
        private readonly List<IntervalRow> _rows;

        public IEnumerable<int> EdgeIds { get { return _edgeIdTarget.Keys; } }
        public List<IntervalRow> Rows { get { return _rows; } }
        public Dictionary<int, int> EdgeIdTarget { get { return _edgeIdTarget; } }
        public Dictionary<int, int> EdgeIdFixedCount { get { return _edgeIdFixedCount; } }

        public IntervalProblem(Func<int, int> getTarget)
        {
            _getTarget = getTarget;
            _edgeIdTarget = new Dictionary<int, int>();
            _edgeIdFixedCount = new Dictionary<int, int>();
            _edgeIdWeight = new Dictionary<int, double>();
            _edgeIdDownWeight = new Dictionary<int, double>();
            _edgeIdMinimum = new Dictionary<int, int>();
            _edgeIdMaximum = new Dictionary<int, int>();
            _edgeIdMaxSizeCount = new Dictionary<int, int>();
            _rows = new List<IntervalRow>();
        }

        public void AddEdge(int edgeId)
        {
            if (!_edgeIdTarget.ContainsKey(edgeId))
            {
                // Only the first target read for a curve is kept, and later calls leave it alone.
                // It is at least one because every price of the curve is divided by it.
                _edgeIdTarget.Add(edgeId, Math.Max(1, _getTarget(edgeId)));
            }
        }

        // Fixes a curve to a given number of elements: its bounds collapse to it.
        public void FixEdge(int edgeId, int numOfElements)
        {
            AddEdge(edgeId);
            // A later call overwrites the count, and a count below one becomes one.
            _edgeIdFixedCount[edgeId] = Math.Max(1, numOfElements);
        }

        public void SetWeight(int edgeId, double weight)
        {
            AddEdge(edgeId);
            _edgeIdWeight[edgeId] = weight;
        }

        public void SetDownWeight(int edgeId, double weight)
        {
            AddEdge(edgeId);
            _edgeIdDownWeight[edgeId] = weight;
        }

        public void SetMinimum(int edgeId, int minimum)
        {
            AddEdge(edgeId);
            _edgeIdMinimum[edgeId] = Math.Max(1, minimum);
        }

        public void SetMaximum(int edgeId, int maximum)
        {
            AddEdge(edgeId);
            // A maximum below the minimum is lifted to the minimum when the model is built.
            _edgeIdMaximum[edgeId] = Math.Max(1, maximum);
        }

        // A curve's count is held at or below this count by the objective alone, the excess being
        // punished.
        public void SetMaxSizeCount(int edgeId, int numOfElements)
        {
            AddEdge(edgeId);
            _edgeIdMaxSizeCount[edgeId] = Math.Max(1, numOfElements);
        }

        private double GetWeight(int edgeId)
        {
            // A curve with no weight set counts with weight one, and the down weight falls back
            // the same way.
            return _edgeIdWeight.TryGetValue(edgeId, out double weight) ? weight : 1;
        }

        private double GetDownWeight(int edgeId)
        {
            return _edgeIdDownWeight.TryGetValue(edgeId, out double weight) ? weight : 1;
        }

        public void AddEqualSums(string name, IntervalRowTierEnum tier, int[] sideA, int[] sideB, int surfaceId = 0)
        {
            AddRow(new IntervalRow(name, tier, IntervalRowKindEnum.EqualSums, new[] { sideA, sideB }, surfaceId));
        }

        public void AddEvenSum(string name, IntervalRowTierEnum tier, int[] side)
        {
            AddRow(new IntervalRow(name, tier, IntervalRowKindEnum.EvenSum, new[] { side }));
        }

        public void AddAtLeastSum(string name, IntervalRowTierEnum tier, int[] side, int bound, int surfaceId = 0)
        {
            AddRow(new IntervalRow(name, tier, IntervalRowKindEnum.AtLeastSum, new[] { side }, surfaceId, bound));
        }

        public void AddThreeSided(string name, IntervalRowTierEnum tier, int[][] sides, int surfaceId = 0)
        {
            AddRow(new IntervalRow(name, tier, IntervalRowKindEnum.ThreeSided, sides, surfaceId));
        }

        private void AddRow(IntervalRow row)
        {
            // Registering every curve of every side gives each a count column in Solve, where the
            // curves are looked up with no fallback.
            foreach (int[] side in row.Sides)
            {
                foreach (int edgeId in side)
                {
                    AddEdge(edgeId);
                }
            }
            _rows.Add(row);
        }

        // The rows the counts violate.
        public List<IntervalRow> GetViolatedRows(Func<int, int> getCount)
        {
            // getCount must answer for every curve the rows name.
            return _rows.Where(row => !row.IsSatisfied(getCount)).ToList();
        }

        // The weighted deviation of the counts from the targets: elements above the target cost
        // their weight, elements below it are priced through the down bands.
        public double GetDeviation(Func<int, int> getCount)
        {
            double sum = 0;
            foreach (var pair in _edgeIdTarget)
            {
                // With target 10 and count 13 at weight one, the upward cost is 1.5 * 3 / 10 =
                // 0.45.
                int addend = getCount(pair.Key) - pair.Value;
                if (addend > 0)
                {
                    sum += GetWeight(pair.Key) * _upWeight * addend / pair.Value;
                    continue;
                }
                // With target 10 and count 4, six elements are missing: five fall in the first
                // band at price 1 and one in the next at price 4, so the cost is 0.5 + 0.4 = 0.9.
                double elided = -addend;
                foreach (var band in GetDownBands(pair.Value))
                {
                    // A count equal to the target leaves nothing to price.
                    if (elided <= 0)
                    {
                        break;
                    }
                    double inBand = Math.Min(elided, band.Item1);
                    sum += GetWeight(pair.Key) * GetDownWeight(pair.Key) * _downWeight * band.Item2 * inBand / pair.Value;
                    elided -= inBand;
                }
            }
            return sum;
        }

        // The depth bands the downward cost of a curve passes through - its first half of the
        // target, then a quarter of it, then an eighth, every next band four times more expensive.
        private static List<Tuple<double, double>> GetDownBands(int target)
        {
            var bands = new List<Tuple<double, double>>();
            double width = target / 2.0;
            double price = 1;
            // Target 10 gives bands of width 5, 2.5, 1.25 and 0.625 priced 1, 4, 16 and 64. Target
            // 1 gives no bounded band at all.
            while (width > 0.5)
            {
                bands.Add(new Tuple<double, double>(width, price));
                width /= 2;
                price *= _downBandGrowth;
            }
            // The last band is unbounded, so any depth is priced, here at the next price up (256
            // for target 10).
            bands.Add(new Tuple<double, double>(1e30, price));
            return bands;
        }

        // Solves the problem with lp_solve: the curves' counts, their deviations from the target,
        // and every row, each missed row punished through a pair of deviation variables priced by
        // the row's tier - a hard row only when hard rows are relaxed.
        public IntervalSolution Solve(bool relaxHardRows, int timeoutSeconds, string lpFileName = null)
        {
            // The reported time includes building the model, not just solving it.
            var stopwatch = Stopwatch.StartNew();

            // The model's columns, each with its bounds, name, objective price and whether it must
            // be a whole number.
            var lower = new List<double>();
            var upper = new List<double>();
            var integer = new List<bool>();
            var cost = new List<double>();
            var columnNames = new List<string>();
            Func<string, double, double, bool, double, int> addColumn =
                (name, low, up, isInteger, price) =>
                {
                    columnNames.Add(name);
                    lower.Add(low);
                    upper.Add(up);
                    integer.Add(isInteger);
                    cost.Add(price);
                    // Returns the new column's number counted from one, as lp_solve numbers its
                    // columns.
                    return lower.Count;
                };
            // Each row's column coefficients, the row type and its right-hand side.
            var lpRows = new List<Tuple<Dictionary<int, double>, int, double>>();
            var lpRowNames = new List<string>();

            // Every curve's count, its deviations above and below the target, and the terms weighing
            // them into the objective - the downward deviation banded by depth, the upward
            // deviation at its unit price.
            var edgeIds = _edgeIdTarget.Keys.ToArray();
            var edgeIdColumn = new Dictionary<int, int>();
            foreach (int edgeId in edgeIds)
            {
                int target = _edgeIdTarget[edgeId];
                bool isFixed = _edgeIdFixedCount.TryGetValue(edgeId, out int fixedCount);
                int minimum = _edgeIdMinimum.TryGetValue(edgeId, out int fixedMinimum) ? fixedMinimum : 1;
                double minimumBound = isFixed ? fixedCount : minimum;
                // The upper bound is never below the lower one, so the bounds alone cannot make
                // the model infeasible. 1e30 is what lp_solve takes as infinite.
                double maximumBound = isFixed ? fixedCount
                                              : _edgeIdMaximum.TryGetValue(edgeId, out int fixedMaximum)
                                                    ? Math.Max(minimum, fixedMaximum)
                                                    : 1e30;
                int countColumn = addColumn("n" + edgeId, minimumBound, maximumBound, true, 0);
                double weight = GetWeight(edgeId);
                int upColumn = addColumn("up" + edgeId, 0, 1e30, false, weight * _upWeight / target);
                var coefficients = new Dictionary<int, double> { { countColumn, 1 }, { upColumn, -1 } };
                var bands = GetDownBands(target);
                for (int b = 0; b < bands.Count; b++)
                {
                    // The band prices grow from band to band, so the solver fills the cheaper
                    // bands first. Up and down are never both worth raising, so the curve's
                    // objective share equals GetDeviation of its count.
                    coefficients.Add(addColumn("down" + edgeId + "_" + b, 0, bands[b].Item1, false,
                                               weight * GetDownWeight(edgeId) * _downWeight * bands[b].Item2 / target), 1);
                }
                edgeIdColumn.Add(edgeId, countColumn);
                lpRowNames.Add("target" + edgeId);
                // Row type 3 is an equality in lp_solve: count - up + downs = target. With target
                // 10, count 13 sets up to 3, and count 4 needs downs of 6.
                lpRows.Add(new Tuple<Dictionary<int, double>, int, double>(coefficients, 3, target));

                // A curve's count held at or below its element size limit, the excess punished.
                if (!isFixed && _edgeIdMaxSizeCount.TryGetValue(edgeId, out int maxSizeCount) &&
                    maxSizeCount > minimum)
                {
                    int excessColumn = addColumn("short" + edgeId, 0, 1e30, false, _maxSizePenalty);
                    lpRowNames.Add("maxSize" + edgeId);
                    lpRows.Add(new Tuple<Dictionary<int, double>, int, double>(
                        new Dictionary<int, double> { { countColumn, 1 }, { excessColumn, 1 } }, 2, maxSizeCount));
                }
            }

            // Adds the counts of one side of a row, with its sign, to a row's coefficients.
            Action<Dictionary<int, double>, int[], double> addSide = (coefficients, side, sign) =>
            {
                foreach (int edgeId in side)
                {
                    // Every curve in a row was registered by AddRow, so it has a column here.
                    int column = edgeIdColumn[edgeId];
                    coefficients.TryGetValue(column, out double sum);
                    // Coefficients add up, so a curve on both sides of EqualSums cancels to zero.
                    // Such entries are dropped before the row is handed over.
                    coefficients[column] = sum + sign;
                }
            };

            for (int r = 0; r < _rows.Count; r++)
            {
                var row = _rows[r];
                // A penalty of -1 means the row gets no deviation pair and must hold exactly,
                // which can leave the model infeasible.
                double penalty = row.Tier == IntervalRowTierEnum.Hard ? (relaxHardRows ? _hardPenalty : -1)
                               : row.Tier == IntervalRowTierEnum.Structured ? _structuredPenalty
                               : _preferredPenalty;

                // Each row as equations over its sides, patched with a deviation pair priced by the
                // row's tier; a hard row gets none unless hard rows are relaxed.
                var equations = new List<Dictionary<int, double>>();
                int kind = 3;
                if (row.Kind == IntervalRowKindEnum.AtLeastSum)
                {
                    var coefficients = new Dictionary<int, double>();
                    addSide(coefficients, row.Sides[0], 1);
                    equations.Add(coefficients);
                    // Row type 2 is greater-or-equal, with the row's bound as the right-hand side.
                    kind = 2;
                }
                else if (row.Kind == IntervalRowKindEnum.EqualSums)
                {
                    var coefficients = new Dictionary<int, double>();
                    addSide(coefficients, row.Sides[0], 1);
                    addSide(coefficients, row.Sides[1], -1);
                    equations.Add(coefficients);
                }
                else if (row.Kind == IntervalRowKindEnum.EvenSum)
                {
                    // The sum equals twice a whole number.
                    var coefficients = new Dictionary<int, double>();
                    addSide(coefficients, row.Sides[0], 1);
                    // k is a whole number of at least zero, so the sum 2k is even and not
                    // negative.
                    coefficients.Add(addColumn("k" + r, 0, 1e30, true, 0), -2);
                    equations.Add(coefficients);
                }
                else
                {
                    // Every side equals the sum of the two other sides' shares, each share at least one.
                    var remainders = Enumerable.Range(0, 3)
                        .Select(i => addColumn("b" + r + "_" + i, 1, 1e30, true, 0)).ToArray();
                    for (int i = 0; i < 3; i++)
                    {
                        var coefficients = new Dictionary<int, double>();
                        addSide(coefficients, row.Sides[i], 1);
                        coefficients.Add(remainders[(i + 1) % 3], -1);
                        coefficients.Add(remainders[(i + 2) % 3], -1);
                        equations.Add(coefficients);
                    }
                }
                for (int e = 0; e < equations.Count; e++)
                {
                    var coefficients = equations[e];
                    // Each equation of a three-sided row gets its own pair, so each of its sides
                    // can miss separately.
                    if (penalty > 0)
                    {
                        coefficients.Add(addColumn("plus" + r + "_" + e, 0, 1e30, false, penalty), 1);
                        coefficients.Add(addColumn("minus" + r + "_" + e, 0, 1e30, false, penalty), -1);
                    }
                    lpRows.Add(new Tuple<Dictionary<int, double>, int, double>(coefficients, kind,
                                                                               kind == 2 ? row.Bound : 0));
                    // Every row added to lpRows is named in the same order, as set_row_name relies
                    // on.
                    lpRowNames.Add("row" + r + (equations.Count > 1 ? "_" + e : ""));
                }
            }

            IntPtr lp;
            try
            {
                // The model starts with no rows and all columns, since every column is known by
                // now.
                lp = LpSolve.make_lp(0, lower.Count);
            }
            catch (Exception e) when (e is DllNotFoundException || e is BadImageFormatException ||
                                      e is EntryPointNotFoundException)
            {
                throw new CaeException("lp_solve, which settles the numbers of elements on the edges, " +
                                       "could not be loaded from lpsolve55.dll next to GmshCaller.exe: " + e.Message);
            }
            // Failing to create the model throws before the try, so delete_lp never sees a null
            // model.
            if (lp == IntPtr.Zero)
            {
                throw new CaeException("lp_solve could not create a model.");
            }
            try
            {
                LpSolve.set_verbose(lp, LpSolve.Critical);
                // In row mode the objective is set before the first row is added, and the mode is
                // switched off before names and bounds are set.
                LpSolve.set_add_rowmode(lp, 1);

                // Only the columns with a price enter the objective.
                var objectiveColumns = Enumerable.Range(1, cost.Count)
                    .Where(column => cost[column - 1] != 0).ToArray();
                LpSolve.set_obj_fnex(lp, objectiveColumns.Length,
                    objectiveColumns.Select(column => cost[column - 1]).ToArray(), objectiveColumns);
                foreach (var lpRow in lpRows)
                {
                    int[] columns = lpRow.Item1.Where(entry => entry.Value != 0).Select(entry => entry.Key).ToArray();
                    double[] values = columns.Select(column => lpRow.Item1[column]).ToArray();
                    LpSolve.add_constraintex(lp, columns.Length, values, columns, lpRow.Item2, lpRow.Item3);
                }
                LpSolve.set_add_rowmode(lp, 0);
                for (int r = 0; r < lpRowNames.Count; r++)
                {
                    LpSolve.set_row_name(lp, r + 1, lpRowNames[r]);
                }
                for (int column = 1; column <= lower.Count; column++)
                {
                    LpSolve.set_col_name(lp, column, columnNames[column - 1]);
                    // Bounds are set only after the rows, so a count column never holds the
                    // solver's default bounds when solved.
                    LpSolve.set_bounds(lp, column, lower[column - 1], upper[column - 1]);
                    if (integer[column - 1])
                    {
                        LpSolve.set_int(lp, column, 1);
                    }
                }
                LpSolve.set_minim(lp);
                // The timeout is in seconds. A run stopped with a solution in hand still comes
                // back as suboptimal and carries counts.
                LpSolve.set_timeout(lp, timeoutSeconds);
                if (lpFileName != null)
                {
                    LpSolve.write_lp(lp, lpFileName);
                    // A sidecar file describes the rows the lp file names row0, row1, ...
                    File.WriteAllLines(lpFileName + ".rows.txt",
                                       _rows.Select((row, index) => "row" + index + ": " +
                                                    row.Describe(id => _edgeIdTarget[id])));
                }

                int status = LpSolve.solve(lp);
                // Any status but optimal or suboptimal yields a solution without counts.
                if (status != LpSolve.Optimal && status != LpSolve.SubOptimal)
                {
                    return new IntervalSolution(status, null, null, 0, stopwatch.Elapsed.TotalSeconds);
                }

                // The solution's counts are whole, up to numerical noise.
                var solution = new double[lower.Count];
                LpSolve.get_variables(lp, solution);
                var counts = edgeIds.ToDictionary(edgeId => edgeId,
                                                  edgeId => (int)Math.Round(solution[edgeIdColumn[edgeId] - 1]));
                // Violated rows are judged on the rounded counts, so missed soft rows and relaxed
                // hard rows are listed.
                return new IntervalSolution(status, counts, GetViolatedRows(id => counts[id]),
                                            LpSolve.get_objective(lp), stopwatch.Elapsed.TotalSeconds);
            }
            finally
            {
                // Runs on the early return and on exceptions too, so the native model is always
                // freed.
                LpSolve.delete_lp(lp);
            }
        }
    }

    // One row that ties the counts of curves together:
    //   EqualSums:  the sum of side A's counts equals the sum of side B's
    //   EvenSum:    the sum of the counts is even
    //   AtLeastSum: the sum of the counts is at least a bound
    //   ThreeSided: the total of the three sides is even and every side is less than half of it
    public class IntervalRow
    {
        private readonly string _name;
        private readonly IntervalRowTierEnum _tier;
        private readonly IntervalRowKindEnum _kind;
        private readonly int[][] _sides;
        private readonly int _surfaceId;
        private readonly int _bound;

        public string Name { get { return _name; } }
        public IntervalRowTierEnum Tier { get { return _tier; } }
        public IntervalRowKindEnum Kind { get { return _kind; } }
        public int[][] Sides { get { return _sides; } }
        public int SurfaceId { get { return _surfaceId; } }
        public int Bound { get { return _bound; } }

        public IntervalRow(string name, IntervalRowTierEnum tier, IntervalRowKindEnum kind,
                           int[][] sides, int surfaceId = 0, int bound = 0)
        {
            _name = name;
            _tier = tier;
            _kind = kind;
            _sides = sides;
            _surfaceId = surfaceId;
            _bound = bound;
        }

        public bool IsSatisfied(Func<int, int> getCount)
        {
            // An empty side sums to zero.
            int[] sides = _sides.Select(side => side.Sum(getCount)).ToArray();
            switch (_kind)
            {
                case IntervalRowKindEnum.EqualSums:
                    return sides[0] == sides[1];
                case IntervalRowKindEnum.EvenSum:
                    return sides[0] % 2 == 0;
                case IntervalRowKindEnum.AtLeastSum:
                    return sides[0] >= _bound;
                default:
                    int total = sides.Sum();
                    // Sides 3, 4 and 5 pass: the total is 12 and every side is below 6. Sides 2, 4
                    // and 6 fail, because 6 is not below half of 12.
                    return total % 2 == 0 && sides.All(sum => 2 * sum < total);
            }
        }

        public string Describe(Func<int, int> getCount)
        {
            return _name + " [" + _tier + "]: " + DescribeSides(getCount);
        }

        public string DescribeSides(Func<int, int> getCount)
        {
            return string.Join(" | ", _sides.Select(
                side => string.Join(" + ", side.Select(id => "Edge " + id + "=" + getCount(id))) + " = " + side.Sum(getCount)))
                + (_kind == IntervalRowKindEnum.AtLeastSum ? ", at least " + _bound : "");
        }
    }

    // The counts lp_solve settles the curves' numbers of elements on, the rows they leave unmet,
    // the problem's objective and how long the solver ran.
    public class IntervalSolution
    {
        private readonly int _status;
        private readonly Dictionary<int, int> _edgeIdNumOfElements;
        private readonly List<IntervalRow> _violatedRows;
        private readonly double _objective;
        private readonly double _seconds;

        public int Status { get { return _status; } }
        /// <summary>
        /// False when the solver ended with neither an optimal nor a suboptimal status.
        /// </summary>
        public bool HasCounts { get { return _edgeIdNumOfElements != null; } }
        public Dictionary<int, int> EdgeIdNumOfElements { get { return _edgeIdNumOfElements; } }
        public List<IntervalRow> ViolatedRows { get { return _violatedRows; } }
        public double Objective { get { return _objective; } }
        public double Seconds { get { return _seconds; } }

        public string StatusName
        {
            get
            {
                switch (_status)
                {
                    case LpSolve.Optimal: return "optimal";
                    case LpSolve.SubOptimal: return "suboptimal";
                    case LpSolve.Infeasible: return "infeasible";
                    case LpSolve.Unbounded: return "unbounded";
                    case LpSolve.Timeout: return "timeout";
                    // Any other lp_solve code is shown by its number.
                    default: return "status " + _status;
                }
            }
        }

        public IntervalSolution(int status, Dictionary<int, int> edgeIdNumOfElements,
                                List<IntervalRow> violatedRows, double objective, double seconds)
        {
            _status = status;
            _edgeIdNumOfElements = edgeIdNumOfElements;
            // A missing list becomes an empty one, so callers can always iterate the violated
            // rows.
            _violatedRows = violatedRows ?? new List<IntervalRow>();
            _objective = objective;
            _seconds = seconds;
        }
    }
}

/*
 * Builds a uniform grid over the edge boxes once and answers overlap queries against it. The
 * constructor sizes the cells to the mean box side and stores each box index in every cell its
 * extent touches. It also gives each box a stamp. Query collects the cells covered by the query
 * box plus tolerance and tests each box at most once per call, by comparing its stamp with a
 * counter that goes up on each call. It returns the overlapping indices sorted. The box list is
 * kept by reference, so the boxes must not change after construction.
 */
using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// A uniform spatial grid of the bounding boxes of mesh edges, each box given as
    /// { minX, minY, minZ, maxX, maxY, maxZ }. It finds the boxes that overlap a query box.
    /// </summary>
    public class QuadWildEdgeGrid
    {
        // Variables                                                                                                                
        private List<double[]> _boxes;
        /// <summary>
        /// Lowest corner over all boxes; cell indices count from here.
        /// </summary>
        private double[] _min;
        private double _cellSize;
        private int[] _numOfCells;
        /// <summary>
        /// Box indices for each occupied cell, keyed by GetKey; empty cells have no entry.
        /// </summary>
        private Dictionary<long, List<int>> _boxIdsByCell;
        /// <summary>
        /// For each box, the number of the last Query that tested it; _stamp is that counter.
        /// </summary>
        private int[] _stamps;
        private int _stamp;


        // Constructors                                                                                                             
        public QuadWildEdgeGrid(List<double[]> boxes)
        {
            _boxes = boxes;
            _min = new double[] { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] max = new double[] { -double.MaxValue, -double.MaxValue, -double.MaxValue };
            // Sums all three sides of every box, for the mean side used as the cell size below.
            double sumOfSizes = 0;
            foreach (double[] box in boxes)
            {
                for (int i = 0; i < 3; i++)
                {
                    _min[i] = Math.Min(_min[i], box[i]);
                    max[i] = Math.Max(max[i], box[i + 3]);
                    sumOfSizes += box[i + 3] - box[i];
                }
            }
            // With no boxes, min and max are still ±MaxValue, so they are reset to zero, which
            // leads to a single cell of size 1.
            if (boxes.Count == 0)
            {
                _min = new double[3];
                max = new double[3];
            }
            // The grid cell is about the size of an average edge box
            double extent = Math.Max(max[0] - _min[0], Math.Max(max[1] - _min[1], max[2] - _min[2]));
            _cellSize = boxes.Count > 0 ? sumOfSizes / (3.0 * boxes.Count) : 0;
            // If every box is flat or a point, the mean is zero; then one cell spans the whole
            // extent, or has size 1 if the extent is zero too.
            if (_cellSize <= 0) _cellSize = extent > 0 ? extent : 1;
            // Caps the grid at about 257 cells per axis. E.g. extent 10 and mean side 0.01: the
            // cell size becomes 10/256, and Ceiling(256) + 1 = 257 cells.
            _cellSize = Math.Max(_cellSize, extent / 256);
            _numOfCells = new int[3];
            // The +1 keeps a box that ends exactly on the max face inside the grid; every axis
            // gets at least one cell.
            for (int i = 0; i < 3; i++) _numOfCells[i] = Math.Max(1, (int)Math.Ceiling((max[i] - _min[i]) / _cellSize) + 1);
            //
            _boxIdsByCell = new Dictionary<long, List<int>>();
            for (int i = 0; i < boxes.Count; i++)
            {
                // Tolerance 0: a box is stored only in the cells its own extent touches; queries
                // add their own tolerance.
                GetCellRange(boxes[i], 0, out int[] from, out int[] to);
                for (int x = from[0]; x <= to[0]; x++)
                    for (int y = from[1]; y <= to[1]; y++)
                        for (int z = from[2]; z <= to[2]; z++)
                        {
                            long key = GetKey(x, y, z);
                            if (!_boxIdsByCell.TryGetValue(key, out List<int> ids))
                            {
                                ids = new List<int>();
                                _boxIdsByCell.Add(key, ids);
                            }
                            ids.Add(i);
                        }
            }
            // Stamps and _stamp start at 0, and the first Query raises _stamp to 1, so no box
            // counts as already seen.
            _stamps = new int[boxes.Count];
            _stamp = 0;
        }


        // Methods                                                                                                                  
        /// <summary>
        /// Fills the result with the ascending indices of the boxes that overlap the query box
        /// enlarged by the tolerance.
        /// </summary>
        public void Query(double[] box, double tolerance, List<int> result)
        {
            result.Clear();
            // A new stamp makes every box testable again without clearing _stamps; because Query
            // changes this shared state, calls must not run at the same time.
            _stamp++;
            GetCellRange(box, tolerance, out int[] from, out int[] to);
            for (int x = from[0]; x <= to[0]; x++)
                for (int y = from[1]; y <= to[1]; y++)
                    for (int z = from[2]; z <= to[2]; z++)
                    {
                        if (!_boxIdsByCell.TryGetValue(GetKey(x, y, z), out List<int> ids)) continue;
                        foreach (int id in ids)
                        {
                            // A box that spans several cells is met once per cell; the stamp skips
                            // the repeats.
                            if (_stamps[id] == _stamp) continue;
                            _stamps[id] = _stamp;
                            double[] candidate = _boxes[id];
                            // The cell lookup is coarse, so this exact test against the enlarged
                            // query box decides; boxes that only touch count as overlapping.
                            if (box[0] - tolerance <= candidate[3] && box[3] + tolerance >= candidate[0] &&
                                box[1] - tolerance <= candidate[4] && box[4] + tolerance >= candidate[1] &&
                                box[2] - tolerance <= candidate[5] && box[5] + tolerance >= candidate[2])
                                result.Add(id);
                        }
                    }
            // Cells are visited in grid order, not in box order, hence the sort.
            result.Sort();
        }

        private void GetCellRange(double[] box, double tolerance, out int[] from, out int[] to)
        {
            from = new int[3];
            to = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // E.g. min 0, cell size 0.5 and box x from 1.2 to 1.6 give cells 2 to 3.
                from[i] = Clamp((int)Math.Floor((box[i] - tolerance - _min[i]) / _cellSize), i);
                to[i] = Clamp((int)Math.Floor((box[i + 3] + tolerance - _min[i]) / _cellSize), i);
            }
        }

        /// <summary>
        /// Indices outside the grid go to the nearest border cell, so a query box beyond the grid
        /// still scans valid border cells.
        /// </summary>
        private int Clamp(int index, int direction)
        {
            if (index < 0) return 0;
            if (index >= _numOfCells[direction]) return _numOfCells[direction] - 1;
            return index;
        }

        /// <summary>
        /// Row-major index x·ny·nz + y·nz + z, unique for clamped indices.
        /// </summary>
        private long GetKey(int x, int y, int z)
        {
            return ((long)x * _numOfCells[1] + y) * _numOfCells[2] + z;
        }
    }
}

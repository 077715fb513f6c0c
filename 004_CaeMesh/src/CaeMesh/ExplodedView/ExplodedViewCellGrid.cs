/*
 * Sorts an array of bounding boxes into a uniform 3D grid so that an intersection query only tests
 * the boxes that share grid cells with the query box. The constructor sizes the grid from the
 * union of all boxes and records each box index in every cell its extent overlaps. Intersects maps
 * the query to a clamped cell range and tests the recorded boxes with zero tolerance. Both paths
 * use GetCellRange, Clamp and GetKey, so the grid is built once and then only read.
 */
using CaeGlobals;
using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// A uniform spatial grid of cell bounding boxes that answers whether a query box
    /// intersects any of them.
    /// </summary>
    public class ExplodedViewCellGrid
    {
        // Variables                                                                                                                
        private BoundingBox[] _boxes;
        /// <summary>
        /// The minimum corner of the union of all boxes, which is the origin of cell (0, 0, 0).
        /// </summary>
        private double[] _min;
        private double[] _cellSize;
        /// <summary>
        /// The cell count along each axis, at least 1.
        /// </summary>
        private int[] _numOfCells;
        /// <summary>
        /// Maps a cell key to indices into _boxes; a box that spans several cells is listed in each
        /// of them.
        /// </summary>
        private Dictionary<long, List<int>> _boxIdsByCell;


        // Constructors                                                                                                             
        public ExplodedViewCellGrid(BoundingBox[] boxes)
        {
            _boxes = boxes;
            BoundingBox all = new BoundingBox();
            foreach (BoundingBox box in boxes) all.IncludeBox(box);
            _min = new double[] { all.MinX, all.MinY, all.MinZ };
            double[] size = new double[] { all.MaxX - all.MinX, all.MaxY - all.MinY, all.MaxZ - all.MinZ };
            // About one box per grid cell along each direction of the largest extent
            int numPerDirection = Math.Max(1, (int)Math.Ceiling(Math.Pow(boxes.Length, 1.0 / 3.0)));
            double maxSize = Math.Max(size[0], Math.Max(size[1], size[2]));
            // If every box collapses to one point, maxSize is 0, and a cell size of 1 avoids a
            // division by zero and gives one cell per axis.
            double cellSize = maxSize > 0 ? maxSize / numPerDirection : 1;
            _cellSize = new double[3];
            _numOfCells = new int[3];
            for (int i = 0; i < 3; i++)
            {
                _cellSize[i] = cellSize;
                // All axes share one cubic cell size. For example, 27 boxes with extents 9, 3 and
                // 6 give numPerDirection = 3 and a cell size of 3, so there are 3, 1 and 2 cells.
                _numOfCells[i] = Math.Max(1, (int)Math.Ceiling(size[i] / cellSize));
            }
            //
            _boxIdsByCell = new Dictionary<long, List<int>>();
            for (int i = 0; i < boxes.Length; i++)
            {
                GetCellRange(boxes[i], out int[] from, out int[] to);
                for (int x = from[0]; x <= to[0]; x++)
                {
                    for (int y = from[1]; y <= to[1]; y++)
                    {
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
                }
            }
        }


        // Methods                                                                                                                  
        public bool Intersects(BoundingBox box)
        {
            GetCellRange(box, out int[] from, out int[] to);
            for (int x = from[0]; x <= to[0]; x++)
            {
                for (int y = from[1]; y <= to[1]; y++)
                {
                    for (int z = from[2]; z <= to[2]; z++)
                    {
                        if (_boxIdsByCell.TryGetValue(GetKey(x, y, z), out List<int> ids))
                        {
                            foreach (int id in ids)
                            {
                                // Returns on the first hit; a box listed in several cells of the
                                // range may be tested more than once.
                                if (_boxes[id].Intersects(box, 0)) return true;
                            }
                        }
                    }
                }
            }
            // Also reached when the query range covers only empty cells.
            return false;
        }

        private void GetCellRange(BoundingBox box, out int[] from, out int[] to)
        {
            double[] min = new double[] { box.MinX, box.MinY, box.MinZ };
            double[] max = new double[] { box.MaxX, box.MaxY, box.MaxZ };
            from = new int[3];
            to = new int[3];
            for (int i = 0; i < 3; i++)
            {
                // With _min 0 and cell size 3, a box spanning 2.5 to 7 covers cells 0 to 2.
                // Coordinates outside the grid clamp to the border cells, so an outside query
                // still tests the boxes there.
                from[i] = Clamp((int)Math.Floor((min[i] - _min[i]) / _cellSize[i]), i);
                to[i] = Clamp((int)Math.Floor((max[i] - _min[i]) / _cellSize[i]), i);
            }
        }

        private int Clamp(int index, int direction)
        {
            if (index < 0) return 0;
            if (index >= _numOfCells[direction]) return _numOfCells[direction] - 1;
            return index;
        }

        private long GetKey(int x, int y, int z)
        {
            // A row-major key, unique for in-range indices; the long arithmetic keeps large grids
            // from overflowing int.
            return ((long)x * _numOfCells[1] + y) * _numOfCells[2] + z;
        }
    }
}

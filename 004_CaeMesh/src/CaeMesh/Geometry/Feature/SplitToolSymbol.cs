using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// The temporary visualisation of a splitting tool: its surface, 
    /// border and points. 
    /// </summary>
    [Serializable]
    public class SplitToolSymbol : ISerializable
    {
        private List<double[][]> _surfaceNodeCoor;
        private List<int[][]> _surfaceCells;
        private List<double[][]> _borderNodeCoor;
        private List<int[][]> _borderCells;
        private List<double[]> _points;

        /// <summary>
        /// The surface symbols.
        /// </summary>
        public List<double[][]> SurfaceNodeCoor
        {
            get { return _surfaceNodeCoor; }
        }

        /// <summary>
        /// The surface symbol cells.
        /// </summary>
        public List<int[][]> SurfaceCells
        {
            get { return _surfaceCells; }
        }

        /// <summary>
        /// The border symbols.
        /// </summary>
        public List<double[][]> BorderNodeCoor
        {
            get { return _borderNodeCoor; }
        }

        /// <summary>
        /// The border symbol cells.
        /// </summary>
        public List<int[][]> BorderCells
        {
            get { return _borderCells; }
        }

        /// <summary>
        /// The point symbols.
        /// </summary>
        public List<double[]> Points
        {
            get { return _points; }
        }

        /// <summary>
        /// True if the symbol has no surfaces, borders or points.
        /// </summary>
        public bool IsEmpty
        {
            // Only the coordinate lists and points are tested. The cell lists are filled in step
            // with the coordinate lists by AddSurface and AddBorder.
            get { return _surfaceNodeCoor.Count == 0 && _borderNodeCoor.Count == 0 && _points.Count == 0; }
        }


        public SplitToolSymbol()
        {
            _surfaceNodeCoor = new List<double[][]>();
            _surfaceCells = new List<int[][]>();
            _borderNodeCoor = new List<double[][]>();
            _borderCells = new List<int[][]>();
            _points = new List<double[]>();
        }


        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialized data.</param> 
        /// <param name="context">The source and destination of a serialized 
        /// stream.</param> 
        public SplitToolSymbol(SerializationInfo info, StreamingContext context) : this()
        {
            // Chaining to this() leaves empty lists for missing entries, so IsEmpty and the Add
            // methods do not meet a null list.
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_surfaceNodeCoor":
                        _surfaceNodeCoor = (List<double[][]>)entry.Value;
                        break;
                    case "_surfaceCells":
                        _surfaceCells = (List<int[][]>)entry.Value;
                        break;
                    case "_borderNodeCoor":
                        _borderNodeCoor = (List<double[][]>)entry.Value;
                        break;
                    case "_borderCells":
                        _borderCells = (List<int[][]>)entry.Value;
                        break;
                    case "_points":
                        _points = (List<double[]>)entry.Value;
                        break;
                }
            }
        }


        /// <summary>
        /// Adds a surface symbol.
        /// </summary>
        /// <param name="nodeCoor">The node coordinates.</param>
        /// <param name="cells">The cell node indices.</param>
        public void AddSurface(double[][] nodeCoor, int[][] cells)
        {
            // The data is copied, so later changes to the caller's arrays do not change the
            // symbol. Surface i's coordinates and cells share index i across the two lists.
            _surfaceNodeCoor.Add(Copy(nodeCoor));
            _surfaceCells.Add(Copy(cells));
        }

        /// <summary>
        /// Adds a border symbol.
        /// </summary>
        /// <param name="nodeCoor">The node coordinates.</param>
        /// <param name="cells">The cell node indices.</param>
        public void AddBorder(double[][] nodeCoor, int[][] cells)
        {
            _borderNodeCoor.Add(Copy(nodeCoor));
            _borderCells.Add(Copy(cells));
        }

        /// <summary>
        /// Adds point symbols.
        /// </summary>
        /// <param name="points">The points.</param>
        public void AddPoints(double[][] points)
        {
            // The points array must not be null. Each point is copied, so the caller may reuse its
            // arrays.
            foreach (double[] point in points)
            {
                _points.Add(point.ToArray());
            }
        }


        private static T[][] Copy<T>(T[][] values)
        {
            // This copies two levels: the outer array and each inner array. For int and double
            // this gives an independent copy. Every inner array must be non-null.
            return values.Select(value => value.ToArray()).ToArray();
        }
        

        /// <summary>
        /// This function is required for serialization.
        /// Populates a System.Runtime.Serialization.SerializationInfo 
        /// with the data needed to serialize 
        /// the target object.
        /// </summary>
        /// <param name="info">The System.Runtime.Serialization.SerializationInfo 
        /// to populate with data.</param>
        /// <param name="context">The destination (see System.Runtime.Serialization.StreamingContext) 
        /// for this serialization.</param>
        /// <exception cref="System.Security.SecurityException">The caller does not 
        /// have the required permission</exception>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The keys must match the case labels in the deserialization constructor.
            info.AddValue("_surfaceNodeCoor", _surfaceNodeCoor, typeof(List<double[][]>));
            info.AddValue("_surfaceCells", _surfaceCells, typeof(List<int[][]>));
            info.AddValue("_borderNodeCoor", _borderNodeCoor, typeof(List<double[][]>));
            info.AddValue("_borderCells", _borderCells, typeof(List<int[][]>));
            info.AddValue("_points", _points, typeof(List<double[]>));
        }
    }
}

using System;

namespace CaeMesh
{
    /// <summary>
    /// What a geometry repair would change on a part: the polylines of the changed edges and the changed
    /// points. A preview without data means that the repair would leave the part as it was.
    /// </summary>
    public class GeometryRepairPreview
    {
        // Variables                                                                                                                
        private double[][][] _edges;
        private double[][] _points;
        private bool _refused;


        // Properties                                                                                                               
        public double[][][] Edges { get { return _edges; } }
        public double[][] Points { get { return _points; } }
        /// <summary>
        /// True if the repair would leave the part as it was.
        /// </summary>
        public bool Refused { get { return _refused; } }


        // Constructors                                                                                                             
        public GeometryRepairPreview(double[][][] edges, double[][] points)
        {
            _refused = edges == null || points == null;
            _edges = edges ?? new double[0][][];
            _points = points ?? new double[0][];
        }
    }
}

using CaeGlobals;
using System;

namespace CaeMesh
{
    /// <summary>
    /// A candidate motion direction of a contact interface given by one or more contact faces.
    /// </summary>
    public class ExplodedViewDirectionCandidate
    {
        // Variables                                                                                                                
        private Vec3D _direction;
        private bool _isAxis;


        // Properties                                                                                                               
        public Vec3D Direction { get { return _direction; } }
        /// <summary>
        /// The area of the faces voting for the direction.
        /// </summary>
        public double Weight { get; set; }
        /// <summary>
        /// True if the direction is the axis of rotary faces.
        /// </summary>
        public bool IsAxis { get { return _isAxis; } }
        /// <summary>
        /// The largest radius of the rotary faces voting for the direction.
        /// </summary>
        public double Radius { get; set; }
        public int FaceCount { get; set; }


        // Constructors                                                                                                             
        public ExplodedViewDirectionCandidate(Vec3D direction, double weight, bool isAxis, double radius)
        {
            _direction = direction;
            _isAxis = isAxis;
            Weight = weight;
            Radius = radius;
            FaceCount = 1;
        }
    }
}

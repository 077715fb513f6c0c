using CaeGlobals;
using System;
using System.Collections.Generic;

namespace CaeMesh
{
    /// <summary>
    /// The contact between two clusters: the touching faces of each side and the direction in
    /// which the second cluster is pulled away from the first one.
    /// </summary>
    public class ExplodedViewInterface
    {
        // Variables                                                                                                                
        private int _firstClusterId;
        private int _secondClusterId;
        private List<ExplodedViewFace> _firstFaces;
        private List<ExplodedViewFace> _secondFaces;
        private Vec3D _direction;
        private double _directionConfidence;
        private bool _isAxialDirection;
        private int _shaftClusterId;


        // Properties                                                                                                               
        public int FirstClusterId { get { return _firstClusterId; } }
        public int SecondClusterId { get { return _secondClusterId; } }
        public List<ExplodedViewFace> FirstFaces { get { return _firstFaces; } }
        public List<ExplodedViewFace> SecondFaces { get { return _secondFaces; } }
        /// <summary>
        /// The contact area: the smaller of the face areas of the two sides.
        /// </summary>
        public double Area
        {
            get
            {
                double firstArea = 0;
                double secondArea = 0;
                foreach (ExplodedViewFace face in _firstFaces) firstArea += face.Area;
                foreach (ExplodedViewFace face in _secondFaces) secondArea += face.Area;
                return Math.Min(firstArea, secondArea);
            }
        }
        public bool HasDirection { get { return _direction != null; } }
        /// <summary>
        /// The unit direction in which the second cluster moves away from the first one.
        /// </summary>
        public Vec3D Direction { get { return _direction; } }
        public double DirectionConfidence { get { return _directionConfidence; } }
        /// <summary>
        /// True if the direction is the axis of rotary contact faces.
        /// </summary>
        public bool IsAxialDirection { get { return _isAxialDirection; } }
        /// <summary>
        /// The cluster carrying the convex rotary faces of the contact; -1 if none.
        /// </summary>
        public int ShaftClusterId { get { return _shaftClusterId; } }
        /// <summary>
        /// True if a cluster is mounted on a shaft cluster and pulled along the shaft axis.
        /// </summary>
        public bool IsAxialMount { get { return HasDirection && _isAxialDirection && _shaftClusterId >= 0; } }


        // Constructors                                                                                                             
        public ExplodedViewInterface(int firstClusterId, int secondClusterId)
        {
            _firstClusterId = firstClusterId;
            _secondClusterId = secondClusterId;
            _firstFaces = new List<ExplodedViewFace>();
            _secondFaces = new List<ExplodedViewFace>();
            _direction = null;
            _directionConfidence = 0;
            _isAxialDirection = false;
            _shaftClusterId = -1;
        }


        // Methods                                                                                                                  
        public void AddFacePair(ExplodedViewFace firstFace, ExplodedViewFace secondFace)
        {
            if (!_firstFaces.Contains(firstFace)) _firstFaces.Add(firstFace);
            if (!_secondFaces.Contains(secondFace)) _secondFaces.Add(secondFace);
        }

        public int GetOtherClusterId(int clusterId)
        {
            if (clusterId == _firstClusterId) return _secondClusterId;
            if (clusterId == _secondClusterId) return _firstClusterId;
            return -1;
        }

        public void SetDirection(Vec3D direction, double confidence, bool isAxialDirection, int shaftClusterId)
        {
            _direction = direction;
            _directionConfidence = confidence;
            _isAxialDirection = isAxialDirection;
            _shaftClusterId = shaftClusterId;
        }
    }
}

using System;

namespace CaeMesh
{
    public partial class FeMesh
    {
        #region Face types

        /// <summary>
        /// Recognizes the shapes of the faces of the part (plane, cylinder, cone, sphere, ...); only if they are not
        /// known yet unless redetect is set.
        /// </summary>
        public void DetectPartFaceTypes(BasePart part, bool redetect)
        {
            VisualizationData visualization = part.Visualization;
            if (visualization == null || (!redetect && visualization.FaceTypes != null)) return;
            visualization.FaceTypes = FaceTypeRecognition.GetFaceTypes(visualization, _nodes);
        }

        #endregion
    }
}

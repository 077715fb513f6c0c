using System;
using System.Collections.Generic;
using CaeMesh;

namespace PrePoMax
{
    // A mesh a mesher wrote for one geometry part, from its file to the mesh that is imported into the model
    public class GeneratedMeshData
    {
        public GeometryPart GeometryPart { get; set; }
        public string MeshFileName { get; set; }
        // Set by the mesher when it decides the order itself; else the meshing parameters decide
        public bool? ConvertToSecondOrder { get; set; }
        public bool SmoothShaded { get; set; }
        public FileInOut.Output.QuadWildInputFileInfo QuadWildInputFileInfo { get; set; }
        public string QuadWildDebugTracePrefix { get; set; }
        public bool QuadWildTriangularPreview { get; set; }
        // The work directory is kept after meshing, for debugging
        public bool RetainWorkDirectory { get; set; }
        // Filled when the mesh file is read
        public FeMesh Mesh { get; set; }
        public Dictionary<int, string> ElementIdMaterialName { get; set; }
        // The model parts the mesh replaces
        public string[] RelatedPartNames { get; set; }
    }
}

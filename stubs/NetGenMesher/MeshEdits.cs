// Stand-in for the NetGen mesher program (NetGenMesher.exe): the mesh edit commands PrePoMax writes (the boundary layer
// is in BoundaryLayer.cs),
//   MESH_SPLIT "mesh.inp" "mesh.vol" "splitter" offset maxH minH hausdorff exact    the tetrahedra of the part split by the
//       splitter triangles (nine coordinates a line)
// NetGen cuts the existing tetrahedra at the surface. Gmsh, which does the work of this stand-in, cannot edit an existing
// volume mesh (it fragments volumes only while it meshes a geometry of its own), so the split is refused and nothing is
// written.
using System;
using System.IO;

namespace NetGenMesher
{
    static class MeshEdits
    {
        public static void Split(string meshFileName)
        {
            Refuse(meshFileName, "A part mesh is not split by the gmsh stand-in of NetGen: gmsh cannot cut an existing tetrahedral " +
                                 "mesh by a surface.");
        }
        static void Refuse(string meshFileName, string message)
        {
            if (!File.Exists(meshFileName)) throw new FileNotFoundException("The mesh file " + meshFileName + " does not exist.");
            throw new NotSupportedException(message);
        }
    }
}

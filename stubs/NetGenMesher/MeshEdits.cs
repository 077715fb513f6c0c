// Stand-in for the NetGen mesher program (NetGenMesher.exe): the mesh edit commands PrePoMax writes,
//   MESH_BOUNDARY_LAYER "mesh.inp" "mesh.vol" thickness "faces"    a boundary layer grown from the element faces (element
//       id and face name a line) into the tetrahedra of the CalculiX mesh of a part
//   MESH_SPLIT "mesh.inp" "mesh.vol" "splitter" offset maxH minH hausdorff exact    the tetrahedra of the part split by the
//       splitter triangles (nine coordinates a line)
// NetGen edits the existing tetrahedra: it pushes them away from the faces and fills the gap with prisms, or cuts them at
// the surface. Gmsh, which does the work of this stand-in, cannot edit an existing volume mesh (it extrudes layers and
// fragments volumes only while it meshes a geometry of its own), so both commands are refused and nothing is written.
using System;
using System.IO;

namespace NetGenMesher
{
    static class MeshEdits
    {
        public static void CreateBoundaryLayer(string meshFileName)
        {
            Refuse(meshFileName, "A boundary layer is not grown by the gmsh stand-in of NetGen: gmsh cannot insert prism layers " +
                                 "into an existing tetrahedral mesh.");
        }
        static void Refuse(string meshFileName, string message)
        {
            if (!File.Exists(meshFileName)) throw new FileNotFoundException("The mesh file " + meshFileName + " does not exist.");
            throw new NotSupportedException(message);
        }
    }
}

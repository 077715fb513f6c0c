using System;
using System.IO;
using System.Windows.Forms;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    // Remeshes surface triangulations with the Mmg surface mesher (mmgs): mmgs -in in.mesh -out out.mesh -hmax h
    internal class MmgMesherRunner
    {
        // Variables                                                                                                                
        private readonly Controller _controller;


        // Constructors                                                                                                             
        public MmgMesherRunner(Controller controller)
        {
            _controller = controller;
        }


        // Methods                                                                                                                  
        // Mmg remeshes the triangles of an stl part; the mesh is converted to the second order after it is read
        public GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory)
        {
            return new GeneratedMeshData() { GeometryPart = part, MeshFileName = WriteMesh(part, workDirectory) };
        }
        public FeMesh CreateFirstOrderShellMeshForQuadWild(GeometryPart part, string workDirectory,
                                                           OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            return MesherRunnerTools.ToTriangleShellMesh(FileInOut.Input.MmgFileReader.Read(WriteMesh(part, workDirectory),
                                                                                             MeshRepresentation.Mesh), part.Name);
        }
        // Mmg remeshes the triangles of an stl part; a CAD part has no triangles of its own to start from
        private string WriteMesh(GeometryPart part, string workDirectory)
        {
            if (part.IsCADPart) throw new CaeException("Mmg remeshes stl parts only; use Gmsh or Netgen for the CAD part " +
                                                       part.Name + ".");
            string inputFileName = Path.Combine(workDirectory, "mmgInput.mesh");
            string outputFileName = Path.Combine(workDirectory, "mmgOutput.mesh");
            string[] partNames = _controller.GetMeshablePartNames(new string[] { part.Name });
            FileInOut.Output.MeshFileWriter.Write(inputFileName, _controller.Model.Geometry, partNames,
                                                  FileInOut.Output.MeshExportFormatEnum.MMG);
            double maxH = MesherRunnerTools.GetMaxElementSize(_controller, part);
            string argument = "-in \"" + inputFileName + "\" -out \"" + outputFileName + "\" -hmax " + MesherRunnerTools.Format(maxH);
            //
            MesherRunnerTools.Run(_controller, part, "Mmg", Application.StartupPath + Globals.MmgsMesher, argument,
                                  workDirectory, outputFileName);
            return outputFileName;
        }
    }
}

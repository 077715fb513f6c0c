using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    // A mesher: it previews the edge mesh of a geometry part and meshes it into a file of the work directory
    internal interface IMesherRunner
    {
        MesherTypeEnum MesherType { get; }
        bool CanCreateMeshFromBrep(GeometryPart part);
        bool CanCreateMeshFromStl(GeometryPart part);
        bool PreviewEdgeMeshFromBrep(GeometryPart part, MeshSetupItem[] mesherSetupItems,
                                     OrderedDictionary<string, MeshSetupItem> meshSetupItems, bool previewSweepSourceMesh);
        bool PreviewEdgeMeshFromStl(GeometryPart part, MeshSetupItem[] mesherSetupItems,
                                    OrderedDictionary<string, MeshSetupItem> meshSetupItems);
        GeneratedMeshData CreateMeshFromBrep(GeometryPart part, MeshSetupItem[] mesherSetupItems, string workDirectory);
        GeneratedMeshData CreateMeshFromStl(GeometryPart part, MeshSetupItem[] mesherSetupItems, string workDirectory);
    }
}

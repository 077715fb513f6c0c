using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Meshing  ###########################################################################################################

        // The mesher of the part is chosen by its active mesher setup item; Netgen meshes the parts without one
        private GeneratedMeshData CreateMeshFromBrep(GeometryPart part, string workDirectory)
        {
            return CreateMesh(part, workDirectory, true);
        }
        private GeneratedMeshData CreateMeshFromStl(GeometryPart part, string workDirectory)
        {
            return CreateMesh(part, workDirectory, false);
        }
        private GeneratedMeshData CreateMesh(GeometryPart part, string workDirectory, bool brep)
        {
            MeshSetupItem[] mesherSetupItems = GetActiveValidMesherSetupItems(part.Name, null);
            if (mesherSetupItems.Length > 1)
                throw new CaeException("Exactly one active mesher setup item is allowed for the part " + part.Name + ".");
            MesherTypeEnum mesherType = mesherSetupItems.Length == 0 ? MesherTypeEnum.Netgen : mesherSetupItems[0].MesherType;
            _form?.WriteDataToOutput("Meshing the part " + part.Name + " with " + mesherType + "...");
            //
            if (mesherType == MesherTypeEnum.QuadWild)
            {
                QuadWildMesherRunner quadWildRunner = new QuadWildMesherRunner(this, _netgenRunner, _mmgRunner, _gmshRunner);
                return brep ? quadWildRunner.CreateMeshFromBrep(part, mesherSetupItems, workDirectory)
                            : quadWildRunner.CreateMeshFromStl(part, mesherSetupItems, workDirectory);
            }
            else if (mesherType == MesherTypeEnum.Gmsh) return _gmshRunner.CreateMesh(part, workDirectory);
            else if (mesherType == MesherTypeEnum.Mmg) return _mmgRunner.CreateMesh(part, workDirectory);
            else return _netgenRunner.CreateMesh(part, workDirectory);
        }
        // Shows the edge mesh of each part the item is applied to as the mesher of the part makes it with the mesh setup
        // items: QuadWild the nodes of its triangulation mesher, Gmsh and Netgen the nodes of their edge meshes. True when
        // the edge mesh of every part is shown
        public bool PreviewEdgeMesh(MeshSetupItem meshSetupItem)
        {
            OrderedDictionary<string, MeshSetupItem> meshSetupItems = _model.Geometry.MeshSetupItems;
            string[] partNames = GetMeshablePartNames(meshSetupItem.CreationIds.Select(_model.Geometry.GetPartFromGeometryId)
                                                                                 .Where(part => part != null)
                                                                                 .Select(part => part.Name).Distinct().ToArray());
            bool previewed = partNames.Length > 0;
            foreach (GeometryPart part in partNames.Select(name => _model.Geometry.Parts[name]).OfType<GeometryPart>())
            {
                MeshSetupItem[] mesherSetupItems = GetActiveValidMesherSetupItems(part.Name, meshSetupItems);
                MesherTypeEnum mesherType = mesherSetupItems.Length == 0 ? MesherTypeEnum.Netgen : mesherSetupItems[0].MesherType;
                if (mesherType == MesherTypeEnum.QuadWild)
                {
                    IMesherRunner quadWildRunner = new QuadWildMesherRunner(this, _netgenRunner, _mmgRunner, _gmshRunner);
                    previewed &= part.IsCADPart ? quadWildRunner.PreviewEdgeMeshFromBrep(part, mesherSetupItems, meshSetupItems,
                                                                                         meshSetupItem is SweepMesh)
                                                : quadWildRunner.PreviewEdgeMeshFromStl(part, mesherSetupItems, meshSetupItems);
                }
                else if (mesherType == MesherTypeEnum.Gmsh) previewed &= _gmshRunner.PreviewEdgeNodesForQuadWild(part, meshSetupItems);
                else if (mesherType == MesherTypeEnum.Mmg)
                    throw new CaeException("Mmg keeps the nodes of the edges of the part " + part.Name + ": its edge mesh has no preview.");
                else previewed &= _netgenRunner.PreviewEdgeNodesForQuadWild(part, meshSetupItems);
            }
            return previewed;
        }
        // The local mesh sizes of the part must be positive; a size given by a number of elements needs at least one
        private void CheckLocalMeshSizes(string partName, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            foreach (LocalMeshSize localMeshSize in GetActiveValidMeshSetupItems<LocalMeshSize>(partName, meshSetupItems))
            {
                if (localMeshSize.Type == LocalMeshSizeTypeEnum.NUM_OF_ELEMENTS && localMeshSize.NumOfElements > 0) continue;
                if (!(localMeshSize.MeshSize > 0))
                    throw new CaeException("The local mesh size " + localMeshSize.Name + " of the part " + partName +
                                           " must be larger than 0.");
            }
        }
        private void WriteMeshBatchPerformance(MeshBatchPerformance performance)
        {
            if (_lastMeshedPartNames.Length > 0) WriteDataToOutput("Meshing time: " + performance.ToString());
        }
        // The selection must not keep items of the mesh parts that are removed to be meshed again
        private void ReturnSelectionsToRemeshedParts(string[] meshPartNames)
        {
            if (_model.Mesh == null || _selection.Nodes.Count == 0) return;
            HashSet<int> partIds = new HashSet<int>(meshPartNames.Where(_model.Mesh.Parts.ContainsKey)
                                                                 .Select(name => _model.Mesh.Parts[name].PartId));
            if (partIds.Count > 0 && _currentView == ViewGeometryModelResults.Model) _selection.Clear();
        }

        // The meshing parameters of the settings under a new name
        public MeshingParameters GetDefaultMeshingParameters(string name)
        {
            MeshingParameters meshingParameters = _settings.Meshing.MeshingParameters.DeepClone();
            meshingParameters.Name = name;
            return meshingParameters;
        }

        // The parts that carry the geometry of the parts: the sub parts of a compound part, else the part itself
        public string[] GetMeshablePartNames(string[] partNames)
        {
            List<string> meshablePartNames = new List<string>();
            BasePart part;
            foreach (string partName in partNames)
            {
                if (_model.Geometry.Parts.TryGetValue(partName, out part) && part is CompoundGeometryPart compoundPart)
                    meshablePartNames.AddRange(compoundPart.SubPartNames);
                else meshablePartNames.Add(partName);
            }
            return meshablePartNames.Distinct().ToArray();
        }
        // The meshing parameters of the part: its last active meshing parameters item, else the default ones sized for the part
        public MeshingParameters GetPartMeshingParameters(string partName, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            MeshingParameters[] items = GetActiveValidMeshSetupItems<MeshingParameters>(partName, meshSetupItems);
            if (items.Length > 0) return items[items.Length - 1];
            if (!_model.Geometry.Parts.TryGetValue(partName, out BasePart part)) return GetDefaultMeshingParameters(partName);
            return GetPartDefaultMeshingParameters(partName, new int[] { FeMesh.GetGeometryId(0, (int)GeometryType.Part, part.PartId) }) ??
                   GetDefaultMeshingParameters(partName);
        }
        // The active and valid mesh setup items of the type that are applied to the part (or to one of its sub parts)
        public T[] GetActiveValidMeshSetupItems<T>(string partName, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
            where T : MeshSetupItem
        {
            return GetActiveValidPartMeshSetupItems(partName, meshSetupItems).OfType<T>().ToArray();
        }
        // The active and valid items that choose the mesher of the part: all but the meshing parameters, the local mesh
        // sizes and the shell thickening
        public MeshSetupItem[] GetActiveValidMesherSetupItems(string partName, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            return GetActiveValidPartMeshSetupItems(partName, meshSetupItems)
                   .Where(item => item.MesherType != MesherTypeEnum.None && !(item is MeshingParameters)).ToArray();
        }
        private MeshSetupItem[] GetActiveValidPartMeshSetupItems(string partName, OrderedDictionary<string, MeshSetupItem> meshSetupItems)
        {
            if (meshSetupItems == null) meshSetupItems = _model.Geometry.MeshSetupItems;
            HashSet<int> partIds = new HashSet<int>();
            BasePart part;
            foreach (string name in new string[] { partName }.Concat(GetMeshablePartNames(new string[] { partName })))
            {
                if (_model.Geometry.Parts.TryGetValue(name, out part)) partIds.Add(part.PartId);
            }
            //
            return meshSetupItems.Values.Where(item => item.Active && item.Valid && item.CreationIds != null &&
                                                       item.CreationIds.Any(id => partIds.Contains(
                                                           FeMesh.GetItemTypePartIdsFromGeometryId(id)[2])))
                                        .ToArray();
        }

        #endregion  ################################################################################################################
    }
}

/*
 * Mesh tools on the model mesh that rely on outside code: element quality through the Gmsh API,
 * shell remeshing through _mmgRunner, and boundary layers and splitting through _netgenRunner.
 * Faces and edges can also be found again by angle. The runners return a separate FeMesh that
 * ReplacePartElements merges into the model mesh: new nodes and elements are shifted above the
 * current largest ids, the replaced elements are removed, and nodes left without elements are
 * dropped. GetSharedNodeIds lets remeshed triangles reuse the nodes they share with the rest of
 * the mesh. Each tool ends with UpdateAfterMeshToolChanged, and each *Command method records its
 * tool through _commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using GmshCommon;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Mesh tools  ########################################################################################################

        // The elements of the model parts whose gmsh quality is larger than the limit, or not larger: gmsh gets the corner
        // nodes of the shell and solid elements as discrete entities and measures them
        public int[] GetElementIdsFromElementQuality(string elementQualityMetric, string[] partNames, bool largerThan, double limit)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            // Only elements of dimension 2 or more are measured, so beam elements of the parts are
            // left out.
            FeElement[] elements = mesh.GetElementIdsFromPartNames(partNames).Select(id => mesh.Elements[id])
                                       .Where(element => element.Dimension >= 2).ToArray();
            if (elements.Length == 0)
                throw new CaeException("The parts " + string.Join(", ", partNames) + " hold no shell or solid elements.");
            double[] qualities;
            // Finalize in the finally block closes the gmsh session even when building the model
            // or measuring fails.
            Gmsh.Initialize();
            try
            {
                Gmsh.Model.Add("Quality");
                // Only corner nodes are passed, so second-order elements are measured as their
                // first-order forms.
                int[] nodeIds = elements.SelectMany(element => element.GetCornerNodeIds()).Distinct().ToArray();
                bool nodesAdded = false;
                // Dimensions are taken from the highest down, so solids come before shells.
                foreach (var dimension in elements.GroupBy(element => element.Dimension).OrderByDescending(group => group.Key))
                {
                    int tag = Gmsh.Model.AddDiscreteEntity(dimension.Key);
                    // The nodes are held by the entity of the highest dimension
                    if (!nodesAdded)
                        Gmsh.Model.Mesh.AddNodes(dimension.Key, tag, nodeIds.Select(id => (IntPtr)id).ToArray(),
                                                 nodeIds.SelectMany(id => mesh.Nodes[id].Coor).ToArray());
                    // Later entities refer to the nodes already added instead of adding them
                    // again.
                    nodesAdded = true;
                    // Elements are grouped by gmsh type, and each type gets its element ids and
                    // one flat list of corner node ids; two triangles give six node tags.
                    var types = dimension.GroupBy(element => GetGmshElementType(element)).ToArray();
                    Gmsh.Model.Mesh.AddElements(dimension.Key, tag, types.Select(type => type.Key).ToArray(),
                                                types.Select(type => type.Select(element => (IntPtr)element.Id).ToArray()).ToArray(),
                                                types.Select(type => type.SelectMany(element => element.GetCornerNodeIds())
                                                                         .Select(id => (IntPtr)id).ToArray()).ToArray());
                }
                // The qualities come back in the order of the ids passed, so quality i belongs to
                // elements[i].
                Gmsh.Model.Mesh.GetElementQualities(elements.Select(element => (IntPtr)element.Id).ToArray(), out qualities,
                                                    elementQualityMetric);
            }
            catch (Exception ex) when (!(ex is CaeException))
            {
                // gmsh errors are rethrown as CaeException with their message, while a
                // CaeException passes through unchanged.
                throw new CaeException(ex.Message);
            }
            finally
            {
                Gmsh.Finalize();
            }
            // The test is strict in one direction only. With limit 0.3 and qualities 0.2, 0.3 and
            // 0.5, largerThan returns the 0.5 element, and otherwise it returns the 0.2 and 0.3
            // elements.
            return elements.Where((element, i) => largerThan ? qualities[i] > limit : qualities[i] <= limit)
                           .Select(element => element.Id).ToArray();
        }
        public void FindEdgesByAngleForModelPartsCommand(string[] partNames, double edgeAngle)
        {
            _commands.AddAndExecute(new CFindEdgesByAngleForModelParts(partNames, edgeAngle));
        }
        // The faces of the model parts are found again from the angle between their cells, and the edges between them
        public void FindEdgesByAngleForModelParts(string[] partNames, double edgeAngle)
        {
            foreach (string partName in partNames)
            {
                BasePart part = _model.Mesh.Parts[partName];
                // The part's visualization is extracted again with the given edge angle.
                _model.Mesh.ExtractShellPartVisualization(part, false, edgeAngle);
                _form?.UpdateTreeNode(ViewGeometryModelResults.Model, part.Name, part, old: null, setSelected: true);
            }
            UpdateAfterPartsChanged();
            // Empty selections count as invalid here, unlike after the mesh tools.
            CheckAndUpdateModelValidity(emptySelectionsAreOK: false);
            FeModelUpdate(UpdateType.DrawModel);
        }
        public void RemeshElementsCommand(RemeshingParameters remeshingParameters)
        {
            _commands.AddAndExecute(new CRemeshElements(remeshingParameters));
        }
        // Mmg remeshes the shell elements of the region, part by part; the new triangles take the place of the elements and
        // are of the second order when the part's elements were
        public void RemeshElements(RemeshingParameters remeshingParameters)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            // Only shell elements of the region are remeshed, and solid elements in the region are
            // ignored.
            int[] elementIds = GetRegionElementIds(mesh, remeshingParameters).Where(id => mesh.Elements[id].Dimension == 2).ToArray();
            if (elementIds.Length == 0) throw new CaeException("No element was remeshed: the region holds no shell elements.");
            string workDirectory = _settings.GetWorkDirectory();
            // The elements are grouped by part so that each Mmg call sees one part.
            foreach (var partElementIds in elementIds.GroupBy(id => mesh.Elements[id].PartId))
            {
                BasePart part = mesh.GetPartFromId(partElementIds.Key);
                FeMesh remeshed = _mmgRunner.RemeshElements(mesh, part, partElementIds.ToArray(), remeshingParameters, workDirectory);
                // The new triangles become second order when the part holds any parabolic
                // triangles or quadrilaterals.
                if (part.ElementTypes.Any(type => type == typeof(ParabolicTriangleElement) || type == typeof(ParabolicQuadrilateralElement)))
                    CaeModel.FeModel.ConvertToSecondOrder(remeshed);
                // The shared nodes join the new triangles to the elements around the region
                // instead of leaving duplicate nodes there.
                int count = ReplacePartElements(mesh, part, partElementIds.ToArray(), remeshed,
                                                GetSharedNodeIds(mesh, partElementIds.ToArray(), remeshed));
                WriteDataToOutput("Remeshing: " + partElementIds.Count() + " elements of the part " + part.Name + " were remeshed into " +
                                  count + " elements.");
            }
            UpdateAfterMeshToolChanged();
        }
        public void CreateBoundaryLayerCommand(GeometrySelection geometrySelection, double thickness)
        {
            _commands.AddAndExecute(new CCreateBoundaryLayer(geometrySelection, thickness));
        }
        // NetGen grows a boundary layer from the selected surfaces into the tetrahedra of each of their parts
        public void CreateBoundaryLayer(GeometrySelection geometrySelection, double thickness)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            // The selection is resolved to face ids, and each face id yields its element and,
            // through it, its part.
            int[] faceIds = mesh.GetIdsFromGeometryIds(geometrySelection.GeometryIds, vtkSelectItem.Surface, false);
            string workDirectory = _settings.GetWorkDirectory();
            foreach (var partFaceIds in faceIds.GroupBy(id => mesh.Elements[FeSurface.GetElementIdFromFaceId(id)].PartId))
            {
                BasePart part = mesh.GetPartFromId(partFaceIds.Key);
                FeMesh layered = _netgenRunner.CreateBoundaryLayer(mesh, part, partFaceIds.ToArray(), thickness, workDirectory);
                // All elements of the part are replaced. No nodes are kept, so every node of the
                // layered mesh is new, and the part's old nodes are dropped once no element uses
                // them.
                ReplacePartElements(mesh, part, part.Labels, layered, null);
            }
            UpdateAfterMeshToolChanged();
        }
        public void SplitPartMeshUsingSurfaceCommand(SplitPartMeshData splitPartMeshData)
        {
            _commands.AddAndExecute(new CSplitPartMeshUsingSurface(splitPartMeshData));
        }
        // NetGen splits the tetrahedra of the base part by the triangles of the splitter surface; the part keeps the tetrahedra
        // of the first piece and each other piece is a new part
        public void SplitPartMeshUsingSurface(SplitPartMeshData splitPartMeshData)
        {
            FeMesh mesh = GetPartsMesh(ViewGeometryModelResults.Model);
            BasePart part;
            // The base part is taken by name, or as the first part of the resolved selection.
            if (splitPartMeshData.MasterRegionType == RegionTypeEnum.PartName) part = mesh.Parts[splitPartMeshData.MasterRegionName];
            else part = mesh.GetPartFromId(ResolveRegionSelection(splitPartMeshData.MasterCreationData, vtkSelectItem.Part).First());
            int[] faceIds;
            if (splitPartMeshData.SlaveRegionType == RegionTypeEnum.SurfaceName) faceIds = mesh.Surfaces[splitPartMeshData.SlaveRegionName].FaceIds;
            else faceIds = ResolveRegionSelection(splitPartMeshData.SlaveCreationData, vtkSelectItem.Surface);
            // Four- and eight-node faces are split along the diagonal from corner 0 to corner 2
            // into two triangles. Other faces give the first three nodes, the corners of a
            // six-node triangle.
            int[][] triangles = faceIds.Select(faceId => mesh.GetCellFromFaceId(faceId, out _, out _))
                                       .SelectMany(cell => cell.Length == 4 || cell.Length == 8 ?
                                                   new int[][] { new int[] { cell[0], cell[1], cell[2] }, new int[] { cell[0], cell[2], cell[3] } } :
                                                   new int[][] { new int[] { cell[0], cell[1], cell[2] } }).ToArray();
            FeMesh split = _netgenRunner.SplitPartMesh(mesh, part, triangles, splitPartMeshData, _settings.GetWorkDirectory());
            // The split mesh becomes second order when the part holds parabolic tetrahedra.
            if (part.ElementTypes.Contains(typeof(ParabolicTetraElement))) CaeModel.FeModel.ConvertToSecondOrder(split);
            mesh.UpdateMaxNodeAndElementIds();
            // The largest element id is taken before the replacement, because ReplacePartElements
            // gives split element k the id maxElementId + k. With a largest id of 1000, piece
            // element 5 becomes 1005.
            int maxElementId = mesh.MaxElementId;
            ReplacePartElements(mesh, part, part.Labels, split, null);
            //
            List<string> partNames = new List<string>() { part.Name };
            // The first piece stays in the part, and each later piece leaves it for a new part.
            foreach (BasePart piece in split.Parts.Values.Skip(1))
            {
                HashSet<int> elementIds = new HashSet<int>(piece.Labels.Select(id => maxElementId + id));
                mesh.UpdatePartElements(part, part.Labels.Where(id => !elementIds.Contains(id)).ToArray());
                partNames.Add(mesh.AddPartFromElements(GetNewPartName(part.Name), elementIds.ToArray()).Name);
            }
            WriteDataToOutput("Split: the part " + part.Name + " was split into the parts " + string.Join(", ", partNames) + ".");
            UpdateAfterMeshToolChanged();
        }
        // The items of a selection of the model
        private int[] ResolveRegionSelection(Selection creationData, vtkSelectItem selectItem)
        {
            // The deep copy keeps the stored creation data from being changed when its view and
            // item type are set.
            Selection selection = creationData.DeepCopy(true);
            selection.CurrentView = (int)ViewGeometryModelResults.Model;
            selection.SelectItem = selectItem;
            return ResolveSelectionItemIds(selection);
        }
        // The nodes of the new mesh at the places of the nodes the elements share with the other elements of the mesh, with
        // the ids of these
        private static Dictionary<int, int> GetSharedNodeIds(FeMesh mesh, int[] elementIds, FeMesh newMesh)
        {
            HashSet<int> regionElementIds = new HashSet<int>(elementIds);
            int[] nodeIds = mesh.GetNodeIdsFromElementIds(elementIds);
            // These are the nodes of the elements outside the region that touch its nodes, so a
            // region node in this set is shared with the rest of the mesh.
            HashSet<int> otherNodeIds = new HashSet<int>(mesh.GetElementIdsFromNodeIds(nodeIds).Where(id => !regionElementIds.Contains(id))
                                                             .SelectMany(id => mesh.Elements[id].NodeIds));
            int[] sharedNodeIds = nodeIds.Where(otherNodeIds.Contains).ToArray();
            // The tolerance scales with the region's size: a bounding box diagonal of 100 gives
            // 1E-4.
            double tolerance = 1E-6 * mesh.GetBoundingBox(nodeIds).GetDiagonal();
            Dictionary<int, int> newNodeIdNodeId = new Dictionary<int, int>();
            foreach (FeNode node in newMesh.Nodes.Values)
            {
                // Each new node takes the first shared node within the tolerance, and a result of
                // 0 from FirstOrDefault is read as no match.
                int nodeId = sharedNodeIds.FirstOrDefault(id => Distance(mesh.Nodes[id].Coor, node.Coor) < tolerance);
                if (nodeId != 0) newNodeIdNodeId[node.Id] = nodeId;
            }
            return newNodeIdNodeId;
        }
        // The elements of the mesh take the place of the part's elements; their nodes and elements follow the largest ids, but
        // for the kept nodes, which take the ids of the mesh's nodes
        private static int ReplacePartElements(FeMesh mesh, BasePart part, int[] elementIds, FeMesh newMesh,
                                               Dictionary<int, int> keptNodeIds)
        {
            mesh.UpdateMaxNodeAndElementIds();
            // The largest node id includes reference points, so the new node ids stay clear of
            // them too.
            int maxNodeId = mesh.GetMaxNodeIdWithReferencePoints();
            int maxElementId = mesh.MaxElementId;
            Dictionary<int, int> newNodeIds = new Dictionary<int, int>();
            foreach (FeNode node in newMesh.Nodes.Values)
            {
                if (keptNodeIds != null && keptNodeIds.TryGetValue(node.Id, out int nodeId)) newNodeIds.Add(node.Id, nodeId);
                else
                {
                    // New node k gets id maxNodeId + k: with a largest id of 500, new node 3
                    // becomes 503.
                    newNodeIds.Add(node.Id, maxNodeId + node.Id);
                    mesh.Nodes.Add(maxNodeId + node.Id, new FeNode(maxNodeId + node.Id, node.Coor));
                }
            }
            List<int> newElementIds = new List<int>();
            foreach (FeElement element in newMesh.Elements.Values)
            {
                // The copy keeps the element's type, and its id, part and node ids are changed to
                // those in the model mesh.
                FeElement newElement = element.DeepCopy();
                newElement.Id = maxElementId + element.Id;
                newElement.PartId = part.PartId;
                newElement.NodeIds = element.NodeIds.Select(nodeId => newNodeIds[nodeId]).ToArray();
                mesh.Elements.Add(newElement.Id, newElement);
                newElementIds.Add(newElement.Id);
            }
            HashSet<int> removedElementIds = new HashSet<int>(elementIds);
            foreach (int elementId in removedElementIds) mesh.Elements.Remove(elementId);
            // The part's labels become its remaining elements followed by the new ones.
            mesh.UpdatePartElements(part, part.Labels.Where(id => !removedElementIds.Contains(id)).Concat(newElementIds).ToArray());
            HashSet<int> usedNodeIds = new HashSet<int>(mesh.Elements.Values.SelectMany(element => element.NodeIds));
            // Nodes that no element of the whole mesh uses any longer are removed.
            foreach (int nodeId in mesh.Nodes.Keys.Where(id => !usedNodeIds.Contains(id)).ToArray()) mesh.Nodes.Remove(nodeId);
            mesh.UpdateMaxNodeAndElementIds();
            return newElementIds.Count;
        }
        private void UpdateAfterMeshToolChanged()
        {
            // Element types are updated first because a tool can change them, for example to
            // second order or to layered solids.
            _model.UpdateMeshPartsElementTypes(false);
            UpdateAfterPartsChanged();
            CheckAndUpdateModelValidity(true);
            FeModelUpdate(UpdateType.DrawModel);
        }
        // The elements of an element set region, or of a selection of elements or geometry
        private int[] GetRegionElementIds(FeMesh mesh, IMultiRegion region)
        {
            if (region.RegionType == RegionTypeEnum.ElementSetName)
            {
                if (!mesh.ElementSets.TryGetValue(region.RegionName, out FeElementSet elementSet))
                    throw new CaeException("The element set " + region.RegionName + " does not exist.");
                // A set made from parts holds part ids in its labels, and these are expanded to
                // the elements of those parts.
                return elementSet.CreatedFromParts ? elementSet.Labels.SelectMany(partId => mesh.GetPartFromId(partId).Labels).ToArray()
                                                   : elementSet.Labels;
            }
            // Any other region is resolved as a selection of element items.
            return ResolveRegionSelection(region.CreationData, vtkSelectItem.Element);
        }
        // The gmsh type of the first order element of the corner nodes
        private static int GetGmshElementType(FeElement element)
        {
            int numOfCorners = element.NumOfCornerNodes;
            // In gmsh numbering a shell with three corners is type 2, a triangle, and any other
            // shell is type 3, a quadrilateral.
            if (element.Dimension == 2) return numOfCorners == 3 ? 2 : 3;
            // Solids with four, eight or six corners give types 4, 5 and 6, a tetrahedron,
            // hexahedron or prism, and any other solid gives 7, a pyramid.
            return numOfCorners == 4 ? 4 : numOfCorners == 8 ? 5 : numOfCorners == 6 ? 6 : 7;
        }

        #endregion  ################################################################################################################
    }
}

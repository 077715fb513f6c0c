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
            FeElement[] elements = mesh.GetElementIdsFromPartNames(partNames).Select(id => mesh.Elements[id])
                                       .Where(element => element.Dimension >= 2).ToArray();
            if (elements.Length == 0) throw new CaeException("The parts " + string.Join(", ", partNames) + " hold no shell or solid elements.");
            double[] qualities;
            Gmsh.Initialize();
            try
            {
                Gmsh.Model.Add("Quality");
                int[] nodeIds = elements.SelectMany(element => element.GetCornerNodeIds()).Distinct().ToArray();
                int nodeTag = 0;
                foreach (var dimension in elements.GroupBy(element => element.Dimension).OrderByDescending(group => group.Key))
                {
                    int tag = Gmsh.Model.AddDiscreteEntity(dimension.Key);
                    if (nodeTag++ == 0)
                        Gmsh.Model.Mesh.AddNodes(dimension.Key, tag, nodeIds.Select(id => (IntPtr)id).ToArray(),
                                                 nodeIds.SelectMany(id => mesh.Nodes[id].Coor).ToArray());
                    var types = dimension.GroupBy(element => GetGmshElementType(element)).ToArray();
                    Gmsh.Model.Mesh.AddElements(dimension.Key, tag, types.Select(type => type.Key).ToArray(),
                                                types.Select(type => type.Select(element => (IntPtr)element.Id).ToArray()).ToArray(),
                                                types.Select(type => type.SelectMany(element => element.GetCornerNodeIds())
                                                                         .Select(id => (IntPtr)id).ToArray()).ToArray());
                }
                Gmsh.Model.Mesh.GetElementQualities(elements.Select(element => (IntPtr)element.Id).ToArray(), out qualities,
                                                    elementQualityMetric);
            }
            catch (Exception ex) when (!(ex is CaeException))
            {
                throw new CaeException(ex.Message);
            }
            finally
            {
                Gmsh.Finalize();
            }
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
                _model.Mesh.ExtractShellPartVisualization(part, false, edgeAngle);
                _form?.UpdateTreeNode(ViewGeometryModelResults.Model, part.Name, part, old: null, setSelected: true);
            }
            UpdateAfterPartsChanged();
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
            int[] elementIds = GetRegionElementIds(mesh, remeshingParameters).Where(id => mesh.Elements[id].Dimension == 2).ToArray();
            if (elementIds.Length == 0) throw new CaeException("No element was remeshed: the region holds no shell elements.");
            string workDirectory = _settings.GetWorkDirectory();
            foreach (var partElementIds in elementIds.GroupBy(id => mesh.Elements[id].PartId))
            {
                BasePart part = mesh.GetPartFromId(partElementIds.Key);
                FeMesh remeshed = _mmgRunner.RemeshElements(mesh, part, partElementIds.ToArray(), remeshingParameters, workDirectory);
                if (part.ElementTypes.Any(type => type == typeof(ParabolicTriangleElement) || type == typeof(ParabolicQuadrilateralElement)))
                    CaeModel.FeModel.ConvertToSecondOrder(remeshed);
                // The new nodes and elements follow the largest ids
                mesh.UpdateMaxNodeAndElementIds();
                int maxNodeId = mesh.GetMaxNodeIdWithReferencePoints();
                int maxElementId = mesh.MaxElementId;
                foreach (FeNode node in remeshed.Nodes.Values) mesh.Nodes.Add(maxNodeId + node.Id, new FeNode(maxNodeId + node.Id, node.Coor));
                List<int> newElementIds = new List<int>();
                foreach (FeElement element in remeshed.Elements.Values)
                {
                    int id = maxElementId + element.Id;
                    int[] nodeIds = element.NodeIds.Select(nodeId => maxNodeId + nodeId).ToArray();
                    mesh.Elements.Add(id, element is ParabolicTriangleElement ? new ParabolicTriangleElement(id, part.PartId, nodeIds) :
                                          (FeElement)new LinearTriangleElement(id, part.PartId, nodeIds));
                    newElementIds.Add(id);
                }
                HashSet<int> removedElementIds = new HashSet<int>(partElementIds);
                foreach (int elementId in removedElementIds) mesh.Elements.Remove(elementId);
                mesh.UpdatePartElements(part, part.Labels.Where(id => !removedElementIds.Contains(id)).Concat(newElementIds).ToArray());
                HashSet<int> usedNodeIds = new HashSet<int>(mesh.Elements.Values.SelectMany(element => element.NodeIds));
                foreach (int nodeId in mesh.Nodes.Keys.Where(id => !usedNodeIds.Contains(id)).ToArray()) mesh.Nodes.Remove(nodeId);
                WriteDataToOutput("Remeshing: " + removedElementIds.Count + " elements of the part " + part.Name + " were remeshed into " +
                                  newElementIds.Count + " elements.");
            }
            mesh.UpdateMaxNodeAndElementIds();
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
                return elementSet.CreatedFromParts ? elementSet.Labels.SelectMany(partId => mesh.GetPartFromId(partId).Labels).ToArray()
                                                   : elementSet.Labels;
            }
            Selection selection = region.CreationData.DeepCopy(true);
            selection.CurrentView = (int)ViewGeometryModelResults.Model;
            selection.SelectItem = vtkSelectItem.Element;
            return ResolveSelectionItemIds(selection);
        }
        // The gmsh type of the first order element of the corner nodes
        private static int GetGmshElementType(FeElement element)
        {
            int numOfCorners = element.NumOfCornerNodes;
            if (element.Dimension == 2) return numOfCorners == 3 ? 2 : 3;
            return numOfCorners == 4 ? 4 : numOfCorners == 8 ? 5 : numOfCorners == 6 ? 6 : 7;
        }

        #endregion  ################################################################################################################
    }
}

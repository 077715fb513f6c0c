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

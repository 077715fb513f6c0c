using CaeGlobals;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeMesh
{
    public partial class FeMesh
    {
        #region Thicken shell

        /// <summary>
        /// The reason the cells of a shell part cannot be thickened: neighbouring cells whose normals point to opposite
        /// sides; null if the part is consistently oriented.
        /// </summary>
        public static string GetThickenShellMeshOrientationError(BasePart part)
        {
            // A consistently oriented pair of cells runs through their common edge in opposite directions
            HashSet<(int, int)> directedEdges = new HashSet<(int, int)>();
            foreach (int[] cell in part.Visualization.Cells)
            {
                foreach (int[] edgeCell in GetVisualizationEdgeCells(cell, ElementFaceType.Face))
                {
                    if (!directedEdges.Add((edgeCell[0], edgeCell[1])))
                        return "The shell part '" + part.Name + "' is not consistently oriented: the normals of its " +
                               "elements next to the nodes " + edgeCell[0] + " and " + edgeCell[1] +
                               " point to opposite sides.";
                }
            }
            return null;
        }
        /// <summary>
        /// The unit normals at the nodes of the shell parts of the mesh, averaged over the cells of the nodes. With
        /// keepModelEdges the normal at a node on a model edge is lengthened so that every face next to it is offset by
        /// the same distance, which keeps the model edges sharp. For a CAD part of this geometry the normals inside its
        /// faces are taken from the geometry, if getNormalsFromGeometry gives them: it gets the part and the node
        /// coordinates and returns a normal or null for each coordinate.
        /// </summary>
        public Dictionary<int, Vec3D> GetNodeNormals(string[] partNames, FeMesh mesh, bool keepModelEdges,
                                                     Func<GeometryPart, double[][], double[][]> getNormalsFromGeometry)
        {
            Dictionary<int, Vec3D> normals = new Dictionary<int, Vec3D>();
            foreach (string partName in partNames)
            {
                if (!mesh.Parts.TryGetValue(partName, out BasePart meshPart)) continue;
                VisualizationData visualization = meshPart.Visualization;
                // The area-weighted normal of each face at each of its nodes
                Dictionary<int, Dictionary<int, double[]>> nodeIdFaceIdNormal = new Dictionary<int, Dictionary<int, double[]>>();
                for (int faceId = 0; faceId < visualization.FaceCount; faceId++)
                {
                    foreach (int cellId in visualization.CellIdsByFace[faceId])
                    {
                        int[] cell = visualization.Cells[cellId];
                        double area = mesh.GetCellAreaAndNormal(cell, out double[] normal);
                        foreach (int nodeId in cell)
                        {
                            if (!nodeIdFaceIdNormal.TryGetValue(nodeId, out var faceIdNormal))
                                nodeIdFaceIdNormal.Add(nodeId, faceIdNormal = new Dictionary<int, double[]>());
                            if (!faceIdNormal.TryGetValue(faceId, out double[] sum)) faceIdNormal.Add(faceId, sum = new double[3]);
                            for (int i = 0; i < 3; i++) sum[i] += area * normal[i];
                        }
                    }
                }
                int[] nodeIds = nodeIdFaceIdNormal.Keys.OrderBy(id => id).ToArray();
                // The normals of the CAD geometry
                double[][] geometryNormals = null;
                if (getNormalsFromGeometry != null && _parts.TryGetValue(partName, out BasePart basePart) &&
                    basePart is GeometryPart geometryPart && geometryPart.IsCADPart)
                    geometryNormals = getNormalsFromGeometry(geometryPart, nodeIds.Select(id => mesh.Nodes[id].Coor).ToArray());
                //
                for (int i = 0; i < nodeIds.Length; i++)
                {
                    double[][] faceNormals = nodeIdFaceIdNormal[nodeIds[i]].Values.Select(Normalize).ToArray();
                    double[] normal = Normalize(nodeIdFaceIdNormal[nodeIds[i]].Values.Aggregate(new double[3],
                                                (sum, n) => new double[] { sum[0] + n[0], sum[1] + n[1], sum[2] + n[2] }));
                    if (faceNormals.Length == 1)
                    {
                        double[] geometryNormal = geometryNormals?[i];
                        if (geometryNormal != null)
                            normal = Normalize(Dot(geometryNormal, normal) < 0 ?
                                               geometryNormal.Select(value => -value).ToArray() : geometryNormal);
                    }
                    else if (keepModelEdges)
                    {
                        normal = Normalize(faceNormals.Aggregate(new double[3],
                                           (sum, n) => new double[] { sum[0] + n[0], sum[1] + n[1], sum[2] + n[2] }));
                        double minProjection = faceNormals.Min(n => Dot(n, normal));
                        if (minProjection > 0.1) normal = normal.Select(value => value / minProjection).ToArray();
                    }
                    normals[nodeIds[i]] = new Vec3D(normal);
                }
            }
            return normals;
        }
        /// <summary>
        /// Replaces the linear triangles and quadrilaterals of the shell parts by layers of wedges and hexahedra along
        /// the node normals; the solid is the thickness thick and its mid-surface lies the offset from the shell along
        /// the normals. layerCoor holds the coordinates of the nodes of the parts (in the order of their ids) on each
        /// layer. With debug only layerCoor is computed and the mesh is kept. Returns the warnings; a part with a
        /// warning is not thickened.
        /// </summary>
        public string[] ThickenShellMesh(string[] partNames, Dictionary<int, Vec3D> normals, double thickness,
                                         int numberOfLayers, double offset, bool debug, out double[][][] layerCoor)
        {
            List<string> warnings = new List<string>();
            List<BasePart> parts = new List<BasePart>();
            List<int> nodeIdList = new List<int>();
            foreach (string partName in partNames)
            {
                BasePart part = _parts[partName];
                if (part.Labels.Any(id => !(_elements[id] is LinearTriangleElement || _elements[id] is LinearQuadrilateralElement)))
                {
                    warnings.Add("The part '" + partName + "' contains elements other than linear triangles and " +
                                 "quadrilaterals, which cannot be thickened.");
                    continue;
                }
                int[] partNodeIds = GetNodeIdsFromElementIds(part.Labels);
                int missing = partNodeIds.FirstOrDefault(id => !normals.ContainsKey(id));
                if (missing != 0)
                {
                    warnings.Add("The node " + missing + " of the part '" + partName + "' has no normal to thicken along.");
                    continue;
                }
                parts.Add(part);
                nodeIdList.AddRange(partNodeIds);
            }
            int[] nodeIds = nodeIdList.Distinct().OrderBy(id => id).ToArray();
            // The node coordinates of the layers
            layerCoor = new double[numberOfLayers + 1][][];
            for (int k = 0; k <= numberOfLayers; k++)
            {
                double distance = offset - thickness / 2 + thickness * k / numberOfLayers;
                layerCoor[k] = nodeIds.Select(id => AddScaled(_nodes[id].Coor, normals[id].Coor, distance)).ToArray();
            }
            if (debug || parts.Count == 0) return warnings.ToArray();
            // The nodes of the layers
            UpdateMaxNodeAndElementIds();
            Dictionary<int, int>[] layerNodeIds = new Dictionary<int, int>[numberOfLayers + 1];
            int nodeId = _maxNodeId;
            for (int k = 0; k <= numberOfLayers; k++)
            {
                layerNodeIds[k] = new Dictionary<int, int>();
                for (int i = 0; i < nodeIds.Length; i++)
                {
                    layerNodeIds[k].Add(nodeIds[i], ++nodeId);
                    _nodes.Add(nodeId, new FeNode(nodeId, layerCoor[k][i]));
                }
            }
            // The solid elements of each shell element
            int elementId = _maxElementId;
            int numOfInverted = 0;
            foreach (BasePart part in parts)
            {
                List<int> solidIds = new List<int>();
                foreach (int shellId in part.Labels)
                {
                    int[] shellNodeIds = _elements[shellId].NodeIds;
                    for (int k = 0; k < numberOfLayers; k++)
                    {
                        int[] solidNodeIds = shellNodeIds.Select(id => layerNodeIds[k][id])
                                                         .Concat(shellNodeIds.Select(id => layerNodeIds[k + 1][id])).ToArray();
                        FeElement solid;
                        if (shellNodeIds.Length == 3) solid = new LinearWedgeElement(++elementId, part.PartId, solidNodeIds);
                        else solid = new LinearHexaElement(++elementId, part.PartId, solidNodeIds);
                        _elements.Add(solid.Id, solid);
                        solidIds.Add(solid.Id);
                        if (IsInverted(solid, shellNodeIds.Length)) numOfInverted++;
                    }
                    _elements.Remove(shellId);
                }
                UpdatePartElements(part, solidIds.ToArray());
                part.PartType = PartType.Solid;
                part.MassProperties = ComputeMassProperties(part);
            }
            if (numOfInverted > 0)
                warnings.Add(numOfInverted + " of the thickened elements are inverted: the thickness is too large for " +
                             "the curvature of the shell.");
            // The shell nodes no element uses any more
            HashSet<int> usedNodeIds = new HashSet<int>(_elements.Values.SelectMany(element => element.NodeIds));
            foreach (int id in nodeIds)
            {
                if (!usedNodeIds.Contains(id)) _nodes.Remove(id);
            }
            foreach (FeNodeSet nodeSet in _nodeSets.Values) nodeSet.Labels = nodeSet.Labels.Where(_nodes.ContainsKey).ToArray();
            UpdateMaxNodeAndElementIds();
            ComputeBoundingBox();
            return warnings.ToArray();
        }
        /// <summary>
        /// A wedge or hexahedron is inverted if its first corner and the corners next to it form a left-handed system.
        /// </summary>
        private bool IsInverted(FeElement solid, int numOfShellNodes)
        {
            int[] ids = solid.NodeIds;
            double[] p0 = _nodes[ids[0]].Coor;
            double[] a = Subtract(_nodes[ids[1]].Coor, p0);
            double[] b = Subtract(_nodes[ids[numOfShellNodes == 3 ? 2 : 3]].Coor, p0);
            double[] c = Subtract(_nodes[ids[numOfShellNodes]].Coor, p0);
            return Dot(a, Cross(b, c)) <= 0;
        }
        private static double[] AddScaled(double[] point, double[] direction, double factor)
        {
            return new double[] { point[0] + factor * direction[0], point[1] + factor * direction[1], point[2] + factor * direction[2] };
        }
        private static double[] Normalize(double[] vector)
        {
            double length = Math.Sqrt(Dot(vector, vector));
            return length > 0 ? vector.Select(value => value / length).ToArray() : vector;
        }

        #endregion
    }
}

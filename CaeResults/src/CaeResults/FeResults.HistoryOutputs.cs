/*
 * Keeps the history outputs computed from the results: each output is stored by name, and the
 * history set it computes is stored in the history under its set name. Replacing an output
 * computes again the outputs that use it, in order, down the chain of dependencies. Equations use
 * SET.FIELD.COMPONENT references, are checked against the existing sets and are evaluated entry by
 * entry over the times with NCalc. Region helpers give the node and element ids of a region, check
 * the region of an integral, and cut elements or faces into tetrahedra, triangles or lines with
 * their measures and equal node weights.
 */
using CaeGlobals;
using CaeMesh;
using NCalc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CaeResults
{
    public partial class FeResults
    {
        // Variables                                                                                                                
        private static readonly Regex _historyReference =
            new Regex(@"(?<![\w.\]])([A-Za-z_][\w&]*)\.([A-Za-z_][\w&]*)\.([A-Za-z_]\w*)(?![\w.])");


        // Methods                                                                                                                  
        #region History

        public HistoryResults GetHistory()
        {
            return _history;
        }
        public void SetHistory(HistoryResults history)
        {
            _history = history;
        }
        public ResultHistoryOutput[] GetResultHistoryOutputs()
        {
            return _resultHistoryOutputs.Values.ToArray();
        }
        public ResultHistoryOutput GetResultHistoryOutputOrNull(string name)
        {
            ResultHistoryOutput output;
            // A null name returns null before the lookup.
            if (name != null && _resultHistoryOutputs.TryGetValue(name, out output)) return output;
            return null;
        }
        /// <summary>
        /// Adds the history output and its history set, computed from the results.
        /// </summary>
        public void AddResultHistoryOutput(ResultHistoryOutput resultHistoryOutput)
        {
            // The set is computed before the output is stored, so an exception in computing it
            // changes nothing.
            HistoryResultSet set = resultHistoryOutput.GetHistoryResultSet(this);
            _resultHistoryOutputs.Add(resultHistoryOutput.Name, resultHistoryOutput);
            // A set of the same name is overwritten.
            _history.AddOrReplaceSet(set);
        }
        public void ReplaceResultHistoryOutput(string oldName, ResultHistoryOutput resultHistoryOutput)
        {
            // Computed first so that a failure leaves the old output and set in place.
            HistoryResultSet set = resultHistoryOutput.GetHistoryResultSet(this);
            _resultHistoryOutputs.Replace(oldName, resultHistoryOutput.Name, resultHistoryOutput);
            // The old set is found by the old name and stored under the name of the new set.
            _history.Sets.Replace(oldName, set.Name, set);
            // The outputs using this one read its set, so they are computed again only after it is
            // replaced.
            UpdateDependentHistoryOutputs(resultHistoryOutput.Name);
        }
        public void RemoveResultHistoryOutputs(string[] names)
        {
            foreach (string name in names)
            {
                _resultHistoryOutputs.Remove(name);
                _history.Sets.Remove(name);
            }
        }
        public void RemoveResultHistoryFields(string setName, string[] fieldNames)
        {
            // The set must exist, as it is read with the indexer.
            foreach (string fieldName in fieldNames) _history.Sets[setName].Fields.Remove(fieldName);
        }
        public void RemoveResultHistoryComponents(string setName, string fieldName, string[] componentNames)
        {
            // The set and its field must exist, as both are read with indexers.
            HistoryResultField field = _history.Sets[setName].Fields[fieldName];
            foreach (string componentName in componentNames) field.Components.Remove(componentName);
        }
        /// <summary>
        /// Computes again the history outputs made from the set, and those made from them.
        /// </summary>
        private void UpdateDependentHistoryOutputs(string setName)
        {
            // Each dependent output is computed again and then its own dependents; without a cycle
            // the recursion ends. An output reached by two paths is computed more than once.
            foreach (ResultHistoryOutput output in _resultHistoryOutputs.Values)
            {
                if (output.GetParentNames().Contains(setName, StringComparer.OrdinalIgnoreCase))
                {
                    // GetHistoryResultSet reads the current sets, so the parent set must already
                    // be replaced.
                    _history.AddOrReplaceSet(output.GetHistoryResultSet(this));
                    UpdateDependentHistoryOutputs(output.Name);
                }
            }
        }
        public bool AreResultHistoryOutputsInCyclicDependance(string oldName, ResultHistoryOutput resultHistoryOutput)
        {
            // The same search as for field outputs, over the names of the history sets they use.
            return IsInCycle(_resultHistoryOutputs.Values, oldName, resultHistoryOutput, output => output.GetParentNames());
        }
        /// <summary>
        /// Checks an equation of history components, written SET.FIELD.COMPONENT (case-sensitive), with the parameters of
        /// the model; returns the error or null, and the names of the sets and the components it uses.
        /// </summary>
        public string CheckResultHistoryOutputEquation(string equation, out HashSet<string> parentNames,
                                                       out Dictionary<string, HistoryResultData[]> componentsBySetName)
        {
            parentNames = new HashSet<string>();
            componentsBySetName = new Dictionary<string, HistoryResultData[]>();
            // The regex is the field one with one more name part, so the set, the field and the
            // component are groups 1 to 3.
            string expression = GetExpression(equation);
            foreach (Match match in _historyReference.Matches(expression))
            {
                HistoryResultData data = new HistoryResultData(match.Groups[1].Value, match.Groups[2].Value,
                                                               match.Groups[3].Value);
                HistoryResultSet set;
                // The name comparison after the lookup requires the set name in the case written,
                // whatever the lookup itself accepts.
                if (!_history.Sets.TryGetValue(data.SetName, out set) || set.Name != data.SetName)
                    return "The history output '" + data.SetName + "' does not exist.";
                // Null means the field or the component does not exist in the set.
                if (_history.GetComponent(data) == null)
                    return "The history component '" + data.GetDisplayName() + "' does not exist.";
                parentNames.Add(data.SetName);
                HistoryResultData[] existing;
                componentsBySetName.TryGetValue(data.SetName, out existing);
                // Every match is appended, so a component used twice is listed twice.
                componentsBySetName[data.SetName] = (existing ?? new HistoryResultData[0]).Concat(new[] { data }).ToArray();
            }
            // An equation of constants and parameters only is rejected.
            if (parentNames.Count == 0) return "The equation must use at least one history component.";
            // The trial runs the full evaluation on the real data, so differing entries or times
            // are reported too; its entries are discarded.
            return GetEvaluationError(equation, () => EvaluateHistoryEquation(equation));
        }
        /// <summary>
        /// The entries of the equation: an entry for each entry name of the components it uses (a component of a single
        /// entry applies to all), at their times.
        /// </summary>
        public HistoryResultEntries[] EvaluateHistoryEquation(string equation)
        {
            HashSet<string> names = new HashSet<string>();
            // The references are bracketed and listed once each, as for field equations.
            string text = _historyReference.Replace(GetExpression(equation), match =>
            {
                names.Add(match.Value);
                return "[" + match.Value + "]";
            });
            string[] references = names.ToArray();
            // Each reference must name a component with at least one entry, else an exception is
            // thrown.
            HistoryResultComponent[] components = references.Select(reference =>
            {
                string[] parts = reference.Split('.');
                HistoryResultComponent component = _history.GetComponent(new HistoryResultData(parts[0], parts[1], parts[2]));
                if (component == null || component.Entries.Count == 0)
                    throw new CaeException("The history component '" + reference + "' does not exist or is empty.");
                return component;
            }).ToArray();
            //
            HistoryResultComponent widest = components.OrderByDescending(component => component.Entries.Count).First();
            Expression expression = new Expression(text, ExpressionOptions.IgnoreCaseAtBuiltInFunctions);
            foreach (var parameter in MyNCalc.ExistingParameters) expression.Parameters[parameter.Key] = parameter.Value;
            expression.Parameters["Pi"] = Math.PI;
            List<HistoryResultEntries> result = new List<HistoryResultEntries>();
            foreach (HistoryResultEntries entries in widest.Entries.Values)
            {
                HistoryResultEntries[] sources = components.Select(component =>
                {
                    // A component with a single entry is used for every entry. Example: A with
                    // entries N1, N2 and N3 and B with one entry give three entries, each from A
                    // at that entry and the one entry of B.
                    if (component.Entries.Count == 1) return component.Entries.Values.First();
                    HistoryResultEntries source;
                    // With more than one entry, a component must hold an entry of the same name.
                    if (!component.Entries.TryGetValue(entries.Name, out source))
                        throw new CaeException("The history components of the equation have different entries.");
                    return source;
                }).ToArray();
                HistoryResultEntries values = new HistoryResultEntries(entries.Name);
                // Only the number of values is compared with the times of the widest entry, not
                // the times themselves.
                for (int i = 0; i < entries.Time.Count; i++)
                {
                    for (int j = 0; j < references.Length; j++)
                    {
                        if (sources[j].Values.Count != entries.Time.Count)
                            throw new CaeException("The history components of the equation have different times.");
                        expression.Parameters[references[j]] = sources[j].Values[i];
                    }
                    values.Add(entries.Time[i], Convert.ToDouble(expression.Evaluate()));
                }
                result.Add(values);
            }
            return result.ToArray();
        }

        #endregion

        #region Regions

        /// <summary>
        /// The nodes of the region of a history output: a node set, the nodes of a surface or the selected nodes.
        /// </summary>
        public int[] GetRegionNodeIds(IMultiRegion region)
        {
            int[] nodeIds;
            // A surface gives the nodes of its node set, a selection the ids it was made from.
            if (region.RegionType == RegionTypeEnum.NodeSetName) nodeIds = _mesh.NodeSets[region.RegionName].Labels;
            else if (region.RegionType == RegionTypeEnum.SurfaceName)
                nodeIds = _mesh.NodeSets[_mesh.Surfaces[region.RegionName].NodeSetName].Labels;
            else if (region.RegionType == RegionTypeEnum.Selection) nodeIds = region.CreationIds;
            else throw new CaeException("The region type '" + region.RegionType + "' has no nodes.");
            // Nodes the results do not have are dropped.
            return nodeIds.Where(_nodeIdsLookUp.ContainsKey).ToArray();
        }
        public int[] GetRegionElementIds(IMultiRegion region)
        {
            // Unlike node ids, element ids are returned without a check against the results.
            if (region.RegionType == RegionTypeEnum.ElementSetName) return _mesh.ElementSets[region.RegionName].Labels;
            if (region.RegionType == RegionTypeEnum.PartName) return _mesh.Parts[region.RegionName].Labels;
            if (region.RegionType == RegionTypeEnum.Selection) return region.CreationIds;
            throw new CaeException("The region type '" + region.RegionType + "' has no elements.");
        }
        /// <summary>
        /// The cross section scaling fits every result: its thickness is given by the output.
        /// </summary>
        public string GetIntegrationCrossSectionError(IntegrationScaleType crossSection)
        {
            // Every cross-section scaling is accepted.
            return null;
        }
        public string GetIntegrationRegionError(ResultHistoryOutputFromIntegration output)
        {
            if (output.IntegralType == IntegralTypeEnum.Line)
                return "The line integral of the edges of a results region is not computed.";
            if (output.IntegralType == IntegralTypeEnum.Surface)
            {
                FeSurface surface;
                // A surface integral needs a named surface with at least one face.
                if (output.RegionType != RegionTypeEnum.SurfaceName ||
                    !_mesh.Surfaces.TryGetValue(output.RegionName, out surface) || surface.FaceIds == null ||
                    surface.FaceIds.Length == 0)
                    return "The surface integral needs a surface of element faces.";
                return null;
            }
            // Any type other than a line or a surface is taken as a volume; a region type without
            // elements throws here instead of returning an error.
            int[] elementIds = GetRegionElementIds(output);
            if (elementIds == null || elementIds.Length == 0) return "The region of the volume integral has no elements.";
            // Every element must exist in the mesh of the results.
            if (elementIds.Any(id => !_mesh.Elements.ContainsKey(id)))
                return "The region of the volume integral names elements the results do not have.";
            return null;
        }
        /// <summary>
        /// The region of an integral cut into simplices (tetrahedra, triangles, lines) of the corner nodes: the measure of
        /// each, its nodes and their weights (the mean of a linear field).
        /// </summary>
        public List<Tuple<double, int[], double[]>> GetIntegrationPieces(ResultHistoryOutputFromIntegration output)
        {
            // Each piece is its measure, its node ids and the weight of each node.
            List<Tuple<double, int[], double[]>> pieces = new List<Tuple<double, int[], double[]>>();
            if (output.IntegralType == IntegralTypeEnum.Surface)
            {
                foreach (int faceId in _mesh.Surfaces[output.RegionName].FaceIds)
                {
                    // The face id gives both the element and its face name.
                    FeElement element = _mesh.Elements[FeSurface.GetElementIdFromFaceId(faceId)];
                    int[] nodeIds = element.GetNodeIdsFromFaceName(FeSurface.GetFaceNameFromFaceId(faceId));
                    // A face of 3 or 6 nodes is a triangle, any other a quadrilateral; the first 3
                    // or 4 node ids are taken as the corners.
                    int corners = nodeIds.Length == 3 || nodeIds.Length == 6 ? 3 : 4;
                    AddPolygon(pieces, nodeIds.Take(corners).ToArray());
                }
                return pieces;
            }
            foreach (int elementId in GetRegionElementIds(output))
            {
                FeElement element = _mesh.Elements[elementId];
                int[] n = element.NodeIds;
                if (element is FeElement3D)
                {
                    int[][] tetrahedra;
                    // Four corners give one tetrahedron, six corners three, and any other count
                    // six sharing the diagonal from corner 0 to corner 6.
                    if (element.NumOfCornerNodes == 4) tetrahedra = new[] { new[] { 0, 1, 2, 3 } };
                    else if (element.NumOfCornerNodes == 6)
                        tetrahedra = new[] { new[] { 0, 1, 2, 3 }, new[] { 1, 2, 3, 4 }, new[] { 2, 3, 4, 5 } };
                    else tetrahedra = new[] { new[] { 0, 1, 2, 6 }, new[] { 0, 2, 3, 6 }, new[] { 0, 3, 7, 6 },
                                              new[] { 0, 7, 4, 6 }, new[] { 0, 4, 5, 6 }, new[] { 0, 5, 1, 6 } };
                    foreach (int[] t in tetrahedra)
                    {
                        int[] nodeIds = t.Select(index => n[index]).ToArray();
                        // Undeformed coordinates are used, so measures are those of the undeformed
                        // mesh.
                        double[][] p = nodeIds.Select(id => _undeformedNodes[id].Coor).ToArray();
                        double[] a = Subtract(p[1], p[0]);
                        double[] b = Subtract(p[2], p[0]);
                        double[] c = Subtract(p[3], p[0]);
                        // The absolute value makes the volume independent of the node order.
                        // Example: legs a = (1,0,0), b = (0,1,0) and c = (0,0,1) give 1/6.
                        double volume = Math.Abs(Dot(Cross(a, b), c)) / 6;
                        // Equal weights of 0.25 give the mean of a linear field over a
                        // tetrahedron.
                        pieces.Add(new Tuple<double, int[], double[]>(volume, nodeIds, new[] { 0.25, 0.25, 0.25, 0.25 }));
                    }
                }
                else if (element is FeElement2D) AddPolygon(pieces, n.Take(element.NumOfCornerNodes).ToArray());
                else
                {
                    // Any other element is a line from its first node to its second, with half the
                    // weight on each.
                    double length = Math.Sqrt(Dot(Subtract(_undeformedNodes[n[1]].Coor, _undeformedNodes[n[0]].Coor),
                                                  Subtract(_undeformedNodes[n[1]].Coor, _undeformedNodes[n[0]].Coor)));
                    pieces.Add(new Tuple<double, int[], double[]>(length, new[] { n[0], n[1] }, new[] { 0.5, 0.5 }));
                }
            }
            return pieces;
        }
        private void AddPolygon(List<Tuple<double, int[], double[]>> pieces, int[] nodeIds)
        {
            // The polygon is cut into a fan from its first node, n - 2 triangles; a quadrilateral
            // gives two.
            for (int i = 1; i < nodeIds.Length - 1; i++)
            {
                int[] triangle = { nodeIds[0], nodeIds[i], nodeIds[i + 1] };
                double[] normal = Cross(Subtract(_undeformedNodes[triangle[1]].Coor, _undeformedNodes[triangle[0]].Coor),
                                        Subtract(_undeformedNodes[triangle[2]].Coor, _undeformedNodes[triangle[0]].Coor));
                // Half the length of the cross product; Example: (0,0,0), (1,0,0) and (0,1,0) give
                // a normal (0,0,1) and an area of 0.5.
                double area = 0.5 * Math.Sqrt(Dot(normal, normal));
                pieces.Add(new Tuple<double, int[], double[]>(area, triangle, new[] { 1.0 / 3, 1.0 / 3, 1.0 / 3 }));
            }
        }
        private static double[] Subtract(double[] a, double[] b)
        {
            // The helpers take the first three coordinates of each point.
            return new double[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
        }
        private static double[] Cross(double[] a, double[] b)
        {
            return new double[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }
        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        #endregion
    }
}

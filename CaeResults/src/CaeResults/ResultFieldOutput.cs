/*
 * Defines field outputs, which are results derived from the fields of an FeResults for one step
 * and increment. ComputeField calls the subclass's Compute and then applies up to two
 * FieldResultFilter instances in order, each rewriting the component values in place. A null field
 * from Compute means the source is missing, and filtering is skipped. The subclasses compute limit
 * ratios, envelopes over all increments, equations, coordinate-system transforms and shell
 * quantities. The shell outputs share one node-averaging loop and differ in ComputeAtNode, their
 * component names and an optional per-element step.
 */
using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// A field computed from the fields of the results, at every increment, optionally filtered.
    /// </summary>
    [Serializable]
    public abstract class ResultFieldOutput : NamedClass
    {
        // Variables                                                                                                                
        private FieldResultFilter _filter1;
        private FieldResultFilter _filter2;
        /// <summary>
        /// The base GetParentNames returns this array as is. Subclasses with a single source field
        /// override it, and the equation output merges it with the names found in its equation.
        /// </summary>
        private string[] _parentNames;


        // Properties                                                                                                               
        public FieldResultFilter Filter1 { get { return _filter1; } set { _filter1 = value; } }
        public FieldResultFilter Filter2 { get { return _filter2; } set { _filter2 = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutput(string name)
            : base(name)
        {
            _filter1 = null;
            _filter2 = null;
            // Starts as an empty array, so GetParentNames returns no names until SetParentNames is
            // called.
            _parentNames = new string[0];
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The names of the fields this output is computed from.
        /// </summary>
        public virtual string[] GetParentNames()
        {
            return _parentNames;
        }
        public void SetParentNames(string[] parentNames)
        {
            _parentNames = parentNames;
        }
        /// <summary>
        /// The field of the increment, filtered; null if its source does not exist at the increment.
        /// </summary>
        public Field ComputeField(FeResults results, int stepId, int incrementId)
        {
            Field field = Compute(results, stepId, incrementId);
            if (field == null) return null;
            // Filter1 runs before Filter2, so the second filter works on the output of the first.
            if (_filter1 != null) _filter1.Apply(field, results);
            if (_filter2 != null) _filter2.Apply(field, results);
            return field;
        }
        protected abstract Field Compute(FeResults results, int stepId, int incrementId);
        protected static float[] GetSourceValues(FeResults results, string fieldName, string componentName, int stepId,
                                                 int incrementId)
        {
            Field field = results.GetField(fieldName, stepId, incrementId);
            // Returns null for a missing field or component; each Compute treats that as no output
            // at this increment.
            if (field == null || !field.ContainsComponent(componentName)) return null;
            return field.GetComponentValues(componentName);
        }
    }

    /// <summary>
    /// The ratio of a field component to the limit of the part or element set each node belongs to (the largest ratio
    /// where sets meet), and the safety factor, its inverse.
    /// </summary>
    [Serializable]
    public class ResultFieldOutputLimit : ResultFieldOutput
    {
        // Variables                                                                                                                
        private string _fieldName;
        private string _componentName;
        private LimitPlotBasedOnEnum _limitPlotBasedOn;
        /// <summary>
        /// Holds one limit per part name or element set name, depending on LimitPlotBasedOn. For
        /// AllElements the names are not looked up, and every limit applies to all nodes.
        /// </summary>
        private OrderedDictionary<string, double> _itemNameLimit;


        // Properties                                                                                                               
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public string ComponentName { get { return _componentName; } set { _componentName = value; } }
        public LimitPlotBasedOnEnum LimitPlotBasedOn { get { return _limitPlotBasedOn; } set { _limitPlotBasedOn = value; } }
        public OrderedDictionary<string, double> ItemNameLimit { get { return _itemNameLimit; } set { _itemNameLimit = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutputLimit(string name, string fieldName, string componentName)
            : base(name)
        {
            _fieldName = fieldName;
            _componentName = componentName;
            _limitPlotBasedOn = LimitPlotBasedOnEnum.Part;
            _itemNameLimit = new OrderedDictionary<string, double>("ItemNameLimit");
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return new string[] { _fieldName };
        }
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
            float[] values = GetSourceValues(results, _fieldName, _componentName, stepId, incrementId);
            if (values == null) return null;
            //
            int[] nodeIds = results.NodeIds;
            // Maps a node id to its position in the value arrays, which follow results.NodeIds.
            Dictionary<int, int> nodeIndex = Enumerable.Range(0, nodeIds.Length).ToDictionary(i => nodeIds[i]);
            float[] ratio = new float[values.Length];
            // assigned records whether a node has a ratio yet. The first item that covers a node
            // sets its ratio even if it is negative, and later items can only raise it.
            bool[] assigned = new bool[values.Length];
            foreach (KeyValuePair<string, double> itemLimit in _itemNameLimit)
            {
                IEnumerable<int> itemNodeIds;
                if (_limitPlotBasedOn == LimitPlotBasedOnEnum.Part)
                    itemNodeIds = results.Mesh.Parts[itemLimit.Key].NodeLabels;
                else if (_limitPlotBasedOn == LimitPlotBasedOnEnum.Elements)
                    itemNodeIds = results.Mesh.GetNodeIdsFromElementIds(results.Mesh.ElementSets[itemLimit.Key].Labels);
                else itemNodeIds = nodeIds;
                //
                foreach (int nodeId in itemNodeIds)
                {
                    int index = nodeIndex[nodeId];
                    // A value of 150 with a limit of 200 gives 0.75. If the node is also in a set
                    // with a limit of 100, it gets the larger ratio, 1.5.
                    float itemRatio = (float)(values[index] / itemLimit.Value);
                    if (!assigned[index] || itemRatio > ratio[index]) ratio[index] = itemRatio;
                    assigned[index] = true;
                }
            }
            // Nodes that no item covers keep a ratio of 0 and, like real zeros, get an infinite
            // safety factor. A ratio of 0.75 gives 1.333.
            float[] safetyFactor = ratio.Select(value => value == 0 ? float.PositiveInfinity : 1 / value).ToArray();
            //
            Field field = new Field(Name);
            field.AddComponent("RATIO", ratio);
            field.AddComponent("SF", safetyFactor);
            return field;
        }
    }

    /// <summary>
    /// The largest, the smallest and the average value of a field component over all increments of all steps, at every
    /// increment.
    /// </summary>
    [Serializable]
    public class ResultFieldOutputEnvelope : ResultFieldOutput
    {
        // Variables                                                                                                                
        private string _fieldName;
        private string _componentName;


        // Properties                                                                                                               
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public string ComponentName { get { return _componentName; } set { _componentName = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutputEnvelope(string name, string fieldName, string componentName)
            : base(name)
        {
            _fieldName = fieldName;
            _componentName = componentName;
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return new string[] { _fieldName };
        }
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
            float[] max = null;
            float[] min = null;
            double[] sum = null;
            int count = 0;
            // The requested step and increment are not used: every call walks all existing
            // increments, so the output is the same at each increment.
            foreach (var stepIncrements in results.GetAllExistingIncrementIds())
            {
                foreach (int id in stepIncrements.Value)
                {
                    float[] values = GetSourceValues(results, _fieldName, _componentName, stepIncrements.Key, id);
                    if (values == null) continue;
                    count++;
                    // The first increment found copies its values into max and min and seeds the
                    // sums. Later increments are compared index by index, which requires every
                    // increment to have the same number of values.
                    if (max == null)
                    {
                        max = values.ToArray();
                        min = values.ToArray();
                        // The sums are kept in double so that round-off stays small over many
                        // increments.
                        sum = values.Select(value => (double)value).ToArray();
                        continue;
                    }
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (values[i] > max[i]) max[i] = values[i];
                        if (values[i] < min[i]) min[i] = values[i];
                        sum[i] += values[i];
                    }
                }
            }
            // No increment had the component, so there is no output.
            if (max == null) return null;
            //
            Field field = new Field(Name);
            field.AddComponent("MAX", max);
            field.AddComponent("MIN", min);
            // Values 2, 4 and 9 at one node over three increments give MAX 9, MIN 2 and AVERAGE 5.
            field.AddComponent("AVERAGE", sum.Select(value => (float)(value / count)).ToArray());
            return field;
        }
    }

    /// <summary>
    /// A field given by an equation of field components, written FIELD.COMPONENT, and the parameters of the model.
    /// </summary>
    [Serializable]
    public class ResultFieldOutputEquation : ResultFieldOutput
    {
        // Variables                                                                                                                
        private string _equation;
        private string _unit;


        // Properties                                                                                                               
        public static string ComponentName { get { return "VALUE"; } }
        public string Equation { get { return _equation; } set { _equation = value; } }
        public string Unit { get { return _unit; } set { _unit = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutputEquation(string name, string equation)
            : base(name)
        {
            _equation = equation;
            _unit = "/";
        }


        // Methods                                                                                                                  
        /// <summary>
        /// The fields the equation names, with the parent names set.
        /// </summary>
        public override string[] GetParentNames()
        {
            // Union removes duplicates, so a field that is both set as a parent and named in the
            // equation appears once.
            return base.GetParentNames().Union(FeResults.GetEquationFieldNames(_equation)).ToArray();
        }
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
            // A null result means no output at this increment.
            float[] values = results.EvaluateFieldEquation(_equation, stepId, incrementId);
            if (values == null) return null;
            //
            Field field = new Field(Name);
            field.AddComponent(ComponentName, values);
            return field;
        }
    }

    /// <summary>
    /// A vector or tensor field in the axes of a coordinate system of the results (at each node, for a cylindrical one).
    /// </summary>
    [Serializable]
    public class ResultFieldOutputCoordinateSystemTransform : ResultFieldOutput
    {
        // Variables                                                                                                                
        private string _fieldName;
        private string _coordinateSystemName;


        // Properties                                                                                                               
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public string CoordinateSystemName { get { return _coordinateSystemName; } set { _coordinateSystemName = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutputCoordinateSystemTransform(string name, string fieldName, string coordinateSystemName)
            : base(name)
        {
            _fieldName = fieldName;
            _coordinateSystemName = coordinateSystemName;
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return new string[] { _fieldName };
        }
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
            Field source = results.GetField(_fieldName, stepId, incrementId);
            // Three names are treated as a vector. Any other count is treated as the six tensor
            // components 11, 22, 33, 12, 23, 13.
            string[] names = results.GetTensorComponentNames(_fieldName);
            CoordinateSystem coordinateSystem;
            if (source == null || names == null ||
                !results.Mesh.CoordinateSystems.TryGetValue(_coordinateSystemName, out coordinateSystem)) return null;
            //
            float[][] values = names.Select(source.GetComponentValues).ToArray();
            float[][] transformed = names.Select(name => new float[values[0].Length]).ToArray();
            // A non-cylindrical system uses the same axis rows at every node. A cylindrical system
            // rebuilds them for each node from its undeformed position.
            double[][] axes = coordinateSystem.GetAxes();
            double[] center = coordinateSystem.Center();
            int[] nodeIds = results.NodeIds;
            for (int i = 0; i < nodeIds.Length; i++)
            {
                double[][] r = coordinateSystem.Type == CoordinateSystemTypeEnum.Cylindrical ?
                               GetCylindricalAxes(axes, center, results.UndeformedNodes[nodeIds[i]].Coor) : axes;
                // For a vector, component a is the a-th axis row dotted with the vector. With rows
                // (0,1,0), (-1,0,0) and (0,0,1), the vector (1,0,0) becomes (0,-1,0).
                if (names.Length == 3)
                {
                    for (int a = 0; a < 3; a++)
                        transformed[a][i] = (float)(r[a][0] * values[0][i] + r[a][1] * values[1][i] + r[a][2] * values[2][i]);
                }
                else
                {
                    // s' = R s R^T with the tensor of the components 11, 22, 33, 12, 23, 13
                    double[,] s = { { values[0][i], values[3][i], values[5][i] },
                                    { values[3][i], values[1][i], values[4][i] },
                                    { values[5][i], values[4][i], values[2][i] } };
                    // Each pair picks the two axis rows whose product gives one output component,
                    // in the order 11, 22, 33, 12, 23, 13.
                    int[][] pairs = { new[] { 0, 0 }, new[] { 1, 1 }, new[] { 2, 2 }, new[] { 0, 1 }, new[] { 1, 2 },
                                      new[] { 0, 2 } };
                    for (int c = 0; c < 6; c++)
                    {
                        double sum = 0;
                        for (int k = 0; k < 3; k++)
                            for (int l = 0; l < 3; l++) sum += r[pairs[c][0]][k] * s[k, l] * r[pairs[c][1]][l];
                        transformed[c][i] = (float)sum;
                    }
                }
            }
            //
            Field field = new Field(Name, source.DataType);
            for (int c = 0; c < names.Length; c++) field.AddComponent(names[c], transformed[c]);
            return field;
        }
        /// <summary>
        /// The radial, circumferential and axial directions at the point.
        /// </summary>
        public static double[][] GetCylindricalAxes(double[][] axes, double[] center, double[] coor)
        {
            double[] z = axes[2];
            double[] d = { coor[0] - center[0], coor[1] - center[1], coor[2] - center[2] };
            // dz is the offset's component along the axis z; removing it leaves r, the part of the
            // offset perpendicular to the axis.
            double dz = d[0] * z[0] + d[1] * z[1] + d[2] * z[2];
            double[] r = { d[0] - dz * z[0], d[1] - dz * z[1], d[2] - dz * z[2] };
            double length = Math.Sqrt(r[0] * r[0] + r[1] * r[1] + r[2] * r[2]);
            // A point on the axis has no radial direction, so the system's own axes are returned
            // unchanged.
            if (length == 0) return axes;
            r = r.Select(value => value / length).ToArray();
            // t = z × r completes the right-handed set (r, t, z). With z = (0,0,1) and a point at
            // (0,2,5) from the center, r = (0,1,0) and t = (-1,0,0).
            double[] t = { z[1] * r[2] - z[2] * r[1], z[2] * r[0] - z[0] * r[2], z[0] * r[1] - z[1] * r[0] };
            return new double[][] { r, t, z };
        }
    }

    /// <summary>
    /// Base of the field outputs of shells in their material axes; the axes come with the shell sections of the model the
    /// results were solved from.
    /// </summary>
    [Serializable]
    public abstract class ResultFieldOutputShell : ResultFieldOutput
    {
        // Variables                                                                                                                
        private string _fieldName;
        private ShellInPlaneQuantityEnum _quantity;


        // Properties                                                                                                               
        public string FieldName { get { return _fieldName; } set { _fieldName = value; } }
        public ShellInPlaneQuantityEnum Quantity { get { return _quantity; } set { _quantity = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutputShell(string name, string fieldName)
            : base(name)
        {
            _fieldName = fieldName;
            _quantity = ShellInPlaneQuantityEnum.Stress;
        }


        // Methods                                                                                                                  
        public override string[] GetParentNames()
        {
            return new string[] { _fieldName };
        }
        /// <summary>
        /// At each node of the expanded shell elements the tensor of the field in the material axes of the layer the node
        /// is in gives the values of the output; a node on several elements takes their average, or the values of the
        /// element where the first one is the largest. A node that is not on a shell reads NaN.
        /// </summary>
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
            // Without shell data from the solved model there are no material axes, so there is no
            // output.
            if (!results.HasShellResultData()) return null;
            Field source = results.GetField(_fieldName, stepId, incrementId);
            string[] names = results.GetTensorComponentNames(_fieldName);
            // Only a source with six tensor components is accepted.
            if (source == null || names == null || names.Length != 6) return null;
            //
            float[][] values = names.Select(source.GetComponentValues).ToArray();
            string[] outputNames = GetComponentNames(names);
            // sums and counts are indexed by node. Each element adds the values of its nodes, and
            // a node's result is its sum divided by its count at the end.
            double[][] sums = outputNames.Select(name => new double[values[0].Length]).ToArray();
            int[] counts = new int[values[0].Length];
            foreach (KeyValuePair<int, ShellElementData> entry in results.ShellElementData)
            {
                FeElement element;
                if (!results.Mesh.Elements.TryGetValue(entry.Key, out element)) continue;
                ShellElementData data = entry.Value;
                // The distance of each node from the bottom of the shell along its normal
                int[] indices = element.NodeIds.Select(results.GetNodeIndex).ToArray();
                // Heights are the undeformed coordinates projected on the element's third axis;
                // only their differences are used.
                double[] heights = element.NodeIds.Select(nodeId => Dot(results.UndeformedNodes[nodeId].Coor,
                                                                         data.Axes[2])).ToArray();
                double bottom = heights.Min();
                // scale is the total layer thickness over the element's height span. Layers of 0.5
                // and 1.5 over a span of 4 give 0.5, so a node 4 above the bottom is passed to
                // GetLayerIndex as 2. The 1E-300 floor keeps a zero span from dividing by zero.
                double scale = data.Layers.Sum(layer => layer.Thickness) / Math.Max(heights.Max() - bottom, 1E-300);
                double[][] nodeValues = new double[indices.Length][];
                int[] layerIndices = new int[indices.Length];
                for (int i = 0; i < indices.Length; i++)
                {
                    layerIndices[i] = data.GetLayerIndex((heights[i] - bottom) * scale);
                    // The node's six tensor values are rotated into the layer's axes before the
                    // subclass computes its output from them.
                    double[] tensor = ToAxes(values.Select(component => (double)component[indices[i]]).ToArray(),
                                             data.GetLayerAxes(layerIndices[i]));
                    nodeValues[i] = ComputeAtNode(tensor, data.Layers[layerIndices[i]]);
                }
                // SetElementValues sees all nodes of the element at once, after each node's values
                // have been computed.
                SetElementValues(nodeValues, layerIndices);
                //
                for (int i = 0; i < indices.Length; i++)
                {
                    int index = indices[i];
                    // With TakesLargestFirstValue, a node keeps the values of the element whose
                    // first value is largest. A larger value, or a NaN held so far, discards the
                    // earlier sum and count; otherwise this element is skipped at the node. First
                    // values of 0.4 and then 0.9 leave 0.9 with a count of 1.
                    if (TakesLargestFirstValue && counts[index] > 0)
                    {
                        if (!(nodeValues[i][0] > sums[0][index]) && !double.IsNaN(sums[0][index])) continue;
                        counts[index] = 0;
                        for (int j = 0; j < sums.Length; j++) sums[j][index] = 0;
                    }
                    // Otherwise the values from every element at the node are summed and averaged
                    // later.
                    for (int j = 0; j < sums.Length; j++) sums[j][index] += nodeValues[i][j];
                    counts[index]++;
                }
            }
            //
            Field field = new Field(Name, GetDataType());
            for (int j = 0; j < outputNames.Length; j++)
            {
                // Nodes that no shell element touched have a count of 0 and read NaN.
                field.AddComponent(outputNames[j], sums[j].Select((sum, index) => counts[index] == 0 ? float.NaN :
                                                                  (float)(sum / counts[index])).ToArray());
            }
            return field;
        }
        protected abstract string[] GetComponentNames(string[] sourceNames);
        protected virtual DataTypeEnum GetDataType()
        {
            return DataTypeEnum.Scalar;
        }
        /// <summary>
        /// The values of the output from the tensor 11, 22, 33, 12, 23, 13 in the material axes of the layer.
        /// </summary>
        protected abstract double[] ComputeAtNode(double[] tensor, ShellLayerData layer);
        protected virtual bool TakesLargestFirstValue { get { return false; } }
        /// <summary>
        /// Called once per element after all of its nodes are computed; it does nothing by default.
        /// </summary>
        protected virtual void SetElementValues(double[][] nodeValues, int[] layerIndices)
        {
        }
        /// <summary>
        /// The in-plane tensor 11, 22, 12 of the quantity: the stresses or the strains of the field, or the plane stresses
        /// of the strains by the plane stress constants of the layer (NaN without them).
        /// </summary>
        protected double[] GetInPlaneState(double[] tensor, ShellLayerData layer)
        {
            // Stress and Strain both take the 11, 22 and 12 entries of the tensor as they are.
            if (_quantity != ShellInPlaneQuantityEnum.PlaneStressFromStrain)
                return new double[] { tensor[0], tensor[1], tensor[3] };
            double[] q = layer.PlaneStressConstants;
            if (q == null) return new double[] { double.NaN, double.NaN, double.NaN };
            // E1, E2, nu12, G12 with the engineering shear strain twice the tensor one
            double nu21 = q[2] * q[1] / q[0];
            double d = 1 - q[2] * nu21;
            // s11 = (E1 e11 + nu12 E2 e22) / d and s22 = (nu12 E2 e11 + E2 e22) / d.
            return new double[] { (q[0] * tensor[0] + q[2] * q[1] * tensor[1]) / d,
                                  (q[2] * q[1] * tensor[0] + q[1] * tensor[1]) / d,
                                  2 * q[3] * tensor[3] };
        }
        // s' = R s R^T with the rows of R the axes and the tensor of the components 11, 22, 33, 12, 23, 13
        private static double[] ToAxes(double[] t, double[][] r)
        {
            // The symmetric 3×3 matrix is rebuilt from the six stored components before it is
            // rotated.
            double[,] s = { { t[0], t[3], t[5] }, { t[3], t[1], t[4] }, { t[5], t[4], t[2] } };
            int[][] pairs = { new[] { 0, 0 }, new[] { 1, 1 }, new[] { 2, 2 }, new[] { 0, 1 }, new[] { 1, 2 }, new[] { 0, 2 } };
            double[] result = new double[6];
            for (int c = 0; c < 6; c++)
            {
                for (int k = 0; k < 3; k++)
                    for (int l = 0; l < 3; l++) result[c] += r[pairs[c][0]][k] * s[k, l] * r[pairs[c][1]][l];
            }
            return result;
        }
        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }
    }

    /// <summary>
    /// The tensor field in the material axes of the shell elements.
    /// </summary>
    [Serializable]
    public class ResultFieldOutputMaterialAxes : ResultFieldOutputShell
    {
        public ResultFieldOutputMaterialAxes(string name, string fieldName)
            : base(name, fieldName)
        {
        }


        // Methods                                                                                                                  
        protected override string[] GetComponentNames(string[] sourceNames)
        {
            // The output keeps the source tensor's component names.
            return sourceNames;
        }
        protected override DataTypeEnum GetDataType()
        {
            return DataTypeEnum.Tensor;
        }
        protected override double[] ComputeAtNode(double[] tensor, ShellLayerData layer)
        {
            // The rotated tensor is returned as the output unchanged.
            return tensor;
        }
    }

    /// <summary>
    /// The in-plane components of the stress or the strain in the material axes of the shell layers, their principal
    /// values, the largest shear and the angle of the largest principal value from axis 1 in degrees.
    /// </summary>
    [Serializable]
    public class ResultFieldOutputShellPlaneStress : ResultFieldOutputShell
    {
        public ResultFieldOutputShellPlaneStress(string name, string fieldName)
            : base(name, fieldName)
        {
        }


        // Methods                                                                                                                  
        protected override string[] GetComponentNames(string[] sourceNames)
        {
            // The in-plane components get the prefix E for strain, and S for both stress and plane
            // stress from strain.
            string prefix = Quantity == ShellInPlaneQuantityEnum.Strain ? "E" : "S";
            return new string[] { prefix + "11", prefix + "22", prefix + "12", "PRINCIPAL_MAX", "PRINCIPAL_MIN", "SHEAR_MAX",
                                  "ANGLE" };
        }
        protected override double[] ComputeAtNode(double[] tensor, ShellLayerData layer)
        {
            double[] s = GetInPlaneState(tensor, layer);
            // Mohr's circle: the center and radius give the principal values and the largest
            // shear. s11 = 100, s22 = 0 and s12 = 0 give principal values 100 and 0, a shear of 50
            // and an angle of 0.
            double center = 0.5 * (s[0] + s[1]);
            double radius = Math.Sqrt(0.25 * (s[0] - s[1]) * (s[0] - s[1]) + s[2] * s[2]);
            // Atan2 keeps the quadrant, so the angle lies in (-90, 90] degrees and gives the
            // direction of the larger principal value.
            double angle = 0.5 * Math.Atan2(2 * s[2], s[0] - s[1]) * 180 / Math.PI;
            return new double[] { s[0], s[1], s[2], center + radius, center - radius, radius, angle };
        }
    }

    /// <summary>
    /// The failure index, the reserve factor and the failure mode of a criterion of the plies of composite shells from
    /// their in-plane stresses and composite strengths; the largest index of each element and the layer it is reached in.
    /// </summary>
    [Serializable]
    public class ResultFieldOutputCompositeFailure : ResultFieldOutputShell
    {
        // Variables                                                                                                                
        private CompositeFailureCriterionEnum _criterion;


        // Properties                                                                                                               
        public CompositeFailureCriterionEnum Criterion { get { return _criterion; } set { _criterion = value; } }
        /// <summary>
        /// Each node keeps the values of the element with the largest failure index instead of an
        /// average.
        /// </summary>
        protected override bool TakesLargestFirstValue { get { return true; } }


        // Constructors                                                                                                             
        public ResultFieldOutputCompositeFailure(string name, string fieldName, CompositeFailureCriterionEnum criterion)
            : base(name, fieldName)
        {
            _criterion = criterion;
        }


        // Methods                                                                                                                  
        protected override string[] GetComponentNames(string[] sourceNames)
        {
            return new string[] { "FAILURE_INDEX", "RESERVE_FACTOR", "MODE", "MAX_FAILURE_INDEX", "CRITICAL_LAYER" };
        }
        /// <summary>
        /// The modes: 0 for a criterion without modes, 1 fiber tension, 2 fiber compression, 3 matrix tension, 4 matrix
        /// compression and 5 in-plane shear.
        /// </summary>
        protected override double[] ComputeAtNode(double[] tensor, ShellLayerData layer)
        {
            // Without strengths, every output of the layer is NaN.
            double[] nan = { double.NaN, double.NaN, double.NaN, double.NaN, double.NaN };
            if (layer.Strengths == null) return nan;
            double[] s = GetInPlaneState(tensor, layer);
            double s1 = s[0], s2 = s[1], t12 = s[2];
            // The compressive strengths are used as magnitudes, so they may be given with either
            // sign.
            double xt = layer.Strengths[0], xc = Math.Abs(layer.Strengths[1]), yt = layer.Strengths[2];
            double yc = Math.Abs(layer.Strengths[3]), s12 = layer.Strengths[4], s23 = layer.Strengths[5];
            double index, reserve, mode = 0;
            if (_criterion == CompositeFailureCriterionEnum.MaxStress)
            {
                // Each stress is divided by the strength for its sign, and the shear by its
                // absolute value; the mode is the position of the largest ratio plus 1. s1 = 500
                // with xt = 1000, s2 = -50 with yc = 200, and t12 = 0 give an index of 0.5, mode 1
                // and a reserve of 2.
                double[] ratios = { s1 >= 0 ? s1 / xt : 0, s1 < 0 ? -s1 / xc : 0, s2 >= 0 ? s2 / yt : 0, s2 < 0 ? -s2 / yc : 0,
                                    Math.Abs(t12) / s12 };
                index = ratios.Max();
                mode = Array.IndexOf(ratios, index) + 1;
                reserve = 1 / index;
            }
            else if (_criterion == CompositeFailureCriterionEnum.TsaiHill)
            {
                // Each stress is measured against its tension or compression strength, chosen by
                // its sign. The reserve is 1/√index because the index is quadratic in the
                // stresses, so an index of 0.25 gives 2.
                double x = s1 >= 0 ? xt : xc;
                double y = s2 >= 0 ? yt : yc;
                index = s1 * s1 / (x * x) - s1 * s2 / (x * x) + s2 * s2 / (y * y) + t12 * t12 / (s12 * s12);
                reserve = 1 / Math.Sqrt(index);
            }
            else if (_criterion == CompositeFailureCriterionEnum.TsaiWu)
            {
                // These are the linear and quadratic Tsai-Wu coefficients; the seventh strength
                // scales the interaction term f12.
                double f1 = 1 / xt - 1 / xc;
                double f2 = 1 / yt - 1 / yc;
                double f11 = 1 / (xt * xc);
                double f22 = 1 / (yt * yc);
                double f12 = layer.Strengths[6] * Math.Sqrt(f11 * f22);
                double a = f11 * s1 * s1 + f22 * s2 * s2 + t12 * t12 / (s12 * s12) + 2 * f12 * s1 * s2;
                double b = f1 * s1 + f2 * s2;
                // index is the criterion at the current stresses. The reserve R is the load
                // multiple that brings it to 1: the positive root of the quadratic, or 1/b when a
                // is not positive.
                index = a + b;
                // a R^2 + b R = 1
                reserve = a > 0 ? (-b + Math.Sqrt(b * b + 4 * a)) / (2 * a) : 1 / b;
            }
            else
            {
                // Hashin in plane stress
                double shear = t12 * t12 / (s12 * s12);
                // The fiber term adds shear only in tension; matrix compression uses the
                // transverse shear strength s23.
                double fiber = s1 >= 0 ? s1 * s1 / (xt * xt) + shear : s1 * s1 / (xc * xc);
                double matrix = s2 >= 0 ? s2 * s2 / (yt * yt) + shear :
                                s2 * s2 / (4 * s23 * s23) + (yc * yc / (4 * s23 * s23) - 1) * s2 / yc + shear;
                index = Math.Max(fiber, matrix);
                // The mode is fiber (1 tension, 2 compression) when its term is at least the
                // matrix term, and matrix (3 or 4) otherwise. Tsai-Hill and Tsai-Wu keep mode 0.
                mode = fiber >= matrix ? (s1 >= 0 ? 1 : 2) : (s2 >= 0 ? 3 : 4);
                reserve = 1 / Math.Sqrt(index);
            }
            // The last two entries are overwritten by SetElementValues.
            return new double[] { index, reserve, mode, index, 0 };
        }
        protected override void SetElementValues(double[][] nodeValues, int[] layerIndices)
        {
            // critical is the node with the largest failure index, the first one on ties. Every
            // node of the element then gets that index and its 1-based layer number. Indices 0.2,
            // 0.7 and 0.5 in layers 0, 2 and 1 give 0.7 and layer 3 at all three nodes.
            int critical = 0;
            for (int i = 1; i < nodeValues.Length; i++)
            {
                if (nodeValues[i][0] > nodeValues[critical][0]) critical = i;
            }
            foreach (double[] values in nodeValues)
            {
                values[3] = nodeValues[critical][0];
                values[4] = layerIndices[critical] + 1;
            }
        }
    }

    /// <summary>
    /// Smooths a field over the nodes around each node, the nodes of the elements within the number of layers: their
    /// median, their average, or the average repeated (smooth), the number of iterations times.
    /// </summary>
    [Serializable]
    public class FieldResultFilter
    {
        // Variables                                                                                                                
        private FieldResultFilterTypeEnum _type;
        private FieldResultFilterSourceTypeEnum _sourceType;
        private int _numberOfNeighbouringLayers;
        private int _numberOfIterations;


        // Properties                                                                                                               
        public FieldResultFilterTypeEnum Type { get { return _type; } set { _type = value; } }
        public FieldResultFilterSourceTypeEnum SourceType { get { return _sourceType; } set { _sourceType = value; } }
        public int NumberOfNeighbouringLayers
        {
            get { return _numberOfNeighbouringLayers; }
            set { _numberOfNeighbouringLayers = value; }
        }
        public int NumberOfIterations { get { return _numberOfIterations; } set { _numberOfIterations = value; } }


        // Constructors                                                                                                             
        public FieldResultFilter()
        {
            _type = FieldResultFilterTypeEnum.None;
            _sourceType = FieldResultFilterSourceTypeEnum.AllNodes;
            _numberOfNeighbouringLayers = 1;
            _numberOfIterations = 1;
        }


        // Methods                                                                                                                  
        public void Apply(Field field, FeResults results)
        {
            // None leaves the field untouched and skips the neighbour search.
            if (_type == FieldResultFilterTypeEnum.None) return;
            //
            int[][] neighbours = results.GetNodeNeighbours(_numberOfNeighbouringLayers);
            // Surface nodes are filtered over the surface nodes around them, the other nodes keep their values
            bool[] filteredNodes = _sourceType == FieldResultFilterSourceTypeEnum.SurfaceNodes ?
                                   results.GetSurfaceNodeMask() : null;
            // Median and average run once; only Smooth repeats, each pass working on the output of
            // the one before.
            int iterations = _type == FieldResultFilterTypeEnum.Smooth ? _numberOfIterations : 1;
            foreach (FieldComponent component in field.Components.Values)
            {
                float[] values = component.Values;
                for (int iteration = 0; iteration < iterations; iteration++)
                {
                    // A fresh array for each pass means every node is filtered from the values
                    // before the pass, not from neighbours already updated.
                    float[] filtered = new float[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (filteredNodes != null && !filteredNodes[i])
                        {
                            filtered[i] = values[i];
                            continue;
                        }
                        // With the surface mask, only surface neighbours count.
                        float[] around = neighbours[i].Where(index => filteredNodes == null || filteredNodes[index])
                                                      .Select(index => values[index]).ToArray();
                        if (_type == FieldResultFilterTypeEnum.Median)
                        {
                            Array.Sort(around);
                            int n = around.Length;
                            // The median of an odd count is the middle value, and of an even count
                            // the mean of the two middle ones. 1, 3, 8 and 9 give 5.5.
                            filtered[i] = n % 2 == 1 ? around[n / 2] : 0.5f * (around[n / 2 - 1] + around[n / 2]);
                        }
                        else filtered[i] = around.Average();
                    }
                    values = filtered;
                }
                // The component's values are replaced by the filtered array, which is how the
                // field is changed in place.
                component.Values = values;
            }
        }
    }
}

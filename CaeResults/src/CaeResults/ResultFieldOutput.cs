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
            if (_filter1 != null) _filter1.Apply(field, results);
            if (_filter2 != null) _filter2.Apply(field, results);
            return field;
        }
        protected abstract Field Compute(FeResults results, int stepId, int incrementId);
        protected static float[] GetSourceValues(FeResults results, string fieldName, string componentName, int stepId,
                                                 int incrementId)
        {
            Field field = results.GetField(fieldName, stepId, incrementId);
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
            Dictionary<int, int> nodeIndex = Enumerable.Range(0, nodeIds.Length).ToDictionary(i => nodeIds[i]);
            float[] ratio = new float[values.Length];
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
                    float itemRatio = (float)(values[index] / itemLimit.Value);
                    if (!assigned[index] || itemRatio > ratio[index]) ratio[index] = itemRatio;
                    assigned[index] = true;
                }
            }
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
            foreach (var stepIncrements in results.GetAllExistingIncrementIds())
            {
                foreach (int id in stepIncrements.Value)
                {
                    float[] values = GetSourceValues(results, _fieldName, _componentName, stepIncrements.Key, id);
                    if (values == null) continue;
                    count++;
                    if (max == null)
                    {
                        max = values.ToArray();
                        min = values.ToArray();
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
            if (max == null) return null;
            //
            Field field = new Field(Name);
            field.AddComponent("MAX", max);
            field.AddComponent("MIN", min);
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
            return base.GetParentNames().Union(FeResults.GetEquationFieldNames(_equation)).ToArray();
        }
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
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
            string[] names = results.GetTensorComponentNames(_fieldName);
            CoordinateSystem coordinateSystem;
            if (source == null || names == null ||
                !results.Mesh.CoordinateSystems.TryGetValue(_coordinateSystemName, out coordinateSystem)) return null;
            //
            float[][] values = names.Select(source.GetComponentValues).ToArray();
            float[][] transformed = names.Select(name => new float[values[0].Length]).ToArray();
            double[][] axes = coordinateSystem.GetAxes();
            double[] center = coordinateSystem.Center();
            int[] nodeIds = results.NodeIds;
            for (int i = 0; i < nodeIds.Length; i++)
            {
                double[][] r = coordinateSystem.Type == CoordinateSystemTypeEnum.Cylindrical ?
                               GetCylindricalAxes(axes, center, results.UndeformedNodes[nodeIds[i]].Coor) : axes;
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
        private static double[][] GetCylindricalAxes(double[][] axes, double[] center, double[] coor)
        {
            double[] z = axes[2];
            double[] d = { coor[0] - center[0], coor[1] - center[1], coor[2] - center[2] };
            double dz = d[0] * z[0] + d[1] * z[1] + d[2] * z[2];
            double[] r = { d[0] - dz * z[0], d[1] - dz * z[1], d[2] - dz * z[2] };
            double length = Math.Sqrt(r[0] * r[0] + r[1] * r[1] + r[2] * r[2]);
            if (length == 0) return axes;
            r = r.Select(value => value / length).ToArray();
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
        protected override Field Compute(FeResults results, int stepId, int incrementId)
        {
            if (!results.HasShellResultData()) return null;
            throw new NotSupportedException();
        }
    }

    [Serializable]
    public class ResultFieldOutputMaterialAxes : ResultFieldOutputShell
    {
        public ResultFieldOutputMaterialAxes(string name, string fieldName)
            : base(name, fieldName)
        {
        }
    }

    [Serializable]
    public class ResultFieldOutputShellPlaneStress : ResultFieldOutputShell
    {
        public ResultFieldOutputShellPlaneStress(string name, string fieldName)
            : base(name, fieldName)
        {
        }
    }

    [Serializable]
    public class ResultFieldOutputCompositeFailure : ResultFieldOutputShell
    {
        // Variables                                                                                                                
        private CompositeFailureCriterionEnum _criterion;


        // Properties                                                                                                               
        public CompositeFailureCriterionEnum Criterion { get { return _criterion; } set { _criterion = value; } }


        // Constructors                                                                                                             
        public ResultFieldOutputCompositeFailure(string name, string fieldName, CompositeFailureCriterionEnum criterion)
            : base(name, fieldName)
        {
            _criterion = criterion;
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
            if (_type == FieldResultFilterTypeEnum.None) return;
            //
            int[][] neighbours = results.GetNodeNeighbours(_numberOfNeighbouringLayers);
            // Surface nodes are filtered over the surface nodes around them, the other nodes keep their values
            bool[] filteredNodes = _sourceType == FieldResultFilterSourceTypeEnum.SurfaceNodes ?
                                   results.GetSurfaceNodeMask() : null;
            int iterations = _type == FieldResultFilterTypeEnum.Smooth ? _numberOfIterations : 1;
            foreach (FieldComponent component in field.Components.Values)
            {
                float[] values = component.Values;
                for (int iteration = 0; iteration < iterations; iteration++)
                {
                    float[] filtered = new float[values.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (filteredNodes != null && !filteredNodes[i])
                        {
                            filtered[i] = values[i];
                            continue;
                        }
                        float[] around = neighbours[i].Where(index => filteredNodes == null || filteredNodes[index])
                                                      .Select(index => values[index]).ToArray();
                        if (_type == FieldResultFilterTypeEnum.Median)
                        {
                            Array.Sort(around);
                            int n = around.Length;
                            filtered[i] = n % 2 == 1 ? around[n / 2] : 0.5f * (around[n / 2 - 1] + around[n / 2]);
                        }
                        else filtered[i] = around.Average();
                    }
                    values = filtered;
                }
                component.Values = values;
            }
        }
    }
}

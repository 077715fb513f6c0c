using CaeGlobals;
using CaeMesh;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CaeResults
{
    /// <summary>
    /// The results of one analysis: its mesh, the nodal fields of each increment of each step, the history outputs and
    /// the field and history outputs derived from them.
    /// </summary>
    [Serializable]
    public partial class FeResults
    {
        // Variables                                                                                                                
        private static readonly OrderedDictionary<string, string> _deformationFieldOutputNames = CreateDeformationNames();
        //
        private string _fileName;
        private FeMesh _mesh;
        private Dictionary<int, FeNode> _undeformedNodes;
        private Dictionary<int, int> _nodeIdsLookUp;
        private int[] _nodeIds;
        private SortedDictionary<int, SortedDictionary<int, FieldData>> _increments;
        private Dictionary<string, Field> _fields;
        [NonSerialized] private Dictionary<string, Field> _computedFields;
        [NonSerialized] private Dictionary<int, int[][]> _nodeNeighbours;
        private OrderedDictionary<string, ResultFieldOutput> _resultFieldOutputs;
        private HistoryResults _history;
        private OrderedDictionary<string, ResultHistoryOutput> _resultHistoryOutputs;
        private Dictionary<int, ShellElementData> _shellElementData;


        // Properties                                                                                                               
        public string FileName { get { return _fileName; } set { _fileName = value; } }
        public FeMesh Mesh { get { return _mesh; } }
        public Dictionary<int, FeNode> UndeformedNodes { get { return _undeformedNodes; } }
        /// <summary>
        /// The node ids in the order of the values of every field component.
        /// </summary>
        public int[] NodeIds { get { return _nodeIds; } }
        /// <summary>
        /// The shell elements of the model the results were solved from, by the ids of their expanded elements.
        /// </summary>
        public Dictionary<int, ShellElementData> ShellElementData
        {
            get { return _shellElementData; }
            set { _shellElementData = value; }
        }


        // Constructors                                                                                                             
        public FeResults(string fileName, FeMesh mesh)
        {
            _fileName = fileName;
            _mesh = mesh;
            _undeformedNodes = mesh.Nodes.ToDictionary(entry => entry.Key, entry => entry.Value);
            _nodeIds = mesh.Nodes.Keys.OrderBy(id => id).ToArray();
            _nodeIdsLookUp = new Dictionary<int, int>();
            for (int i = 0; i < _nodeIds.Length; i++) _nodeIdsLookUp.Add(_nodeIds[i], i);
            _increments = new SortedDictionary<int, SortedDictionary<int, FieldData>>();
            _fields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);
            _computedFields = null;
            _nodeNeighbours = null;
            _resultFieldOutputs = new OrderedDictionary<string, ResultFieldOutput>("Result field outputs",
                                                                                   StringComparer.OrdinalIgnoreCase);
            _history = new HistoryResults("History");
            _resultHistoryOutputs = new OrderedDictionary<string, ResultHistoryOutput>("Result history outputs",
                                                                                       StringComparer.OrdinalIgnoreCase);
        }


        // Static methods                                                                                                           
        private static OrderedDictionary<string, string> CreateDeformationNames()
        {
            OrderedDictionary<string, string> names = new OrderedDictionary<string, string>("Deformation field outputs",
                                                                                              StringComparer.OrdinalIgnoreCase);
            names.Add("Displacements", "DISP");
            names.Add("Forces", "FORC");
            names.Add("Surface Normals", "SURFACE NORMAL");
            names.Add("Wear Depths", "WEAR DEPTH");
            names.Add("Mesh Deformation", "MESH DEFORMATION");
            names.Add("Disp&Def", "DISP&DEF");
            names.Add("Disp&Def&Depth", "DISP&DEF&DEPTH");
            return names;
        }
        /// <summary>
        /// The names of the deformation variables and the fields that hold them.
        /// </summary>
        public static OrderedDictionary<string, string> GetPossibleDeformationFieldOutputNamesMap()
        {
            return _deformationFieldOutputNames;
        }
        private static string GetKey(string fieldName, int stepId, int incrementId)
        {
            return fieldName + "@" + stepId + "@" + incrementId;
        }


        // Methods                                                                                                                  
        #region Fields

        /// <summary>
        /// Adds the field of one increment; the values are given for the node ids and stored in the node order of the results.
        /// </summary>
        public void AddField(FieldData fieldData, Field field, int[] nodeIds)
        {
            foreach (FieldComponent component in field.Components.Values)
            {
                component.Values = ToNodeOrder(component.Values, nodeIds);
                if (component.ImaginaryValues != null) component.ImaginaryValues = ToNodeOrder(component.ImaginaryValues, nodeIds);
            }
            AddField(fieldData, field);
        }
        private float[] ToNodeOrder(float[] nodeValues, int[] nodeIds)
        {
            float[] values = new float[_nodeIds.Length];
            for (int i = 0; i < nodeIds.Length; i++)
            {
                if (_nodeIdsLookUp.TryGetValue(nodeIds[i], out int index)) values[index] = nodeValues[i];
            }
            return values;
        }
        private void AddField(FieldData fieldData, Field field)
        {
            AddDerivedComponents(field);
            //
            SortedDictionary<int, FieldData> stepIncrements;
            if (!_increments.TryGetValue(fieldData.StepId, out stepIncrements))
            {
                stepIncrements = new SortedDictionary<int, FieldData>();
                _increments.Add(fieldData.StepId, stepIncrements);
            }
            FieldData incrementData = new FieldData(fieldData);
            incrementData.Name = null;
            stepIncrements[fieldData.StepIncrementId] = incrementData;
            _fields[GetKey(field.Name, fieldData.StepId, fieldData.StepIncrementId)] = field;
        }
        /// <summary>
        /// Adds the magnitude of vectors, the von Mises and Tresca equivalents and the principal values of tensors.
        /// </summary>
        private static void AddDerivedComponents(Field field)
        {
            string[] names = field.GetComponentNames();
            if (field.DataType == DataTypeEnum.Vector && names.Length == 3 && !field.ContainsComponent("ALL"))
            {
                float[] x = field.GetComponentValues(names[0]);
                float[] y = field.GetComponentValues(names[1]);
                float[] z = field.GetComponentValues(names[2]);
                float[] all = new float[x.Length];
                for (int i = 0; i < all.Length; i++) all[i] = (float)Math.Sqrt(x[i] * x[i] + y[i] * y[i] + z[i] * z[i]);
                Field copy = new Field(field.Name, field.DataType);
                copy.AddComponent("ALL", all);
                foreach (FieldComponent component in field.Components.Values) copy.AddComponent(component);
                field.Components.Clear();
                foreach (FieldComponent component in copy.Components.Values) field.AddComponent(component);
            }
            else if (field.DataType == DataTypeEnum.Tensor && names.Length == 6)
            {
                float[][] s = names.Select(field.GetComponentValues).ToArray();
                int n = s[0].Length;
                float[] mises = new float[n];
                float[] tresca = new float[n];
                float[] max = new float[n];
                float[] mid = new float[n];
                float[] min = new float[n];
                bool strain = names[0].StartsWith("E") || names[0].StartsWith("ME");
                for (int i = 0; i < n; i++)
                {
                    double[] p = GetPrincipalValues(s[0][i], s[1][i], s[2][i], s[3][i], s[4][i], s[5][i]);
                    max[i] = (float)p[0];
                    mid[i] = (float)p[1];
                    min[i] = (float)p[2];
                    tresca[i] = (float)(p[0] - p[2]);
                    double vm = Math.Sqrt(0.5 * ((p[0] - p[1]) * (p[0] - p[1]) + (p[1] - p[2]) * (p[1] - p[2]) +
                                                 (p[2] - p[0]) * (p[2] - p[0])));
                    mises[i] = (float)(strain ? 2.0 / 3.0 * vm : vm);
                }
                Field copy = new Field(field.Name, field.DataType);
                copy.AddComponent("MISES", mises);
                copy.AddComponent("TRESCA", tresca);
                foreach (FieldComponent component in field.Components.Values) copy.AddComponent(component);
                copy.AddComponent("PRINCIPAL-MAX", max);
                copy.AddComponent("PRINCIPAL-MID", mid);
                copy.AddComponent("PRINCIPAL-MIN", min);
                field.Components.Clear();
                foreach (FieldComponent component in copy.Components.Values) field.AddComponent(component);
            }
        }
        /// <summary>
        /// The principal values of a symmetric tensor, from the largest to the smallest.
        /// </summary>
        public static double[] GetPrincipalValues(double s11, double s22, double s33, double s12, double s23, double s13)
        {
            double i1 = s11 + s22 + s33;
            double mean = i1 / 3;
            double d11 = s11 - mean;
            double d22 = s22 - mean;
            double d33 = s33 - mean;
            double j2 = 0.5 * (d11 * d11 + d22 * d22 + d33 * d33) + s12 * s12 + s23 * s23 + s13 * s13;
            if (j2 < 1E-30 * (1 + mean * mean)) return new double[] { mean, mean, mean };
            //
            double j3 = d11 * (d22 * d33 - s23 * s23) - s12 * (s12 * d33 - s23 * s13) + s13 * (s12 * s23 - d22 * s13);
            double r = Math.Sqrt(j2 / 3);
            double cos3 = Math.Max(-1, Math.Min(1, j3 / 2 / (r * r * r)));
            double angle = Math.Acos(cos3) / 3;
            double p1 = mean + 2 * r * Math.Cos(angle);
            double p3 = mean + 2 * r * Math.Cos(angle + 2 * Math.PI / 3);
            double p2 = i1 - p1 - p3;
            return new double[] { p1, p2, p3 };
        }
        public int[] GetAllStepIds()
        {
            return _increments.Keys.ToArray();
        }
        public int[] GetStepIncrementIds(int stepId)
        {
            SortedDictionary<int, FieldData> stepIncrements;
            if (!_increments.TryGetValue(stepId, out stepIncrements)) return new int[0];
            return stepIncrements.Keys.ToArray();
        }
        public Dictionary<int, int[]> GetAllExistingIncrementIds()
        {
            return _increments.ToDictionary(entry => entry.Key, entry => entry.Value.Keys.ToArray());
        }
        public float GetIncrementTime(int stepId, int incrementId)
        {
            return _increments[stepId][incrementId].Time;
        }
        public string[] GetAllFieldNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> fieldNames = new List<string>();
            foreach (Field field in _fields.Values)
            {
                if (names.Add(field.Name)) fieldNames.Add(field.Name);
            }
            foreach (string name in _resultFieldOutputs.Keys)
            {
                if (names.Add(name)) fieldNames.Add(name);
            }
            return fieldNames.ToArray();
        }
        /// <summary>
        /// The names of the fields of one increment.
        /// </summary>
        public string[] GetFieldNames(int stepId, int incrementId)
        {
            return GetAllFieldNames().Where(name => GetField(name, stepId, incrementId) != null).ToArray();
        }
        public string[] GetFieldComponentNames(string fieldName)
        {
            Field field = GetFirstField(fieldName);
            return field == null ? null : field.GetComponentNames();
        }
        public DataTypeEnum GetFieldDataType(string fieldName)
        {
            Field field = GetFirstField(fieldName);
            return field == null ? DataTypeEnum.None : field.DataType;
        }
        private Field GetFirstField(string fieldName)
        {
            if (fieldName == null) return null;
            foreach (var stepEntry in _increments)
            {
                foreach (int incrementId in stepEntry.Value.Keys)
                {
                    Field field = GetField(fieldName, stepEntry.Key, incrementId);
                    if (field != null) return field;
                }
            }
            return null;
        }
        public Field GetField(string fieldName, int stepId, int incrementId)
        {
            Field field;
            if (fieldName != null && _fields.TryGetValue(GetKey(fieldName, stepId, incrementId), out field)) return field;
            //
            ResultFieldOutput fieldOutput;
            if (fieldName != null && _resultFieldOutputs.TryGetValue(fieldName, out fieldOutput) &&
                _increments.ContainsKey(stepId) && _increments[stepId].ContainsKey(incrementId))
            {
                if (_computedFields == null) _computedFields = new Dictionary<string, Field>(StringComparer.OrdinalIgnoreCase);
                string key = GetKey(fieldOutput.Name, stepId, incrementId);
                if (!_computedFields.TryGetValue(key, out field))
                {
                    field = fieldOutput.ComputeField(this, stepId, incrementId);
                    _computedFields[key] = field;
                }
                return field;
            }
            return null;
        }
        public Field GetField(FieldData fieldData)
        {
            return GetField(fieldData.Name, fieldData.StepId, fieldData.StepIncrementId);
        }
        /// <summary>
        /// The field data of one component of a field at one increment; it is not Valid when the field, the component or
        /// the increment does not exist, and then it throws unless noError is set.
        /// </summary>
        public FieldData GetFieldData(string fieldName, string componentName, int stepId, int incrementId,
                                      bool noError = false)
        {
            FieldData fieldData = new FieldData(fieldName, componentName, stepId, incrementId);
            Field field = GetField(fieldName, stepId, incrementId);
            if (field == null || !field.ContainsComponent(componentName))
            {
                if (!noError) throw new CaeException("The field " + fieldName + "." + componentName +
                                                     " does not exist at step " + stepId + ", increment " + incrementId + ".");
                fieldData.Valid = false;
                return fieldData;
            }
            FieldData incrementData = _increments[stepId][incrementId];
            fieldData.Name = field.Name;
            fieldData.Component = field.Components[componentName].Name;
            fieldData.Time = incrementData.Time;
            fieldData.StepType = incrementData.StepType;
            return fieldData;
        }
        /// <summary>
        /// The values of the field data component at the nodes (NaN at a node the results do not have).
        /// </summary>
        public float[] GetValues(FieldData fieldData, int[] nodeIds)
        {
            return GetValues(GetField(fieldData).GetComponentValues(fieldData.Component), nodeIds);
        }
        /// <summary>
        /// The values of a component (in the node order of the results) at the nodes (NaN at a node the results do not have).
        /// </summary>
        public float[] GetValues(float[] componentValues, int[] nodeIds)
        {
            float[] values = new float[nodeIds.Length];
            for (int i = 0; i < nodeIds.Length; i++)
            {
                values[i] = _nodeIdsLookUp.TryGetValue(nodeIds[i], out int index) ? componentValues[index] : float.NaN;
            }
            return values;
        }
        public float GetNodalValue(FieldData fieldData, int nodeId)
        {
            return GetValues(fieldData, new int[] { nodeId })[0];
        }
        public bool ContainsComplexResults()
        {
            return _fields.Values.Any(field => field.Complex);
        }
        /// <summary>
        /// The field of complex results as the complex result type shows it: its real or imaginary part, the magnitude or
        /// the phase (deg), the real part at the angle (deg) of the harmonic, its largest and smallest value over the
        /// angles or the angle (deg) where they are. The vector magnitude and the tensor equivalents are computed again from
        /// the components shown.
        /// </summary>
        public Field GetField(string fieldName, int stepId, int incrementId, ComplexResultTypeEnum complexResultType,
                              double complexAngleDeg)
        {
            Field field = GetField(fieldName, stepId, incrementId);
            if (field == null || !field.Complex || complexResultType == ComplexResultTypeEnum.Real) return field;
            //
            Field complexField = new Field(field.Name, field.DataType);
            double angle = complexAngleDeg * Math.PI / 180;
            foreach (FieldComponent component in field.Components.Values.Where(component => component.ImaginaryValues != null))
            {
                float[] values = new float[component.Values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    double re = component.Values[i];
                    double im = component.ImaginaryValues[i];
                    double magnitude = Math.Sqrt(re * re + im * im);
                    double phase = Math.Atan2(im, re) * 180 / Math.PI;
                    double value;
                    switch (complexResultType)
                    {
                        case ComplexResultTypeEnum.Imaginary: value = im; break;
                        case ComplexResultTypeEnum.Magnitude: value = magnitude; break;
                        case ComplexResultTypeEnum.Phase: value = phase; break;
                        case ComplexResultTypeEnum.RealAtAngle: value = re * Math.Cos(angle) - im * Math.Sin(angle); break;
                        case ComplexResultTypeEnum.Max: value = magnitude; break;
                        case ComplexResultTypeEnum.AngleAtMax: value = (360 - phase) % 360; break;
                        case ComplexResultTypeEnum.Min: value = -magnitude; break;
                        case ComplexResultTypeEnum.AngleAtMin: value = (540 - phase) % 360; break;
                        default: value = re; break;
                    }
                    values[i] = (float)value;
                }
                complexField.AddComponent(component.Name, values);
            }
            AddDerivedComponents(complexField);
            return complexField;
        }
        public bool IsTensorPlotComponent(FieldData fieldData)
        {
            return fieldData != null && GetFieldDataType(fieldData.Name) == DataTypeEnum.Tensor &&
                   fieldData.Component != null && fieldData.Component.StartsWith("PRINCIPAL");
        }
        /// <summary>
        /// A vector field holds its three components and a tensor field its six.
        /// </summary>
        public bool DoesFieldContainsAllNecessaryComponents(string fieldName)
        {
            return GetTensorComponentNames(fieldName) != null;
        }
        /// <summary>
        /// The names of the three components of a vector field or the six of a tensor field (11, 22, 33, 12, 23, 13), or
        /// null if the field misses one.
        /// </summary>
        public string[] GetTensorComponentNames(string fieldName)
        {
            Field field = GetFirstField(fieldName);
            if (field == null) return null;
            string[] suffixes;
            if (field.DataType == DataTypeEnum.Vector) suffixes = new string[] { "1", "2", "3" };
            else if (field.DataType == DataTypeEnum.Tensor) suffixes = new string[] { "11", "22", "33", "12", "23", "13" };
            else return null;
            //
            string[] names = field.GetComponentNames();
            string[] componentNames = new string[suffixes.Length];
            for (int i = 0; i < suffixes.Length; i++)
            {
                componentNames[i] = names.FirstOrDefault(name => name.EndsWith(suffixes[i]) &&
                                                                 name.Length <= suffixes[i].Length + 2 &&
                                                                 !name.Contains("-"));
                if (componentNames[i] == null) return null;
            }
            return componentNames;
        }
        /// <summary>
        /// A shell field is taken from the fields CalculiX writes in global axes, not from one turned into material axes.
        /// </summary>
        public bool IsShellSourceField(string fieldName)
        {
            ResultFieldOutput fieldOutput;
            return !(_resultFieldOutputs.TryGetValue(fieldName, out fieldOutput) &&
                     fieldOutput is ResultFieldOutputMaterialAxes);
        }
        public bool IsShellQuantityValid(string fieldName, ShellInPlaneQuantityEnum quantity)
        {
            string[] names = GetTensorComponentNames(fieldName);
            if (names == null) return false;
            bool stress = names[0].StartsWith("S");
            return quantity == ShellInPlaneQuantityEnum.Stress ? stress : !stress;
        }
        /// <summary>
        /// The shell sections that give the material axes come with the model the results were solved from; a results
        /// file holds none.
        /// </summary>
        public bool HasShellResultData()
        {
            return _shellElementData != null && _shellElementData.Count > 0;
        }
        public int GetNodeIndex(int nodeId)
        {
            return _nodeIdsLookUp.TryGetValue(nodeId, out int index) ? index : -1;
        }
        /// <summary>
        /// The point on one node of the result mesh, between two nodes or at the center of the circle through three nodes,
        /// undeformed, or moved by the vector field of the increment (node coordinates plus the displacements).
        /// </summary>
        public double[] GetPointFromNodes(int[] nodeIds, string fieldName, int stepId, int incrementId)
        {
            double[][] points = nodeIds.Select(nodeId => GetNodeCoor(nodeId, fieldName, stepId, incrementId)).ToArray();
            if (points.Length == 1) return points[0];
            if (points.Length == 2) return new double[] { 0.5 * (points[0][0] + points[1][0]),
                                                          0.5 * (points[0][1] + points[1][1]),
                                                          0.5 * (points[0][2] + points[1][2]) };
            if (points.Length == 3 && FeMesh.GetCircumcenter(points[0], points[1], points[2], out double[] center, out _))
                return center;
            throw new CaeException("No point can be made from the nodes " + string.Join(", ", nodeIds) + ".");
        }
        /// <summary>
        /// The center of gravity (the mean of the coordinates) or the bounding box center of the undeformed nodes.
        /// </summary>
        public double[] GetCenterOfNodes(IEnumerable<int> nodeIds, bool boundingBoxCenter)
        {
            double[][] points = nodeIds.Select(nodeId => GetNodeCoor(nodeId, null, 0, 0)).ToArray();
            if (points.Length == 0) throw new CaeException("There are no nodes to make a point from.");
            double[] center = new double[3];
            for (int i = 0; i < 3; i++)
            {
                center[i] = boundingBoxCenter ? 0.5 * (points.Min(point => point[i]) + points.Max(point => point[i])) :
                                                points.Average(point => point[i]);
            }
            return center;
        }
        public static bool IsMadeFromNodes(FeReferencePoint point)
        {
            return point.CreationIds != null && (point.CreatedFrom == FeReferencePointCreatedFrom.OnPoint ||
                                                 point.CreatedFrom == FeReferencePointCreatedFrom.BetweenTwoPoints ||
                                                 point.CreatedFrom == FeReferencePointCreatedFrom.CircleCenter);
        }
        private double[] GetNodeCoor(int nodeId, string fieldName, int stepId, int incrementId)
        {
            FeNode node;
            if (!_undeformedNodes.TryGetValue(nodeId, out node))
                throw new CaeException("The node " + nodeId + " does not exist in the results.");
            double[] coor = node.Coor.ToArray();
            Field field = fieldName != null ? GetField(fieldName, stepId, incrementId) : null;
            string[] names = fieldName != null ? GetTensorComponentNames(fieldName) : null;
            if (field != null && names != null && names.Length == 3)
            {
                int index = _nodeIdsLookUp[nodeId];
                for (int i = 0; i < 3; i++) coor[i] += field.GetComponentValues(names[i])[index];
            }
            return coor;
        }
        /// <summary>
        /// The displacement of a reference point is the one of its reference node, which the results hold when they were
        /// solved from the model that uses the point (a rigid body or a coupling); a point made from nodes of the result
        /// mesh moves with them; any other point stays undeformed.
        /// </summary>
        public bool TryGetReferencePointDisplacement(FeReferencePoint point, string fieldName, int stepId, int incrementId,
                                                     out double[] displacement, out bool[] computed)
        {
            displacement = new double[3];
            computed = new bool[3];
            Field field = GetField(fieldName, stepId, incrementId);
            string[] names = GetTensorComponentNames(fieldName);
            int index;
            if (field == null || names == null || names.Length != 3) return false;
            if (IsMadeFromNodes(point))
            {
                double[] undeformed = GetPointFromNodes(point.CreationIds, null, stepId, incrementId);
                double[] deformed = GetPointFromNodes(point.CreationIds, fieldName, stepId, incrementId);
                for (int i = 0; i < 3; i++)
                {
                    displacement[i] = deformed[i] - undeformed[i];
                    computed[i] = true;
                }
                return true;
            }
            if (!_nodeIdsLookUp.TryGetValue(point.RefNodeId, out index)) return false;
            //
            for (int i = 0; i < 3; i++)
            {
                displacement[i] = field.GetComponentValues(names[i])[index];
                computed[i] = true;
            }
            return true;
        }

        #endregion
    }
}

/*
 * Keeps the field outputs that are computed from the fields read from the results, and checks and
 * evaluates their equations of FIELD.COMPONENT references with NCalc. Each change to the stored
 * outputs or to read components clears the cache of computed fields, so that GetField computes
 * them again from the current definitions. An equation is trimmed and loses a leading "=", and its
 * references are wrapped in brackets to become NCalc parameters, next to the model parameters and
 * Pi. Dependencies between outputs are searched for cycles before one is added or replaced. It
 * also gives mesh helpers: the neighbour nodes within a number of element layers, cached per
 * count, and the mask of nodes on the free surface.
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
        private static readonly Regex _fieldReference = new Regex(@"(?<![\w.\]])([A-Za-z_][\w&]*)\.([A-Za-z_]\w*)(?![\w.])");


        // Methods                                                                                                                  
        #region Result field outputs

        public ResultFieldOutput[] GetResultFieldOutputs()
        {
            return _resultFieldOutputs.Values.ToArray();
        }
        public bool ContainsResultFieldOutput(string name)
        {
            // A null name gives false before the dictionary lookup is reached.
            return name != null && _resultFieldOutputs.ContainsKey(name);
        }
        public ResultFieldOutput GetResultFieldOutput(string name)
        {
            return _resultFieldOutputs[name];
        }
        public void AddResultFieldOutput(ResultFieldOutput resultFieldOutput)
        {
            _resultFieldOutputs.Add(resultFieldOutput.Name, resultFieldOutput);
            // Cleared so that no field computed from an earlier set of outputs is returned from
            // the cache.
            _computedFields = null;
        }
        public void ReplaceResultFieldOutput(string oldName, ResultFieldOutput resultFieldOutput)
        {
            // Both names are passed, so the output can be renamed while it is replaced.
            _resultFieldOutputs.Replace(oldName, resultFieldOutput.Name, resultFieldOutput);
            _computedFields = null;
        }
        public void RemoveResultFieldOutputs(string[] names)
        {
            foreach (string name in names) _resultFieldOutputs.Remove(name);
            _computedFields = null;
        }
        /// <summary>
        /// Removes components of a field read from the results at all increments.
        /// </summary>
        public void RemoveResultFieldOutputComponents(string fieldName, string[] componentNames)
        {
            // The comparison ignores case, and the field is stored once per increment, so every
            // increment of the field loses the components.
            foreach (Field field in _fields.Values.Where(field => string.Equals(field.Name, fieldName,
                                                                                   StringComparison.OrdinalIgnoreCase)))
            {
                foreach (string componentName in componentNames) field.RemoveComponent(componentName);
            }
            // Computed outputs may use the removed components, so their cached fields are dropped.
            _computedFields = null;
        }
        /// <summary>
        /// Whether the field outputs, with the one given in place of the old one (or added), depend on themselves.
        /// </summary>
        public bool AreResultFieldOutputsInCyclicDependance(string oldName, ResultFieldOutput resultFieldOutput)
        {
            return IsInCycle(_resultFieldOutputs.Values, oldName, resultFieldOutput, output => output.GetParentNames());
        }
        private static bool IsInCycle<T>(IEnumerable<T> outputs, string oldName, T newOutput, Func<T, string[]> getParentNames)
            where T : NamedClass
        {
            // Builds a map from each output name to the names it uses, then searches depth first
            // from the parents of the new output; reaching its own name means a cycle. Example: A
            // uses B and the new B uses A, so parents[B] = {A}; popping A reaches A's parent B,
            // which is the name, and gives true.
            Dictionary<string, string[]> parents = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (T output in outputs)
            {
                // A null oldName means the output is added; otherwise the old entry is left out,
                // so its former parents do not count.
                if (oldName == null || !string.Equals(output.Name, oldName, StringComparison.OrdinalIgnoreCase))
                    parents[output.Name] = getParentNames(output);
            }
            string name = newOutput.Name;
            parents[name] = getParentNames(newOutput);
            //
            HashSet<string> visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The search starts at the parents, so an output that uses itself is found at the
            // first pop.
            Stack<string> toVisit = new Stack<string>(parents[name]);
            while (toVisit.Count > 0)
            {
                string parentName = toVisit.Pop();
                // Only cycles through the new output are reported; the visited set keeps other
                // cycles from looping forever.
                if (string.Equals(parentName, name, StringComparison.OrdinalIgnoreCase)) return true;
                string[] grandParents;
                // Names without an entry, such as fields read from the results, have no parents
                // and end that path.
                if (visited.Add(parentName) && parents.TryGetValue(parentName, out grandParents))
                {
                    foreach (string grandParent in grandParents) toVisit.Push(grandParent);
                }
            }
            return false;
        }
        /// <summary>
        /// Checks an equation of field components, written FIELD.COMPONENT (case-sensitive) with the parameters of the
        /// model; returns the error or null, and the names of the fields and the components it uses.
        /// </summary>
        public string CheckResultFieldOutputEquation(string equation, out HashSet<string> parentNames,
                                                     out Dictionary<string, string[]> componentsByFieldName)
        {
            parentNames = new HashSet<string>();
            componentsByFieldName = new Dictionary<string, string[]>();
            Dictionary<string, HashSet<string>> components = new Dictionary<string, HashSet<string>>();
            // The list also holds the names of the result field outputs, so an equation can use
            // another output.
            string[] fieldNames = GetAllFieldNames();
            string expression = GetExpression(equation);
            // A match is a name, a dot and a name; a name before it ending in a word character, a
            // dot or "]", or a word character or dot after it, rejects it, so a three-part history
            // reference and numbers such as 1.5 are not taken for a field reference.
            foreach (Match match in _fieldReference.Matches(expression))
            {
                string fieldName = match.Groups[1].Value;
                string componentName = match.Groups[2].Value;
                // Contains on the array compares exactly, so the case of the field name must be as
                // written.
                if (!fieldNames.Contains(fieldName)) return "The field '" + fieldName + "' does not exist.";
                string[] componentNames = GetFieldComponentNames(fieldName);
                // The names are null when the field has no increment with a value.
                if (componentNames == null || !componentNames.Contains(componentName))
                    return "The component '" + componentName + "' does not exist in the field '" + fieldName + "'.";
                parentNames.Add(fieldName);
                if (!components.ContainsKey(fieldName)) components.Add(fieldName, new HashSet<string>());
                components[fieldName].Add(componentName);
            }
            // Each component is listed once per field, however often the equation uses it.
            foreach (var entry in components) componentsByFieldName.Add(entry.Key, entry.Value.ToArray());
            //
            return GetEvaluationError(equation, () =>
            {
                // A trial evaluation with every reference at 1.0 finds syntax errors, unknown
                // names and a result that is not a number; its value is discarded.
                string[] references;
                Expression test = CreateExpression(expression, out references);
                foreach (string reference in references) test.Parameters[reference] = 1.0;
                Convert.ToDouble(test.Evaluate());
            });
        }
        // The error of the evaluation of the equation, or null
        private static string GetEvaluationError(string equation, Action evaluate)
        {
            // Any exception becomes the message; null means the evaluation passed.
            try
            {
                evaluate();
            }
            catch (Exception ex)
            {
                return "The equation '" + equation + "' cannot be evaluated: " + ex.Message;
            }
            return null;
        }
        /// <summary>
        /// The value of the equation at every node of the increment; null if a field it uses does not exist there.
        /// </summary>
        public float[] EvaluateFieldEquation(string equation, int stepId, int incrementId)
        {
            string[] references;
            Expression expression = CreateExpression(GetExpression(equation), out references);
            float[][] sources = new float[references.Length][];
            for (int i = 0; i < references.Length; i++)
            {
                // A reference holds no other dot, so the split gives the field and the component
                // name.
                string[] names = references[i].Split('.');
                Field field = GetField(names[0], stepId, incrementId);
                // A field or component missing in this increment makes the whole result null.
                if (field == null || !field.ContainsComponent(names[1])) return null;
                sources[i] = field.GetComponentValues(names[1]);
            }
            //
            float[] values = new float[_nodeIds.Length];
            // One expression is reused for every node, with its parameters overwritten. Example:
            // "=S.MISES/2" at a node where MISES is 100 gives 50.
            for (int i = 0; i < values.Length; i++)
            {
                for (int j = 0; j < references.Length; j++) expression.Parameters[references[j]] = (double)sources[j][i];
                values[i] = (float)Convert.ToDouble(expression.Evaluate());
            }
            return values;
        }
        public static string[] GetEquationFieldNames(string equation)
        {
            // Distinct compares exactly, so names differing only in case are both returned.
            return _fieldReference.Matches(GetExpression(equation)).Cast<Match>().Select(match => match.Groups[1].Value)
                                  .Distinct().ToArray();
        }
        private static string GetExpression(string equation)
        {
            string expression = equation.Trim();
            // Only one "=" is removed, after trimming, so "= A.B*2" is read as "A.B*2".
            if (expression.StartsWith("=")) expression = expression.Substring(1);
            return expression;
        }
        /// <summary>
        /// The NCalc expression with the field references as parameters [FIELD.COMPONENT] and the model parameters set.
        /// </summary>
        private static Expression CreateExpression(string expression, out string[] references)
        {
            HashSet<string> names = new HashSet<string>();
            // NCalc reads a bracketed name as a parameter, which allows the dot and the "&" in a
            // reference; each reference is listed once.
            string text = _fieldReference.Replace(expression, match =>
            {
                names.Add(match.Value);
                return "[" + match.Value + "]";
            });
            references = names.ToArray();
            Expression result = new Expression(text, ExpressionOptions.IgnoreCaseAtBuiltInFunctions);
            // Pi is set after the model parameters, so it replaces a model parameter of that name.
            foreach (var parameter in MyNCalc.ExistingParameters) result.Parameters[parameter.Key] = parameter.Value;
            result.Parameters["Pi"] = Math.PI;
            return result;
        }
        /// <summary>
        /// For each node (by its index in NodeIds) the indices of the nodes of the elements around it within the number
        /// of layers, itself included.
        /// </summary>
        public int[][] GetNodeNeighbours(int numberOfLayers)
        {
            // The cache is non-serialized, so it is null after construction and after
            // deserialization as well.
            if (_nodeNeighbours == null) _nodeNeighbours = new Dictionary<int, int[][]>();
            int[][] neighbours;
            if (_nodeNeighbours.TryGetValue(numberOfLayers, out neighbours)) return neighbours;
            //
            HashSet<int>[] adjacent = _nodeIds.Select(id => new HashSet<int>()).ToArray();
            foreach (FeElement element in _mesh.Elements.Values)
            {
                // Every element node must be in the look-up, else the indexer throws.
                int[] indices = element.NodeIds.Select(id => _nodeIdsLookUp[id]).ToArray();
                foreach (int index in indices) adjacent[index].UnionWith(indices);
            }
            neighbours = new int[_nodeIds.Length][];
            for (int i = 0; i < neighbours.Length; i++)
            {
                // Each layer adds the adjacent nodes of all nodes gathered so far; zero layers
                // give the node alone. Example: two quads sharing an edge, one layer from a node
                // of the first quad only gives the four nodes of that quad.
                HashSet<int> layer = new HashSet<int>() { i };
                for (int l = 0; l < numberOfLayers; l++)
                {
                    // A copy is iterated because the set grows in the loop.
                    foreach (int index in layer.ToArray()) layer.UnionWith(adjacent[index]);
                }
                neighbours[i] = layer.ToArray();
            }
            _nodeNeighbours[numberOfLayers] = neighbours;
            return neighbours;
        }

        /// <summary>
        /// For each node (by its index in NodeIds) whether it lies on the free surface: on a face of one solid element only,
        /// or on a shell or beam element.
        /// </summary>
        public bool[] GetSurfaceNodeMask()
        {
            bool[] surface = new bool[_nodeIds.Length];
            Dictionary<string, int[]> faces = new Dictionary<string, int[]>();
            HashSet<string> sharedFaces = new HashSet<string>();
            foreach (FeElement element in _mesh.Elements.Values)
            {
                // Every node of a shell, beam or other non-solid element is marked on the surface.
                if (!(element is FeElement3D))
                {
                    foreach (int nodeId in element.NodeIds) surface[_nodeIdsLookUp[nodeId]] = true;
                    continue;
                }
                for (int i = 0; i < element.NumOfFaces; i++)
                {
                    int[] nodeIds = element.GetNodeIdsFromFaceName((FeFaceName)i);
                    // The key is the sorted node ids, so the face seen from two elements gives the
                    // same key whatever its node order.
                    string key = string.Join(" ", nodeIds.OrderBy(id => id));
                    // A face met a second time is shared between solids and is not on the free
                    // surface.
                    if (faces.ContainsKey(key)) sharedFaces.Add(key);
                    else faces.Add(key, nodeIds);
                }
            }
            foreach (var face in faces)
            {
                if (sharedFaces.Contains(face.Key)) continue;
                foreach (int nodeId in face.Value) surface[_nodeIdsLookUp[nodeId]] = true;
            }
            return surface;
        }

        #endregion
    }
}

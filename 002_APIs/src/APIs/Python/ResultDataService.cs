/*
 * Answers field queries on one increment of a loaded result: times, field and component names,
 * full field or component arrays, extremes and single nodal values. Every call resolves the result
 * by name and validates the step and increment first. FindField maps the requested field name to
 * its stored name, and ResolveFieldData matches the component name ignoring case. Values are read
 * for every node ID of the result, in the order of result.NodeIds. A unit is attached only when
 * the field is an equation result field output.
 */
using System.Linq;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// Reads the nodal field values of one increment of a loaded result for the Field APIs.
    /// </summary>
    internal class ResultDataService
    {
        #region Fields

        // Field results are node-based in PrePoMax results
        private const string NodalLocation = "Nodal";
        /// <summary>
        /// Used on each call to look the result up by name; nothing is cached here.
        /// </summary>
        private readonly ResultResolver _resolver;

        #endregion

        #region Constructors

        public ResultDataService(ResultResolver resolver)
        {
            _resolver = resolver;
        }

        #endregion

        #region Methods

        public float GetIncrementTime(string resultName, int stepId, int incrementId)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            ValidateIncrement(result, stepId, incrementId);
            return result.GetIncrementTime(stepId, incrementId);
        }

        public string[] GetFieldNames(string resultName, int stepId, int incrementId)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            ValidateIncrement(result, stepId, incrementId);
            return result.GetFieldNames(stepId, incrementId);
        }

        // Returns null when the increment has no such field
        public string GetStoredFieldName(string resultName, int stepId, int incrementId, string fieldName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            // Returns the stored spelling found for the field, or null when the name maps to none
            // or the increment has no such field. A missing step or increment still throws.
            return FindField(result, stepId, incrementId, fieldName, out string storedName) == null ? null : storedName;
        }

        public string[] GetComponentNames(string resultName, int stepId, int incrementId, string fieldName)
        {
            return ResolveField(_resolver.ResolveResult(resultName), stepId, incrementId, fieldName).GetComponentNames();
        }

        public FieldMultiComponentDataAPI GetFieldData(string resultName, int stepId, int incrementId, string fieldName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            Field field = ResolveField(result, stepId, incrementId, fieldName);
            string[] componentNames = field.GetComponentNames();
            int[] nodeIds = result.NodeIds;
            // Row i belongs to nodeIds[i] and column j to componentNames[j]. Example: 4 nodes and
            // 3 components give a 4-by-3 array.
            float[,] values = new float[nodeIds.Length, componentNames.Length];
            for (int j = 0; j < componentNames.Length; j++)
            {
                // Each component is read in the order of nodeIds, so every column lines up with
                // the same rows.
                float[] componentValues = result.GetValues(field.GetComponentValues(componentNames[j]), nodeIds);
                for (int i = 0; i < nodeIds.Length; i++) values[i, j] = componentValues[i];
            }
            return new FieldMultiComponentDataAPI(nodeIds, values, componentNames, NodalLocation,
                                                  GetUnit(result, field.Name));
        }

        public FieldDataAPI GetComponentData(string resultName, int stepId, int incrementId, string fieldName,
                                             string componentName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            FieldData fieldData = ResolveFieldData(result, stepId, incrementId, fieldName, componentName);
            int[] nodeIds = result.NodeIds;
            // The unit lookup uses fieldData.Name, the stored field name, not the name the caller
            // passed.
            return new FieldDataAPI(nodeIds, result.GetValues(fieldData, nodeIds), NodalLocation,
                                    GetUnit(result, fieldData.Name));
        }

        public FieldExtremesAPI GetExtremes(string resultName, int stepId, int incrementId, string fieldName,
                                            string componentName)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            FieldData fieldData = ResolveFieldData(result, stepId, incrementId, fieldName, componentName);
            int[] nodeIds = result.NodeIds;
            float[] values = result.GetValues(fieldData, nodeIds);
            int minIndex = -1;
            int maxIndex = -1;
            // NaN values are skipped, and strict comparisons keep the first node on ties. Example:
            // [NaN, 2, -1, 2] gives min -1 at index 2 and max 2 at index 1.
            for (int i = 0; i < values.Length; i++)
            {
                if (float.IsNaN(values[i])) continue;
                if (minIndex < 0 || values[i] < values[minIndex]) minIndex = i;
                if (maxIndex < 0 || values[i] > values[maxIndex]) maxIndex = i;
            }
            // minIndex stays -1 only when there are no nodes or every value is NaN.
            if (minIndex < 0)
                throw new PythonAPIException("The component '" + fieldData.Component + "' of the field '" + fieldData.Name +
                                             "' has no values for step " + stepId + ", increment " + incrementId + ".");
            return new FieldExtremesAPI(fieldData.Component, values[minIndex], nodeIds[minIndex], values[maxIndex],
                                        nodeIds[maxIndex], GetUnit(result, fieldData.Name));
        }

        public float GetNodalValue(string resultName, int stepId, int incrementId, string fieldName, string componentName,
                                   int nodeId)
        {
            FeResults result = _resolver.ResolveResult(resultName);
            FieldData fieldData = ResolveFieldData(result, stepId, incrementId, fieldName, componentName);
            // The node check comes after the field and component checks, so a bad field name is
            // reported before a bad node ID.
            if (!result.NodeIds.Contains(nodeId))
                throw new PythonAPIException("The node ID " + nodeId + " does not exist in the result '" + resultName + "'.");
            return result.GetNodalValue(fieldData, nodeId);
        }

        public void ValidateComponent(string resultName, FeResults result, int stepId, int incrementId, string fieldName,
                                      string componentName)
        {
            // Only the throwing lookups matter here; the FieldData it returns is dropped.
            ResolveFieldData(result, stepId, incrementId, fieldName, componentName);
        }

        // Returns null when the increment has no such field
        private static Field FindField(FeResults result, int stepId, int incrementId, string fieldName, out string storedName)
        {
            // The step and increment are checked before the name, so a missing step is reported
            // even when the field name is also wrong.
            ValidateIncrement(result, stepId, incrementId);
            storedName = ResultFieldNameResolver.GetStoredFieldName(result, fieldName);
            return storedName == null ? null : result.GetField(storedName, stepId, incrementId);
        }

        private static Field ResolveField(FeResults result, int stepId, int incrementId, string fieldName)
        {
            Field field = FindField(result, stepId, incrementId, fieldName, out _);
            if (field == null)
                throw new PythonAPIException("The field '" + fieldName + "' does not exist for step " + stepId +
                                             ", increment " + incrementId + ".");
            return field;
        }

        private static FieldData ResolveFieldData(FeResults result, int stepId, int incrementId, string fieldName,
                                                  string componentName)
        {
            Field field = ResolveField(result, stepId, incrementId, fieldName);
            // Example: a request for "u1" matches a stored "U1", and the stored spelling is then
            // used for the lookup.
            string storedComponentName = field.GetComponentNames().FirstOrDefault(name =>
                string.Equals(name, componentName, System.StringComparison.OrdinalIgnoreCase));
            if (storedComponentName == null)
                throw new PythonAPIException("The component '" + componentName + "' does not exist in field '" +
                                             field.Name + "'.");
            return result.GetFieldData(field.Name, storedComponentName, stepId, incrementId);
        }

        private static void ValidateIncrement(FeResults result, int stepId, int incrementId)
        {
            if (!result.GetAllStepIds().Contains(stepId))
                throw new PythonAPIException("The step " + stepId + " does not exist in the result.");
            if (!result.GetStepIncrementIds(stepId).Contains(incrementId))
                throw new PythonAPIException("The increment " + incrementId + " does not exist in step " + stepId + ".");
        }

        // Only an equation result field output carries a unit
        private static string GetUnit(FeResults result, string fieldName)
        {
            // Checked first, so GetResultFieldOutput is called only for a name the result holds.
            if (!result.ContainsResultFieldOutput(fieldName))
                return null;
            // Any other kind of result field output gives null.
            ResultFieldOutputEquation equation = result.GetResultFieldOutput(fieldName) as ResultFieldOutputEquation;
            return equation == null ? null : equation.Unit;
        }

        #endregion
    }
}

/*
 * Exposes a stored material-axes field output to Python. Nothing about the output is kept except
 * the names passed to the base class. Each read of field_name, and each ToString call, resolves
 * the output again by name and casts it. If the output under that name is now of another type, a
 * PythonAPIException is thrown.
 */
using CaeResults;

namespace APIs.Python
{
    public class ResultFieldOutputMaterialAxesAPI : ResultFieldOutputAPI
    {
        [PythonAPI("The source tensor field name.", Returns = "str")]
        public string field_name
        {
            get { return ResolveMaterialAxes().FieldName; }
        }

        internal ResultFieldOutputMaterialAxesAPI(string resultName, string fieldOutputName,
            ResultFieldOutputService service) : base(resultName, fieldOutputName, service)
        {
        }

        /// <summary>
        /// Throws instead of returning null, so field_name and ToString can read FieldName straight
        /// from the result.
        /// </summary>
        private ResultFieldOutputMaterialAxes ResolveMaterialAxes()
        {
            ResultFieldOutputMaterialAxes materialAxes = Resolve() as ResultFieldOutputMaterialAxes;
            if (materialAxes == null)
            {
                throw new PythonAPIException("The field output '" + _fieldOutputName +
                                             "' is not a material-axes field output.");
            }

            return materialAxes;
        }

        public override string ToString()
        {
            return "FieldOutputMaterialAxes(name=" + StringListAPI.ToDisplayString(_fieldOutputName) +
                   ", field_name=" +
                   StringListAPI.ToDisplayString(ResolveMaterialAxes().FieldName) + ")";
        }
    }
}

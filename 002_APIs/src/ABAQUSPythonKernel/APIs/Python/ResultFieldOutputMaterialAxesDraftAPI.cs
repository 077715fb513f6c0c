/*
 * Holds the arguments of a material-axes field output that has not been added yet. It keeps the
 * source field name exactly as typed. CreateFieldOutput builds the ResultFieldOutputMaterialAxes
 * object from that name.
 */
using CaeGlobals;
using CaeResults;

namespace APIs.Python
{
    public class ResultFieldOutputMaterialAxesDraftAPI : ResultFieldOutputDraftAPI
    {
        private readonly string _fieldName;

        [PythonAPI("The source tensor field name.", Returns = "str")]
        public string field_name
        {
            get { return _fieldName; }
        }

        internal ResultFieldOutputMaterialAxesDraftAPI(string name, string fieldName) : base(name)
        {
            _fieldName = fieldName;
        }

        /// <summary>
        /// The service's Validate may overwrite FieldName on the output it validates with the
        /// stored spelling, but _fieldName here keeps the typed name.
        /// </summary>
        protected override ResultFieldOutput CreateFieldOutput()
        {
            return new ResultFieldOutputMaterialAxes(name, _fieldName);
        }

        public override string ToString()
        {
            return "FieldOutputMaterialAxesDraft(name=" + StringListAPI.ToDisplayString(name) + ", field_name=" +
                   StringListAPI.ToDisplayString(_fieldName) + ")";
        }
    }
}

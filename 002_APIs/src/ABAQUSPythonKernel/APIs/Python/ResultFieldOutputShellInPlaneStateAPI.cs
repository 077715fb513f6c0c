/*
 * Exposes a stored shell in-plane state output, held as ResultFieldOutputShellPlaneStress, to
 * Python. field_name, quantity and ToString each resolve the output again by name and cast it, and
 * they throw when the output under that name is of another type. quantity is returned as the enum
 * member name.
 */
using CaeResults;

namespace APIs.Python
{
    public class ResultFieldOutputShellInPlaneStateAPI : ResultFieldOutputAPI
    {
        [PythonAPI("The source tensor field name.", Returns = "str")]
        public string field_name
        {
            get { return ResolveShellInPlaneState().FieldName; }
        }

        [PythonAPI("The in-plane quantity: Stress for the stresses as CalculiX solves them, " +
                   "PlaneStressFromStrain for the plane stresses the elastic constants of the ply material " +
                   "give the in-plane strains, or Strain for the in-plane strains.",
            Returns = "str")]
        public string quantity
        {
            // Returns the enum name, such as "Stress", in the same spelling the create call parses
            // from its quantity argument.
            get { return ResolveShellInPlaneState().Quantity.ToString(); }
        }

        internal ResultFieldOutputShellInPlaneStateAPI(string resultName, string fieldOutputName,
            ResultFieldOutputService service) : base(resultName, fieldOutputName, service)
        {
        }

        /// <summary>
        /// Throws instead of returning null, so every member can read FieldName and Quantity
        /// directly.
        /// </summary>
        private ResultFieldOutputShellPlaneStress ResolveShellInPlaneState()
        {
            ResultFieldOutputShellPlaneStress shellPlaneStress = Resolve() as ResultFieldOutputShellPlaneStress;
            if (shellPlaneStress == null)
            {
                throw new PythonAPIException("The field output '" + _fieldOutputName +
                                             "' is not a shell in-plane state field output.");
            }

            return shellPlaneStress;
        }

        public override string ToString()
        {
            // Resolved once and used for both values, so the field_name and quantity shown come
            // from the same object.
            ResultFieldOutputShellPlaneStress shellPlaneStress = ResolveShellInPlaneState();
            return "FieldOutputShellInPlaneState(name=" + StringListAPI.ToDisplayString(_fieldOutputName) +
                   ", field_name=" + StringListAPI.ToDisplayString(shellPlaneStress.FieldName) +
                   ", quantity=" + StringListAPI.ToDisplayString(shellPlaneStress.Quantity.ToString()) + ")";
        }
    }
}

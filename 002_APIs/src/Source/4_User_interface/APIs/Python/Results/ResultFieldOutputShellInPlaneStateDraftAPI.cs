/*
 * Holds the settings of a shell in-plane state field output before it is created: a name, the
 * source tensor field and which in-plane quantity to evaluate. The values are captured once in
 * readonly fields and read back by the properties and ToString.
 */
namespace APIs.Python {
    public class ResultFieldOutputShellInPlaneStateDraftAPI : ResultFieldOutputDraftAPI {
        private readonly string _fieldName;
        private readonly CaeResults.ShellInPlaneQuantityEnum _quantity;

        [PythonAPI("The source tensor field name.", Returns="str")]
        public string field_name {
            get { return _fieldName; }
        }

        [PythonAPI("The in-plane quantity: Stress for the stresses as CalculiX solves them, PlaneStressFromStrain for the plane stresses the elastic constants of the ply material " +
            "give the in-plane strains, or Strain for the in-plane strains.", Returns="str")]
        public string quantity {
            get { return _quantity.ToString(); }
        }

        internal ResultFieldOutputShellInPlaneStateDraftAPI(string name, string fieldName, CaeResults.ShellInPlaneQuantityEnum quantity) : base(name) {
            _fieldName = fieldName;
            _quantity = quantity;
        }

        protected override CaeResults.ResultFieldOutput CreateFieldOutput() {
            // Builds a ResultFieldOutputShellPlaneStress whatever the quantity, Strain included.
            // The quantity reaches the object only through the Quantity setter.
            return new CaeResults.ResultFieldOutputShellPlaneStress(name, _fieldName) { Quantity = _quantity };
        }

        public override string ToString() {
            return "FieldOutputShellInPlaneStateDraft(name=" + StringListAPI.ToDisplayString(name) +
                ", field_name=" + StringListAPI.ToDisplayString(_fieldName) +
                ", quantity=" + StringListAPI.ToDisplayString(_quantity.ToString()) + ")";
        }
    }
}

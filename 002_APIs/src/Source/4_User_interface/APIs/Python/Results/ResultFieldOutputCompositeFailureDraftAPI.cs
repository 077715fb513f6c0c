/*
 * Describes a composite-failure field output before it exists in the model. The name, source
 * tensor field, criterion and quantity are fixed at construction. They become a model object only
 * when CreateFieldOutput runs. The properties read these stored values, so unlike the resolved
 * counterpart they need no result lookup and cannot fail for a lookup reason.
 */
namespace APIs.Python {
    public class ResultFieldOutputCompositeFailureDraftAPI : ResultFieldOutputDraftAPI {
        private readonly string _fieldName;
        private readonly CaeResults.CompositeFailureCriterionEnum _criterion;
        private readonly CaeResults.ShellInPlaneQuantityEnum _quantity;

        [PythonAPI("The source tensor field name.", Returns="str")]
        public string field_name {
            get { return _fieldName; }
        }

        [PythonAPI("The failure criterion: MaxStress, TsaiHill, TsaiWu or Hashin.", Returns="str")]
        public string criterion {
            get { return _criterion.ToString(); }
        }

        [PythonAPI("The stresses the criterion evaluates: Stress as CalculiX solves them, or PlaneStressFromStrain from the in-plane strains.", Returns="str")]
        public string quantity {
            get { return _quantity.ToString(); }
        }

        internal ResultFieldOutputCompositeFailureDraftAPI(string name, string fieldName, CaeResults.CompositeFailureCriterionEnum criterion,
            CaeResults.ShellInPlaneQuantityEnum quantity) : base(name) {
            _fieldName = fieldName;
            _criterion = criterion;
            _quantity = quantity;
        }

        protected override CaeResults.ResultFieldOutput CreateFieldOutput() {
            // The model constructor takes the name, field and criterion only. Quantity is set
            // afterwards through the object initializer, so the created output carries all four
            // values.
            return new CaeResults.ResultFieldOutputCompositeFailure(name, _fieldName, _criterion) { Quantity = _quantity };
        }

        public override string ToString() {
            return "FieldOutputCompositeFailureDraft(name=" + StringListAPI.ToDisplayString(name) +
                ", field_name=" + StringListAPI.ToDisplayString(_fieldName) +
                ", criterion=" + StringListAPI.ToDisplayString(_criterion.ToString()) +
                ", quantity=" + StringListAPI.ToDisplayString(_quantity.ToString()) + ")";
        }
    }
}

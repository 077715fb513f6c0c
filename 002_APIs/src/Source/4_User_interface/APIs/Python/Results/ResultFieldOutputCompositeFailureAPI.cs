/*
 * Exposes a composite-failure field output of a stored result to Python as read-only properties.
 * Each property and ToString look the definition up again through ResolveCompositeFailure. Their
 * values therefore track the current definition rather than a copy taken at construction. Any
 * access can raise PythonAPIException once the name no longer denotes a composite failure output.
 */
namespace APIs.Python {
    public class ResultFieldOutputCompositeFailureAPI : ResultFieldOutputAPI {
        [PythonAPI("The source tensor field name.", Returns="str")]
        public string field_name {
            get { return ResolveCompositeFailure().FieldName; }
        }

        [PythonAPI("The failure criterion: MaxStress, TsaiHill, TsaiWu or Hashin.", Returns="str")]
        public string criterion {
            get { return ResolveCompositeFailure().Criterion.ToString(); }
        }

        [PythonAPI("The stresses the criterion evaluates: Stress as CalculiX solves them, or PlaneStressFromStrain from the in-plane strains.", Returns="str")]
        public string quantity {
            get { return ResolveCompositeFailure().Quantity.ToString(); }
        }

        internal ResultFieldOutputCompositeFailureAPI(string resultName, string fieldOutputName, ResultFieldOutputService service)
            : base(resultName, fieldOutputName, service) {
        }

        /// <summary>
        /// Casts what the base Resolve returns. A null from Resolve and an output of another type
        /// under this name both end in the same PythonAPIException.
        /// </summary>
        private CaeResults.ResultFieldOutputCompositeFailure ResolveCompositeFailure() {
            CaeResults.ResultFieldOutputCompositeFailure fieldOutput = Resolve() as CaeResults.ResultFieldOutputCompositeFailure;
            if (fieldOutput == null) {
                throw new PythonAPIException("The field output '" + _fieldOutputName + "' is not a composite failure field output.");
            }

            return fieldOutput;
        }

        public override string ToString() {
            // Resolves once and reads both names from the same object. The quantity is not part of
            // this text.
            CaeResults.ResultFieldOutputCompositeFailure fieldOutput = ResolveCompositeFailure();
            return "FieldOutputCompositeFailure(name=" + StringListAPI.ToDisplayString(_fieldOutputName) +
                ", field_name=" + StringListAPI.ToDisplayString(fieldOutput.FieldName) +
                ", criterion=" + StringListAPI.ToDisplayString(fieldOutput.Criterion.ToString()) + ")";
        }
    }
}

/*
 * Gives Python one model part, found by name. It keeps only the name and the shared
 * ModelPartService, and resolves the part and the mesh again on every access through that service.
 * The mass and its warnings come from TryGetPartMass, called separately by each of the two
 * methods. Inverted elements are found from the current mesh and part together.
 */
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model
{
    /// <summary>
    /// Access to one model part.
    /// </summary>
    public class ModelPartAPI : PartAPI
    {
        private readonly string _partName;
        private readonly ModelPartService _service;

        internal ModelPartAPI(string partName, ModelPartService service)
        {
            _partName = partName;
            _service = service;
        }

        [PythonAPI("Returns the IDs of the inverted or degenerate solid elements of the part: those with a scaled Jacobian at a corner that is zero or negative. Meshing keeps such elements, reports them in the output window and highlights them, so a script finds them here.", Returns = "IntList", Example = "bad = pmx.model.parts['Solid_part-1'].get_inverted_element_ids()")]
        public IntListAPI get_inverted_element_ids()
        {
            // Both the mesh and the part are resolved on this call and passed to InvertedElements,
            // and the IDs are wrapped for Python.
            return new IntListAPI(InvertedElements.GetElementIds(ResolveMesh(), ResolvePart()));
        }

        [PythonAPI("Returns the mass of the part from the densities of the materials of its sections, as the Query dialog computes it, or None when no element has a section with a density. A shell has the mass of its thickness and a composite shell the mass of all its layers.", Returns = "float or None", Example = "mass = pmx.model.parts['Plate'].get_mass()")]
        public double? get_mass()
        {
            double mass;
            string[] warnings;
            // A false result becomes None for Python, whatever mass value was written. The
            // warnings are dropped here and read through get_mass_warnings.
            if (_service.TryGetPartMass(_partName, out mass, out warnings))
            {
                return mass;
            }
            return null;
        }

        [PythonAPI("Returns the warnings of the mass computation of the part: elements without a section, without a density or of an unsupported type, which are excluded from the mass, and the approximations made.", Returns = "list[str]")]
        public object get_mass_warnings()
        {
            double mass;
            string[] warnings;
            // The mass is computed again just for its warnings, and the bool is ignored, so the
            // warnings are returned whether or not a mass was found.
            _service.TryGetPartMass(_partName, out mass, out warnings);
            return PythonListConverter.ToPythonList(warnings);
        }

        protected override BasePart ResolvePart()
        {
            // Looked up by the stored name on each call, through the service that every item of
            // the collection shares.
            return _service.ResolvePart(_partName);
        }

        protected override FeMesh ResolveMesh()
        {
            return _service.ResolveMesh();
        }
    }
}

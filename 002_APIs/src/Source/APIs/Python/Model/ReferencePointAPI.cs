/*
 * Wraps one model reference point by its name and reads every value from the live model on each
 * access. Each property and method calls Resolve, which asks ReferencePointService for the point
 * and raises a PythonAPIException when no point of that name exists. Nothing is cached, so changes
 * made elsewhere show at once, and a wrapper whose name no longer matches fails instead of
 * returning old data. The class only reads; changes go through the service's add and replace
 * methods.
 */
using System.Collections.Generic;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python.Model {
    /// <summary>Python API for a model reference point.</summary>
    public class ReferencePointAPI : BaseAPI {
        //the argument names of the per-value equations of a coordinate triple
        private static readonly Dictionary<string, string[]> CoordinatesValueNames =
            new Dictionary<string, string[]> { { "coordinates", new[] { "x", "y", "z" } } };
        /// <summary>
        /// Captured once at construction and readonly, so a later rename is not followed and
        /// Resolve then no longer finds the point.
        /// </summary>
        private readonly string _referencePointName;
        private readonly ReferencePointService _service;

        [PythonAPI("The reference point name.", Returns = "str")]
        public string name { get { return Resolve().Name; } }

        [PythonAPI("How the reference point was created.", Returns = "str")]
        public string created_from { get { return Resolve().CreatedFrom.ToString(); } }

        [PythonAPI("True when the reference point name is drawn next to its symbol.", Returns = "bool")]
        public bool name_visible { get { return Resolve().NameVisible; } }

        /// <summary>
        /// ToChannels gives the [R, G, B, A] list that PythonColorConverter.ToColor accepts back
        /// when add or replace sets the color.
        /// </summary>
        [PythonAPI("The symbol color as a list [R, G, B, A] of channel values, which the color argument takes back.", Returns = "list[int]")]
        public object color { get { return PythonColorConverter.ToChannels(Resolve().Color); } }

        [PythonAPI("The fixed id of the reference node written to the input file, which the node_id argument takes back.", Returns = "int")]
        public int node_id { get { return Resolve().RefNodeId; } }

        [PythonAPI("The fixed id of the rotation node a rigid body uses in the input file, which the rotation_node_id argument takes back.", Returns = "int")]
        public int rotation_node_id { get { return Resolve().RotNodeId; } }

        [PythonAPI("True when the reference point is visible.", Returns = "bool")]
        public bool visible { get { return Resolve().Visible; } }

        [PythonAPI("True when the reference point resolved during the last regeneration.", Returns = "bool")]
        public bool valid { get { return Resolve().Valid; } }

        internal ReferencePointAPI(string referencePointName, ReferencePointService service) {
            _referencePointName = referencePointName;
            _service = service;
        }

        [PythonAPI("Returns the reference point coordinates as [x, y, z].", Returns = "list[float]")]
        public object get_coordinates() {
            FeReferencePoint referencePoint = Resolve();
            // Each coordinate is evaluated through ModelItemValueReader, with 'coordinates' as the
            // argument name it is given for each value.
            return PythonListConverter.ToPythonList(new double[] {
                ModelItemValueReader.EvaluateEquation(referencePoint.X, "coordinates"),
                ModelItemValueReader.EvaluateEquation(referencePoint.Y, "coordinates"),
                ModelItemValueReader.EvaluateEquation(referencePoint.Z, "coordinates")});
        }

        [PythonAPI("Returns the coordinate expressions the reference point was entered with, without evaluating them, " +
            "under coordinates, the argument of add and replace, as a list of three. The list is returned when any " +
            "coordinate is an expression, with its leading equals sign, its plain coordinates as numbers; a point without " +
            "an expression returns an empty dict, and get_coordinates returns its numbers.",
            Returns = "dict[str, list]")]
        public Dictionary<string, object> get_equations() {
            // CoordinatesValueNames ties the single argument 'coordinates' to the x, y and z
            // entries the reader builds.
            return ModelItemValueReader.GetEquations(Resolve(), CoordinatesValueNames);
        }

        [PythonAPI("Returns how the reference point is built, under created_from, region_type and region_name. region_type " +
            "and region_name are None unless created_from is CenterOfGravity or BoundingBoxCenter, the modes add_from_region takes.",
            Returns = "dict[str, str]")]
        public Dictionary<string, string> get_construction() {
            FeReferencePoint referencePoint = Resolve();
            // These are the two modes the service treats as region kinds; for any other mode the
            // stored region fields are reported as None, because ClearOtherKinds resets them when
            // the mode is set.
            bool isRegionKind = referencePoint.CreatedFrom == FeReferencePointCreatedFrom.CenterOfGravity ||
                referencePoint.CreatedFrom == FeReferencePointCreatedFrom.BoundingBoxCenter;
            return new Dictionary<string, string> {
                { "created_from", referencePoint.CreatedFrom.ToString() },
                { "region_type", isRegionKind ? referencePoint.RegionType.ToString() : null },
                { "region_name", isRegionKind ? referencePoint.RegionName : null }};
        }

        public override string ToString() {
            FeReferencePoint referencePoint = Resolve();
            // Reads each coordinate's stored Value directly instead of evaluating it through
            // ModelItemValueReader as get_coordinates does.
            return "ReferencePoint(name=" + StringListAPI.ToDisplayString(referencePoint.Name) + ", coordinates=[" +
                referencePoint.X.Value + ", " + referencePoint.Y.Value + ", " + referencePoint.Z.Value + "])";
        }

        private FeReferencePoint Resolve() {
            // Throws a PythonAPIException when the name matches no reference point, and every
            // public member passes that exception on.
            return _service.ResolveReferencePoint(_referencePointName);
        }
    }
}

/*
 * Gives Python read access to one result coordinate system while holding only its name and the
 * owning collection. Every property and method calls Resolve, which asks
 * ResultCoordinateSystemsAPI for the system by name at that moment, so nothing read is cached. The
 * three defining points come back as Python lists of their evaluated values. get_equations returns
 * the unevaluated expressions through ModelItemValueReader using the PointArguments map, and
 * get_construction reports how each point was built.
 */
using System.Collections.Generic;
using APIs.Python.Model;
using CaeGlobals;
using CaeMesh;

namespace APIs.Python
{
    public class ResultCoordinateSystemAPI : BaseAPI
    {
        /// <summary>
        /// Lookup key passed to the collection on every Resolve.
        /// </summary>
        private readonly string _coordinateSystemName;
        private readonly ResultCoordinateSystemsAPI _coordinateSystems;

        // Which arguments hold which defining point, and the order the three values come in.
        private static readonly Dictionary<string, string[]> PointArguments =
            new Dictionary<string, string[]>
        {
            { "origin", new[] { "x1", "y1", "z1" } },
            { "point_on_x", new[] { "x2", "y2", "z2" } },
            { "point_in_xy", new[] { "x3", "y3", "z3" } }
        };

        [PythonAPI("The result coordinate system name.", Returns = "str")]
        public string name
        {
            get { return Resolve().Name; }
        }

        [PythonAPI(
            "The result coordinate system type: Rectangular or Cylindrical.",
            Returns = "str")]
        public string coordinate_system_type
        {
            get { return Resolve().Type.ToString(); }
        }

        [PythonAPI(
            "True when the result coordinate system name is drawn next to its symbol.",
            Returns = "bool")]
        public bool name_visible
        {
            get { return Resolve().NameVisible; }
        }

        [PythonAPI(
            "True when the result coordinate system is visible.",
            Returns = "bool")]
        public bool visible
        {
            get { return Resolve().Visible; }
        }

        internal ResultCoordinateSystemAPI(
            string coordinateSystemName,
            ResultCoordinateSystemsAPI coordinateSystems)
        {
            _coordinateSystemName = coordinateSystemName;
            _coordinateSystems = coordinateSystems;
        }

        [PythonAPI(
            "Returns the result coordinate system origin as [x, y, z], as computed on the result mesh.",
            Returns = "list[float]")]
        public object get_origin()
        {
            // Resolved once, so all three coordinates come from the same CoordinateSystem object.
            CoordinateSystem coordinateSystem = Resolve();

            // Value gives the evaluated number of each coordinate, not the text it was entered as;
            // get_equations returns that text instead.
            return PythonListConverter.ToPythonList(new double[]
            {
                coordinateSystem.X1.Value, coordinateSystem.Y1.Value, coordinateSystem.Z1.Value
            });
        }

        [PythonAPI(
            "Returns the point that defines the local X axis as [x, y, z], as computed on the result mesh.",
            Returns = "list[float]")]
        public object get_point_on_x()
        {
            CoordinateSystem coordinateSystem = Resolve();

            return PythonListConverter.ToPythonList(new double[]
            {
                coordinateSystem.X2.Value, coordinateSystem.Y2.Value, coordinateSystem.Z2.Value
            });
        }

        [PythonAPI(
            "Returns the point that defines the local XY plane as [x, y, z], as computed on the result mesh.",
            Returns = "list[float]")]
        public object get_point_in_xy()
        {
            CoordinateSystem coordinateSystem = Resolve();

            return PythonListConverter.ToPythonList(new double[]
            {
                coordinateSystem.X3.Value, coordinateSystem.Y3.Value, coordinateSystem.Z3.Value
            });
        }

        [PythonAPI(
            "Returns the coordinate expressions the result coordinate system was entered with, without evaluating them, under the arguments origin, point_on_x and point_in_xy, each as a list [x, y, z]. A point is returned only when one of its coordinates was entered as an expression, with its leading equals sign; its other coordinates stay numbers. A point entered as plain numbers, or computed from a selection, is left out, and get_origin, get_point_on_x and get_point_in_xy return it as numbers.",
            Returns = "dict[str, list]")]
        public Dictionary<string, object> get_equations()
        {
            // Which points end up in the dictionary is decided inside
            // ModelItemValueReader.GetEquations, not here.
            return ModelItemValueReader.GetEquations(Resolve(), PointArguments);
        }

        [PythonAPI(
            "Returns how each defining point was constructed, under origin_created_from, point_on_x_created_from and point_in_xy_created_from, the arguments of add_from_selections: OnPoint, BetweenTwoPoints or CircleCenter for a point computed from a selection, and None for a point given by its coordinates.",
            Returns = "dict[str, str]")]
        public Dictionary<string, string> get_construction()
        {
            // Resolved once, so the three entries describe the same definition.
            CoordinateSystem coordinateSystem = Resolve();

            // Each value is a CsPointCreatedFromEnum name or null, which Python sees as None.
            return new Dictionary<string, string>
            {
                { "origin_created_from", ToCreatedFromArgument(coordinateSystem.CenterCreatedFrom) },
                { "point_on_x_created_from", ToCreatedFromArgument(coordinateSystem.PointXCreatedFrom) },
                { "point_in_xy_created_from", ToCreatedFromArgument(coordinateSystem.PointXYCreatedFrom) }
            };
        }

        public override string ToString()
        {
            CoordinateSystem coordinateSystem = Resolve();
            return "CoordinateSystem(name=" + StringListAPI.ToDisplayString(coordinateSystem.Name)
                   + ", type=" + coordinateSystem.Type + ")";
        }

        // A point that was given as numbers has no creation method in the argument vocabulary.
        private static string ToCreatedFromArgument(CsPointCreatedFromEnum createdFrom)
        {
            // default(CsPointCreatedFromEnum) is the enum's zero value, which this method treats
            // as the given-as-numbers case and maps to null.
            if (createdFrom == default(CsPointCreatedFromEnum))
            {
                return null;
            }

            return createdFrom.ToString();
        }

        private CoordinateSystem Resolve()
        {
            // Every public member goes through here, so a renamed or removed system is handled by
            // ResolveCoordinateSystem on each access rather than at construction.
            return _coordinateSystems.ResolveCoordinateSystem(_coordinateSystemName);
        }
    }
}

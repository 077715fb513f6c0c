using System.Collections.Generic;

namespace APIs.Python.Model
{
    /// <summary>
    /// Provides read access to one model coordinate system.
    /// </summary>
    public class CoordinateSystemAPI : BaseAPI
    {
        /// <summary>
        /// Only the name is kept, not the item. Every member looks the item up again through
        /// Resolve, so a renamed or removed coordinate system makes the next access throw instead
        /// of reading stale values.
        /// </summary>
        private readonly string _coordinateSystemName;
        private readonly CoordinateSystemService _service;

        /// <summary>
        /// The coordinate definitions get_equations reads, by point name, with the
        /// value fields x1 through z3 that belong to each point.
        /// </summary>
        private static readonly Dictionary<string, string[]> PointValueNames = new Dictionary<string, string[]>()
        {
            { "origin", new string[] { "x1", "y1", "z1" } },
            { "point_on_x", new string[] { "x2", "y2", "z2" } },
            { "point_in_xy", new string[] { "x3", "y3", "z3" } },
        };

        /// <summary>
        /// Gets the coordinate system name.
        /// </summary>
        [PythonAPI("The coordinate system name.", Returns = "str")]
        public string name
        {
            get
            {
                // Each property resolves the item anew, so two reads in one script can see
                // different values if a command changed the item in between.
                return Resolve().Name;
            }
        }

        /// <summary>
        /// Gets the coordinate system type: Rectangular or Cylindrical.
        /// </summary>
        [PythonAPI("The coordinate system type: Rectangular or Cylindrical.", Returns = "str")]
        public string coordinate_system_type
        {
            get
            {
                return Resolve().Type.ToString();
            }
        }

        /// <summary>
        /// Gets whether the coordinate system name is drawn next to its symbol.
        /// </summary>
        [PythonAPI("True when the coordinate system name is drawn next to its symbol.", Returns = "bool")]
        public bool name_visible
        {
            get
            {
                return Resolve().NameVisible;
            }
        }

        /// <summary>
        /// Gets whether the coordinate system is visible.
        /// </summary>
        [PythonAPI("True when the coordinate system is visible.", Returns = "bool")]
        public bool visible
        {
            get
            {
                return Resolve().Visible;
            }
        }

        /// <summary>
        /// Gets whether the coordinate system resolved during the last regeneration.
        /// </summary>
        [PythonAPI("True when the coordinate system resolved during the last regeneration.", Returns = "bool")]
        public bool valid
        {
            get
            {
                return Resolve().Valid;
            }
        }

        /// <summary>
        /// Instances are made by CoordinateSystemsAPI.CreateItemAPI, which shares its one service
        /// with every item it hands out.
        /// </summary>
        internal CoordinateSystemAPI(string coordinateSystemName, CoordinateSystemService service)
        {
            _coordinateSystemName = coordinateSystemName;
            _service = service;
        }

        /// <summary>
        /// Returns the origin as [x, y, z].
        /// </summary>
        [PythonAPI("Returns the coordinate system origin as [x, y, z].", Returns = "list[float]")]
        public object get_origin()
        {
            // The item is resolved once here, so all three numbers come from the same object.
            CaeMesh.CoordinateSystem coordinateSystem = Resolve();
            // This reads the evaluated values (.Value), not the entered text. An expression such
            // as a parameter reference comes back as its number, and get_equations returns the
            // expression itself.
            return PythonListConverter.ToPythonList(new double[]
            {
                coordinateSystem.X1.Value,
                coordinateSystem.Y1.Value,
                coordinateSystem.Z1.Value
            });
        }

        /// <summary>
        /// Returns the point that defines the local X axis.
        /// </summary>
        [PythonAPI("Returns the point that defines the local X axis as [x, y, z].", Returns = "list[float]")]
        public object get_point_on_x()
        {
            CaeMesh.CoordinateSystem coordinateSystem = Resolve();
            return PythonListConverter.ToPythonList(new double[]
            {
                coordinateSystem.X2.Value,
                coordinateSystem.Y2.Value,
                coordinateSystem.Z2.Value
            });
        }

        /// <summary>
        /// Returns the point that defines the local XY plane.
        /// </summary>
        [PythonAPI("Returns the point that defines the local XY plane as [x, y, z].", Returns = "list[float]")]
        public object get_point_in_xy()
        {
            CaeMesh.CoordinateSystem coordinateSystem = Resolve();
            return PythonListConverter.ToPythonList(new double[]
            {
                coordinateSystem.X3.Value,
                coordinateSystem.Y3.Value,
                coordinateSystem.Z3.Value
            });
        }

        /// <summary>
        /// Returns the expressions the coordinate system was entered with, the
        /// origin, point_on_x and point_in_xy as [x, y, z]. An expression carries
        /// its leading equals sign, a plain value is returned plain, and get_origin,
        /// get_point_on_x and get_point_in_xy keep returning evaluated numbers.
        /// </summary>
        [PythonAPI("Returns the coordinate expressions the coordinate system was entered with, without evaluating them, under origin, point_on_x and point_in_xy, the arguments of add and replace, each as a list of three. A point is returned when any of its coordinates is an expression, with its leading equals sign, its plain coordinates as numbers; a point without an expression is left out, and get_origin, get_point_on_x and get_point_in_xy return its numbers.", Returns = "dict[str, list]")]
        public Dictionary<string, object> get_equations()
        {
            // The keys of PointValueNames become the keys of the returned dictionary. They match
            // the argument names of add and replace, so the result can be passed back to them.
            return ModelItemValueReader.GetEquations(Resolve(), PointValueNames);
        }

        /// <summary>
        /// Returns how each defining point was made. A point is made by computing it
        /// from a selection, by OnPoint, BetweenTwoPoints or CircleCenter, or, when
        /// it is given by its coordinates, None.
        /// </summary>
        [PythonAPI("Returns how each defining point was constructed, under origin_created_from, point_on_x_created_from and point_in_xy_created_from, the arguments of add_from_selections: OnPoint, BetweenTwoPoints or CircleCenter for a point computed from a selection, and None for a point given by its coordinates.", Returns = "dict[str, str]")]
        public Dictionary<string, string> get_construction()
        {
            // The keys match the argument names of add_from_selections, so the result can be
            // passed back to it.
            CaeMesh.CoordinateSystem coordinateSystem = Resolve();
            return new Dictionary<string, string>()
            {
                { "origin_created_from", ToCreatedFromArgument(coordinateSystem.CenterCreatedFrom) },
                { "point_on_x_created_from", ToCreatedFromArgument(coordinateSystem.PointXCreatedFrom) },
                { "point_in_xy_created_from", ToCreatedFromArgument(coordinateSystem.PointXYCreatedFrom) }
            };
        }

        public override string ToString()
        {
            // Both the name and the type are read from the current item, so printing a removed
            // coordinate system throws.
            return "CoordinateSystem(name=" + StringListAPI.ToDisplayString(Resolve().Name) + ", type=" + Resolve().Type + ")";
        }

        /// <summary>
        /// Maps the way a point was made to the created_from argument.
        /// </summary>
        /// <param name="createdFrom">The way the point was made.</param>
        /// <returns>The argument value, or None for a point given by its coordinates.</returns>
        private static string ToCreatedFromArgument(CaeMesh.CsPointCreatedFromEnum createdFrom)
        {
            // None becomes null, which Python sees as None, not as the text "None". A point given
            // by coordinates therefore reads as None.
            return createdFrom == CaeMesh.CsPointCreatedFromEnum.None ? null : createdFrom.ToString();
        }

        /// <summary>
        /// This throws a PythonAPIException naming the coordinate system when it no longer exists,
        /// or when no mesh is loaded.
        /// </summary>
        private CaeMesh.CoordinateSystem Resolve()
        {
            return _service.ResolveCoordinateSystem(_coordinateSystemName);
        }
    }
}

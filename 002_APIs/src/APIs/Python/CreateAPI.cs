/*
 * Turns loosely typed Python arguments into checked values and builds the objects a script
 * creates: selections, material and surface interaction properties, named regions, mesh split
 * tools, step damping and control parts, and solver environment variables. Selection makers only
 * convert their text arguments and hand everything else to the shared selection service. Property
 * and step part makers pass their raw values to static factories and wrap the result. Region,
 * split tool and environment variable makers validate in this class and report a refused value as
 * a PythonAPIException that names the argument. The split tool makers share private helpers that
 * require either explicit points or a selection, exactly three finite components, a non-zero
 * direction and a finite offset that defaults to 0.
 */
using System;

namespace APIs.Python
{
    /// <summary>
    /// Keeps no state besides the selection service, so every selection maker works through that
    /// one instance, while the other makers reach static factories and need nothing from the
    /// instance.
    /// </summary>
    public class CreateAPI : BaseAPI
    {
        /// <summary>
        /// Set once by the constructor and never replaced; all five selection makers delegate to
        /// it.
        /// </summary>
        private readonly SelectionService _selectionService;

        /// <summary>
        /// Internal, so only code in this assembly can build the object and hand it the service.
        /// The service is stored without a null check, so a missing service would only show when a
        /// selection maker is called.
        /// </summary>
        internal CreateAPI(SelectionService selectionService)
        {
            _selectionService = selectionService;
        }

        [PythonAPI("Creates an ID-based selection. Possible view values are 'geometry', 'femodel', and 'results'. " +
                  "Possible target values are 'nodes', 'elements', 'surfaces', 'edges', 'parts', 'geometry', and 'geometry_surfaces'. " +
                  "Possible source values are 'nodes', 'elements', 'vertices', 'edges', 'surfaces', 'parts', 'geometry', and 'element_faces'. " +
                  "The 'geometry' source takes the geometry IDs the application records for a geometry pick made in the Selection by ID mode, and converts them to any target; an ID that names " +
                  "no part, no geometry type or no item of its part is refused. " +
                  "The 'element_faces' source takes the element face IDs a 'surfaces' selection resolves to, 10 times the element ID plus the face index. " +
                  "The view, the target and the source are matched regardless of case and surrounding spaces.",
                  Arguments = "view: str, target: str, source: str, ids: list[int] or dict[int, list[int]], geometry_select_mode: str = 'SelectId'", Returns = "Selection",
                  Example = "pmx.create.selection_by_ids('femodel', 'nodes', 'surfaces', {1: [3]})")]
        public SelectionAPI selection_by_ids(object view, object target, object source, object ids, object geometry_select_mode = null)
        {
            // Only turns view, target and source into text; this method does no matching of its
            // own and passes the text on as it is, leaving the accepted values and their case
            // handling to CreateByIds.
            string viewText = PythonValueConverter.ToText(view, nameof(view));
            string targetText = PythonValueConverter.ToText(target, nameof(target));
            string sourceText = PythonValueConverter.ToText(source, nameof(source));
            // The optional mode falls back to the text "SelectId" when the script leaves it out,
            // which keeps the documented default in one place next to the conversion.
            string geometrySelectModeText = PythonValueConverter.ToTextOrDefault(geometry_select_mode, "SelectId", nameof(geometry_select_mode));

            // ids goes on unconverted because it may be a plain list of IDs or a dictionary of
            // lists keyed by an ID, as in the example {1: [3]}, and only the service reads which
            // shape it has.
            return _selectionService.CreateByIds(viewText, targetText, sourceText, ids, geometrySelectModeText);
        }

        [PythonAPI("Creates a selection from a pick. The point is a location in space, and the application selects what lies under it, the same way a mouse " +
                   "pick does. It survives a mesh change, because the pick is resolved again rather than replayed from IDs. The nearest entity is picked, so a " +
                   "point that does not lie on the model still resolves, and part_ids limits which parts are searched. A point pick given " +
                   "one part stays on that part, and takes only its faces and elements where it shares nodes with another part. A pick moves with a mesh " +
                   "part that is moved and back when the part is meshed again. A results pick names a point of the undeformed, unexploded geometry. A " +
                   "pick without a precision keeps the one of the view it is first resolved in.",
                   Arguments = "view: str, target: str, point: list[float], select_by: str, " +
                               "angle_deg: float = None, direction: list[float] = None, part_ids: list[int] = None, " +
                               "completely_inside: bool = False, precision: float = None, part_offsets: list[list[float]] = None", Returns = "Selection",
                   Example = "pmx.create.selection_by_pick('femodel', 'surfaces', [0.5, 0.5, 1.0], 'Surface')")]
        public SelectionAPI selection_by_pick(object view, object target, object point, object select_by, object angle_deg = null, object direction = null,
                                              object part_ids = null, object completely_inside = null, object precision = null, object part_offsets = null)
        {
            // Only the three text arguments are converted here. The point, the angle, the
            // direction, the part IDs, the inside flag, the precision and the part offsets are
            // passed raw, so an omitted optional value reaches CreateByPick as null and is read
            // and checked there.
            string viewText = PythonValueConverter.ToText(view, nameof(view));
            string targetText = PythonValueConverter.ToText(target, nameof(target));
            string selectByText = PythonValueConverter.ToText(select_by, nameof(select_by));

            // The argument order must match the parameters of CreateByPick exactly; every one of
            // them is typed object, so a swap of two values would not be caught when the code is
            // compiled.
            return _selectionService.CreateByPick(viewText, targetText, point, selectByText, angle_deg, direction, part_ids, completely_inside, precision, part_offsets);
        }

        [PythonAPI("Creates a selection from an area pick. The planes bound the volume that is selected, every row being [ox, oy, oz, nx, ny, nz] of one plane, " +
                   "and a normal points out of the volume. It is what a rubber band records, whose planes are the frustum it swept; an axis aligned box is six " +
                   "planes. A 'results' area pick is resolved on the display when the item it defines is added and kept as the IDs it selected there.",
                   Arguments = "view: str, target: str, planes: list[list[float]], select_by: str, " +
                               "angle_deg: float = None, part_ids: list[int] = None, completely_inside: bool = False, " +
                               "part_offsets: list[list[float]] = None", Returns = "Selection")]
        public SelectionAPI selection_by_area(object view, object target, object planes, object select_by, object angle_deg = null, object part_ids = null,
                                              object completely_inside = null, object part_offsets = null)
        {
            // Same pattern as the pick maker: the rows of planes, each [ox, oy, oz, nx, ny, nz],
            // are not checked here, so a row of the wrong length is refused, if at all, by
            // CreateByArea.
            string viewText = PythonValueConverter.ToText(view, nameof(view));
            string targetText = PythonValueConverter.ToText(target, nameof(target));
            string selectByText = PythonValueConverter.ToText(select_by, nameof(select_by));

            return _selectionService.CreateByArea(viewText, targetText, planes, selectByText, angle_deg, part_ids, completely_inside, part_offsets);
        }

        [PythonAPI("Creates a selection from an axis aligned box, which is the six plane form of " + nameof(selection_by_area) + ". The box is given by its two " +
                   "opposite corners. A 'results' box is resolved on the display when the item it defines is added and " +
                   "kept as the IDs it selected there.",
                   Arguments = "view: str, target: str, corner1: list[float], corner2: list[float], select_by: str, " +
                               "part_ids: list[int] = None, completely_inside: bool = False, part_offsets: list[list[float]] = None", Returns = "Selection",
                   Example = "pmx.create.selection_by_box('femodel', 'nodes', [0, 0, 0.9], [1, 1, 1.1], 'Node')")]
        public SelectionAPI selection_by_box(object view, object target, object corner1, object corner2, object select_by, object part_ids = null,
                                             object completely_inside = null, object part_offsets = null)
        {
            // The two corners go to CreateByBox as given; this method does not turn them into the
            // six planes of the area form and does not order them.
            string viewText = PythonValueConverter.ToText(view, nameof(view));
            string targetText = PythonValueConverter.ToText(target, nameof(target));
            string selectByText = PythonValueConverter.ToText(select_by, nameof(select_by));

            return _selectionService.CreateByBox(viewText, targetText, corner1, corner2, selectByText, part_ids, completely_inside, part_offsets);
        }

        /// <summary>
        /// Takes no part or geometry filter. Which parts count as active, and the inclusion of
        /// hidden parts, is left to CreateAll.
        /// </summary>
        [PythonAPI("Selects every node, element or surface of the active parts in the requested view, hidden parts included, because hiding a part changes the view and not the model.", Arguments = "view: str, target: str", Returns = "Selection")]
        public SelectionAPI selection_all(object view, object target)
        {
            // Both arguments are required text, converted the same way as in the other selection
            // makers, so an invalid view or target is refused in the same manner.
            string viewText = PythonValueConverter.ToText(view, nameof(view));
            string targetText = PythonValueConverter.ToText(target, nameof(target));

            return _selectionService.CreateAll(viewText, targetText);
        }

        [PythonAPI("Creates an elastic material property. Give the two values for a constant property, or a list of [youngs_modulus, poissons_ratio, " +
                   "temperature] rows; poissons_ratio is required with a single youngs_modulus. " +
                   "Any value of this and of every other material property maker may also be an equation string, such as '=E_steel', which the property keeps as an expression, as the dialog does. " +
                   "The values are checked as the dialog checks them, and a value the model refuses is refused naming the argument.",
                   Arguments = "youngs_modulus: float or list[list[float]], poissons_ratio: float = None", Returns = "MaterialProperty",
                   Example = "pmx.create.elastic(210000, 0.3)")]
        public MaterialPropertyAPI elastic(object youngs_modulus, object poissons_ratio = null)
        {
            // Both values are forwarded raw because each may be a number, a table of rows or an
            // equation string such as '=E_steel'. The factory parses and checks them, and the
            // result is wrapped for Python.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateElastic(youngs_modulus, poissons_ratio));
        }

        [PythonAPI("Creates a density material property. Give one value, or a list of [density, " +
                   "temperature] rows. Any value may be an equation string.", Arguments = "density: float or list[list[float]]", Returns = "MaterialProperty")]
        public MaterialPropertyAPI density(object density)
        {
            // Accepts one value or a list of [density, temperature] rows; telling the two forms
            // apart is done by the factory.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateDensity(density));
        }

        [PythonAPI("Creates a combined elastic and density material property. Any value may be an equation string.", Arguments = "youngs_modulus: float, poissons_ratio: float, density: float", Returns = "MaterialProperty")]
        public MaterialPropertyAPI elastic_with_density(object youngs_modulus, object poissons_ratio, object density)
        {
            // The three values are forwarded in the order of the factory's parameters, which are
            // not checked against each other by type.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateElasticWithDensity(youngs_modulus, poissons_ratio, density));
        }

        [PythonAPI("Creates an orthotropic elastic property. Every row is [E1, E2, E3, v12, v13, v23, G12, G13, G23, " +
                   "temperature]. Every row must be physically stable and the temperatures strictly increasing. Any value may be an equation string.", Arguments = "constants: list[list[float]]",
                   Returns = "MaterialProperty")]
        public MaterialPropertyAPI elastic_engineering_constants(object constants)
        {
            // Each row carries ten values; the stability and increasing temperature rules stated
            // above are left to the factory.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateElasticEngineeringConstants(constants));
        }

        [PythonAPI("Creates a lamina elastic property. Every row is [E1, E2, v12, G12, G13, G23, " +
                   "temperature]. Every row must be physically stable and the temperatures strictly increasing. Any value may be an equation string.",
                   Arguments = "constants: list[list[float]]", Returns = "MaterialProperty")]
        public MaterialPropertyAPI elastic_lamina(object constants)
        {
            // The lamina form has seven values per row, fewer than the orthotropic form because
            // the through-thickness constants are left out.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateElasticLamina(constants));
        }

        [PythonAPI("Creates a plastic material property. Every row is [stress, strain, " +
                   "temperature]. " +
                   "Possible hardening values are Isotropic, Kinematic and Combined; it defaults to Isotropic. Any value of a row may " +
                   "be an equation string.", Arguments = "stress_strain: list[list[float]], hardening: str = None", Returns = "MaterialProperty",
                   Example = "pmx.create.plastic([[250, 0, 0], [300, 0.05, 0]], hardening='Kinematic')")]
        public MaterialPropertyAPI plastic(object stress_strain, object hardening = null)
        {
            // allowNone: true lets an omitted hardening through instead of refusing it, so the
            // Isotropic default documented above is left to CreatePlastic.
            string hardeningText = PythonValueConverter.ToText(hardening, nameof(hardening), allowNone: true);

            // The stress_strain rows are forwarded raw, so their values may still be equation
            // strings when they reach the factory.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreatePlastic(stress_strain, hardeningText));
        }

        [PythonAPI("Creates a slip wear material property. Any value may be an equation string.", Arguments = "hardness: float, wear_coefficient: float", Returns = "MaterialProperty")]
        public MaterialPropertyAPI slip_wear(object hardness, object wear_coefficient)
        {
            // Both values are required by the signature and forwarded raw.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateSlipWear(hardness, wear_coefficient));
        }

        [PythonAPI("Creates a composite strength material property: the ply strengths the composite failure criteria use. Index 1 is the fiber direction and 2 the transverse direction; " +
                   "the compressive strengths are positive values. tsai_wu_coefficient is the normalized Tsai-Wu interaction coefficient F12*, larger than -1 and smaller than 1; it defaults to -0.5. The " +
                   "solver does not use the property. Any value may be an equation string.", Arguments = "tensile_strength_1: float, compressive_strength_1: float, tensile_strength_2: float, compressive_strength_2: float, shear_strength_12: float, shear_strength_23: float, " +
                   "tsai_wu_coefficient: float = None", Returns = "MaterialProperty",
                   Example = "pmx.create.composite_strength(2000, 1200, 50, 200, 70, 40)")]
        public MaterialPropertyAPI composite_strength(object tensile_strength_1, object compressive_strength_1, object tensile_strength_2, object compressive_strength_2,
                                                      object shear_strength_12, object shear_strength_23, object tsai_wu_coefficient = null)
        {
            // The six strengths are forwarded in their documented order, and tsai_wu_coefficient
            // may arrive as null so that the factory can apply its default of -0.5.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateCompositeStrength(
                tensile_strength_1, compressive_strength_1, tensile_strength_2, compressive_strength_2, shear_strength_12, shear_strength_23, tsai_wu_coefficient));
        }

        [PythonAPI("Creates a specific heat material property. Give one value, or a list of [specific_heat, " +
                   "temperature] rows. Any value may be an equation string.", Arguments = "specific_heat: float or list[list[float]]", Returns = "MaterialProperty")]
        public MaterialPropertyAPI specific_heat(object specific_heat)
        {
            // One value or a list of [specific_heat, temperature] rows, forwarded raw.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateSpecificHeat(specific_heat));
        }

        [PythonAPI("Creates a thermal conductivity material property. Give one value, or a list of [conductivity, " +
                   "temperature] rows. Any value may be an equation string.",
                   Arguments = "thermal_conductivity: float or list[list[float]]", Returns = "MaterialProperty")]
        public MaterialPropertyAPI thermal_conductivity(object thermal_conductivity)
        {
            // One value or a list of [conductivity, temperature] rows, forwarded raw.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateThermalConductivity(thermal_conductivity));
        }

        [PythonAPI("Creates a thermal expansion material property. Give one value, or a list of [expansion, " +
                   "temperature] rows. The zero temperature is the temperature the expansion starts from and defaults to " +
                   "20 in model units. Any value may be an equation string.", Arguments = "thermal_expansion: float or list[list[float]], zero_temperature: float = None", Returns = "MaterialProperty",
                   Example = "pmx.create.thermal_expansion(1.2e-5, zero_temperature=0)")]
        public MaterialPropertyAPI thermal_expansion(object thermal_expansion, object zero_temperature = null)
        {
            // zero_temperature is forwarded as null when it is left out, so the documented default
            // of 20 comes from the factory and not from this method.
            return new MaterialPropertyAPI(MaterialPropertyFactory.CreateThermalExpansion(thermal_expansion, zero_temperature));
        }

        [PythonAPI("Creates a friction surface interaction property. The coefficient and the stick_slope must be larger than 0.", Arguments = "coefficient: float, stick_slope: float = None", Returns = "SurfaceInteractionProperty",
                   Example = "pmx.create.friction(0.1)")]
        public SurfaceInteractionPropertyAPI friction(object coefficient, object stick_slope = null)
        {
            // stick_slope may be null; the rule that both values must be larger than 0 is left to
            // the factory.
            return new SurfaceInteractionPropertyAPI(SurfaceInteractionPropertyFactory.CreateFriction(coefficient, stick_slope));
        }

        [PythonAPI("Creates a gap conductance surface interaction property. Give conductance for a constant one, or conductance_table" +
                   " with rows of [conductance, pressure, temperature] for a tabular one.",
                   Arguments = "conductance: float = None, conductance_table: list[list[float]] = None", Returns = "SurfaceInteractionProperty")]
        public SurfaceInteractionPropertyAPI gap_conductance(object conductance = null, object conductance_table = null)
        {
            // Both arguments are optional here, so the choice between a constant and a tabular
            // conductance, and the refusal of neither or both, is made by the factory.
            return new SurfaceInteractionPropertyAPI(SurfaceInteractionPropertyFactory.CreateGapConductance(conductance, conductance_table));
        }

        [PythonAPI("Creates a surface behavior surface interaction property. Possible pressure_overclosure_type values are " +
                   "Hard, Linear, " +
                   "Exponential, Tabular and Tied. The type sets the defaults it " +
                   "implies, so a value given with it overrides that default. Each type takes only the values it uses - Hard " +
                   "none, Linear k, s_inf and c0, Exponential c0 and p0, Tabular pressure_overclosure and Tied k - and refuses " +
                   "the others; c0, p0, k and s_inf must be larger than 0.",
                   Arguments = "pressure_overclosure_type: str = None, c0: float = None, p0: float = None, k: float = None, s_inf: float = None, pressure_overclosure: list[list[float]] = None",
                   Returns = "SurfaceInteractionProperty", Example = "pmx.create.surface_behavior('Linear', k=2000)")]
        public SurfaceInteractionPropertyAPI surface_behavior(object pressure_overclosure_type = null, object c0 = null, object p0 = null, object k = null, object s_inf = null, object pressure_overclosure = null)
        {
            // The type is converted inline with allowNone so that an omitted type reaches the
            // factory. The remaining values stay raw, because which of them a type accepts depends
            // on the type, for example k only for Linear and Tied.
            return new SurfaceInteractionPropertyAPI(SurfaceInteractionPropertyFactory.CreateSurfaceBehavior(
                PythonValueConverter.ToText(pressure_overclosure_type, nameof(pressure_overclosure_type), allowNone: true), c0, p0, k, s_inf, pressure_overclosure));
        }

        [PythonAPI("Names an existing region of the model, so that a model item can point at it instead of carrying its own selection. Possible " +
                   "region_type values are NodeSetName, ElementSetName, SurfaceName, " +
                   "ReferencePointName, PartName and MassSection. A MassSection region names a point mass or distributed mass section and is used by the gravity and the centrifugal load. Any other region type is refused, because no named region of the model carries it.",
                   Arguments = "region_type: str, name: str", Returns = "Region",
                   Example = "pmx.create.region('NodeSetName', 'Bottom')")]
        public RegionAPI region(object region_type, object name)
        {
            // Both arguments are required text; the name is converted with allowNone: false stated
            // explicitly, unlike the optional texts converted elsewhere in this class.
            string regionTypeText = PythonValueConverter.ToText(region_type, nameof(region_type));
            string nameText = PythonValueConverter.ToText(name, nameof(name), allowNone: false);
            // The allowed vocabulary is looked up by class, method and argument name. Using nameof
            // keeps the lookup key in step if the method or its parameter is renamed.
            string[] narrowedRegionTypes = PythonEnumVocabulary.GetNarrowedValues(nameof(CreateAPI), nameof(region), nameof(region_type));
            // The narrowed values go to ToEnum together with the text, so the parsing can be
            // limited to those names rather than every member of RegionTypeEnum.
            CaeGlobals.RegionTypeEnum regionType = PythonValueConverter.ToEnum<CaeGlobals.RegionTypeEnum>(regionTypeText, nameof(region_type), narrowedRegionTypes);

            // A second check after parsing: Array.IndexOf returns -1 for a value missing from
            // RegionAPI.NamedRegionTypes, so any parsed enum member outside that list is refused
            // here with the six accepted names.
            if (Array.IndexOf(RegionAPI.NamedRegionTypes, regionType) < 0)
                throw new PythonAPIException("The argument '" + nameof(region_type) + "' must be NodeSetName, ElementSetName, " +
                                             "SurfaceName, ReferencePointName, " +
                                             "PartName or MassSection, not " + regionType.ToString() + ".");
            // The null test guards the Trim call. A name of only spaces, such as "   ", trims to
            // length 0 and is refused, while an accepted name is kept untrimmed as typed.
            if (nameText == null || nameText.Trim().Length == 0)
                throw new PythonAPIException("The argument '" + nameof(name) + "' must not be empty.");

            // The region only carries the type and the name; whether a region of that name exists
            // in the model is not checked here.
            return new RegionAPI(regionType, nameText);
        }

        [PythonAPI("Creates the splitting tool of a line drawn on the surfaces through two points, which only split_face takes. Give the " +
                   "points, or a 'geometry' selection in the 'geometry' view that gives them: a vertex gives its own position and a circular edge its " +
                   "center. The line follows the surface and is continued to its boundary.",
                   Arguments = "points: list[list[float]] = None, splitter: Selection = None", Returns = "SplitTool",
                   Example = "pmx.create.split_tool_line_by_two_points([[0, 0, 20], [60, 40, 20]])")]
        public SplitToolAPI split_tool_line_by_two_points(object points = null, object splitter = null)
        {
            // The third argument lets None through as null, which SetSplitToolPoints then tests,
            // so a splitter selection is optional at this point.
            SelectionAPI splitterSelection = PythonValueConverter.ToApiObject<SelectionAPI>(splitter, nameof(splitter), true);
            // The tool is built first because the length of its Points array decides how many
            // points the helper requires.
            CaeMesh.SplitByLineTwoPoints tool = new CaeMesh.SplitByLineTwoPoints();

            // Fills tool.Points in place, or leaves it untouched when the points come from the
            // splitter selection.
            SetSplitToolPoints(tool.Points, points, splitterSelection);
            // NumberOfPoints is set only for explicit points; with a splitter selection it keeps
            // the tool's own value.
            if (points != null)
                tool.NumberOfPoints = 2;

            // The selection, which may be null, is handed over with the argument name "splitter".
            return new SplitToolAPI(tool, splitterSelection, nameof(splitter));
        }

        [PythonAPI("Creates the splitting tool of a plane through three points. Give the points, or a '" +
                   "geometry' selection in the 'geometry' view that gives them: a vertex gives its " +
                   "own position and a circular edge its center. The offset moves the plane along its normal.",
                   Arguments = "points: list[list[float]] = None, splitter: Selection = None, offset: float = 0", Returns = "SplitTool",
                   Example = "pmx.create.split_tool_plane_by_three_points([[0, 0, 10], [1, 0, 10], [0, 1, 10]])")]
        public SplitToolAPI split_tool_plane_by_three_points(object points = null, object splitter = null, object offset = null)
        {
            // Same optional handling of the splitter as in the two-point line maker.
            SelectionAPI splitterSelection = PythonValueConverter.ToApiObject<SelectionAPI>(splitter, nameof(splitter), true);
            CaeMesh.SplitByPlaneThreePoints tool = new CaeMesh.SplitByPlaneThreePoints();

            // A three-point tool has three slots, so for example a list of only two points is
            // refused by the helper's count check.
            SetSplitToolPoints(tool.Points, points, splitterSelection);
            // As with the line tool, the count is recorded only when the points were given
            // directly.
            if (points != null)
                tool.NumberOfPoints = 3;

            // An omitted offset gives 0, so the plane then passes exactly through the given
            // points.
            tool.Offset = ToSplitToolOffset(offset);

            return new SplitToolAPI(tool, splitterSelection, nameof(splitter));
        }

        [PythonAPI("Creates the splitting tool of a plane given by a point and a normal. Give them, or a '" +
                   "geometry' selection in the 'geometry' view that gives them: a vertex gives " +
                   "the point, a straight edge or a planar, cylindrical or conical face gives the normal, and a circular edge gives " +
                   "its center. A value the selection does not give is taken from the argument, and one given both ways must agree. A point that is not given at all is put at the center of the parts " +
                   "being split, the way the dialog places it. The offset moves the plane along its normal.",
                   Arguments = "point: list[float] = None, normal: list[float] = None, splitter: Selection = None, offset: float = 0", Returns = "SplitTool",
                   Example = "pmx.create.split_tool_plane_by_point_and_normal([30, 20, 10], [0, 0, 1])")]
        public SplitToolAPI split_tool_plane_by_point_and_normal(object point = null, object normal = null, object splitter = null, object offset = null)
        {
            // The splitter is optional here too, but unlike the point-based makers both the
            // arguments and a selection may be given together.
            SelectionAPI splitterSelection = PythonValueConverter.ToApiObject<SelectionAPI>(splitter, nameof(splitter), true);

            // Only the normal is required from one source or the other; a point that is missing
            // both ways is allowed and left null.
            if (normal == null && splitterSelection == null)
                throw new PythonAPIException("Give the argument '" + nameof(normal) + "' or a '" + nameof(splitter) + "' selection that gives it.");

            // Point and Normal stay null when not given, so the tool can tell a missing value from
            // a given one. The normal is checked as a direction, which refuses [0, 0, 0]; the
            // point is not, so the origin is an accepted point.
            CaeMesh.SplitByPointAndNormal tool = new CaeMesh.SplitByPointAndNormal()
            {
                Point = point == null ? null : ToSplitToolVector(point, nameof(point), isDirection: false),
                Normal = normal == null ? null : ToSplitToolVector(normal, nameof(normal), isDirection: true),
                Offset = ToSplitToolOffset(offset),
            };

            return new SplitToolAPI(tool, splitterSelection, nameof(splitter));
        }

        [PythonAPI("Creates the splitting tool of the surfaces of the selected faces, continued past their boundaries. The faces are a '" +
                   "geometry' or 'geometry_surfaces' selection in the 'geometry' view and may lie on " +
                   "a part that is not being split. Only a plane, a cylinder, a cone, a sphere and a torus continue past the face boundary; a face on a spline patch is left out. The offset" +
                   " moves every continued surface along its own normal, and a positive value grows the radius of a curved one.",
                   Arguments = "faces: Selection, offset: float = 0", Returns = "SplitTool",
                   Example = "pmx.create.split_tool_extend_face(faces)")]
        public SplitToolAPI split_tool_extend_face(object faces, object offset = null)
        {
            // Converted with None allowed only so that the explicit check below can refuse it with
            // a message of its own.
            SelectionAPI facesSelection = PythonValueConverter.ToApiObject<SelectionAPI>(faces, nameof(faces), true);

            // The faces selection is the only source of the surfaces, so there is no fallback
            // argument for it.
            if (facesSelection == null)
                throw new PythonAPIException("The argument '" + nameof(faces) + "' must not be None.");

            // Only the offset is set on the tool; the faces travel beside it in SplitToolAPI under
            // the argument name "faces".
            CaeMesh.SplitByExtendedFace tool = new CaeMesh.SplitByExtendedFace()
            {
                Offset = ToSplitToolOffset(offset),
            };

            return new SplitToolAPI(tool, facesSelection, nameof(faces));
        }

        [PythonAPI("Creates the splitting tool of the selected edges swept along a direction. The edges are a 'geometry' selection in the 'geometry' view. " +
                   "Give the direction as a vector, or as a 'geometry' selection: one straight edge gives the way it runs, a planar face its normal, a cylindrical or conical face its axis, and a planar face together with a straight edge the direction that lies in the face and crosses the edge. A length that is not given sweeps the edges through the whole region being split.",
                   Arguments = "edges: Selection, direction: list[float] = None, direction_selection: Selection = None, length: float = None, both_directions: bool = True",
                   Returns = "SplitTool", Example = "pmx.create.split_tool_extrude_edges(edges, direction=[0, 0, 1])")]
        public SplitToolAPI split_tool_extrude_edges(object edges, object direction = null, object direction_selection = null,
                                                     object length = null, object both_directions = null)
        {
            // Both selections are converted with None allowed, and the required edges are then
            // checked explicitly.
            SelectionAPI edgesSelection = PythonValueConverter.ToApiObject<SelectionAPI>(edges, nameof(edges), true);
            SelectionAPI directionSelection = PythonValueConverter.ToApiObject<SelectionAPI>(direction_selection, nameof(direction_selection), true);

            if (edgesSelection == null)
                throw new PythonAPIException("The argument '" + nameof(edges) + "' must not be None.");
            // Comparing the two null tests is true both when neither is given and when both are
            // given, so for example a direction vector together with a direction selection is
            // refused and exactly one source remains.
            if ((direction == null) == (directionSelection == null))
                throw new PythonAPIException("Give either the argument '" + nameof(direction) + "' or '" + nameof(direction_selection) + "'.");

            CaeMesh.SplitByExtrudedEdges tool = new CaeMesh.SplitByExtrudedEdges();

            if (direction != null)
            {
                // The vector form is checked as a direction, so it must hold three finite values
                // and must not be the zero vector.
                tool.DirectionType = CaeMesh.SplitExtrusionDirectionTypeEnum.Vector;
                tool.Direction = ToSplitToolVector(direction, nameof(direction), isDirection: true);
            }
            else
            {
                // With the selected form no direction vector is stored; the direction selection is
                // handed to SplitToolAPI as its fourth argument.
                tool.DirectionType = CaeMesh.SplitExtrusionDirectionTypeEnum.Selected;
            }

            if (length != null)
            {
                // The length must convert to a finite number first, so infinity and NaN are
                // refused before the sign check.
                double lengthValue = PythonValueConverter.ToFiniteDouble(length, nameof(length));

                // Zero and negative lengths are refused, for example -5 or 0; the direction of the
                // sweep comes from the direction and the flag, not from the sign.
                if (lengthValue <= 0)
                    throw new PythonAPIException("The argument '" + nameof(length) + "' must be larger than zero.");

                tool.LengthType = CaeMesh.SplitExtrusionLengthTypeEnum.Value;
                tool.Length = lengthValue;
            }
            else
            {
                // An omitted length sweeps the edges through the whole region being split instead
                // of a set distance.
                tool.LengthType = CaeMesh.SplitExtrusionLengthTypeEnum.ThroughRegion;
            }

            // An omitted flag sweeps both ways, because the default passed here is true.
            tool.BothDirections = PythonValueConverter.ToBoolOrDefault(both_directions, defaultValue: true, nameof(both_directions));

            return new SplitToolAPI(tool, edgesSelection, nameof(edges), directionSelection);
        }

        [PythonAPI("Creates a Rayleigh damping part for a dynamic step. Possible damping_type values are Off, the default, and " +
                   "RayleighMass. alpha and beta must be finite, and only the RayleighMass" +
                   " type uses them, as the dialog shows them: the Off type refuses them. " +
                   "The part reads its values back with get_values, under these argument names, a value its type does not use as None.",
                   Arguments = "damping_type: str = None, alpha: float = None, beta: float = None", Returns = "Damping",
                   Example = "pmx.create.damping('RayleighMass', alpha=0.1, beta=0.001)")]
        public DampingAPI damping(object damping_type = null, object alpha = null, object beta = null)
        {
            // The type is converted with allowNone so that an omitted type reaches the factory,
            // which applies Off. alpha and beta stay raw and are checked there against the type.
            return new DampingAPI(StepPartFactory.CreateDamping(
                PythonValueConverter.ToText(damping_type, nameof(damping_type), allowNone: true), alpha, beta));
        }

        [PythonAPI("Creates a modal damping part for a modal dynamics or steady state dynamics step. Possible damping_type values are " +
                   "Off, the default, Viscous, Direct and " +
                   "RayleighMassAndStiffness. Each type takes only the values it uses, as the dialog shows them, and refuses the others: alpha" +
                   " and beta the RayleighMassAndStiffness type, viscous_damping_ratio the Viscous" +
                   " type, and damping_ratios the Direct type, which needs them. " +
                   "alpha, beta and viscous_damping_ratio must be finite. " +
                   "The part reads its values back with get_values, under these argument names, a value its type does not use as None.",
                   Arguments = "damping_type: str = None, alpha: float = None, beta: float = None, viscous_damping_ratio: float = None, damping_ratios: DampingRatio or list[DampingRatio] = None",
                   Returns = "ModalDamping", Example = "pmx.create.modal_damping('Viscous', viscous_damping_ratio=0.02)")]
        public ModalDampingAPI modal_damping(object damping_type = null, object alpha = null, object beta = null,
                                             object viscous_damping_ratio = null, object damping_ratios = null)
        {
            // damping_ratios is forwarded raw because it may be a single damping ratio or a list
            // of them.
            return new ModalDampingAPI(StepPartFactory.CreateModalDamping(
                PythonValueConverter.ToText(damping_type, nameof(damping_type), allowNone: true), alpha, beta, viscous_damping_ratio, damping_ratios));
        }

        [PythonAPI("Creates a viscous damping ratio for a mode range, used by the Direct modal damping type. The " +
                   "damping ratio must be finite, lowest_mode at least 1 and highest_mode at least lowest_mode. " +
                   "The part reads its values back with get_values, under these argument names.",
                   Arguments = "damping_ratio: float, lowest_mode: int, highest_mode: int", Returns = "DampingRatio",
                   Example = "pmx.create.damping_ratio(0.02, 1, 10)")]
        public DampingRatioAPI damping_ratio(object damping_ratio, object lowest_mode, object highest_mode)
        {
            // The mode range rules, lowest_mode at least 1 and highest_mode at least lowest_mode,
            // are left to the factory.
            return new DampingRatioAPI(StepPartFactory.CreateDampingRatio(damping_ratio, lowest_mode, highest_mode));
        }

        [PythonAPI("Creates a time incrementation step control parameter. Only the given values override the CalculiX defaults; a value left out or None keeps the default, and is_value, " +
                   "ij, it, ds, dh and wg are unset by default.",
                   Arguments = "i0: int = None, ir: int = None, ip: int = None, ic: int = None, il: int = None, ig: int = None, is_value: int = None, ia: int = None, ij: int = None, it: int = None, " +
                               "df: float = None, dc: float = None, db: float = None, da: float = None, ds: float = None, dh: float = None, dd: float = None, wg: float = None", Returns = "StepControlParameter",
                   Example = "pmx.create.time_incrementation_control(i0=8, ic=32)")]
        public StepControlParameterAPI time_incrementation_control(object i0 = null, object ir = null, object ip = null, object ic = null, object il = null, object ig = null,
                                                                   object is_value = null, object ia = null, object ij = null, object it = null,
                                                                   object df = null, object dc = null, object db = null, object da = null, object ds = null, object dh = null, object dd = null, object wg = null)
        {
            // Eighteen values are forwarded positionally, all typed object; the order must match
            // the factory's parameters exactly, because a swapped pair would still compile.
            return new StepControlParameterAPI(StepPartFactory.CreateTimeIncrementationControl(i0, ir, ip, ic, il, ig, is_value, ia, ij, it,
                                                                                               df, dc, db, da, ds, dh, dd, wg));
        }

        [PythonAPI("Creates a field step control parameter. Only the given values override the CalculiX defaults; a value left out or None keeps the default, and q0a and qua" +
                   " are unset by default.",
                   Arguments = "rna: float = None, cna: float = None, q0a: float = None, qua: float = None, rpa: float = None, ea: float = None, cea: float = None, rla: float = None", Returns = "StepControlParameter")]
        public StepControlParameterAPI field_control(object rna = null, object cna = null, object q0a = null, object qua = null,
                                                     object rpa = null, object ea = null, object cea = null, object rla = null)
        {
            // Eight values are forwarded in order; the ones left out stay null.
            return new StepControlParameterAPI(StepPartFactory.CreateFieldControl(rna, cna, q0a, qua, rpa, ea, cea, rla));
        }

        [PythonAPI("Creates a contact step control parameter. Only the given values override the CalculiX defaults.", Arguments = "delcon: float = None, alea: float = None, kscalemax: int = None, itf2f: int = None", Returns = "StepControlParameter")]
        public StepControlParameterAPI contact_control(object delcon = null, object alea = null, object kscalemax = null, object itf2f = null)
        {
            // Four values are forwarded in order; the ones left out stay null.
            return new StepControlParameterAPI(StepPartFactory.CreateContactControl(delcon, alea, kscalemax, itf2f));
        }

        [PythonAPI("Creates a reset step control parameter, which restores the CalculiX default controls.", Returns = "StepControlParameter")]
        public StepControlParameterAPI reset_control()
        {
            // Takes no values, since the part only restores the default controls.
            return new StepControlParameterAPI(StepPartFactory.CreateResetControl());
        }

        [PythonAPI("Creates a detached solver environment variable, including its enabled state. It reads its values back as name" +
                   ", value and active" +
                   ", and with get_values. As in the settings dialog, neither the name nor the value may be blank, and both are kept as typed.",
                   Arguments = "name: str, value: str, active: bool = True", Returns = "EnvironmentVariable")]
        public EnvironmentVariableAPI environment_variable(object name, object value, object active = null)
        {
            // Both texts are required; they are not trimmed here, so they are kept as typed.
            string nameText = PythonValueConverter.ToText(name, nameof(name));
            string valueText = PythonValueConverter.ToText(value, nameof(value));
            // An omitted active flag gives true, so a new variable is enabled unless the script
            // says otherwise.
            bool activeValue = PythonValueConverter.ToBoolOrDefault(active, defaultValue: true, nameof(active));

            // Validation runs before the variable is built, so a blank name or value is refused
            // without creating anything.
            JobService.ValidateEnvironmentVariable(nameText, valueText);

            // Active is set through the initializer, after the name and value are given to the
            // constructor.
            return new EnvironmentVariableAPI(new CaeJob.EnvironmentVariable(nameText, valueText) { Active = activeValue });
        }

        /// <summary>
        /// A fixed text, because the object has no state worth showing to a script.
        /// </summary>
        public override string ToString() => "Create()";

        /// <summary>
        /// Fills the tool's own point array in place, and the number of points required is that
        /// array's length. Exactly one of the explicit points and the splitter selection must be
        /// given.
        /// </summary>
        private static void SetSplitToolPoints(double[][] toolPoints, object points, SelectionAPI splitter)
        {
            // The same both-or-neither test as in the extrude maker: two nulls or two given values
            // are both refused.
            if ((points == null) == (splitter == null))
                throw new PythonAPIException("Give either the argument '" + nameof(points) + "' or a '" + nameof(splitter) + "' selection.");
            // With a splitter selection the array is left as the tool created it.
            if (points == null)
                return;

            // The points are converted into rows first, so a value that is not a list of lists
            // fails before the count is checked.
            double[][] pointsArray = PythonDoubleListConverter.ToDoubleArray2D(points, nameof(points));

            // For example, a two-point line given three points fails this check with the message
            // "must contain 2 points".
            if (pointsArray.Length != toolPoints.Length)
                throw new PythonAPIException("The argument '" + nameof(points) + "' must contain " + toolPoints.Length.ToString() + " points.");
            // Each row is checked as a point and not a direction, so [0, 0, 0] is accepted. An
            // error names the argument 'points' and not the row.
            for (int i = 0; i < pointsArray.Length; i++)
                toolPoints[i] = ToSplitToolVector(pointsArray[i], nameof(points), isDirection: false);
        }

        /// <summary>
        /// Shared by the point and normal checks: it returns a three-value array, and a direction
        /// additionally may not be all zero.
        /// </summary>
        private static double[] ToSplitToolVector(object value, string argumentName, bool isDirection)
        {
            // A value that is already a double array, such as a row from SetSplitToolPoints, is
            // used as it is; anything else is converted from the Python list.
            double[] vector = value as double[] ?? PythonDoubleListConverter.ToDoubleArray(value, argumentName);

            // A two-value point such as [1, 2] or a four-value one is refused here.
            if (vector.Length != 3)
                throw new PythonAPIException("The argument '" + argumentName + "' must contain 3 values.");
            foreach (double component in vector)
            {
                // NaN and both infinities are refused, so a split tool never holds a non-finite
                // coordinate.
                if (Double.IsNaN(component) || Double.IsInfinity(component))
                    throw new PythonAPIException("The argument '" + argumentName + "' must be finite.");
            }
            // The zero test is exact, so a tiny but non-zero direction such as [1e-300, 0, 0]
            // passes.
            if (isDirection && vector[0] == 0 && vector[1] == 0 && vector[2] == 0)
                throw new PythonAPIException("The argument '" + argumentName + "' must not be a zero vector.");

            return vector;
        }

        /// <summary>
        /// An omitted offset gives 0. A given one must be finite but may be negative, which moves
        /// the plane against its normal.
        /// </summary>
        private static double ToSplitToolOffset(object offset) => offset == null ? 0 : PythonValueConverter.ToFiniteDouble(offset, nameof(offset));
    }
}

/*
 * Exposes the viewport to Python scripts: the camera, which tree is displayed, how results are
 * plotted, the color legend, exploded views, screenshots and arrow annotations. ViewAPI and
 * ViewAnnotationsAPI wrap one IPythonViewGateway, which ViewAPI's constructor hands to the
 * annotations object, so both act on the same view. Each public member converts the loosely typed
 * Python arguments with the PythonValueConverter family, checks counts, ranges and allowed names,
 * and only then makes the gateway call that changes the view. So a refused argument leaves the
 * view as it was. Every member reaches the gateway through Resolve, which raises a
 * PythonAPIException when no gateway was supplied; only ToString reads the field directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CaeGlobals;
using CaeModel;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// Scripts see the Python-style members by the names they have here. Properties return what the
    /// gateway reports, and setters turn the value into the canonical spelling the gateway expects.
    /// </summary>
    public class ViewAPI : BaseAPI
    {
        /// <summary>
        /// May be null when the API runs without a view. Members check it per call in Resolve
        /// instead of failing at construction.
        /// </summary>
        private readonly IPythonViewGateway _gateway;
        /// <summary>
        /// Created once with the same gateway, so the annotations property returns the same object
        /// on every read.
        /// </summary>
        private readonly ViewAnnotationsAPI _annotations;
        /// <summary>
        /// Upper bound for save_image; the lower bound of 1 is written into the check itself.
        /// </summary>
        private const int MaxMagnification = 4;

        [PythonAPI("The displayed tree: 'geometry', 'femodel' or 'results'. Setting it is what " +
                   "the tabs above the model tree do.", Returns = "str")]
        public object current
        {
            get
            {
                // The gateway's string is passed back unchanged, with no mapping to the Views
                // spellings.
                return Resolve().GetCurrentView();
            }
            set
            {
                // ValidateOneOf matches after trimming and ignoring case, and passes on the
                // spelling stored in Views. For example, ' Results ' reaches the gateway as
                // 'results'.
                Resolve().SetCurrentView(ValidateOneOf(ToText(value, "current"), Views, "current"));
            }
        }

        [PythonAPI("How the results are plotted: Undeformed, Deformed, ColorContours, VectorPlot or TensorPlot. " +
                   "Setting it needs an open result in the displayed results view. The plotted component picks " +
                   "VectorPlot or TensorPlot - a tensor component is drawn as a TensorPlot, any other as a " +
                   "VectorPlot - so the other one of the two is refused, and the type follows a later change of " +
                   "the plotted field.", Returns = "str")]
        public object result_type
        {
            get
            {
                return Resolve().GetResultType();
            }
            set
            {
                // Parsing into ViewResultTypeEnum and back through ToString means the gateway
                // receives the enum member's own name, not the text the script wrote.
                string name = PythonValueConverter.ToEnum<ViewResultTypeEnum>(ToText(value, "result_type"), "result_type").ToString();
                Resolve().SetResultType(name);
            }
        }

        [PythonAPI("How much the plotted result is deformed, as the results toolbar sets it: Undeformed, TrueScale, " +
                   "Automatic - which fits the largest displacement to a quarter of the model size - its multiples " +
                   "Automatic025, Automatic05, Automatic2 and Automatic5, or UserDefined, which uses " +
                   "deformation_factor. Setting it needs an open result.", Returns = "str")]
        public object deformation_type
        {
            get
            {
                return Resolve().GetDeformationType();
            }
            set
            {
                // Same round trip as result_type, through DeformationScaleFactorTypeEnum.
                string name = PythonValueConverter.ToEnum<DeformationScaleFactorTypeEnum>(ToText(value, "deformation_type"), "deformation_type").ToString();
                Resolve().SetDeformationType(name);
            }
        }

        [PythonAPI("The deformation scale factor the UserDefined deformation_type uses. It is kept when another " +
                   "type is set, the way the toolbar keeps it. It is stored as a single precision float, so a " +
                   "value beyond about 3.4e38 is refused. Setting it needs an open result.", Returns = "float")]
        public object deformation_factor
        {
            get
            {
                return Resolve().GetDeformationFactor();
            }
            set
            {
                // ToFiniteDouble already refuses NaN and infinity, but a finite double can still
                // overflow a float. For example, 1e39 is finite as a double yet becomes infinity
                // when cast, so it is refused, while 1e38 passes.
                double number = PythonValueConverter.ToFiniteDouble(value, "deformation_factor");
                if (float.IsInfinity((float)number))
                {
                    throw new PythonAPIException("The argument 'deformation_factor' must be within the range of a " +
                                                 "single precision float, about 3.4e38: " +
                                                 number.ToString(CultureInfo.InvariantCulture) + ".");
                }
                // The double is forwarded, not the float cast used only for the range check.
                Resolve().SetDeformationFactor(number);
            }
        }

        [PythonAPI("The undeformed model drawn behind a ColorContours, VectorPlot or TensorPlot result: None, " +
                   "WireframeBody or SolidBody. Setting it needs an open result.", Returns = "str")]
        public object undeformed_model
        {
            get
            {
                return Resolve().GetUndeformedModelType();
            }
            set
            {
                // Same round trip as result_type, through UndeformedModelTypeEnum.
                string name = PythonValueConverter.ToEnum<UndeformedModelTypeEnum>(ToText(value, "undeformed_model"), "undeformed_model").ToString();
                Resolve().SetUndeformedModelType(name);
            }
        }

        [PythonAPI("True when the displayed view is pulled apart by an exploded view.", Returns = "bool")]
        public bool exploded_view_active
        {
            // Read-only. The state changes only through apply_exploded_view and
            // remove_exploded_view.
            get
            {
                return Resolve().IsExplodedViewActive();
            }
        }

        [PythonAPI("The arrow annotations of the displayed view.", Returns = "ViewAnnotations")]
        public ViewAnnotationsAPI annotations
        {
            get
            {
                return _annotations;
            }
        }

        internal ViewAPI(IPythonViewGateway gateway)
        {
            // Internal, so scripts cannot build a view object themselves. A null gateway is
            // accepted here and reported later by Resolve.
            _gateway = gateway;
            _annotations = new ViewAnnotationsAPI(gateway);
        }

        [PythonAPI(
            "Points the camera along a standard direction. Possible values are Front, Back, Top, Bottom, " +
            "Left, Right, Isometric, IsometricNegative, Normal and Vertical. Normal looks along the normal of " +
            "the current selection, and Vertical puts the vertical axis upright.",
            Arguments = "orientation: str",
            Returns = "None",
            Example = "pmx.view.set_orientation('Isometric')")]
        public void set_orientation(object orientation)
        {
            // None is refused by ToText before the enum parse. The gateway receives the enum
            // member's name.
            string name = PythonValueConverter.ToText(orientation, "orientation", false);
            ViewOrientationEnum value = PythonValueConverter.ToEnum<ViewOrientationEnum>(name, "orientation");
            Resolve().SetStandardView(value.ToString());
        }

        [PythonAPI("Zooms the camera so that everything visible fits in the viewport.", Returns = "None")]
        public void zoom_to_fit()
        {
            // Takes no arguments, so there is nothing to check before the call.
            Resolve().ZoomToFit();
        }

        [PythonAPI(
            "Returns the camera as 10 values: the position, the focal point and the view up vector, three each, " +
            "and the parallel scale. Keep them to put the view back after changing it.",
            Returns = "list[float]")]
        public object get_parameters()
        {
            // The list has as many values as the gateway returns; set_parameters and look_at both
            // insist on 10.
            return PythonListConverter.ToPythonList(Resolve().GetViewParameters());
        }

        [PythonAPI(
            "Sets the camera from the 10 values get_parameters returns. A NaN or an infinity is refused.",
            Arguments = "parameters: list[float]",
            Returns = "None",
            Example = "camera = pmx.view.get_parameters()\n" +
                      "pmx.view.set_orientation('Top')\n" +
                      "pmx.view.set_parameters(camera)")]
        public void set_parameters(object parameters)
        {
            // Non-finite entries are refused inside the converter. This check adds the count rule,
            // so a list of 9 or 11 values is refused before the camera is touched.
            double[] values = PythonDoubleListConverter.ToFiniteDoubleArray(parameters, "parameters");
            if (values == null || values.Length != 10)
            {
                throw new PythonAPIException(
                    "The argument 'parameters' must contain the 10 values get_parameters returns.");
            }
            // The array goes to the gateway as the converter built it.
            Resolve().SetViewParameters(values);
        }

        [PythonAPI(
            "Turns the camera about the model by the given angles in degrees: azimuth_deg about the vertical axis " +
            "of the view, elevation_deg about its horizontal axis, and roll_deg about the viewing direction. A " +
            "mouse rotation is the same operation, so a picture from a slightly turned standard view is " +
            "set_orientation followed by rotate.",
            Arguments = "azimuth_deg: float, elevation_deg: float = 0, roll_deg: float = 0",
            Returns = "None",
            Example = "pmx.view.set_orientation('Front')\n" +
                      "pmx.view.rotate(30, 20)")]
        public void rotate(object azimuth_deg, object elevation_deg = null, object roll_deg = null)
        {
            // Only azimuth is required. A None elevation or roll becomes 0, so rotate(30) turns
            // about the vertical axis alone.
            double azimuth = PythonValueConverter.ToFiniteDouble(azimuth_deg, "azimuth_deg");
            double elevation = elevation_deg == null ? 0d : PythonValueConverter.ToFiniteDouble(elevation_deg, "elevation_deg");
            double roll = roll_deg == null ? 0d : PythonValueConverter.ToFiniteDouble(roll_deg, "roll_deg");
            Resolve().Rotate(azimuth, elevation, roll);
        }

        [PythonAPI(
            "Moves the camera so that it looks at the given point in model coordinates, keeping the viewing " +
            "direction and the view up. The parallel scale is half the height of the viewport in model units, " +
            "so a smaller one shows a smaller region around the point; one that is not given keeps the current " +
            "zoom.",
            Arguments = "point: list[float], parallel_scale: float = None",
            Returns = "None",
            Example = "pmx.view.look_at([50, 0, 10], 25)")]
        public void look_at(object point, object parallel_scale = null)
        {
            // The plain converter does not refuse NaN or infinity, so the loop below checks each
            // coordinate after the count check.
            double[] target = PythonDoubleListConverter.ToDoubleArray(point, "point");
            if (target == null || target.Length != 3)
            {
                throw new PythonAPIException("The argument 'point' must contain 3 coordinates.");
            }
            foreach (double coordinate in target)
            {
                if (double.IsNaN(coordinate) || double.IsInfinity(coordinate))
                {
                    throw new PythonAPIException("The argument 'point' must contain finite coordinates.");
                }
            }

            // -1 marks 'keep the current zoom'. A given scale must be positive, so it can never be
            // mistaken for this marker.
            double scale = -1d;
            if (parallel_scale != null)
            {
                scale = PythonValueConverter.ToFiniteDouble(parallel_scale, "parallel_scale");
                if (scale <= 0d)
                {
                    throw new PythonAPIException("The argument 'parallel_scale' must be positive.");
                }
            }

            // Reads the live camera so that the view-up vector (indices 6 to 8) and, by default,
            // the parallel scale (index 9) carry over unchanged.
            double[] camera = Resolve().GetViewParameters();
            if (camera == null || camera.Length != 10)
            {
                throw new PythonAPIException("The camera is not available in this context.");
            }

            // Camera: position, focal point and view up, then the parallel scale. The point is moved in
            // with the offset the camera has to its focal point, so the viewing direction is unchanged.
            for (int i = 0; i < 3; i++)
            {
                // Worked example: position (0,0,100), focal point (0,0,0), target (50,0,10). The
                // offset (0,0,100) is kept, so the position becomes (50,0,110) and the focal point
                // becomes (50,0,10). The position must be computed before the focal point is
                // overwritten on the next line.
                camera[i] = target[i] + (camera[i] - camera[i + 3]);
                camera[i + 3] = target[i];
            }
            if (scale > 0d)
            {
                // Only the scale index is replaced; without a scale argument the old zoom stays.
                camera[9] = scale;
            }

            // Position, focal point and scale are written in one call rather than three.
            Resolve().SetViewParameters(camera);
        }

        [PythonAPI(
            "Plots a field component of the current result, the way the toolbar above the viewport does. The " +
            "component that is not given is the first one of the field.",
            Arguments = "field_name: str, component_name: str = None",
            Returns = "None",
            Example = "pmx.view.set_result_field('DISP', 'U3')")]
        public void set_result_field(object field_name, object component_name = null)
        {
            // Both texts may be None at this point. The field is then refused below, while a None
            // component is forwarded as it is.
            string field = PythonValueConverter.ToText(field_name, "field_name", true);
            string component = PythonValueConverter.ToText(component_name, "component_name", true);
            // Catches None and the empty string only; a field name made of spaces reaches the
            // gateway.
            if (string.IsNullOrEmpty(field))
            {
                throw new PythonAPIException("The argument 'field_name' must not be empty.");
            }
            Resolve().SetResultFieldData(field, component);
        }

        [PythonAPI(
            "Plots a given increment of the current result. The IDs are the result step and increment IDs, the " +
            "ones pmx.results.current.steps reports, not model step names.",
            Arguments = "step_id: int, increment_id: int",
            Returns = "None",
            Example = "step = pmx.results.current.steps.last()\n" +
                      "pmx.view.set_result_increment(step.id, step.increments.last().id)")]
        public void set_result_increment(object step_id, object increment_id)
        {
            // Both IDs are converted before the gateway call, so a bad increment_id does not leave
            // the step half set.
            int step = PythonValueConverter.ToInt(step_id, "step_id");
            int increment = PythonValueConverter.ToInt(increment_id, "increment_id");
            Resolve().SetResultIncrement(step, increment);
        }

        [PythonAPI(
            "Returns what is plotted right now as a dict of field_name, component_name, step_id and " +
            "increment_id, the arguments set_result_field and set_result_increment take, with the IDs as " +
            "integers. None when no result field is plotted.",
            Returns = "dict[str, Any] or None",
            Example = "plotted = pmx.view.get_result_field()  # " +
                      "{'field_name': 'DISP', 'component_name': 'U3', 'step_id': 1, 'increment_id': 1}")]
        public Dictionary<string, object> get_result_field()
        {
            string fieldName;
            string componentName;
            int stepId;
            int incrementId;
            // A false return means nothing is plotted, and the out values are then ignored.
            if (!Resolve().GetResultFieldData(out fieldName, out componentName, out stepId, out incrementId))
            {
                return null;
            }
            // The keys are the argument names of set_result_field and set_result_increment, so a
            // stored dict can restore the same plot through those two calls.
            return new Dictionary<string, object>
            {
                { "field_name", fieldName },
                { "component_name", componentName },
                { "step_id", stepId },
                { "increment_id", incrementId }
            };
        }

        [PythonAPI(
            "Fixes the range of the color legend of the plotted field component, so that pictures of different " +
            "increments or models share one color scale. Values outside the range take the end colors. The " +
            "range is kept per field component while the result is open, the way the legend settings keep it. " +
            "Needs an open result in the results view.",
            Arguments = "min_value: float, max_value: float",
            Returns = "None",
            Example = "pmx.view.set_legend_range(0, 250)")]
        public void set_legend_range(object min_value, object max_value)
        {
            double min = PythonValueConverter.ToFiniteDouble(min_value, "min_value");
            double max = PythonValueConverter.ToFiniteDouble(max_value, "max_value");
            // Equal bounds are refused too, so set_legend_range(5, 5) fails and the range always
            // has a positive width.
            if (min >= max)
            {
                throw new PythonAPIException("The argument 'min_value' must be smaller than 'max_value'.");
            }
            Resolve().SetLegendRange(min, max);
        }

        [PythonAPI(
            "Puts the color legend of the plotted field component back to the automatic range. Needs an open " +
            "result in the results view.",
            Returns = "None")]
        public void reset_legend_range()
        {
            // Takes no arguments; whether a result is open is left to the gateway.
            Resolve().ResetLegendRange();
        }

        [PythonAPI(
            "Writes a PNG of the viewport as it looks right now and returns the path. A file name that is not " +
            "given means a new file in the PrePoMax folder of the temporary folder, and a relative one is placed " +
            "in that folder too, as the screenshot tool of the automation server places it; a missing directory " +
            "is created. A transparent background leaves out the background the viewport shows, so the picture " +
            "can be put on a page of any color; the model, the legend and the labels keep their own colors. " +
            "The magnification renders the picture that many times larger than the viewport, from 1 to " +
            "4, for a picture that is going to be printed. Only the model is drawn larger: " +
            "the legend, the scale bar and the triad keep the size they have on screen, so they come out " +
            "smaller in a magnified picture.",
            Arguments = "file_name: str = None, transparent_background: bool = False, magnification: int = 1",
            Returns = "str",
            Example = "path = pmx.view.save_image('C:/temp/model.png', True, 2)")]
        public string save_image(object file_name = null, object transparent_background = null, object magnification = null)
        {
            // None means the gateway picks the file. A name that is empty or made only of spaces
            // is refused rather than treated as None.
            string fileName = PythonValueConverter.ToText(file_name, "file_name", true);
            if (fileName != null && fileName.Trim().Length == 0)
            {
                throw new PythonAPIException("The argument 'file_name' must not be empty.");
            }

            // When the argument is left out, the background stays opaque.
            bool transparent = transparent_background != null && PythonValueConverter.ToBool(transparent_background, "transparent_background");
            // An omitted magnification is 1. For example, 0 or 5 is refused, while 4 is accepted.
            int scale = magnification == null ? 1 : PythonValueConverter.ToInt(magnification, "magnification");
            if (scale < 1 || scale > MaxMagnification)
            {
                throw new PythonAPIException("The argument 'magnification' must be from 1 to " + MaxMagnification + ".");
            }

            // The name is trimmed only here, after the emptiness check. The returned path comes
            // from the gateway, not from the argument.
            return Resolve().SaveImage(fileName == null ? null : fileName.Trim(), transparent, scale);
        }

        [PythonAPI(
            "Pulls the parts of the displayed view apart, the way the exploded view dialog does. The method is " +
            "Disassembly, which moves each part the way it would be taken off, AssemblyCenter, which moves the " +
            "parts away from the center of the assembly, or CenterPoint, which moves them away from the given " +
            "center. The scale factor, from 0 to 1, is the position of the dialog's slider, and the " +
            "magnification - from 1 to 10 for Disassembly, 25 for AssemblyCenter and 1000 for CenterPoint - how " +
            "far the full separation goes. The axes limit the movement to the given coordinate axes: XYZ, X, Y, " +
            "Z, XY, XZ or YZ. A compound part moves as one body. Step by step, off when not given, and the " +
            "contact tolerance, where 0 - the value when not given - means one thousandth of the assembly " +
            "diagonal, are taken only by the Disassembly method, and the center only and always by the " +
            "CenterPoint method; another method refuses them. An exploded view is a display translation only: " +
            "it is not recorded, and meshing always runs without it.",
            Arguments = "scale_factor: float = 0.5, method: str = 'Disassembly', magnification: float = 2, " +
                        "axes: str = 'XYZ', step_by_step: bool = None, tolerance: float = None, " +
                        "center: list[float] = None",
            Returns = "None",
            Example = "pmx.view.current = 'geometry'\n" +
                      "pmx.view.apply_exploded_view(1, 'AssemblyCenter', 5)\n" +
                      "pmx.view.remove_exploded_view()")]
        public void apply_exploded_view(object scale_factor = null, object method = null, object magnification = null,
                                        object axes = null, object step_by_step = null, object tolerance = null,
                                        object center = null)
        {
            // Both texts may be None, which selects the defaults Disassembly and XYZ further down.
            string methodText = PythonValueConverter.ToText(method, "method", true);
            string axesText = PythonValueConverter.ToText(axes, "axes", true);

            // Defaults to 0.5. Both ends are allowed, so 0 and 1 pass while 1.01 fails.
            double scale = scale_factor == null ? 0.5 : PythonValueConverter.ToFiniteDouble(scale_factor, "scale_factor");
            if (scale < 0d || scale > 1d)
            {
                throw new PythonAPIException("The argument 'scale_factor' must be from 0 to 1.");
            }

            // The method is resolved first because the allowed magnification and the optional
            // arguments depend on it.
            ViewExplodedMethodEnum chosenMethod = methodText == null ? ViewExplodedMethodEnum.Disassembly :
                PythonValueConverter.ToEnum<ViewExplodedMethodEnum>(methodText, "method");
            string methodName = chosenMethod.ToString();
            // Looked up by enum value, so every method that can be parsed needs an entry in
            // ExplodedViewMaxMagnifications or the lookup throws.
            double maxMagnification = ExplodedViewMaxMagnifications[chosenMethod];
            // The Python magnification lands in scaleFactor and is forwarded in that position. For
            // example, 30 is refused for AssemblyCenter (limit 25) but accepted for CenterPoint
            // (limit 1000).
            double scaleFactor = magnification == null ? 2d : PythonValueConverter.ToFiniteDouble(magnification, "magnification");
            if (scaleFactor < 1d || scaleFactor > maxMagnification)
            {
                throw new PythonAPIException("The argument 'magnification' must be from 1 to " +
                    maxMagnification.ToString(CultureInfo.InvariantCulture) + " for the " + methodName + " method.");
            }

            string axesName = axesText == null ? ViewExplodedAxesEnum.XYZ.ToString() :
                PythonValueConverter.ToEnum<ViewExplodedAxesEnum>(axesText, "axes").ToString();

            // The test is on the raw arguments, so passing step_by_step=False or tolerance=0 to
            // AssemblyCenter is still refused: only None counts as not given.
            if (chosenMethod != ViewExplodedMethodEnum.Disassembly && (step_by_step != null || tolerance != null))
            {
                throw new PythonAPIException("The arguments 'step_by_step' and 'tolerance' are taken only by the " +
                                             "Disassembly method, not by the " + methodName + " method.");
            }
            if (chosenMethod != ViewExplodedMethodEnum.CenterPoint && center != null)
            {
                throw new PythonAPIException("The argument 'center' is taken only by the CenterPoint method, not by " +
                                             "the " + methodName + " method.");
            }

            // These defaults apply for any method, since the check above already refused explicit
            // values for methods other than Disassembly.
            bool stepByStep = step_by_step != null && PythonValueConverter.ToBool(step_by_step, "step_by_step");
            double tol = tolerance == null ? 0d : PythonValueConverter.ToFiniteDouble(tolerance, "tolerance");
            // A tolerance of 0 is allowed and is forwarded as 0.
            if (tol < 0d)
            {
                throw new PythonAPIException("The argument 'tolerance' must not be negative.");
            }

            double[] explodedCenter = null;
            if (center != null)
            {
                // Non-finite coordinates are refused by the converter; the count is checked here.
                explodedCenter = PythonDoubleListConverter.ToFiniteDoubleArray(center, "center");
                if (explodedCenter == null || explodedCenter.Length != 3)
                {
                    throw new PythonAPIException("The argument 'center' must contain 3 coordinates.");
                }
            }
            else if (chosenMethod == ViewExplodedMethodEnum.CenterPoint)
            {
                // CenterPoint without a center is caught only after all other checks, so other
                // argument errors are reported first.
                throw new PythonAPIException("The CenterPoint method needs the argument 'center'.");
            }

            // explodedCenter is null for every method except CenterPoint.
            Resolve().ApplyExplodedView(methodName, scale, scaleFactor, axesName, stepByStep, tol, explodedCenter);
        }

        [PythonAPI(
            "Puts the parts of the displayed view back where they are, the way the exploded view dialog's " +
            "Disable button does. Nothing happens when no exploded view is applied.",
            Returns = "None")]
        public void remove_exploded_view()
        {
            // Forwarded without checks. Whether an exploded view is applied is left to the
            // gateway.
            Resolve().RemoveExplodedView();
        }

        [PythonAPI(
            "Returns the standard orientation names set_orientation accepts.",
            Returns = "StringList")]
        public StringListAPI get_orientation_names()
        {
            // Built from the same enum that set_orientation parses, so the list cannot drift from
            // the accepted names.
            return new StringListAPI(Enum.GetNames(typeof(ViewOrientationEnum)));
        }

        /// <summary>
        /// The stored spellings are the exact values the gateway receives for current.
        /// </summary>
        private static readonly string[] Views = { "geometry", "femodel", "results" };

        // The highest magnification the exploded view dialog lets the slider reach for each method.
        private static readonly Dictionary<ViewExplodedMethodEnum, double> ExplodedViewMaxMagnifications =
            new Dictionary<ViewExplodedMethodEnum, double>
            {
                { ViewExplodedMethodEnum.Disassembly, 10d },
                { ViewExplodedMethodEnum.AssemblyCenter, 25d },
                { ViewExplodedMethodEnum.CenterPoint, 1000d }
            };

        /// <summary>
        /// Checked on every call instead of in the constructor, so a view object without a gateway
        /// can still be created and printed.
        /// </summary>
        private IPythonViewGateway Resolve()
        {
            if (_gateway == null)
            {
                throw new PythonAPIException("The view is not available in this Python API context.");
            }
            return _gateway;
        }

        /// <summary>
        /// Passes false, the same flag set_orientation uses for its required text.
        /// </summary>
        private static string ToText(object value, string propertyName)
        {
            return PythonValueConverter.ToText(value, propertyName, false);
        }

        /// <summary>
        /// Refuses None, then compares the trimmed value case-insensitively. Each match returns the
        /// entry from allowed, not the caller's text. The error message shows the value as the
        /// caller wrote it, spaces included.
        /// </summary>
        private static string ValidateOneOf(string value, string[] allowed, string argumentName)
        {
            if (value == null)
            {
                throw new PythonAPIException("The argument '" + argumentName + "' must not be None.");
            }
            foreach (string item in allowed)
            {
                if (string.Equals(item, value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }
            throw new PythonAPIException(
                "The value '" + value + "' is not supported for the argument '" + argumentName + "'. " +
                "Possible values are " + string.Join(", ", allowed) + ".");
        }

        public override string ToString()
        {
            // Reads the field directly instead of calling Resolve, so printing a view without a
            // gateway shows 'none' instead of raising.
            return "View(current=" + (_gateway == null ? "none" : _gateway.GetCurrentView()) + ")";
        }
    }

    /// <summary>
    /// Reached through ViewAPI.annotations and holding the same gateway. Each member validates its
    /// arguments and then forwards them, like ViewAPI does.
    /// </summary>
    public class ViewAnnotationsAPI : BaseAPI
    {
        /// <summary>
        /// Same gateway instance as the owning ViewAPI. It may be null, which Resolve reports per
        /// call.
        /// </summary>
        private readonly IPythonViewGateway _gateway;

        internal ViewAnnotationsAPI(IPythonViewGateway gateway)
        {
            _gateway = gateway;
        }

        [PythonAPI(
            "Returns the names of the annotations of the displayed view. In the results view these are the " +
            "annotations of the current result.",
            Returns = "StringList")]
        public StringListAPI get_names()
        {
            // A null list from the gateway becomes an empty StringListAPI, so scripts can always
            // iterate the result.
            string[] names = Resolve().GetAnnotationNames();
            return new StringListAPI(names ?? new string[0]);
        }

        [PythonAPI(
            "Adds a text label with an arrow pointing at a point given in model coordinates. The name must be " +
            "free, compared regardless of case, and without leading or trailing spaces; Min_Annotation, " +
            "Max_Annotation and Measure_Annotation are reserved in any case. Returns the name it was given.",
            Arguments = "name: str, text: str, anchor_point: list[float]",
            Returns = "str",
            Example = "name = pmx.view.annotations.add_text('Load', 'Pressure 2 MPa', [0, 0, 10])")]
        public string add_text(object name, object text, object anchor_point)
        {
            // The name is required text. The text is read with the other flag and refused only
            // when None, so an empty string is a valid label.
            string annotationName = PythonValueConverter.ToText(name, "name", false);
            string annotationText = PythonValueConverter.ToText(text, "text", true);
            // Format rules for the name are applied here, before the anchor point is looked at.
            PythonNameComparer.ValidateFormat(annotationName, "name", null);
            if (annotationText == null)
            {
                throw new PythonAPIException("The argument 'text' must not be None.");
            }

            // The plain converter does not refuse NaN or infinity, so after the count check the
            // loop refuses them one by one.
            double[] point = PythonDoubleListConverter.ToDoubleArray(anchor_point, "anchor_point");
            if (point == null || point.Length != 3)
            {
                throw new PythonAPIException("The argument 'anchor_point' must contain 3 coordinates.");
            }
            foreach (double coordinate in point)
            {
                if (double.IsNaN(coordinate) || double.IsInfinity(coordinate))
                {
                    throw new PythonAPIException("The argument 'anchor_point' must contain finite coordinates.");
                }
            }

            Resolve().AddTextAnnotation(annotationName, annotationText, point);
            // Returns the name exactly as the caller passed it; the gateway's own handling of the
            // name is not read back.
            return annotationName;
        }

        [PythonAPI(
            "Adds the annotation of a node of the displayed mesh, the one a node query places: its ID, its " +
            "coordinates and, in the results view, the plotted value. Returns the name it was given.",
            Arguments = "node_id: int",
            Returns = "str",
            Example = "name = pmx.view.annotations.add_node(15)")]
        public string add_node(object node_id)
        {
            // Unlike add_text, the name is chosen by the gateway and returned from it.
            return Resolve().AddNodeAnnotation(PythonValueConverter.ToInt(node_id, "node_id"));
        }

        [PythonAPI(
            "Adds the annotation of an element of the displayed mesh, the one an element query places. Returns " +
            "the name it was given.",
            Arguments = "element_id: int",
            Returns = "str",
            Example = "name = pmx.view.annotations.add_element(1)")]
        public string add_element(object element_id)
        {
            // Same as add_node: only the ID is converted, and the gateway picks the name it
            // returns.
            return Resolve().AddElementAnnotation(PythonValueConverter.ToInt(element_id, "element_id"));
        }

        [PythonAPI(
            "Removes the named annotations of the displayed view. A single name or a list of names, each " +
            "matched by its exact spelling first and then regardless of case.",
            Arguments = "names: list[str] or str",
            Returns = "None",
            Example = "pmx.view.annotations.remove(['Load', 'R_Annotation-1'])")]
        public void remove(object names)
        {
            // A single string or a list both become an array, so an empty list is refused here
            // rather than reaching the gateway as a call that does nothing.
            string[] annotationNames = PythonStringListConverter.ToStringArrayOrSingle(names, "names");
            if (annotationNames.Length == 0)
            {
                throw new PythonAPIException("The argument 'names' must not be empty.");
            }
            // The whole array goes to the gateway in one call; matching the names is left to the
            // gateway.
            Resolve().RemoveAnnotations(annotationNames);
        }

        [PythonAPI(
            "Shows or hides the labels at the minimum and the maximum of the plotted result, the way the " +
            "post-processing settings do. Needs an open result.",
            Arguments = "show_min: bool, show_max: bool",
            Returns = "None",
            Example = "pmx.view.annotations.show_min_max(False, True)")]
        public void show_min_max(object show_min, object show_max)
        {
            // Both flags are required, and both are converted before the gateway is called.
            bool min = PythonValueConverter.ToBool(show_min, "show_min");
            bool max = PythonValueConverter.ToBool(show_max, "show_max");
            Resolve().ShowMinMaxAnnotations(min, max);
        }

        [PythonAPI(
            "Returns whether the minimum and the maximum labels are shown, as [show_min, show_max]. Keep them " +
            "to put the user setting back after a picture.",
            Returns = "list[bool]",
            Example = "shown = pmx.view.annotations.get_min_max()")]
        public object get_min_max()
        {
            bool[] values = Resolve().GetMinMaxAnnotations();
            // Each bool is boxed into an object array for the list converter. A null array from
            // the gateway is passed on as null rather than replaced.
            return PythonListConverter.ToPythonList(values == null ? (object[])null : Array.ConvertAll(values, value => (object)value));
        }

        /// <summary>
        /// Same null check as ViewAPI.Resolve, with the same message.
        /// </summary>
        private IPythonViewGateway Resolve()
        {
            if (_gateway == null)
            {
                throw new PythonAPIException("The view is not available in this Python API context.");
            }
            return _gateway;
        }

        public override string ToString()
        {
            // Reads the field directly like ViewAPI.ToString, reporting a count of 0 when no
            // gateway was supplied.
            return "ViewAnnotations(count=" + (_gateway == null ? 0 : _gateway.GetAnnotationNames().Length) + ")";
        }
    }
}

/*
 * Connects pmx.view script calls to the Controller and the main form, turning script strings into
 * the application's enums and turning bad input into PythonAPIException messages that name the
 * script call to use instead. Each public method first runs a Require… guard and only then changes
 * anything, so a refused call leaves the view as it was. Every form access goes through
 * ResolveForm, which reads _controller.Form anew on each call. Settings edits read
 * _controller.Settings, change it and assign it back inside InvokeIfRequired. No state is kept
 * besides the controller reference.
 */
using APIs.Python;
using CaeResults;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PrePoMax.Python
{
    // Connects the pmx.view scripting facade to the Controller and the main form.
    internal class ControllerPythonViewGateway : IPythonViewGateway
    {
        /// <summary>
        /// Passed as the animate flag to the standard view, zoom to fit and view parameter calls,
        /// so those run with animation turned off; Rotate takes no such flag.
        /// </summary>
        const Boolean Animate = false;

        /// <summary>
        /// All state is read and written through this controller; the form is not cached but
        /// fetched from it by ResolveForm.
        /// </summary>
        readonly Controller _controller;

        public ControllerPythonViewGateway(Controller controller)
        {
            _controller = controller;
        }

        // Current view
        public String GetCurrentView()
        {
            // Any view other than Geometry or Model is reported as "results".
            return ToViewName(_controller.CurrentView);
        }

        public void SetCurrentView(String view)
        {
            // ToView compares exactly and case-sensitively: "geometry" gives Geometry, but
            // "Geometry" or any unknown string falls through to Results rather than failing.
            _controller.CurrentView = ToView(view);
        }

        public void SetStandardView(String orientation)
        {
            // The orientation string is passed to the form unparsed, so the form decides which
            // names it accepts.
            ResolveForm().SetStandardView(orientation, Animate);
        }

        public void ZoomToFit()
        {
            ResolveForm().SetZoomToFit(Animate);
        }

        // The view parameters: [0:3] eye, [3:6] target, [6:9] up, [9] parallel scale.
        public Double[] GetViewParameters()
        {
            Double[] eyePosition, targetDisplayCoor, upVector;
            Double parallelScale;
            ResolveForm().GetViewParameters(out eyePosition, out targetDisplayCoor, out upVector, out parallelScale);
            // If any of the three vectors is missing, an empty array is returned instead of a
            // partial one, so callers tell the cases apart by length 0 versus 10.
            if (eyePosition == null || targetDisplayCoor == null || upVector == null) return new Double[0];
            Double[] parameters = new Double[10];
            // Only the first three entries of each vector are copied. For example, eye (1,2,3),
            // target (0,0,0), up (0,0,1) and scale 5 give [1,2,3,0,0,0,0,0,1,5].
            Array.Copy(eyePosition, 0, parameters, 0, 3);
            Array.Copy(targetDisplayCoor, 0, parameters, 3, 3);
            Array.Copy(upVector, 0, parameters, 6, 3);
            parameters[9] = parallelScale;
            return parameters;
        }

        public void SetViewParameters(Double[] parameters)
        {
            // Expects the 10-element layout produced by GetViewParameters. A shorter array throws
            // IndexOutOfRangeException before the form is touched, and entries past index 9 are
            // ignored.
            Double[] eyePosition = { parameters[0], parameters[1], parameters[2] };
            Double[] targetDisplayCoor = { parameters[3], parameters[4], parameters[5] };
            Double[] upVector = { parameters[6], parameters[7], parameters[8] };
            // Here the animate flag comes first, unlike the other form calls; the parallel scale
            // is taken from index 9.
            ResolveForm().SetViewParameters(Animate, eyePosition, targetDisplayCoor, upVector, parameters[9]);
        }

        public void Rotate(Double azimuthAngle, Double elevationAngle, Double rollAngle)
        {
            // The angles go straight to the form, with no results or view check.
            ResolveForm().Rotate(azimuthAngle, elevationAngle, rollAngle);
        }

        // The result display mode.
        public String GetResultType()
        {
            // Returns the enum member name of the controller's ViewResultsType, even when no
            // result is open.
            return _controller.ViewResultsType.ToString();
        }

        // The deformation.
        public String GetDeformationType()
        {
            // Reading needs only the form, not an open result; only the setters below call
            // RequireResults.
            return ResolveForm().GetDeformationType().ToString();
        }

        public void SetDeformationType(String deformationType)
        {
            RequireResults();
            // The name is parsed case-insensitively, so any casing of a member name is accepted. A
            // name that is not in the enum makes Enum.Parse throw ArgumentException.
            DeformationScaleFactorTypeEnum type = (DeformationScaleFactorTypeEnum)
                Enum.Parse(typeof(DeformationScaleFactorTypeEnum), deformationType, true);
            ResolveForm().SetDeformationType(type);
        }

        public Double GetDeformationFactor()
        {
            return ResolveForm().GetDeformationFactor();
        }

        public void SetDeformationFactor(Double deformationFactor)
        {
            RequireResults();
            // The factor is narrowed to Single, so it keeps only float precision; for example, 0.1
            // becomes the nearest float value.
            ResolveForm().SetDeformationFactor((Single)deformationFactor);
        }

        public String GetUndeformedModelType()
        {
            return _controller.GetUndeformedModelType().ToString();
        }

        // Drawn behind a color contour/vector/tensor plot, so refused outside those result types.
        public void SetUndeformedModelType(String undeformedModelType)
        {
            RequireResults();
            UndeformedModelTypeEnum type = (UndeformedModelTypeEnum)
                Enum.Parse(typeof(UndeformedModelTypeEnum), undeformedModelType, true);
            ViewResultsTypeEnum resultType = _controller.ViewResultsType;
            // None is always accepted. Any other type is refused while the result type is
            // Undeformed or Deformed: with Deformed shown, any value except None throws, and the
            // form is left unchanged.
            if (type != UndeformedModelTypeEnum.None &&
                (resultType == ViewResultsTypeEnum.Undeformed || resultType == ViewResultsTypeEnum.Deformed))
            {
                throw new PythonAPIException("The undeformed model is drawn only behind a " +
                    "ColorContours, VectorPlot or TensorPlot result_type; the current one is " +
                    resultType.ToString() + ".");
            }
            ResolveForm().SetResultsUndeformedModelType(type);
        }

        // The legend range.
        public void SetLegendRange(Double minValue, Double maxValue)
        {
            // The guard runs on the calling thread before marshalling, so a refusal is thrown
            // straight to the script.
            RequireResultPlot();
            // InvokeIfRequired runs the edit on the form's thread. Assigning the container back to
            // _controller.Settings sends the change through that property's setter.
            ResolveForm().InvokeIfRequired(new Action(() =>
            {
                SettingsContainer settings = _controller.Settings;
                settings.Legend.ColorSpectrum.MinMaxType = vtkControl.vtkColorSpectrumMinMaxType.User;
                // Min and max are passed as given, with no check here that min is below max.
                settings.Legend.ColorSpectrum.SetUserMinMax(minValue, maxValue);
                _controller.Settings = settings;
            }));
        }

        public void ResetLegendRange()
        {
            RequireResultPlot();
            ResolveForm().InvokeIfRequired(new Action(() =>
            {
                SettingsContainer settings = _controller.Settings;
                // Only the MinMaxType switches back to Current; the stored user min/max is left as
                // it was, so a later SetLegendRange overwrites it.
                settings.Legend.ColorSpectrum.MinMaxType = vtkControl.vtkColorSpectrumMinMaxType.Current;
                _controller.Settings = settings;
            }));
        }

        // Annotations.
        public String[] GetAnnotationNames()
        {
            // No view guard here, so the names of whichever annotations the controller lists are
            // returned in any view.
            return _controller.Annotations.GetCurrentAnnotationNames();
        }

        public void AddTextAnnotation(String name, String text, Double[] anchorPoint)
        {
            RequireAnnotationView();
            // The reserved-name check runs before the duplicate check, so a reserved name in any
            // casing is always reported as reserved.
            String reservedName = FindReservedAnnotationName(name);
            if (reservedName != null)
            {
                throw new PythonAPIException("The name '" + name + "' is reserved for the annotation " +
                    reservedName + " of the application.");
            }
            // The duplicate check ignores case. If "Note" exists, adding "note" is refused, and
            // the message shows the existing spelling "Note".
            String existingName = FindAnnotationName(name);
            if (existingName != null)
            {
                throw new PythonAPIException("An annotation named '" + existingName +
                    "' already exists in the displayed view.");
            }
            try
            {
                // A CaeException from the controller, such as one for a name it rejects, is
                // rethrown as a PythonAPIException that carries the controller's message.
                _controller.Annotations.AddTextAnnotation(name, text, anchorPoint);
            }
            catch (CaeGlobals.CaeException caeException)
            {
                throw new PythonAPIException("The argument 'name' is not a valid annotation name: " +
                    caeException.Message);
            }
        }

        public String AddNodeAnnotation(Int32 nodeId)
        {
            CaeMesh.FeMesh mesh = RequireDisplayedMesh();
            // The ID is checked against the mesh of the displayed view, so an ID that exists only
            // in another view's mesh is refused. The returned string is the name the controller
            // assigns.
            if (mesh.Nodes.ContainsKey(nodeId) == false)
            {
                throw new PythonAPIException("The displayed mesh has no node with the ID " +
                    nodeId.ToString() + ".");
            }
            return _controller.Annotations.AddNodeAnnotation(nodeId);
        }

        public String AddElementAnnotation(Int32 elementId)
        {
            CaeMesh.FeMesh mesh = RequireDisplayedMesh();
            if (mesh.Elements.ContainsKey(elementId) == false)
            {
                throw new PythonAPIException("The displayed mesh has no element with the ID " +
                    elementId.ToString() + ".");
            }
            return _controller.Annotations.AddElementAnnotation(elementId);
        }

        public void RemoveAnnotations(String[] names)
        {
            RequireAnnotationView();
            // Every name is validated before any removal, so one bad name in the list removes
            // nothing. Names are stored in their resolved spelling.
            List<String> fullNames = new List<String>();
            foreach (String name in names)
            {
                if (FindReservedAnnotationName(name) != null)
                {
                    throw new PythonAPIException("The annotation '" + name +
                        "' belongs to the application and cannot be removed.");
                }
                String fullName = FindAnnotationName(name);
                if (fullName == null)
                {
                    throw new PythonAPIException("The displayed view has no annotation named '" + name +
                        "'. Its annotations are " + JoinNames(GetAnnotationNames()) + ".");
                }
                // Different casings of one annotation resolve to the same full name and are
                // removed once: ["Note","note"] removes "Note" a single time.
                if (fullNames.Contains(fullName) == false) fullNames.Add(fullName);
            }
            foreach (String fullName in fullNames)
            {
                _controller.Annotations.RemoveCurrentArrowAnnotation(fullName);
            }
        }

        // The min/max locator annotations: [showMin, showMax].
        public Boolean[] GetMinMaxAnnotations()
        {
            // Reads the Post settings directly, so no open result is needed just to query them.
            SettingsContainer settings = _controller.Settings;
            return new Boolean[] { settings.Post.ShowMinValueLocation, settings.Post.ShowMaxValueLocation };
        }

        // Needs an open result.
        public void ShowMinMaxAnnotations(Boolean showMin, Boolean showMax)
        {
            // Needs an open result but not the results view being displayed.
            RequireResults();
            ResolveForm().InvokeIfRequired(new Action(() =>
            {
                SettingsContainer settings = _controller.Settings;
                settings.Post.ShowMinValueLocation = showMin;
                settings.Post.ShowMaxValueLocation = showMax;
                _controller.Settings = settings;
            }));
        }

        // Result selection. A VectorPlot or TensorPlot must match the plotted component.
        public void SetResultType(String resultType)
        {
            RequireResults();
            // Both an open result and the displayed results view are required; other result types
            // then go straight to the form.
            if (_controller.CurrentView != ViewGeometryModelResults.Results)
            {
                throw new PythonAPIException("The argument 'result_type' belongs to the results view, " +
                    "so it must be displayed: pmx.view.current = 'results'.");
            }
            ViewResultsTypeEnum type = (ViewResultsTypeEnum)
                Enum.Parse(typeof(ViewResultsTypeEnum), resultType, true);
            // For the two plot types, the expected type comes from IsTensorPlotComponent of the
            // plotted field data. If the component is a tensor plot component, requesting
            // VectorPlot gives expected TensorPlot and throws.
            if (type == ViewResultsTypeEnum.VectorPlot || type == ViewResultsTypeEnum.TensorPlot)
            {
                FieldData fieldData = _controller.CurrentFieldData;
                ViewResultsTypeEnum expected = _controller.CurrentResult.IsTensorPlotComponent(fieldData)
                    ? ViewResultsTypeEnum.TensorPlot : ViewResultsTypeEnum.VectorPlot;
                if (type != expected)
                {
                    // A null field data is described as "nothing" in the message.
                    String what = fieldData == null ? "nothing" :
                        "the component " + fieldData.Component + " of the field " + fieldData.Name;
                    throw new PythonAPIException("The argument 'result_type' " + type.ToString() + " cannot " +
                        "draw " + what + ", which is drawn as a " + expected.ToString() + ". The plotted " +
                        "component picks VectorPlot or TensorPlot; set the field first with " +
                        "pmx.view.set_result_field.");
                }
            }
            ResolveForm().SetViewResultsType(type);
        }

        // The field and its component, plus the increment they are plotted at. Empty names and
        // 0/0 ids are returned when nothing is plotted.
        public Boolean GetResultFieldData(out String fieldName, out String componentName,
                                          out Int32 stepId, out Int32 incrementId)
        {
            FieldData fieldData = _controller.CurrentFieldData;
            // A null field or a null name/component becomes "" and a null field gives ids 0/0. The
            // return value is true whenever field data exists, even if its name is null.
            fieldName = (fieldData == null || fieldData.Name == null) ? "" : fieldData.Name;
            componentName = (fieldData == null || fieldData.Component == null) ? "" : fieldData.Component;
            stepId = (fieldData == null) ? 0 : fieldData.StepId;
            incrementId = (fieldData == null) ? 0 : fieldData.StepIncrementId;
            return fieldData != null;
        }

        // Both the field output component selection and the field data are set. A null component
        // name picks the first component of the field.
        public void SetResultFieldData(String fieldName, String componentName)
        {
            RequireResults();
            FeResults result = _controller.CurrentResult;
            String[] components = result.GetFieldComponentNames(fieldName);
            // A null or empty component list is taken to mean the field does not exist.
            if (components == null || components.Length == 0)
            {
                throw new PythonAPIException("The current result has no field named '" + fieldName + "'. " +
                    "The fields it has are " + GetFieldNames(result) + ".");
            }
            // A null component name takes the first component. Otherwise the match ignores case
            // and returns the field's own spelling, which is then used for both calls below.
            String resolvedComponentName = (componentName == null) ? components[0] : FindComponent(components, componentName);
            if (resolvedComponentName == null)
            {
                throw new PythonAPIException("The field '" + fieldName + "' has no component named '" +
                    componentName + "'. Its components are " + String.Join(", ", components) + ".");
            }
            FrmMain form = ResolveForm();
            // The component is selected in the form first and the field data is set afterwards,
            // both with the resolved name.
            form.SelectFieldOutputComponent(fieldName, resolvedComponentName);
            form.SetFieldData(fieldName, resolvedComponentName);
        }

        // Picks the step and its increment, validated against the result.
        public void SetResultIncrement(Int32 stepId, Int32 incrementId)
        {
            RequireResults();
            // Maps each step ID to its increment IDs. With {1: [0,1,2]}, step 2 fails and lists
            // "1"; step 1 with increment 3 fails and lists "0, 1, 2".
            Dictionary<Int32, Int32[]> increments = _controller.CurrentResult.GetAllExistingIncrementIds();
            Int32[] incrementIds;
            if (increments.TryGetValue(stepId, out incrementIds) == false)
            {
                throw new PythonAPIException("The current result has no step with the ID " + stepId.ToString() +
                    ". Its step IDs are " + Join(increments.Keys) + ".");
            }
            if (Array.IndexOf(incrementIds, incrementId) < 0)
            {
                throw new PythonAPIException("The step " + stepId.ToString() + " of the current result has no " +
                    "increment with the ID " + incrementId.ToString() + ". Its increment IDs are " +
                    Join(incrementIds) + ".");
            }
            ResolveForm().SelectStepAndIncrement(stepId, incrementId);
        }

        // Saves the viewport as a .png image; a relative or missing file name goes to the temporary directory.
        public String SaveImage(String fileName, Boolean transparentBackground, Int32 magnification)
        {
            String fullFileName;
            String extension;
            String directory;
            try
            {
                // There are three cases: null gives a generated temporary name; a rooted path is
                // used as is; a relative name is placed under the temporary directory, so "a.png"
                // becomes <temp>/PrePoMax/a.png.
                if (fileName == null)
                {
                    fullFileName = GetTemporaryFileName();
                }
                else if (Path.IsPathRooted(fileName))
                {
                    fullFileName = fileName;
                }
                else
                {
                    fullFileName = Path.Combine(GetTemporaryDirectory(), fileName);
                }
                // Validates the path.
                Path.GetFullPath(fullFileName);
                extension = Path.GetExtension(fullFileName);
                directory = Path.GetDirectoryName(fullFileName);
            }
            catch (Exception exception) when (IsPathException(exception))
            {
                throw new PythonAPIException("The argument 'file_name' is not a valid file name: '" +
                    fileName + "'. " + exception.Message);
            }
            // The comparison is lowercased, so ".PNG" passes, while a name with no extension has
            // "" and is refused.
            if (extension.ToLower() != ".png")
            {
                throw new PythonAPIException("The argument 'file_name' must name a .png file, as a " +
                    "viewport image is written as one.");
            }
            // A missing directory is created first, so both generated and user names can point
            // into a folder that does not exist yet.
            if ((directory != null) && (directory.Length > 0) && Directory.Exists(directory) == false)
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (Exception exception) when (IsPathException(exception) || exception is IOException ||
                                                  exception is UnauthorizedAccessException)
                {
                    throw new PythonAPIException("The argument 'file_name' names the directory " + directory +
                        ", which does not exist and could not be created: " + exception.Message);
                }
            }
            // This runs before the screenshot; moving it after the capture would save the viewport
            // without that update.
            _controller.UpdateDeferredScriptView();
            ResolveForm().SaveAutomationScreenshot(fullFileName, transparentBackground, magnification);
            // The full name is returned so the script learns where a generated or relative name
            // was written.
            return fullFileName;
        }

        // The exploded view.
        public Boolean IsExplodedViewActive()
        {
            return _controller.IsExplodedViewActive();
        }

        public void ApplyExplodedView(String method, Double scaleFactor, Double magnification,
                                      String direction, Boolean sequential, Double tolerance,
                                      Double[] center)
        {
            // Only a displayed mesh is required, so this works in any view and without an open
            // result.
            if (_controller.DisplayedMesh == null)
            {
                throw new PythonAPIException("The displayed view has no parts to pull apart.");
            }
            ExplodedViewParameters parameters = new ExplodedViewParameters();
            // Method and direction are parsed case-insensitively; an unknown name makes Enum.Parse
            // throw ArgumentException before anything is applied.
            parameters.Method = (ExplodedViewMethodEnum)Enum.Parse(typeof(ExplodedViewMethodEnum), method, true);
            parameters.Direction = (ExplodedViewDirectionEnum)Enum.Parse(typeof(ExplodedViewDirectionEnum),
                                                                         direction, true);
            parameters.ScaleFactor = scaleFactor;
            parameters.Magnification = magnification;
            parameters.Sequential = sequential;
            parameters.Tolerance = tolerance;
            // A null center leaves the Center that the ExplodedViewParameters constructor set.
            if (center != null) parameters.Center = center;
            ResolveForm().InvokeIfRequired(new Action(() =>
            {
                // Applied on the form's thread with a null second argument and true as the third,
                // the same true that RemoveExplodedView passes first.
                _controller.ApplyExplodedView(parameters, null, true);
            }));
        }

        public void RemoveExplodedView()
        {
            ResolveForm().InvokeIfRequired(new Action(() =>
            {
                _controller.RemoveExplodedView(true, null);
            }));
        }

        // Helpers .......................................................................................
        FrmMain ResolveForm()
        {
            // A null form, for example when there is no main window, turns every form-based call
            // into a PythonAPIException.
            FrmMain form = _controller.Form;
            if (form == null)
            {
                throw new PythonAPIException("The view is not available in this context.");
            }
            return form;
        }

        void RequireResults()
        {
            // Every setter that changes result display calls this first, so it fails before any
            // change is made.
            if (_controller.CurrentResult == null)
            {
                throw new PythonAPIException("There is no open result, so there is nothing to plot. Open one " +
                    "with pmx.jobs.open_results(name) or pmx.results.current = name.");
            }
        }

        // The legend range belongs to the plotted field, so it needs the results view to be shown.
        void RequireResultPlot()
        {
            RequireResults();
            // Beyond an open result, the results view must be shown and a field must be plotted;
            // lacking either throws the same message.
            if (_controller.CurrentView != ViewGeometryModelResults.Results ||
                _controller.CurrentFieldData == null)
            {
                throw new PythonAPIException("The legend range belongs to the plotted field, so the results " +
                    "view must be displayed: pmx.view.current = 'results'.");
            }
        }

        void RequireAnnotationView()
        {
            // In the geometry and model views no result is needed; only the results view demands
            // one.
            if (_controller.CurrentView == ViewGeometryModelResults.Results) RequireResults();
        }

        CaeMesh.FeMesh RequireDisplayedMesh()
        {
            RequireAnnotationView();
            // Even after the view guard passes, the displayed view may have no mesh.
            CaeMesh.FeMesh mesh = _controller.DisplayedMesh;
            if (mesh == null)
            {
                throw new PythonAPIException("The displayed view has no mesh to annotate.");
            }
            return mesh;
        }

        // The annotation name as it is spelled exactly, else one that matches whatever its case.
        String FindAnnotationName(String name)
        {
            // The exact pass runs first, so with ["Note","note"] the name "note" returns "note".
            // "NOTE" has no exact match and returns the first case-insensitive match in list
            // order, "Note".
            String[] annotationNames = _controller.Annotations.GetCurrentAnnotationNames();
            foreach (String annotationName in annotationNames)
            {
                if (annotationName == name) return annotationName;
            }
            foreach (String annotationName in annotationNames)
            {
                if (String.Equals(annotationName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return annotationName;
                }
            }
            return null;
        }

        // The measurement and min/max annotation names the application keeps for itself.
        static String FindReservedAnnotationName(String name)
        {
            // These three container names are compared ignoring case, and the stored spelling is
            // returned for the message.
            String[] reservedNames = { AnnotationContainer.MeasureAnnotationName,
                                       AnnotationContainer.MinAnnotationName,
                                       AnnotationContainer.MaxAnnotationName };
            foreach (String reservedName in reservedNames)
            {
                if (String.Equals(reservedName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return reservedName;
                }
            }
            return null;
        }

        static String JoinNames(String[] names)
        {
            // Null or empty lists are shown as "none" in messages.
            return (names == null || names.Length == 0) ? "none" : String.Join(", ", names);
        }

        // The component name matched whatever the case the script uses.
        static String FindComponent(String[] components, String componentName)
        {
            // Returns the first component in list order whose name equals componentName when case
            // is ignored, or null when none does.
            foreach (String component in components)
            {
                if (String.Equals(component, componentName, StringComparison.OrdinalIgnoreCase))
                {
                    return component;
                }
            }
            return null;
        }

        static String Join(IEnumerable<Int32> ids)
        {
            List<String> idStrings = new List<String>();
            foreach (Int32 id in ids)
            {
                // The invariant culture keeps the ID text free of culture-specific formatting.
                idStrings.Add(id.ToString(CultureInfo.InvariantCulture));
            }
            return String.Join(", ", idStrings.ToArray());
        }

        static String GetFieldNames(FeResults result)
        {
            String[] fieldNames = result.GetAllFieldNames();
            // Null or empty field lists are shown as "none".
            return (fieldNames == null || fieldNames.Length == 0) ? "none" : String.Join(", ", fieldNames);
        }

        static String GetTemporaryFileName()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call yields a new name
            // such as viewport_<32 hex digits>.png.
            return Path.Combine(GetTemporaryDirectory(), "viewport_" + Guid.NewGuid().ToString("N") + ".png");
        }

        static String GetTemporaryDirectory()
        {
            // Generated and relative image names share this PrePoMax folder under the user's
            // temporary path.
            return Path.Combine(Path.GetTempPath(), "PrePoMax");
        }

        static Boolean IsPathException(Exception exception)
        {
            // These are the exception types that Path and Directory methods throw for a malformed,
            // unsupported, too long or forbidden path.
            return exception is ArgumentException || exception is NotSupportedException ||
                   exception is PathTooLongException || exception is System.Security.SecurityException;
        }

        // ViewGeometryModelResults
        public static String ToViewName(ViewGeometryModelResults view)
        {
            if (view == ViewGeometryModelResults.Geometry) return "geometry";
            if (view == ViewGeometryModelResults.Model) return "femodel";
            return "results";
        }

        internal static ViewGeometryModelResults ToView(String view)
        {
            if (view == "geometry") return ViewGeometryModelResults.Geometry;
            if (view == "femodel") return ViewGeometryModelResults.Model;
            return ViewGeometryModelResults.Results;
        }
    }
}

/*
 * Exposes the Controller's results commands to Python scripts through the IPythonCommandGateway
 * interface. Most methods forward their arguments unchanged to one matching Controller command.
 * ExportResultHistoryOutput first packs its arguments into a properties object, and
 * GetIsModelTwoDimensional reads the model directly instead of calling a command. The only state
 * is the Controller passed to the constructor, so every call acts on whatever model and results
 * that controller holds at the moment. No argument is checked here; nulls, empty arrays and
 * unknown names reach the Controller as they are.
 */
using APIs.Python;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;
using System.Drawing;

namespace PrePoMax.Python
{
    /// <summary>
    /// Internal adapter, so scripts see only the interface and not the Controller type itself.
    /// </summary>
    internal class ControllerPythonCommandGateway : IPythonCommandGateway
    {
        /// <summary>
        /// Set once in the constructor and never replaced; every gateway method goes through it.
        /// </summary>
        private readonly Controller _controller;

        /// <summary>
        /// The controller is stored as given without a null check, so a null here surfaces only on
        /// the first gateway call.
        /// </summary>
        public ControllerPythonCommandGateway(Controller controller)
        {
            _controller = controller;
        }

        // Results
        public void SetCurrentResults(string resultName)
        {
            // The result is chosen by name alone; the Controller command decides what happens when
            // no result has that name.
            _controller.SetCurrentResultsCommand(resultName);
        }
        public void RemoveCurrentResults()
        {
            _controller.RemoveCurrentResultsCommand();
        }
        public void ClearResults()
        {
            _controller.ClearResultsCommand();
        }

        // Rename
        public void RenameResultItem(NamedClass item, string newName)
        {
            // Passing ViewGeometryModelResults.Results makes the rename target the results view
            // rather than geometry or model items; the third argument is always null from this
            // path.
            _controller.RenameCommand(item, newName, null, ViewGeometryModelResults.Results);
        }

        // Part
        public void HideResultParts(string[] names)
        {
            _controller.HideResultPartsCommand(names);
        }
        public void ShowResultParts(string[] names)
        {
            _controller.ShowResultPartsCommand(names);
        }
        public void SetResultPartColor(string[] names, Color color)
        {
            // The same color is applied to every named part in one command call.
            _controller.SetColorForResultPartsCommand(names, color);
        }
        public void ResetResultPartColor(string[] names)
        {
            _controller.ResetColorForResultPartsCommand(names);
        }
        public void SetResultPartTransparency(string[] names, byte alpha)
        {
            // Alpha is a byte, so values are limited to 0 through 255 by the type before the
            // Controller sees them.
            _controller.SetTransparencyForResultPartsCommand(names, alpha);
        }
        public void SetResultPartRepresentation(string[] names, bool resultRepresentation)
        {
            // The flag is forwarded as is, so one call can switch the named parts either on or
            // off.
            _controller.SetResultRepresentationForResultPartsCommand(names, resultRepresentation);
        }
        public void ReplaceResultPartProperties(string oldName, PartProperties properties)
        {
            // The old name identifies the part to replace, because the new properties may carry a
            // different name.
            _controller.ReplaceResultPartPropertiesCommand(oldName, properties);
        }
        public void MergeResultParts(string[] names)
        {
            _controller.MergeResultPartsCommand(names);
        }
        public void RemoveResultParts(string[] names)
        {
            _controller.RemoveResultPartsCommand(names);
        }

        // Reference point
        public void AddResultReferencePoint(FeReferencePoint point)
        {
            _controller.AddResultReferencePointCommand(point);
        }
        public void ReplaceResultReferencePoint(string oldName, FeReferencePoint point)
        {
            // As with parts, the old name locates the point and the new object replaces it,
            // including a possible rename.
            _controller.ReplaceResultReferencePointCommand(oldName, point);
        }
        public void HideResultReferencePoints(string[] names)
        {
            _controller.HideResultReferencePointsCommand(names);
        }
        public void ShowResultReferencePoints(string[] names)
        {
            _controller.ShowResultReferencePointsCommand(names);
        }
        public void DuplicateResultReferencePoints(string[] names)
        {
            _controller.DuplicateResultReferencePointsCommand(names);
        }
        public void RemoveResultReferencePoints(string[] names)
        {
            _controller.RemoveResultReferencePointsCommand(names);
        }

        // Coordinate system
        public bool GetIsModelTwoDimensional()
        {
            // Returns false rather than throwing when no model is loaded; for example, with Model
            // null a script checking two-dimensionality simply gets false.
            return _controller.Model != null ? _controller.Model.Properties.ModelSpace.IsTwoD() : false;
        }
        public void AddResultCoordinateSystem(CoordinateSystem coordinateSystem)
        {
            _controller.AddResultCoordinateSystemCommand(coordinateSystem);
        }
        public void ReplaceResultCoordinateSystem(string oldName, CoordinateSystem coordinateSystem)
        {
            _controller.ReplaceResultCoordinateSystemCommand(oldName, coordinateSystem);
        }
        public void HideResultCoordinateSystems(string[] names)
        {
            _controller.HideResultCoordinateSystemsCommand(names);
        }
        public void ShowResultCoordinateSystems(string[] names)
        {
            _controller.ShowResultCoordinateSystemsCommand(names);
        }
        public void DuplicateResultCoordinateSystems(string[] names)
        {
            _controller.DuplicateResultCoordinateSystemsCommand(names);
        }
        public void RemoveResultCoordinateSystems(string[] names)
        {
            _controller.RemoveResultCoordinateSystemsCommand(names);
        }

        // Field output
        public void DuplicateResultFieldOutputs(string[] names)
        {
            _controller.DuplicateResultFieldOutputsCommand(names);
        }
        public void AddResultFieldOutput(ResultFieldOutput resultFieldOutput)
        {
            _controller.AddResultFieldOutputCommand(resultFieldOutput);
        }
        public void ReplaceResultFieldOutput(string oldResultFieldOutputName, ResultFieldOutput resultFieldOutput)
        {
            _controller.ReplaceResultFieldOutputCommand(oldResultFieldOutputName, resultFieldOutput);
        }
        public void ExportResultFieldOutput(string fileName, string resultName, FieldData fieldData)
        {
            // The field data is passed through untouched, so it selects which field is written for
            // the named result.
            _controller.ExportResultFieldOutputCommand(fileName, resultName, fieldData);
        }
        public void RemoveResultFieldOutputs(string[] resultFieldOutputNames)
        {
            _controller.RemoveResultFieldOutputsCommand(resultFieldOutputNames);
        }
        public void RemoveResultFieldOutputComponents(string fieldOutputName, string[] componentNames)
        {
            _controller.RemoveResultFieldOutputComponentsCommand(fieldOutputName, componentNames);
        }

        // History output
        public void AddResultHistoryOutput(ResultHistoryOutput resultHistoryOutput)
        {
            _controller.AddResultHistoryOutputCommand(resultHistoryOutput);
        }
        public void ReplaceResultHistoryOutput(string oldResultHistoryOutputName, ResultHistoryOutput resultHistoryOutput)
        {
            _controller.ReplaceResultHistoryOutputCommand(oldResultHistoryOutputName, resultHistoryOutput);
        }
        public void DuplicateResultHistoryOutputs(string[] resultHistoryOutputNames)
        {
            _controller.DuplicateResultHistoryOutputsCommand(resultHistoryOutputNames);
        }
        public void ExportResultHistoryOutput(string fileName, string[] resultHistoryOutputNames, string delimiter)
        {
            // Only file name, output names and delimiter are set here; any other property of the
            // export object keeps its default.
            ExportHistoryResultSetFileProperties prop = new ExportHistoryResultSetFileProperties();
            prop.FileName = fileName;
            prop.HistoryOutputNames = resultHistoryOutputNames;
            prop.Delimiter = delimiter;
            // The Controller receives one object instead of three arguments, which is why this
            // method cannot forward directly like the others.
            _controller.ExportResultHistoryOutputCommand(prop);
        }
        public void RemoveResultHistoryOutputs(string[] resultHistoryOutputNames)
        {
            _controller.RemoveResultHistoryOutputsCommand(resultHistoryOutputNames);
        }
        public void RemoveResultHistoryFields(string historyOutputName, string[] fieldNames)
        {
            _controller.RemoveResultHistoryFieldsCommand(historyOutputName, fieldNames);
        }
        public void RemoveResultHistoryComponents(string historyOutputName, string fieldName, string[] componentNames)
        {
            // Component removal reuses the RemoveResultHistoryFieldsCommand name through its
            // three-argument overload, with the extra field name narrowing removal to components
            // of that field.
            _controller.RemoveResultHistoryFieldsCommand(historyOutputName, fieldName, componentNames);

        }

        // Result integration
        public IntegrationScaleType GetDefaultResultIntegrationCrossSection()
        {
            // Read-only query with no command side effect; the value comes straight from the
            // Controller.
            return _controller.GetDefaultResultIntegrationCrossSection();
        }
    }
}

/*
 * Implements the operations on computed results: hiding, coloring and merging result parts;
 * adding, moving and duplicating reference points, coordinate systems and derived field or history
 * outputs; exporting; and building the data the viewport draws. Each public method ending in
 * Command wraps its arguments in a command object and passes it to _commands.AddAndExecute, so the
 * step enters the command history. The matching methods without that suffix change the current
 * FeResults, which they get through GetCurrentResultOrThrow. Most of them then call
 * UpdateAfterResultsChanged to rebuild the tree and redraw. They share _results,
 * _currentFieldData, _partNamesWithoutResultRepresentation and _model with the rest of the
 * controller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using CaeGlobals;
using CaeMesh;
using CaeModel;
using CaeResults;
using PrePoMax.Commands;

namespace PrePoMax
{
    public partial class Controller
    {
        #region Results commands  ##################################################################################################

        /// <summary>
        /// Like every method in this region, this only builds a command from its arguments and
        /// hands it to the command history; it changes nothing by itself.
        /// </summary>
        public void SetCurrentResultsCommand(string resultName)
        {
            _commands.AddAndExecute(new CSetCurrentResults(resultName));
        }
        public void RemoveCurrentResultsCommand()
        {
            _commands.AddAndExecute(new CRemoveCurrentResults());
        }
        public void ClearResultsCommand()
        {
            _commands.AddAndExecute(new CClearResults());
        }
        public void RenameCommand(NamedClass item, string newName, string stepName, ViewGeometryModelResults view)
        {
            // The check runs before any command is built, so a rename asked for in another view
            // throws and leaves the history unchanged.
            if (view != ViewGeometryModelResults.Results)
                throw new NotSupportedException("Only the items of the results can be renamed here.");
            _commands.AddAndExecute(new CRenameResultItem(item, newName));
        }
        // Parts
        public void HideResultPartsCommand(string[] partNames)
        {
            _commands.AddAndExecute(new CHideResultParts(partNames));
        }
        public void ShowResultPartsCommand(string[] partNames)
        {
            _commands.AddAndExecute(new CShowResultParts(partNames));
        }
        public void SetColorForResultPartsCommand(string[] partNames, Color color)
        {
            _commands.AddAndExecute(new CSetColorForResultParts(partNames, color));
        }
        public void ResetColorForResultPartsCommand(string[] partNames)
        {
            _commands.AddAndExecute(new CResetColorForResultParts(partNames));
        }
        public void SetTransparencyForResultPartsCommand(string[] partNames, byte alpha)
        {
            _commands.AddAndExecute(new CSetTransparencyForResultParts(partNames, alpha));
        }
        public void SetResultRepresentationForResultPartsCommand(string[] partNames, bool resultRepresentation)
        {
            _commands.AddAndExecute(new CSetResultRepresentationForResultParts(partNames, resultRepresentation));
        }
        public void ReplaceResultPartPropertiesCommand(string oldPartName, PartProperties properties)
        {
            _commands.AddAndExecute(new CReplaceResultPartProperties(oldPartName, properties));
        }
        public void MergeResultPartsCommand(string[] partNames)
        {
            _commands.AddAndExecute(new CMergeResultParts(partNames));
        }
        public void RemoveResultPartsCommand(string[] partNames)
        {
            _commands.AddAndExecute(new CRemoveResultParts(partNames));
        }
        // Reference points
        public void AddResultReferencePointCommand(FeReferencePoint referencePoint)
        {
            _commands.AddAndExecute(new CAddResultReferencePoint(referencePoint));
        }
        public void ReplaceResultReferencePointCommand(string oldReferencePointName, FeReferencePoint referencePoint)
        {
            _commands.AddAndExecute(new CReplaceResultReferencePoint(oldReferencePointName, referencePoint));
        }
        public void HideResultReferencePointsCommand(string[] referencePointNames)
        {
            _commands.AddAndExecute(new CHideResultReferencePoints(referencePointNames));
        }
        public void ShowResultReferencePointsCommand(string[] referencePointNames)
        {
            _commands.AddAndExecute(new CShowResultReferencePoints(referencePointNames));
        }
        public void DuplicateResultReferencePointsCommand(string[] referencePointNames)
        {
            _commands.AddAndExecute(new CDuplicateResultReferencePoints(referencePointNames));
        }
        public void RemoveResultReferencePointsCommand(string[] referencePointNames)
        {
            _commands.AddAndExecute(new CRemoveResultReferencePoints(referencePointNames));
        }
        // Coordinate systems
        public void AddResultCoordinateSystemCommand(CoordinateSystem coordinateSystem)
        {
            _commands.AddAndExecute(new CAddResultCoordinateSystem(coordinateSystem));
        }
        public void ReplaceResultCoordinateSystemCommand(string oldCoordinateSystemName, CoordinateSystem coordinateSystem)
        {
            _commands.AddAndExecute(new CReplaceResultCoordinateSystem(oldCoordinateSystemName, coordinateSystem));
        }
        public void HideResultCoordinateSystemsCommand(string[] coordinateSystemNames)
        {
            _commands.AddAndExecute(new CHideResultCoordinateSystems(coordinateSystemNames));
        }
        public void ShowResultCoordinateSystemsCommand(string[] coordinateSystemNames)
        {
            _commands.AddAndExecute(new CShowResultCoordinateSystems(coordinateSystemNames));
        }
        public void DuplicateResultCoordinateSystemsCommand(string[] coordinateSystemNames)
        {
            _commands.AddAndExecute(new CDuplicateResultCoordinateSystems(coordinateSystemNames));
        }
        public void RemoveResultCoordinateSystemsCommand(string[] coordinateSystemNames)
        {
            _commands.AddAndExecute(new CRemoveResultCoordinateSystems(coordinateSystemNames));
        }
        // Field outputs
        public void AddResultFieldOutputCommand(ResultFieldOutput resultFieldOutput)
        {
            _commands.AddAndExecute(new CAddResultFieldOutput(resultFieldOutput));
        }
        public void ReplaceResultFieldOutputCommand(string oldResultFieldOutputName, ResultFieldOutput resultFieldOutput)
        {
            _commands.AddAndExecute(new CReplaceResultFieldOutput(oldResultFieldOutputName, resultFieldOutput));
        }
        public void DuplicateResultFieldOutputsCommand(string[] resultFieldOutputNames)
        {
            _commands.AddAndExecute(new CDuplicateResultFieldOutputs(resultFieldOutputNames));
        }
        public void ExportResultFieldOutputCommand(string fileName, string resultName, FieldData fieldData)
        {
            _commands.AddAndExecute(new CExportResultFieldOutput(fileName, resultName, fieldData));
        }
        public void RemoveResultFieldOutputsCommand(string[] resultFieldOutputNames)
        {
            _commands.AddAndExecute(new CRemoveResultFieldOutputs(resultFieldOutputNames));
        }
        public void RemoveResultFieldOutputComponentsCommand(string fieldOutputName, string[] componentNames)
        {
            _commands.AddAndExecute(new CRemoveResultFieldOutputComponents(fieldOutputName, componentNames));
        }
        // History outputs
        public void AddResultHistoryOutputCommand(ResultHistoryOutput resultHistoryOutput)
        {
            _commands.AddAndExecute(new CAddResultHistoryOutput(resultHistoryOutput));
        }
        public void ReplaceResultHistoryOutputCommand(string oldResultHistoryOutputName, ResultHistoryOutput resultHistoryOutput)
        {
            _commands.AddAndExecute(new CReplaceResultHistoryOutput(oldResultHistoryOutputName, resultHistoryOutput));
        }
        public void DuplicateResultHistoryOutputsCommand(string[] resultHistoryOutputNames)
        {
            _commands.AddAndExecute(new CDuplicateResultHistoryOutputs(resultHistoryOutputNames));
        }
        public void ExportResultHistoryOutputCommand(ExportHistoryResultSetFileProperties properties)
        {
            _commands.AddAndExecute(new CExportResultHistoryOutput(properties));
        }
        public void RemoveResultHistoryOutputsCommand(string[] resultHistoryOutputNames)
        {
            _commands.AddAndExecute(new CRemoveResultHistoryOutputs(resultHistoryOutputNames));
        }
        public void RemoveResultHistoryFieldsCommand(string historyOutputName, string[] fieldNames)
        {
            _commands.AddAndExecute(new CRemoveResultHistoryFields(historyOutputName, fieldNames));
        }
        /// <summary>
        /// This overload takes one field name plus component names and records a component removal,
        /// not a field removal.
        /// </summary>
        public void RemoveResultHistoryFieldsCommand(string historyOutputName, string fieldName, string[] componentNames)
        {
            _commands.AddAndExecute(new CRemoveResultHistoryComponents(historyOutputName, fieldName, componentNames));
        }

        #endregion  ################################################################################################################

        #region Results  ###########################################################################################################

        public void SetCurrentResults(string resultName)
        {
            // The chosen field belongs to the previous result, so it is dropped;
            // GetResultActorData then falls back to the last increment of the new result.
            _results.SetCurrentResult(resultName);
            _currentFieldData = null;
            UpdateAfterResultsChanged();
        }
        public void RemoveCurrentResults()
        {
            string name = _results.GetCurrentResultName();
            // With no current result the name is null and nothing is removed, but the field choice
            // is still cleared and the views are still refreshed.
            if (name != null) _results.Remove(name);
            _currentFieldData = null;
            UpdateAfterResultsChanged();
        }
        public void ClearResults()
        {
            _results.Clear();
            _currentFieldData = null;
            UpdateAfterResultsChanged();
        }
        public void RenameResultItem(NamedClass item, string newName)
        {
            // Throws before the name is read when no result is current, so the item keeps its
            // name.
            FeResults results = GetCurrentResultOrThrow();
            string oldName = item.Name;
            //
            if (item is BasePart part) RenameItem(results.Mesh.Parts, oldName, newName, part);
            else if (item is FeReferencePoint referencePoint)
                RenameItem(results.Mesh.ReferencePoints, oldName, newName, referencePoint);
            else if (item is CoordinateSystem coordinateSystem)
                RenameItem(results.Mesh.CoordinateSystems, oldName, newName, coordinateSystem);
            else if (item is ResultFieldOutput resultFieldOutput)
            {
                // The object carries the new name before ReplaceResultFieldOutput receives the old
                // one, which it needs to find the entry being replaced.
                resultFieldOutput.Name = newName;
                results.ReplaceResultFieldOutput(oldName, resultFieldOutput);
            }
            else if (item is ResultHistoryOutput resultHistoryOutput)
            {
                // Same order as for field outputs: the new name is set first, then the entry under
                // the old name is replaced.
                resultHistoryOutput.Name = newName;
                results.ReplaceResultHistoryOutput(oldName, resultHistoryOutput);
            }
            else throw new NotSupportedException("The item " + oldName + " cannot be renamed.");
            //
            UpdateAfterResultsChanged();
        }
        /// <summary>
        /// Renames a mesh item and moves its key in the ordered dictionary from oldName to newName,
        /// passing the item itself as the value.
        /// </summary>
        private static void RenameItem<T>(OrderedDictionary<string, T> dictionary, string oldName, string newName, T item)
            where T : NamedClass
        {
            item.Name = newName;
            dictionary.Replace(oldName, newName, item);
        }
        // Parts
        public void HideResultParts(string[] partNames)
        {
            // GetResultParts turns every name into a part before this loop starts, so the parts
            // are all looked up before any of them is changed.
            foreach (BasePart part in GetResultParts(partNames)) part.Visible = false;
            UpdateAfterResultsChanged();
        }
        public void ShowResultParts(string[] partNames)
        {
            foreach (BasePart part in GetResultParts(partNames)) part.Visible = true;
            UpdateAfterResultsChanged();
        }
        public void SetColorForResultParts(string[] partNames, Color color)
        {
            foreach (BasePart part in GetResultParts(partNames)) part.Color = color;
            UpdateAfterResultsChanged();
        }
        public void ResetColorForResultParts(string[] partNames)
        {
            // The default color of a result part is the color of the model part it was computed on
            BasePart modelPart;
            foreach (BasePart part in GetResultParts(partNames))
            {
                // A part with the same name in the model mesh gives back its color, transparency
                // included.
                if (_model.Mesh != null && _model.Mesh.Parts.TryGetValue(part.Name, out modelPart))
                    part.Color = modelPart.Color;
                else part.Color = Color.FromArgb(255, part.Color);
            }
            UpdateAfterResultsChanged();
        }
        public void SetTransparencyForResultParts(string[] partNames, byte alpha)
        {
            // Only alpha changes; for example alpha 128 on opaque (255, 0, 0) gives (128, 255, 0,
            // 0). ResetColorForResultParts later undoes this.
            foreach (BasePart part in GetResultParts(partNames)) part.Color = Color.FromArgb(alpha, part.Color);
            UpdateAfterResultsChanged();
        }
        public void SetResultRepresentationForResultParts(string[] partNames, bool resultRepresentation)
        {
            // A part without the result representation is drawn in its own color, not in the colors of the field
            foreach (BasePart part in GetResultParts(partNames))
            {
                // The collection stores names, not parts, so it is checked by name in
                // HasResultRepresentation; turning the representation on removes the name, off
                // adds it.
                if (resultRepresentation) _partNamesWithoutResultRepresentation.Remove(part.Name);
                else _partNamesWithoutResultRepresentation.Add(part.Name);
            }
            UpdateAfterResultsChanged();
        }
        public bool HasResultRepresentation(string partName)
        {
            // Any name that was never switched off, including one of no existing part, counts as
            // having the result representation.
            return !_partNamesWithoutResultRepresentation.Contains(partName);
        }
        public void ReplaceResultPartProperties(string oldPartName, PartProperties properties)
        {
            FeResults results = GetCurrentResultOrThrow();
            // The part is found by its old name because SetProperties may give it a new one.
            BasePart part = results.Mesh.Parts[oldPartName];
            part.SetProperties(properties);
            // The dictionary key is moved only when SetProperties changed the name; otherwise the
            // entry stays where it is.
            if (part.Name != oldPartName) results.Mesh.Parts.Replace(oldPartName, part.Name, part);
            UpdateAfterResultsChanged();
        }
        public void MergeResultParts(string[] partNames)
        {
            GetCurrentResultOrThrow().Mesh.MergeParts(partNames);
            UpdateAfterResultsChanged();
        }
        public void RemoveResultParts(string[] partNames)
        {
            // The second result of RemoveParts is discarded; only the removal itself is used here.
            GetCurrentResultOrThrow().Mesh.RemoveParts(partNames, out _);
            UpdateAfterResultsChanged();
        }
        private BasePart[] GetResultParts(string[] partNames)
        {
            FeResults results = GetCurrentResultOrThrow();
            // Builds an array at once, so the lookups happen in GetResultParts and not later
            // inside the callers' loops.
            return partNames.Select(name => results.Mesh.Parts[name]).ToArray();
        }
        // Reference points
        public void AddResultReferencePoint(FeReferencePoint referencePoint)
        {
            // Coordinates are taken from the result mesh before the point is added, so the stored
            // point already sits on the result nodes.
            UpdateResultReferencePoint(GetCurrentResultOrThrow(), referencePoint);
            GetCurrentResultOrThrow().Mesh.ReferencePoints.Add(referencePoint.Name, referencePoint);
            // Called after the point is in the dictionary, so the mesh updates the point it now
            // holds.
            GetCurrentResultOrThrow().Mesh.UpdateReferencePoint(referencePoint);
            UpdateAfterResultsChanged();
        }
        public void ReplaceResultReferencePoint(string oldReferencePointName, FeReferencePoint referencePoint)
        {
            // As in AddResultReferencePoint, the coordinates are computed first, then the entry
            // under the old name is replaced, then the mesh updates the point.
            UpdateResultReferencePoint(GetCurrentResultOrThrow(), referencePoint);
            GetCurrentResultOrThrow().Mesh.ReferencePoints.Replace(oldReferencePointName, referencePoint.Name, referencePoint);
            GetCurrentResultOrThrow().Mesh.UpdateReferencePoint(referencePoint);
            UpdateAfterResultsChanged();
        }
        // A reference point made from nodes, a node set or a surface takes its coordinates from the nodes of the result mesh
        private static void UpdateResultReferencePoint(FeResults results, FeReferencePoint referencePoint)
        {
            double[] coor;
            FeReferencePointCreatedFrom createdFrom = referencePoint.CreatedFrom;
            // Points made from node ids take their location from those nodes of the result, with
            // the extra arguments passed as null and zeros.
            if (FeResults.IsMadeFromNodes(referencePoint))
                coor = results.GetPointFromNodes(referencePoint.CreationIds, null, 0, 0);
            else if (createdFrom == FeReferencePointCreatedFrom.CenterOfGravity ||
                     createdFrom == FeReferencePointCreatedFrom.BoundingBoxCenter)
            {
                // A surface region is resolved to the node set of that surface; any other region
                // name is used directly as a node set name.
                string nodeSetName = referencePoint.RegionType == RegionTypeEnum.SurfaceName ?
                                     results.Mesh.Surfaces[referencePoint.RegionName].NodeSetName : referencePoint.RegionName;
                // The boolean picks the bounding-box center instead of the center of gravity of
                // the node set labels.
                coor = results.GetCenterOfNodes(results.Mesh.NodeSets[nodeSetName].Labels,
                                                createdFrom == FeReferencePointCreatedFrom.BoundingBoxCenter);
            }
            else return;
            //
            referencePoint.X.SetEquationFromValue(coor[0], false);
            referencePoint.Y.SetEquationFromValue(coor[1], false);
            referencePoint.Z.SetEquationFromValue(coor[2], false);
        }
        public void HideResultReferencePoints(string[] referencePointNames)
        {
            // SetVisibility also calls UpdateAfterResultsChanged, so this and the next three
            // methods refresh the tree and view themselves.
            SetVisibility(GetCurrentResultOrThrow().Mesh.ReferencePoints, referencePointNames, false);
        }
        public void ShowResultReferencePoints(string[] referencePointNames)
        {
            SetVisibility(GetCurrentResultOrThrow().Mesh.ReferencePoints, referencePointNames, true);
        }
        public void DuplicateResultReferencePoints(string[] referencePointNames)
        {
            // Copies are named by GetCopyName against the keys that exist at the time of each
            // copy.
            Duplicate(GetCurrentResultOrThrow().Mesh.ReferencePoints, referencePointNames);
        }
        public void RemoveResultReferencePoints(string[] referencePointNames)
        {
            Remove(GetCurrentResultOrThrow().Mesh.ReferencePoints, referencePointNames);
        }
        // Coordinate systems
        public void AddResultCoordinateSystem(CoordinateSystem coordinateSystem)
        {
            UpdateResultCoordinateSystem(GetCurrentResultOrThrow(), coordinateSystem);
            GetCurrentResultOrThrow().Mesh.CoordinateSystems.Add(coordinateSystem.Name, coordinateSystem);
            UpdateAfterResultsChanged();
        }
        public void ReplaceResultCoordinateSystem(string oldCoordinateSystemName, CoordinateSystem coordinateSystem)
        {
            UpdateResultCoordinateSystem(GetCurrentResultOrThrow(), coordinateSystem);
            GetCurrentResultOrThrow().Mesh.CoordinateSystems.Replace(oldCoordinateSystemName, coordinateSystem.Name,
                                                                     coordinateSystem);
            UpdateAfterResultsChanged();
        }
        // The points of a coordinate system made from nodes take their coordinates from the nodes of the result mesh
        private static void UpdateResultCoordinateSystem(FeResults results, CoordinateSystem coordinateSystem)
        {
            // Entries 0, 1 and 2 are the center, the X point and the XY point; SetPoint receives i
            // + 1, so they become points 1, 2 and 3.
            CsPointCreatedFromEnum[] createdFrom = { coordinateSystem.CenterCreatedFrom, coordinateSystem.PointXCreatedFrom,
                                                     coordinateSystem.PointXYCreatedFrom };
            int[][] creationIds = { coordinateSystem.CenterCreationIds, coordinateSystem.PointXCreationIds,
                                    coordinateSystem.PointXYCreationIds };
            for (int i = 0; i < 3; i++)
            {
                // A point given by coordinates, or one with no creation ids, is left as it is; the
                // others are recomputed from the result nodes.
                if (createdFrom[i] != CsPointCreatedFromEnum.Coordinates && creationIds[i] != null)
                    coordinateSystem.SetPoint(i + 1, results.GetPointFromNodes(creationIds[i], null, 0, 0));
            }
        }
        public void HideResultCoordinateSystems(string[] coordinateSystemNames)
        {
            SetVisibility(GetCurrentResultOrThrow().Mesh.CoordinateSystems, coordinateSystemNames, false);
        }
        public void ShowResultCoordinateSystems(string[] coordinateSystemNames)
        {
            SetVisibility(GetCurrentResultOrThrow().Mesh.CoordinateSystems, coordinateSystemNames, true);
        }
        public void DuplicateResultCoordinateSystems(string[] coordinateSystemNames)
        {
            Duplicate(GetCurrentResultOrThrow().Mesh.CoordinateSystems, coordinateSystemNames);
        }
        public void RemoveResultCoordinateSystems(string[] coordinateSystemNames)
        {
            Remove(GetCurrentResultOrThrow().Mesh.CoordinateSystems, coordinateSystemNames);
        }
        // Field outputs
        public void AddResultFieldOutput(ResultFieldOutput resultFieldOutput)
        {
            GetCurrentResultOrThrow().AddResultFieldOutput(resultFieldOutput);
            UpdateAfterResultsChanged();
        }
        public void ReplaceResultFieldOutput(string oldResultFieldOutputName, ResultFieldOutput resultFieldOutput)
        {
            GetCurrentResultOrThrow().ReplaceResultFieldOutput(oldResultFieldOutputName, resultFieldOutput);
            UpdateAfterResultsChanged();
        }
        public void DuplicateResultFieldOutputs(string[] resultFieldOutputNames)
        {
            FeResults results = GetCurrentResultOrThrow();
            // The list of taken names grows after each copy, so duplicating one output twice gives
            // name-Copy and then name-Copy-2.
            string[] existingNames = results.GetResultFieldOutputs().Select(output => output.Name).ToArray();
            foreach (string name in resultFieldOutputNames)
            {
                // A deep clone is added, so changes to the copy do not reach the source output.
                ResultFieldOutput copy = results.GetResultFieldOutput(name).DeepClone();
                copy.Name = GetCopyName(name, existingNames);
                results.AddResultFieldOutput(copy);
                existingNames = existingNames.Concat(new string[] { copy.Name }).ToArray();
            }
            UpdateAfterResultsChanged();
        }
        public void ExportResultFieldOutput(string fileName, string resultName, FieldData fieldData)
        {
            // A null resultName means the current result; otherwise the named result is exported,
            // whether or not it is current.
            FeResults results = resultName == null ? GetCurrentResultOrThrow() : _results.GetResult(resultName);
            results.ExportFieldToCsv(fileName, fieldData);
            // Exporting changes no results, so only a message is written and the tree and view are
            // not refreshed.
            WriteDataToOutput("The field " + fieldData.Name + " was exported to " + fileName + ".");
        }
        public void RemoveResultFieldOutputs(string[] resultFieldOutputNames)
        {
            GetCurrentResultOrThrow().RemoveResultFieldOutputs(resultFieldOutputNames);
            UpdateAfterResultsChanged();
        }
        public void RemoveResultFieldOutputComponents(string fieldOutputName, string[] componentNames)
        {
            GetCurrentResultOrThrow().RemoveResultFieldOutputComponents(fieldOutputName, componentNames);
            UpdateAfterResultsChanged();
        }
        // History outputs
        public void AddResultHistoryOutput(ResultHistoryOutput resultHistoryOutput)
        {
            GetCurrentResultOrThrow().AddResultHistoryOutput(resultHistoryOutput);
            UpdateAfterResultsChanged();
        }
        public void ReplaceResultHistoryOutput(string oldResultHistoryOutputName, ResultHistoryOutput resultHistoryOutput)
        {
            GetCurrentResultOrThrow().ReplaceResultHistoryOutput(oldResultHistoryOutputName, resultHistoryOutput);
            UpdateAfterResultsChanged();
        }
        public void DuplicateResultHistoryOutputs(string[] resultHistoryOutputNames)
        {
            FeResults results = GetCurrentResultOrThrow();
            // Same naming scheme as DuplicateResultFieldOutputs, using the history outputs' names.
            string[] existingNames = results.GetResultHistoryOutputs().Select(output => output.Name).ToArray();
            foreach (string name in resultHistoryOutputNames)
            {
                ResultHistoryOutput copy = results.GetResultHistoryOutputOrNull(name).DeepClone();
                copy.Name = GetCopyName(name, existingNames);
                results.AddResultHistoryOutput(copy);
                existingNames = existingNames.Concat(new string[] { copy.Name }).ToArray();
            }
            UpdateAfterResultsChanged();
        }
        public void ExportResultHistoryOutput(ExportHistoryResultSetFileProperties properties)
        {
            // The file name, the chosen history outputs and the delimiter all come from the
            // properties object.
            GetCurrentResultOrThrow().ExportHistoryToCsv(properties.FileName, properties.HistoryOutputNames,
                                                         properties.Delimiter);
            WriteDataToOutput("The history outputs were exported to " + properties.FileName + ".");
        }
        public void RemoveResultHistoryOutputs(string[] resultHistoryOutputNames)
        {
            GetCurrentResultOrThrow().RemoveResultHistoryOutputs(resultHistoryOutputNames);
            UpdateAfterResultsChanged();
        }
        public void RemoveResultHistoryFields(string historyOutputName, string[] fieldNames)
        {
            GetCurrentResultOrThrow().RemoveResultHistoryFields(historyOutputName, fieldNames);
            UpdateAfterResultsChanged();
        }
        public void RemoveResultHistoryComponents(string historyOutputName, string fieldName, string[] componentNames)
        {
            GetCurrentResultOrThrow().RemoveResultHistoryComponents(historyOutputName, fieldName, componentNames);
            UpdateAfterResultsChanged();
        }
        // The result display handed to the viewport: the nodes of the result mesh moved by the displacements times the
        // scale factor of the deformation, the values of the plotted component at the nodes with the range of the legend
        // and the nodes of the min/max marks, and the cells of the visible parts over the node indices
        public vtkControl.vtkMaxActorData GetResultActorData(DeformationScaleFactorTypeEnum deformationType,
                                                             float deformationFactor)
        {
            // Returns null when there is no current result, and further down when the result has
            // no increments at all.
            FeResults results = CurrentResult;
            if (results == null) return null;
            FieldData fieldData = _currentFieldData;
            int stepId;
            int incrementId;
            if (fieldData != null)
            {
                // A chosen field fixes the step and increment that both the deformation and the
                // plotted values are read from.
                stepId = fieldData.StepId;
                incrementId = fieldData.StepIncrementId;
            }
            else
            {
                // Without a chosen field the largest step id and its largest increment are used;
                // for {1: [1, 2], 2: [1, 3]} that is step 2, increment 3.
                Dictionary<int, int[]> increments = results.GetAllExistingIncrementIds();
                if (increments.Count == 0) return null;
                stepId = increments.Keys.Max();
                incrementId = increments[stepId].Max();
            }
            // The deformed nodes
            int[] nodeIds = results.NodeIds;
            // ToArray makes a new array per node, so adding the displacements below does not move
            // the undeformed nodes of the result.
            double[][] coor = nodeIds.Select(nodeId => results.UndeformedNodes[nodeId].Coor.ToArray()).ToArray();
            Field displacements = results.GetField("DISP", stepId, incrementId);
            string[] names = results.GetTensorComponentNames("DISP");
            // Nodes stay undeformed in the undeformed view type, and also when the result has no
            // DISP field or no component names for it.
            if (_viewResultsType != ViewResultsTypeEnum.Undeformed && displacements != null && names != null)
            {
                // u[j][i] is component j at node i; the loop pairs it with coor[i], so the values
                // are read in NodeIds order and the first three components move x, y and z.
                float[][] u = names.Select(displacements.GetComponentValues).ToArray();
                double scale = GetDeformationScale(results, u, deformationType, deformationFactor);
                for (int i = 0; i < coor.Length; i++)
                    for (int j = 0; j < 3; j++) coor[i][j] += scale * u[j][i];
            }
            //
            vtkControl.vtkMaxActorData data = new vtkControl.vtkMaxActorData();
            data.Name = "Results";
            data.Geometry.Nodes.Coor = coor;
            // Only visible parts with visualization cells are drawn; each node id of a cell
            // becomes its index in the node array through GetNodeIndex, matching coor.
            data.Geometry.Cells = results.Mesh.Parts.Values.Where(part => part.Visible && part.Visualization?.Cells != null)
                                         .SelectMany(part => part.Visualization.Cells)
                                         .Select(cell => cell.Select(results.GetNodeIndex).ToArray()).ToArray();
            // The plotted values
            Field field = fieldData == null ? null : results.GetField(fieldData.Name, stepId, incrementId);
            // The Undeformed and Deformed view types, a missing field or a missing component all
            // give geometry without values and without a legend range.
            if (_viewResultsType == ViewResultsTypeEnum.Undeformed || _viewResultsType == ViewResultsTypeEnum.Deformed ||
                field == null || !field.ContainsComponent(fieldData.Component)) return data;
            float[] values = field.GetComponentValues(fieldData.Component);
            data.Geometry.Nodes.Values = values;
            vtkControl.vtkMaxColorSpectrum spectrum = _settings.Legend.ColorSpectrum;
            IEnumerable<float> rangeValues = values;
            // With the all-increments setting the legend spans this field component over every
            // existing increment, skipping increments where the field is missing.
            if (spectrum.MinMaxType == vtkControl.vtkColorSpectrumMinMaxType.AllIncrements)
            {
                rangeValues = results.GetAllExistingIncrementIds()
                                     .SelectMany(entry => entry.Value.Select(id => results.GetField(fieldData.Name, entry.Key, id)))
                                     .Where(item => item != null).SelectMany(item => item.GetComponentValues(fieldData.Component));
            }
            // NaN values are left out of the range; if nothing remains, DefaultIfEmpty makes both
            // limits 0.
            rangeValues = rangeValues.Where(value => !float.IsNaN(value));
            bool user = spectrum.MinMaxType == vtkControl.vtkColorSpectrumMinMaxType.User;
            // A user range takes the spectrum's values as they are, converted to float, without
            // looking at the field.
            data.MinValue = user ? (float)spectrum.MinUserValue : rangeValues.DefaultIfEmpty().Min();
            data.MaxValue = user ? (float)spectrum.MaxUserValue : rangeValues.DefaultIfEmpty().Max();
            data.NumberOfColors = spectrum.NumberOfColors;
            // Array.IndexOf returns the first node holding that value, so of equal minima the
            // lowest index is marked.
            if (_settings.Post.ShowMinValueLocation) data.MinNodeIndex = Array.IndexOf(values, values.Min());
            if (_settings.Post.ShowMaxValueLocation) data.MaxNodeIndex = Array.IndexOf(values, values.Max());
            return data;
        }
        // True scale 1, automatic: the largest displacement is drawn as 5 % of the size of the result mesh (times the
        // factor of the type)
        private static double GetDeformationScale(FeResults results, float[][] u, DeformationScaleFactorTypeEnum deformationType,
                                                  float deformationFactor)
        {
            // Undeformed gives 0, true scale gives 1 and a user-defined type gives the factor;
            // every other type falls through to the automatic scaling below.
            switch (deformationType)
            {
                case DeformationScaleFactorTypeEnum.Undeformed: return 0;
                case DeformationScaleFactorTypeEnum.TrueScale: return 1;
                case DeformationScaleFactorTypeEnum.UserDefined: return deformationFactor;
            }
            double maxDisplacement = 0;
            // The largest displacement is the largest length of the first three components over
            // all nodes.
            for (int i = 0; i < u[0].Length; i++)
                maxDisplacement = Math.Max(maxDisplacement, Math.Sqrt(u[0][i] * u[0][i] + u[1][i] * u[1][i] + u[2][i] * u[2][i]));
            // Zero displacement everywhere gives a scale of 0, which also keeps the division below
            // from dividing by zero.
            if (maxDisplacement == 0) return 0;
            BoundingBox box = new BoundingBox();
            foreach (FeNode node in results.UndeformedNodes.Values) box.IncludeCoor(node.Coor);
            // The automatic types scale the 5 % target by 0.25, 0.5, 2 or 5; any other automatic
            // type uses 1.
            double factor = deformationType == DeformationScaleFactorTypeEnum.Automatic025 ? 0.25 :
                            deformationType == DeformationScaleFactorTypeEnum.Automatic05 ? 0.5 :
                            deformationType == DeformationScaleFactorTypeEnum.Automatic2 ? 2 :
                            deformationType == DeformationScaleFactorTypeEnum.Automatic5 ? 5 : 1;
            // Example: a diagonal of 100 and a largest displacement of 0.5 with factor 1 give 0.05
            // * 100 / 0.5 = 10, so that displacement is drawn 5 long.
            return factor * 0.05 * box.GetDiagonal() / maxDisplacement;
        }
        // The shell elements of the model with the material axes and the layers of their sections, which CalculiX expands
        // into elements of the same ids
        private Dictionary<int, ShellElementData> GetShellElementData()
        {
            Dictionary<int, ShellElementData> shellElementData = new Dictionary<int, ShellElementData>();
            // With no model mesh the result is an empty dictionary, never null.
            if (_model.Mesh == null) return shellElementData;
            // Each shell element takes the last active orientation whose region holds it, as the solver input gives it
            Dictionary<int, MaterialOrientation> elementOrientations = new Dictionary<int, MaterialOrientation>();
            // Only active and valid orientations count; a later one in Values overwrites an
            // earlier one for the same element.
            foreach (MaterialOrientation orientation in _model.MaterialOrientations.Values.Where(item => item.Active && item.Valid))
                foreach (int elementId in _model.GetElementIdsOfRegion(orientation)) elementOrientations[elementId] = orientation;
            foreach (Section section in _model.Sections.Values.Where(item => item.Active))
            {
                List<ShellLayerData> layers = new List<ShellLayerData>();
                // A composite section gives one layer per composite layer with its own angle; a
                // plain shell section gives one layer at angle 0; other sections are skipped.
                if (section is CompositeShellSection composite)
                {
                    foreach (CompositeLayer layer in composite.GetAllLayers())
                        layers.Add(GetShellLayerData(layer.MaterialName, layer.Thickness.Value, layer.Angle.Value));
                }
                else if (section is ShellSection)
                    layers.Add(GetShellLayerData(section.MaterialName, section.Thickness.Value, 0));
                else continue;
                //
                foreach (int elementId in _model.GetElementIdsOfRegion(section))
                {
                    // Element ids come from the section region and are looked up in the model
                    // mesh, not in the result mesh.
                    FeElement element = _model.Mesh.Elements[elementId];
                    // Solid elements in a shell section's region get no entry.
                    if (!MaterialOrientationCalculator.IsShellElement(element)) continue;
                    // An element without an orientation passes null to GetShellMaterialAxes.
                    elementOrientations.TryGetValue(elementId, out MaterialOrientation orientation);
                    // An element in the regions of two active shell sections keeps the data of the
                    // section that comes later in Values.
                    shellElementData[elementId] = new ShellElementData
                    {
                        Axes = MaterialOrientationCalculator.GetShellMaterialAxes(_model.Mesh, element, orientation),
                        Layers = layers.ToArray()
                    };
                }
            }
            return shellElementData;
        }
        // The plane stress constants E1, E2, nu12, G12 and the composite strengths of the material
        private ShellLayerData GetShellLayerData(string materialName, double thickness, double angle)
        {
            // Thickness and angle are always set; an unknown or null material leaves the constants
            // and strengths unset.
            ShellLayerData layer = new ShellLayerData { Thickness = thickness, Angle = angle };
            Material material;
            if (materialName == null || !_model.Materials.TryGetValue(materialName, out material)) return layer;
            foreach (MaterialProperty property in material.Properties)
            {
                if (property is Elastic elastic)
                {
                    // Only the first row, the first temperature, is used; an isotropic material
                    // gives E1 = E2 = E and G12 = E / (2 (1 + nu)), so E 210000 and nu 0.3 give
                    // G12 of about 80769.
                    double e = elastic.YoungsPoissonsTemp[0][0].Value;
                    double nu = elastic.YoungsPoissonsTemp[0][1].Value;
                    layer.PlaneStressConstants = new double[] { e, e, nu, e / (2 * (1 + nu)) };
                }
                else if (property is ElasticWithDensity elasticWithDensity)
                {
                    double e = elasticWithDensity.YoungsModulus.Value;
                    double nu = elasticWithDensity.PoissonsRatio.Value;
                    layer.PlaneStressConstants = new double[] { e, e, nu, e / (2 * (1 + nu)) };
                }
                else if (property is ElasticLamina lamina)
                    layer.PlaneStressConstants = lamina.LaminaConstantsTemp[0].Take(4).Select(value => value.Value).ToArray();
                else if (property is ElasticEngineeringConstants constants)
                    layer.PlaneStressConstants = new[] { 0, 1, 3, 6 }.Select(i => constants.EngineeringConstantsTemp[0][i].Value)
                                                                      .ToArray();
                else if (property is CompositeStrength strength)
                    layer.Strengths = new[] { strength.TensileStrength1, strength.CompressiveStrength1, strength.TensileStrength2,
                                              strength.CompressiveStrength2, strength.ShearStrength12,
                                              strength.ShearStrength23, strength.TsaiWuCoefficient }
                                      .Select(value => value.Value).ToArray();
            }
            return layer;
        }
        // Integration
        public IntegrationScaleType GetDefaultResultIntegrationCrossSection()
        {
            // Axisymmetric models integrate around the axis, plane stress models over their thickness
            ModelSpaceEnum modelSpace = _model.Properties.ModelSpace;
            // Every other model space integrates globally.
            if (modelSpace == ModelSpaceEnum.Axisymmetric) return IntegrationScaleType.Axisymmetric;
            if (modelSpace == ModelSpaceEnum.PlaneStress) return IntegrationScaleType.Thickness;
            return IntegrationScaleType.Global;
        }
        // Helpers
        private FeResults GetCurrentResultOrThrow()
        {
            FeResults results = CurrentResult;
            // Every operation that needs a result goes through this, so with no current result it
            // throws CaeException before changing anything.
            if (results == null) throw new CaeException("There are no current results.");
            return results;
        }
        private void SetVisibility<T>(OrderedDictionary<string, T> dictionary, string[] names, bool visible)
            where T : NamedClass
        {
            // A name with no entry is not skipped here; the dictionary indexer handles it.
            foreach (string name in names) dictionary[name].Visible = visible;
            UpdateAfterResultsChanged();
        }
        private void Duplicate<T>(OrderedDictionary<string, T> dictionary, string[] names) where T : NamedClass
        {
            foreach (string name in names)
            {
                T copy = dictionary[name].DeepClone();
                // The keys are read again for each name, so copies made earlier in the same call
                // already count as taken.
                copy.Name = GetCopyName(name, dictionary.Keys);
                dictionary.Add(copy.Name, copy);
            }
            UpdateAfterResultsChanged();
        }
        private void Remove<T>(OrderedDictionary<string, T> dictionary, string[] names)
        {
            // Names are removed one by one in the given order, then the view is refreshed once.
            foreach (string name in names) dictionary.Remove(name);
            UpdateAfterResultsChanged();
        }
        // The name of a copy: name-Copy, name-Copy-2, ...
        private static string GetCopyName(string name, ICollection<string> existingNames)
        {
            // The comparison ignores case, so an existing name-copy also blocks name-Copy; with
            // Part-1-Copy taken, Part-1 yields Part-1-Copy-2.
            HashSet<string> names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            string copyName = name + "-Copy";
            for (int i = 2; names.Contains(copyName); i++) copyName = name + "-Copy-" + i;
            return copyName;
        }
        private void UpdateAfterResultsChanged()
        {
            // Without a form only the data changes; nothing is rebuilt or drawn.
            if (_form == null) return;
            _form.RegenerateTree();
            // The tree is rebuilt after every change, but results are redrawn only while the
            // results view is shown.
            if (_currentView == ViewGeometryModelResults.Results) _form.RedrawResults();
        }

        #endregion  ################################################################################################################
    }
}

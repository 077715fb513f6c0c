/*
 * Declares the operations on loaded results that a caller drives by name. These cover choosing or
 * clearing the current results and editing their parts, reference points, coordinate systems,
 * field outputs and history outputs. Most members take names as string arrays, so one call can act
 * on many items. Replace members pair the old name with the new object. The interface holds no
 * state; every call goes to whatever implements it.
 */
using System.Drawing;
using CaeGlobals;
using CaeMesh;
using CaeResults;

namespace APIs.Python
{
    public interface IPythonCommandGateway
    {
        #region Results

        void SetCurrentResults(string resultName);

        void RemoveCurrentResults();

        void ClearResults();

        /// <summary>
        /// Takes a NamedClass rather than a name, so the caller passes the item object itself.
        /// </summary>
        void RenameResultItem(NamedClass item, string newName);

        // Results parts

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideResultParts(string[] names);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowResultParts(string[] names);

        void SetResultPartColor(string[] names, Color color);

        void ResetResultPartColor(string[] names);

        /// <summary>
        /// Alpha is a byte, so any value passed is already within 0 to 255.
        /// </summary>
        void SetResultPartTransparency(string[] names, byte alpha);

        void SetResultPartRepresentation(string[] names, bool resultRepresentation);

        void ReplaceResultPartProperties(string oldName, PartProperties properties);

        void MergeResultParts(string[] names);

        void RemoveResultParts(string[] names);

        // Results reference points

        void AddResultReferencePoint(FeReferencePoint point);

        void ReplaceResultReferencePoint(string oldName, FeReferencePoint point);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideResultReferencePoints(string[] names);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowResultReferencePoints(string[] names);

        void DuplicateResultReferencePoints(string[] names);

        void RemoveResultReferencePoints(string[] names);

        // Results coordinate systems
        bool GetIsModelTwoDimensional();

        void AddResultCoordinateSystem(CoordinateSystem coordinateSystem);

        void ReplaceResultCoordinateSystem(string oldName, CoordinateSystem coordinateSystem);

        /// <summary>
        /// Make hidden.
        /// </summary>
        void HideResultCoordinateSystems(string[] names);

        /// <summary>
        /// Make visible.
        /// </summary>
        void ShowResultCoordinateSystems(string[] names);

        void DuplicateResultCoordinateSystems(string[] names);

        void RemoveResultCoordinateSystems(string[] names);

        // Results field output

        void DuplicateResultFieldOutputs(string[] names);

        void AddResultFieldOutput(ResultFieldOutput resultFieldOutput);

        void ReplaceResultFieldOutput(string oldResultFieldOutputName, ResultFieldOutput resultFieldOutput);

        void ExportResultFieldOutput(string fileName, string resultName, FieldData fieldData);

        void RemoveResultFieldOutputs(string[] resultFieldOutputNames);

        /// <summary>
        /// Field output components are addressed two levels deep: first the output name, then the
        /// component names.
        /// </summary>
        void RemoveResultFieldOutputComponents(string fieldOutputName, string[] componentNames);

        // Results history output

        void AddResultHistoryOutput(ResultHistoryOutput resultHistoryOutput);

        void ReplaceResultHistoryOutput(string oldResultHistoryOutputName, ResultHistoryOutput resultHistoryOutput);

        void DuplicateResultHistoryOutputs(string[] resultHistoryOutputNames);

        /// <summary>
        /// Several history outputs go to one file, and the caller chooses the delimiter string.
        /// </summary>
        void ExportResultHistoryOutput(string fileName, string[] resultHistoryOutputNames, string delimiter);

        void RemoveResultHistoryOutputs(string[] resultHistoryOutputNames);

        void RemoveResultHistoryFields(string historyOutputName, string[] fieldNames);

        /// <summary>
        /// History outputs are addressed three levels deep: the output name, then the field name,
        /// then the component names to remove from that field.
        /// </summary>
        void RemoveResultHistoryComponents(string historyOutputName, string fieldName, string[] componentNames);

        IntegrationScaleType GetDefaultResultIntegrationCrossSection();

        #endregion
    }
}

/*
 * Wraps a result's user-defined field outputs for Python scripts. ResultFieldOutputAPI keeps only
 * the result name, the field output name and a ResultFieldOutputService. Property reads go through
 * Resolve, which asks the service for the current field output each time. The coordinate-system
 * transform wrapper adds a cast check on top of Resolve. GetItemType turns a field output's
 * runtime type into the short name listed in ItemTypes. The draft class holds the values of a
 * transform not yet created, and its CreateFieldOutput override builds the CaeResults object from
 * them.
 */
using System;
using System.Collections.Generic;
using CaeResults;

namespace APIs.Python
{
    /// <summary>
    /// Python wrapper for a user-defined field output of a result, found again by its name at every read.
    /// </summary>
    public class ResultFieldOutputAPI : BaseAPI
    {
        #region Fields

        // The item types, named after the add_ methods of the field outputs that make them
        private static readonly Dictionary<Type, string> ItemTypes = new Dictionary<Type, string>
        {
            { typeof(ResultFieldOutputLimit), "limit" },
            { typeof(ResultFieldOutputEnvelope), "envelope" },
            { typeof(ResultFieldOutputEquation), "equation" },
            { typeof(ResultFieldOutputCoordinateSystemTransform), "coordinate_system_transform" },
            { typeof(ResultFieldOutputMaterialAxes), "material_axes" },
            { typeof(ResultFieldOutputShellPlaneStress), "shell_in_plane_state" },
            { typeof(ResultFieldOutputCompositeFailure), "composite_failure" }
        };
        /// <summary>
        /// Both names are fixed at construction, and the wrapper never holds the field output
        /// object itself, so every lookup uses exactly the names it was given.
        /// </summary>
        protected readonly string _resultName;
        protected readonly string _fieldOutputName;
        private readonly ResultFieldOutputService _service;

        #endregion

        #region Properties

        /// <summary>
        /// Returns the stored name without calling Resolve, so reading it never goes to the
        /// service.
        /// </summary>
        [PythonAPI("The field output name.", Returns = "str")]
        public string name => _fieldOutputName;

        #endregion

        #region Constructors

        internal ResultFieldOutputAPI(string resultName, string fieldOutputName, ResultFieldOutputService service)
        {
            _resultName = resultName;
            _fieldOutputName = fieldOutputName;
            _service = service;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Makes no check on what the service returns; a subclass that needs a specific type casts
        /// the result itself, as ResolveTransform does.
        /// </summary>
        protected ResultFieldOutput Resolve()
        {
            return _service.ResolveFieldOutput(_resultName, _fieldOutputName);
        }

        /// <summary>
        /// TryGetValue matches the exact runtime type only, so a type derived from a listed one is
        /// not found and falls back to its class name. For example, a ResultFieldOutputEnvelope
        /// gives "envelope", while an unlisted type gives its class name unchanged. A null argument
        /// fails at GetType.
        /// </summary>
        internal static string GetItemType(ResultFieldOutput fieldOutput)
        {
            if (ItemTypes.TryGetValue(fieldOutput.GetType(), out string itemType))
                return itemType;
            return fieldOutput.GetType().Name;
        }

        /// <summary>
        /// Uses only the stored name and does not resolve the field output, unlike the transform
        /// subclass's ToString.
        /// </summary>
        public override string ToString()
        {
            return "FieldOutput(name=" + StringListAPI.ToDisplayString(_fieldOutputName) + ")";
        }

        #endregion
    }

    /// <summary>
    /// Python wrapper for a coordinate-system transform field output of a result.
    /// </summary>
    public class ResultFieldOutputCoordinateSystemTransformAPI : ResultFieldOutputAPI
    {
        #region Properties

        /// <summary>
        /// Each getter resolves and casts again, so reading both properties makes two separate
        /// service lookups.
        /// </summary>
        [PythonAPI("The source vector or tensor field name.", Returns = "str")]
        public string field_name => ResolveTransform().FieldName;

        [PythonAPI("The result coordinate system the field is turned into.", Returns = "str")]
        public string coordinate_system_name => ResolveTransform().CoordinateSystemName;

        #endregion

        #region Constructors

        internal ResultFieldOutputCoordinateSystemTransformAPI(string resultName, string fieldOutputName,
                                                               ResultFieldOutputService service)
            : base(resultName, fieldOutputName, service)
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// The as cast yields null both when Resolve returns null and when the name belongs to a
        /// field output of another type; in either case a PythonAPIException names the field
        /// output.
        /// </summary>
        private ResultFieldOutputCoordinateSystemTransform ResolveTransform()
        {
            ResultFieldOutputCoordinateSystemTransform transform = Resolve() as ResultFieldOutputCoordinateSystemTransform;
            if (transform == null)
                throw new PythonAPIException("The field output '" + _fieldOutputName +
                                             "' is not a coordinate-system transform field output.");
            return transform;
        }

        public override string ToString()
        {
            // Resolves once and reads both values from that one object, so printing throws the
            // same PythonAPIException as the properties when the field output is not a transform.
            ResultFieldOutputCoordinateSystemTransform transform = ResolveTransform();
            return "FieldOutputCoordinateSystemTransform(name=" + StringListAPI.ToDisplayString(_fieldOutputName) +
                   ", field_name=" + StringListAPI.ToDisplayString(transform.FieldName) +
                   ", coordinate_system_name=" + StringListAPI.ToDisplayString(transform.CoordinateSystemName) + ")";
        }

        #endregion
    }

    /// <summary>
    /// Python draft for creating a coordinate-system transform field output.
    /// </summary>
    public class ResultFieldOutputCoordinateSystemTransformDraftAPI : ResultFieldOutputDraftAPI
    {
        #region Fields

        /// <summary>
        /// The draft values are stored as given; this class makes no check on the field name or the
        /// coordinate system name.
        /// </summary>
        private readonly string _fieldName;
        private readonly string _coordinateSystemName;

        #endregion

        #region Properties

        [PythonAPI("The source vector or tensor field name.", Returns = "str")]
        public string field_name => _fieldName;

        [PythonAPI("The result coordinate system the field is turned into.", Returns = "str")]
        public string coordinate_system_name => _coordinateSystemName;

        #endregion

        #region Constructors

        internal ResultFieldOutputCoordinateSystemTransformDraftAPI(string name, string fieldName, string coordinateSystemName)
            : base(name)
        {
            _fieldName = fieldName;
            _coordinateSystemName = coordinateSystemName;
        }

        #endregion

        #region Methods

        /// <summary>
        /// name comes from the base draft, and the new transform gets the two stored names
        /// unchanged.
        /// </summary>
        protected override ResultFieldOutput CreateFieldOutput()
        {
            return new ResultFieldOutputCoordinateSystemTransform(name, _fieldName, _coordinateSystemName);
        }

        public override string ToString()
        {
            return "FieldOutputCoordinateSystemTransformDraft(name=" + StringListAPI.ToDisplayString(name) +
                   ", field_name=" + StringListAPI.ToDisplayString(_fieldName) +
                   ", coordinate_system_name=" + StringListAPI.ToDisplayString(_coordinateSystemName) + ")";
        }

        #endregion
    }
}

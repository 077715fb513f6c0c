/*
 * Exposes a part's CAD geometry metadata to scripts as read-only properties, returning false, 0,
 * None or empty lists when no metadata object was given. get_entities refuses a blank kind before
 * any lookup and wraps the entities of that kind, falling back to an empty list.
 */
using CaeMesh;

namespace APIs.Python
{
    public class GeometryMetadataAPI : BaseAPI
    {
        readonly GeometryMetadata _metadata;

        /// <summary>
        /// Only this property treats an empty metadata object as unavailable; the others still
        /// report its values.
        /// </summary>
        [PythonAPI("True when detailed CAD metadata is available for this part.", Returns = "bool")]
        public bool available { get { return _metadata != null && !_metadata.IsEmpty; } }

        [PythonAPI("The Netgen geometry metadata format version, or 0 when unavailable.",
                   Returns = "int")]
        public int format_version { get { return _metadata?.FormatVersion ?? 0; } }

        [PythonAPI("The metadata coordinate system, or None when unavailable.",
                   Returns = "str or None")]
        public string coordinate_system { get { return _metadata?.CoordinateSystem; } }

        [PythonAPI("The metadata length unit declaration, or None when unavailable.",
                   Returns = "str or None")]
        public string length_unit { get { return _metadata?.LengthUnit; } }

        [PythonAPI("The available entity kinds.", Returns = "StringList")]
        public StringListAPI entity_kinds
        {
            // Each read creates a new list wrapper.
            get { return new StringListAPI(_metadata?.EntityKinds ?? new string[0]); }
        }

        /// <summary>
        /// A null metadata object is accepted and gives the unavailable values.
        /// </summary>
        internal GeometryMetadataAPI(GeometryMetadata metadata)
        {
            _metadata = metadata;
        }

        [PythonAPI("Returns the detailed entities of a kind. Unknown and unavailable kinds return an empty list.",
                   Arguments = "kind: str", Returns = "GeometryMetadataEntities")]
        public GeometryMetadataEntitiesAPI get_entities(object kind)
        {
            string kindName = PythonValueConverter.ToText(kind, "kind", true);
            // A blank kind is refused even when no metadata is available, while an unknown kind
            // falls back to an empty list.
            if (string.IsNullOrWhiteSpace(kindName))
                throw new PythonAPIException("The geometry metadata entity kind must not be empty.");
            return new GeometryMetadataEntitiesAPI(_metadata?.GetEntities(kindName) ??
                                                    new GeometryMetadataEntity[0]);
        }

        /// <summary>
        /// Example output: "GeometryMetadata(available=False, kinds=0)".
        /// </summary>
        public override string ToString()
        {
            return "GeometryMetadata(available=" + available.ToString() +
                   ", kinds=" + entity_kinds.count.ToString() + ")";
        }
    }
}

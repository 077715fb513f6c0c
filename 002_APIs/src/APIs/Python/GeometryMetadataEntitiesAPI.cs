/*
 * Exposes geometry metadata and selection previews to Python as read-only wrapper objects.
 * GeometryMetadataEntitiesAPI wraps each CaeMesh entity in a GeometryMetadataEntityAPI once, at
 * construction. It serves them by Python-style position, where negative indices count from the
 * end, by entity ID through get, and by enumeration. GeometryMetadataEntityAPI hides the
 * properties that CaeMesh.GeometryMetadata.IsCanonicalProperty reports as canonical and turns the
 * remaining stored values into Python scalars or lists. SelectionPreviewAPI holds the resolved
 * IDs, part names, bounding box and centroid of a selection, fixed when it is built.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace APIs.Python
{
    public class GeometryMetadataEntitiesAPI : BaseAPI, IReadOnlyList<GeometryMetadataEntityAPI>
    {
        /// <summary>
        /// Filled once in the constructor and never replaced, so Count, count, indexing and
        /// enumeration all see the same entities in their input order.
        /// </summary>
        private readonly GeometryMetadataEntityAPI[] _entities;
        /// <summary>
        /// Count serves the IReadOnlyList contract for .NET callers; the lower-case count below and
        /// __len__ return the same length to Python.
        /// </summary>
        public int Count => _entities.Length;

        [PythonAPI("The number of entities.", Returns = "int")]
        public int count => _entities.Length;

        /// <summary>
        /// Follows Python indexing: a negative index is shifted by the length before the range
        /// check. For 3 entities, -1 becomes 2 (the last) and -4 becomes -1, which throws.
        /// </summary>
        public GeometryMetadataEntityAPI this[int index]
        {
            get
            {
                if (index < 0)
                    index += _entities.Length;
                if (index < 0 || index >= _entities.Length)
                    throw new IndexOutOfRangeException();
                return _entities[index];
            }
        }

        internal GeometryMetadataEntitiesAPI(IEnumerable<CaeMesh.GeometryMetadataEntity> entities)
        {
            // A null source gives an empty collection rather than an error, so count is 0 and get
            // always throws.
            _entities = entities == null
                ? new GeometryMetadataEntityAPI[0]
                : entities.Select(item => new GeometryMetadataEntityAPI(item)).ToArray();
        }

        public int __len__()
        {
            return _entities.Length;
        }

        /// <summary>
        /// Routes through the indexer, so negative indices work the same way for Python
        /// subscripting.
        /// </summary>
        public GeometryMetadataEntityAPI __getitem__(int index)
        {
            return this[index];
        }

        [PythonAPI("Returns the entity with the specified 1-based ID.", Arguments = "id: int", Returns = "GeometryMetadataEntity")]
        public GeometryMetadataEntityAPI get(object id)
        {
            var idValue = PythonValueConverter.ToInt(id, nameof(id));
            // Searches by the entity's own ID, not by position, and takes the first match if two
            // entities share an ID. The lookup is linear in the number of entities.
            var result = _entities.FirstOrDefault(item => item.id == idValue);
            if (result == null)
                throw new PythonAPIException($"Geometry metadata entity {idValue} does not exist.");
            return result;
        }

        public IEnumerator<GeometryMetadataEntityAPI> GetEnumerator()
        {
            return ((IEnumerable<GeometryMetadataEntityAPI>)_entities).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _entities.GetEnumerator();
        }

        public override string ToString()
        {
            return $"GeometryMetadataEntities(count={_entities.Length})";
        }
    }

    public class GeometryMetadataEntityAPI : BaseAPI
    {
        private readonly CaeMesh.GeometryMetadataEntity _entity;

        [PythonAPI("The entity kind: solid, shell, face or edge.", Returns = "str")]
        public string kind => _entity.Kind;

        [PythonAPI("The 1-based entity ID within the part.", Returns = "int")]
        public int id => _entity.Id;

        /// <summary>
        /// Rebuilt on every read, so it reflects the entity's properties at that moment; ToString
        /// reads it only to count the names.
        /// </summary>
        [PythonAPI("The available supplemental property names. Canonical area, length, volume, centroid and type values are exposed by the part topology properties instead.", Returns = "StringList")]
        public StringListAPI property_names
        {
            get
            {
                // Canonical names are dropped so that this list matches what get_property accepts,
                // and the rest are sorted for a stable order.
                var names = _entity.Properties.Keys
                    .Where(name => !CaeMesh.GeometryMetadata.IsCanonicalProperty(_entity.Kind, name))
                    .OrderBy(name => name);
                return new StringListAPI(names);
            }
        }

        internal GeometryMetadataEntityAPI(CaeMesh.GeometryMetadataEntity entity)
        {
            _entity = entity;
        }

        [PythonAPI(
            "Returns a supplemental property, or the default when this entity does not carry it. The property set varies by entity type - a cylinder has a radius, a cone has a semi angle instead - so a caller reads what it wants without testing property_names first. Numeric vectors are returned as list[float], an ID list - a property whose name ends in _ids - as IntList and text vectors as StringList. A one-value property other than an ID list is returned as a scalar.",
            Arguments = "name: str, default: object = None",
            Returns = "float, str, list[float], IntList, StringList or the default",
            Example = "radius = face.get_property('radius')   # None on a face that has no radius")]
        public object get_property(object name, object @default = null)
        {
            // None passes this conversion on purpose and is then caught by the blank check below,
            // so both None and a blank string give the same "must not be empty" error.
            var nameValue = PythonValueConverter.ToText(name, nameof(name), allowNone: true);
            if (string.IsNullOrWhiteSpace(nameValue))
                throw new PythonAPIException("The geometry metadata property name must not be empty.");

            // Canonical names are refused before the lookup, so they raise an error even when the
            // entity stores them, instead of returning the default.
            if (CaeMesh.GeometryMetadata.IsCanonicalProperty(_entity.Kind, nameValue))
                throw new PythonAPIException($"The property '{nameValue}' is a canonical topology measurement and is exposed directly by the part data API.");

            if (!_entity.Properties.TryGetValue(nameValue, out var property))
                return @default;

            if (property.IsNumeric)
            {
                // The order of checks decides the Python type. A name ending in _ids with one
                // value 7 still gives IntList [7]. A name such as radius with one value 2.5 gives
                // the float 2.5. Two or more values give list[float].
                var values = property.NumericValues;
                // An ID list stays an IntList even with one element.
                if (nameValue.EndsWith("_ids", StringComparison.OrdinalIgnoreCase))
                    return new IntListAPI(values.Select(value => Convert.ToInt32(value)));
                if (values.Length == 1)
                    return values[0];
                return PythonListConverter.ToPythonList(values);
            }

            // Non-numeric properties follow the same one-versus-many rule: one text gives str, and
            // any other count, including zero, gives a StringList.
            var texts = property.TextValues;
            return texts.Length == 1 ? texts[0] : (object)new StringListAPI(texts);
        }

        public override string ToString()
        {
            return $"GeometryMetadataEntity(kind={StringListAPI.ToDisplayString(_entity.Kind)}, id={_entity.Id}, properties={property_names.count})";
        }
    }

    public class SelectionPreviewAPI : BaseAPI
    {
        private readonly string _target;
        private readonly int _count;
        private readonly IntListAPI _ids;
        private readonly StringListAPI _partNames;
        private readonly double[] _boundingBox;
        private readonly double[] _centroid;

        [PythonAPI("The resolved item type of the selection.", Returns = "str")]
        public string target => _target;

        [PythonAPI("The number of resolved items. Zero means the selection finds nothing in the current view.", Returns = "int")]
        public int count => _count;

        [PythonAPI("The resolved IDs: node IDs, element IDs, part IDs or geometry IDs, following the target.", Returns = "IntList")]
        public IntListAPI ids => _ids;

        [PythonAPI("The names of the parts the resolved items belong to.", Returns = "StringList")]
        public StringListAPI part_names => _partNames;

        [PythonAPI("The bounding box of the resolved items as [xMin, xMax, yMin, yMax, zMin, zMax], or an empty list when nothing resolved.", Returns = "list[float]")]
        public object bounding_box => PythonListConverter.ToPythonList(_boundingBox);

        [PythonAPI("The mean of the node coordinates of the resolved items as [x, y, z], or an empty list when nothing resolved.", Returns = "list[float]")]
        public object centroid => PythonListConverter.ToPythonList(_centroid);

        /// <summary>
        /// Takes raw arrays from the caller; count is derived from the ID array so that it matches
        /// ids, and a null ID array counts as 0.
        /// </summary>
        internal SelectionPreviewAPI(string target, int[] ids, string[] partNames, double[] boundingBox, double[] centroid)
        {
            _target = target;
            _count = ids == null ? 0 : ids.Length;
            _ids = new IntListAPI(ids);
            _partNames = new StringListAPI(partNames);
            // Both arrays are cloned, so later changes to the caller's arrays do not show through;
            // null becomes an empty array, which the properties return as an empty list.
            _boundingBox = boundingBox == null ? new double[0] : (double[])boundingBox.Clone();
            _centroid = centroid == null ? new double[0] : (double[])centroid.Clone();
        }

        public override string ToString()
        {
            return $"SelectionPreview(target={_target}, count={_count}, parts={_partNames.Count})";
        }
    }
}

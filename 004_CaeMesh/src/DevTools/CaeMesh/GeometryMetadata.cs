using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace CaeMesh
{
    /// <summary>
    /// Source CAD identities and supplemental properties for exact mesh selections.
    ///
    /// Values that belong to the mesh part's geometry -- its area, length, centroid,
    /// centre of mass and bounding box -- are expected to be consistent with the mesh
    /// part produced from that geometry. An exact selection response takes those
    /// measurements from the part itself, so its metadata stores them only where a mesh
    /// must override them, and all of them on a geometry part, which holds no equivalent
    /// part. The properties below are supplemental: a deep model fingerprint, a stable
    /// identifier, and anything else a kernel reports that the part does not represent.
    /// </summary>
    [Serializable]
    public class GeometryMetadata : ISerializable, IDeserializationCallback
    {
        #region Fields

        private readonly int _formatVersion;
        private readonly string _coordinateSystem;
        private readonly string _lengthUnit;
        /// <summary>
        /// Entities grouped by kind, with kinds matched case-insensitively. Each list keeps
        /// insertion order. When it is filled through AddEntity, a list holds at most one entity
        /// per id.
        /// </summary>
        private readonly Dictionary<string, List<GeometryMetadataEntity>> _entities;

        /// <summary>
        /// Lookup by kind and id over the same entity objects that _entities holds, so both must
        /// change together. It is assigned in OnDeserialization, which a readonly field would not
        /// allow.
        /// </summary>
        private Dictionary<string, Dictionary<int, GeometryMetadataEntity>> _kindIdEntity;
        #endregion

        #region Constructors

        public GeometryMetadata(
            int formatVersion,
            string coordinateSystem,
            string lengthUnit)
        {
            _formatVersion = formatVersion;
            _coordinateSystem = coordinateSystem;
            _lengthUnit = lengthUnit;
            _entities = new Dictionary<string, List<GeometryMetadataEntity>>(StringComparer.OrdinalIgnoreCase);
            _kindIdEntity = new Dictionary<string, Dictionary<int, GeometryMetadataEntity>>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The copy constructor.
        /// </summary>
        /// <param name="metadata">Metadata to copy.</param>
        public GeometryMetadata(GeometryMetadata metadata)
            : this(metadata.FormatVersion, metadata.CoordinateSystem, metadata.LengthUnit)
        {
            // Every entity is deep-copied, so editing the copy's properties never changes the
            // source.
            foreach (string kind in metadata.EntityKinds)
            {
                foreach (GeometryMetadataEntity entity in metadata.GetEntities(kind))
                {
                    // AddEntity builds the id lookup as it goes. If the source holds two entities
                    // with one id, only the later one in id order survives in the copy.
                    AddEntity(entity.DeepCopy());
                }
            }
        }

        /// <summary>
        /// The deserialization constructor.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Serialization streaming context.</param>
        protected GeometryMetadata(
            SerializationInfo info, StreamingContext context)
        {
            // Fields are read by name rather than with GetValue. This lets either the
            // "_entityData" form or the "_entities" form be accepted; any other name throws.
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                switch (entry.Name)
                {
                    case "_formatVersion":
                        _formatVersion = (int)entry.Value;
                        break;
                    case "_coordinateSystem":
                        _coordinateSystem = (string)entry.Value;
                        break;
                    case "_lengthUnit":
                        _lengthUnit = (string)entry.Value;
                        break;
                    case "_entityData":
                        // Entities read from the compact format are complete at this point, so the
                        // id lookup is built at once and OnDeserialization leaves it alone.
                        _entities = ReadEntities((byte[])entry.Value);
                        _kindIdEntity = CreateKindIdEntity(_entities);
                        break;
                    // This path leaves _kindIdEntity null. OnDeserialization builds it once the
                    // dictionary holds its entries.
                    case "_entities":
                        // Accepted for metadata saved before the compact indexed lookup format.
                        _entities = (Dictionary<string, List<GeometryMetadataEntity>>)entry.Value;
                        break;
                    default:
                        // Unknown fields are rejected so that an incompatible format is visible.
                        throw new NotSupportedException();
                }
            }
        }

        /// <summary>
        /// Serializes the metadata.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Serialization streaming context.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // These names must match the cases in the deserialization constructor. A name that the
            // constructor does not list makes deserialization throw.
            info.AddValue("_formatVersion", _formatVersion, typeof(int));
            info.AddValue("_coordinateSystem", _coordinateSystem, typeof(string));
            info.AddValue("_lengthUnit", _lengthUnit, typeof(string));
            info.AddValue("_entityData", WriteEntities(), typeof(byte[]));
        }

        /// <summary>
        /// Runs after the object graph is deserialized. The dictionary's own callback must run
        /// first: a dictionary read through the "_entities" field does not hold its entries until
        /// then, and a lookup built earlier would be empty.
        /// </summary>
        public void OnDeserialization(object sender)
        {
            _entities.OnDeserialization(sender);
            // Null only after the "_entities" path, because the "_entityData" path has already
            // built the lookup.
            if (_kindIdEntity == null)
            {
                _kindIdEntity = CreateKindIdEntity(_entities);
            }
        }

        /// <summary>
        /// Kinds with an empty list still get an empty entry, so GetEntity and AddEntity find the
        /// kind.
        /// </summary>
        private static Dictionary<string, Dictionary<int, GeometryMetadataEntity>> CreateKindIdEntity(
            Dictionary<string, List<GeometryMetadataEntity>> entities)
        {
            Dictionary<string, Dictionary<int, GeometryMetadataEntity>> kindIdEntity =
                new Dictionary<string, Dictionary<int, GeometryMetadataEntity>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<GeometryMetadataEntity>> kindEntities in entities)
            {
                Dictionary<int, GeometryMetadataEntity> idEntity = new Dictionary<int, GeometryMetadataEntity>();
                foreach (GeometryMetadataEntity entity in kindEntities.Value)
                {
                    // The first duplicate is retained.
                    if (!idEntity.ContainsKey(entity.Id))
                    {
                        // Lists built by AddEntity never hold two entities with one id, so this
                        // case arises only for deserialized lists.
                        idEntity.Add(entity.Id, entity);
                    }
                }
                kindIdEntity.Add(kindEntities.Key, idEntity);
            }
            return kindIdEntity;
        }

        /// <summary>
        /// Layout, which ReadEntities must read back in the same order: the kind count; per kind,
        /// its name and entity count; per entity, its kind, id and property count; per property,
        /// its name, numeric flag, value count and values. Strings use the BinaryWriter length
        /// prefix.
        /// </summary>
        private byte[] WriteEntities()
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(_entities.Count);
                foreach (KeyValuePair<string, List<GeometryMetadataEntity>> kindEntities in _entities)
                {
                    writer.Write(kindEntities.Key);
                    writer.Write(kindEntities.Value.Count);
                    foreach (GeometryMetadataEntity entity in kindEntities.Value)
                    {
                        // The kind is written again for each entity, and ReadEntities builds each
                        // entity from this value, not from the group name.
                        writer.Write(entity.Kind);
                        writer.Write(entity.Id);
                        writer.Write(entity.Properties.Count);
                        foreach (KeyValuePair<string, GeometryMetadataProperty> property in entity.Properties)
                        {
                            writer.Write(property.Key);
                            writer.Write(property.Value.IsNumeric);
                            if (property.Value.IsNumeric)
                            {
                                writer.Write(property.Value.NumericValues.Length);
                                foreach (double value in property.Value.NumericValues)
                                {
                                    writer.Write(value);
                                }
                            }
                            else
                            {
                                writer.Write(property.Value.TextValues.Length);
                                foreach (string value in property.Value.TextValues)
                                {
                                    // BinaryWriter cannot write a null string, so each text value
                                    // carries a presence flag and null elements survive the round
                                    // trip.
                                    writer.Write(value != null);
                                    if (value != null)
                                    {
                                        writer.Write(value);
                                    }
                                }
                            }
                        }
                    }
                }
                writer.Flush();
                // ToArray copies the written bytes, so the array stays valid after the stream is
                // disposed.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Size example: one kind "face" holding entity 7 with no properties takes 4 + 5 + 4 + 5 +
        /// 4 + 4 = 26 bytes. Each 4-character ASCII string is one length byte plus its characters.
        /// </summary>
        private static Dictionary<string, List<GeometryMetadataEntity>> ReadEntities(byte[] data)
        {
            Dictionary<string, List<GeometryMetadataEntity>> kindEntities =
                new Dictionary<string, List<GeometryMetadataEntity>>(StringComparer.OrdinalIgnoreCase);
            using (MemoryStream stream = new MemoryStream(data))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                int kindCount = reader.ReadInt32();
                for (int i = 0; i < kindCount; i++)
                {
                    string kind = reader.ReadString();
                    int entityCount = reader.ReadInt32();
                    // Counts come straight from the data. Truncated or malformed data ends in an
                    // exception from the reader or from the collections.
                    List<GeometryMetadataEntity> entities = new List<GeometryMetadataEntity>(entityCount);
                    for (int j = 0; j < entityCount; j++)
                    {
                        GeometryMetadataEntity entity = new GeometryMetadataEntity(
                            reader.ReadString(), reader.ReadInt32());
                        int propertyCount = reader.ReadInt32();
                        for (int k = 0; k < propertyCount; k++)
                        {
                            string name = reader.ReadString();
                            bool numeric = reader.ReadBoolean();
                            int valueCount = reader.ReadInt32();
                            GeometryMetadataProperty property;
                            if (numeric)
                            {
                                double[] values = new double[valueCount];
                                for (int l = 0; l < valueCount; l++)
                                {
                                    values[l] = reader.ReadDouble();
                                }
                                property = new GeometryMetadataProperty(values);
                            }
                            else
                            {
                                string[] values = new string[valueCount];
                                for (int l = 0; l < valueCount; l++)
                                {
                                    values[l] = reader.ReadBoolean() ? reader.ReadString() : null;
                                }
                                property = new GeometryMetadataProperty(values);
                            }
                            // Add throws on a property name repeated within one entity, compared
                            // case-insensitively.
                            entity.Properties.Add(name, property);
                        }
                        entities.Add(entity);
                    }
                    // Add throws on a kind repeated in the data, compared case-insensitively.
                    // Duplicate ids within a kind are kept here and resolved by
                    // CreateKindIdEntity.
                    kindEntities.Add(kind, entities);
                }
            }
            return kindEntities;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Metadata format version.
        /// </summary>
        public int FormatVersion { get { return _formatVersion; } }

        /// <summary>
        /// Right-handed coordinate system used for every metadata value.
        /// </summary>
        public string CoordinateSystem { get { return _coordinateSystem; } }

        /// <summary>
        /// Unit of every metadata length.
        /// </summary>
        public string LengthUnit { get { return _lengthUnit; } }

        /// <summary>
        /// Supported source entity categories.
        /// </summary>
        public string[] EntityKinds
        {
            // Sorted with the default string comparer, so iteration over kinds does not depend on
            // dictionary order.
            get { return _entities.Keys.OrderBy(item => item).ToArray(); }
        }

        /// <summary>
        /// True when there are no kinds at all, and also when every kind holds an empty list.
        /// </summary>
        public bool IsEmpty
        {
            get { return _entities.Values.All(items => items.Count == 0); }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Deep copy of this metadata.
        /// </summary>
        /// <returns>Deep copy.</returns>
        public GeometryMetadata DeepCopy()
        {
            return new GeometryMetadata(this);
        }

        /// <summary>
        /// Adds a source entity, replacing an existing entity of the same category and identifier.
        /// </summary>
        /// <param name="entity">Source entity.</param>
        public void AddEntity(GeometryMetadataEntity entity)
        {
            // A null entity or a null Kind throws. Kind matching is case-insensitive, so "Face"
            // and "face" share one list.
            List<GeometryMetadataEntity> kindEntities;
            if (!_entities.TryGetValue(entity.Kind, out kindEntities))
            {
                kindEntities = new List<GeometryMetadataEntity>();
                _entities.Add(entity.Kind, kindEntities);
            }

            Dictionary<int, GeometryMetadataEntity> idEntity;
            if (!_kindIdEntity.TryGetValue(entity.Kind, out idEntity))
            {
                idEntity = new Dictionary<int, GeometryMetadataEntity>();
                _kindIdEntity.Add(entity.Kind, idEntity);
            }
            GeometryMetadataEntity previous;
            // IndexOf compares references here, and previous is the very object stored in the
            // list, so the replacement keeps its position.
            if (idEntity.TryGetValue(entity.Id, out previous))
            {
                // The last added entity replaces the previous one.
                kindEntities[kindEntities.IndexOf(previous)] = entity;
            }
            else
            {
                kindEntities.Add(entity);
            }
            // The lookup is updated on both branches so that it always points at the object held
            // in the list.
            idEntity[entity.Id] = entity;
        }

        /// <summary>
        /// Gets the source entities of a category.
        /// </summary>
        /// <param name="kind">Source entity category.</param>
        /// <returns>Source entities.</returns>
        public GeometryMetadataEntity[] GetEntities(string kind)
        {
            List<GeometryMetadataEntity> entities;
            if (kind == null || !_entities.TryGetValue(kind, out entities))
            {
                return new GeometryMetadataEntity[0];
            }
            // Ordered by id. The array is new, but its elements are the stored entities, so
            // editing their Properties edits this metadata.
            return entities.OrderBy(item => item.Id).ToArray();
        }

        /// <summary>
        /// Gets a source entity by category and GMSH identifier.
        /// </summary>
        /// <param name="kind">Source entity category.</param>
        /// <param name="id">GMSH identifier.</param>
        /// <returns>Source entity, or null if there is no matching entity.</returns>
        public GeometryMetadataEntity GetEntity(string kind, int id)
        {
            Dictionary<int, GeometryMetadataEntity> idEntity;
            // A null or unknown kind yields null rather than throwing.
            if (kind == null || !_kindIdEntity.TryGetValue(kind, out idEntity))
            {
                return null;
            }
            GeometryMetadataEntity entity;
            return idEntity.TryGetValue(id, out entity) ? entity : null;
        }

        /// <summary>
        /// Fills values that are missing from this metadata.
        /// Existing values are never overwritten.
        /// </summary>
        /// <param name="source">Source of missing values.</param>
        /// <param name="includeFaceEntities">Whether face metadata is retained.</param>
        /// <param name="includeEdgeEntities">Whether edge metadata is retained.</param>
        /// <param name="omitCanonicalMeasurements">
        /// Whether measurements supplied by the generated mesh are left out, so a metadata
        /// object carries each of them once rather than once on a part and once beside it.
        /// </param>
        public void FillMissingFrom(
            GeometryMetadata source,
            bool includeFaceEntities,
            bool includeEdgeEntities,
            bool omitCanonicalMeasurements)
        {
            // A null source leaves this metadata unchanged.
            if (source == null)
            {
                return;
            }

            foreach (string kind in source.EntityKinds)
            {
                // && binds tighter than ||. Face, solid and shell entities are skipped when faces
                // are excluded, and edges when edges are excluded; any other kind is always
                // filled.
                if (kind.Equals("face", StringComparison.OrdinalIgnoreCase) && !includeFaceEntities
                    || kind.Equals("edge", StringComparison.OrdinalIgnoreCase) && !includeEdgeEntities
                    || (kind.Equals("solid", StringComparison.OrdinalIgnoreCase) ||
                        kind.Equals("shell", StringComparison.OrdinalIgnoreCase)) &&
                       !includeFaceEntities)
                {
                    continue;
                }
                // A null set excludes nothing. With omission on, a face's "area", for example, is
                // never copied in, though one already present here stays.
                ISet<string> excludedProperties = omitCanonicalMeasurements
                    ? GetCanonicalProperties(kind)
                    : null;

                foreach (GeometryMetadataEntity sourceEntity in source.GetEntities(kind))
                {
                    // A new target entity is added before it is filled. AddEntity stores the
                    // object itself, so the properties filled afterwards land in this metadata.
                    GeometryMetadataEntity targetEntity = GetEntity(kind, sourceEntity.Id);
                    if (targetEntity == null)
                    {
                        targetEntity = new GeometryMetadataEntity(kind, sourceEntity.Id);
                        AddEntity(targetEntity);
                    }
                    targetEntity.FillMissingFrom(sourceEntity, excludedProperties);
                }
            }
        }

        /// <summary>
        /// Whether a property carries a measurement that the meshed part already has, so
        /// that storing it on the metadata as well would state the one geometric value in
        /// two places that could then disagree.
        /// </summary>
        /// <param name="kind">Source entity category.</param>
        /// <param name="propertyName">Property name.</param>
        /// <returns>True for a canonical measurement.</returns>
        public static bool IsCanonicalProperty(string kind, string propertyName)
        {
            // Example: ("Face", "AREA") is true because kind and name both match
            // case-insensitively; ("face", "length") is false. A null kind throws.
            return GetCanonicalProperties(kind).Contains(propertyName);
        }

        /// <summary>
        /// Returns a new set on each call. Kinds other than solid, shell, face and edge have no
        /// canonical properties, so all of their properties count as supplemental.
        /// </summary>
        private static ISet<string> GetCanonicalProperties(string kind)
        {
            string[] properties;
            if (kind.Equals("solid", StringComparison.OrdinalIgnoreCase))
            {
                properties = new[]
                {
                    "volume",
                    "surface_area",
                    "center_of_mass",
                    "inertia_at_center_of_mass",
                    "bounding_box"
                };
            }
            else if (kind.Equals("shell", StringComparison.OrdinalIgnoreCase))
            {
                properties = new[] { "area", "centroid", "bounding_box" };
            }
            else if (kind.Equals("face", StringComparison.OrdinalIgnoreCase))
            {
                properties = new[] { "type", "area", "centroid" };
            }
            else if (kind.Equals("edge", StringComparison.OrdinalIgnoreCase))
            {
                properties = new[] { "type", "length", "centroid" };
            }
            else
            {
                properties = new string[0];
            }
            return new HashSet<string>(properties, StringComparer.OrdinalIgnoreCase);
        }

        #endregion
    }

    /// <summary>
    /// CAD values reported for one source entity.
    /// </summary>
    [Serializable]
    public class GeometryMetadataEntity
    {
        #region Fields

        private readonly string _kind;
        private readonly int _id;
        private readonly Dictionary<string, GeometryMetadataProperty> _properties;
        #endregion

        #region Constructors

        /// <summary>
        /// The constructor.
        /// </summary>
        /// <param name="kind">Source entity category.</param>
        /// <param name="id">GMSH identifier.</param>
        public GeometryMetadataEntity(string kind, int id)
        {
            _kind = kind;
            _id = id;
            // Property names are matched case-insensitively.
            _properties = new Dictionary<string, GeometryMetadataProperty>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The copy constructor.
        /// </summary>
        /// <param name="entity">Entity to copy.</param>
        public GeometryMetadataEntity(GeometryMetadataEntity entity)
            : this(entity.Kind, entity.Id)
        {
            // Values are deep-copied, so the copy and the source can be filled or edited
            // independently.
            foreach (KeyValuePair<string, GeometryMetadataProperty> property in entity.Properties)
            {
                _properties.Add(property.Key, property.Value.DeepCopy());
            }
        }
        #endregion

        #region Properties

        public string Kind { get { return _kind; } }

        public int Id { get { return _id; } }

        /// <summary>
        /// The live dictionary is returned. Adding to it directly does not go through
        /// FillMissingFrom's rule of keeping existing values.
        /// </summary>
        public Dictionary<string, GeometryMetadataProperty> Properties { get { return _properties; } }
        #endregion

        #region Methods

        public GeometryMetadataEntity DeepCopy()
        {
            return new GeometryMetadataEntity(this);
        }

        /// <summary>
        /// Gets a supplemental numeric property.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="values">Property values.</param>
        /// <returns>False if the numeric property does not exist.</returns>
        /// <exception cref="NotSupportedException">
        /// Thrown for a canonical measurement, which a meshed part carries on itself.
        /// </exception>
        public bool TryGetNumbers(string propertyName, out double[] values)
        {
            // The check runs before the lookup, so a canonical name throws even when this entity
            // does not hold it.
            CheckSupplementalProperty(propertyName);
            return TryGetCanonicalNumbers(propertyName, out values);
        }

        /// <summary>
        /// Gets a supplemental text property.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="values">Property values. An element is null when its property is absent.</param>
        /// <returns>False if the text property does not exist.</returns>
        /// <exception cref="NotSupportedException">
        /// Thrown for a canonical measurement, which a meshed part carries on itself.
        /// </exception>
        public bool TryGetText(string propertyName, out string[] values)
        {
            CheckSupplementalProperty(propertyName);
            return TryGetCanonicalText(propertyName, out values);
        }

        /// <summary>
        /// Gets a numeric property without the supplemental/canonical boundary check.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="values">Property values.</param>
        /// <returns>False if the numeric property does not exist.</returns>
        public bool TryGetCanonicalNumbers(string propertyName, out double[] values)
        {
            GeometryMetadataProperty property;
            // A text property under this name also returns false with null values.
            if (_properties.TryGetValue(propertyName, out property) && property.IsNumeric)
            {
                values = property.NumericValues;
                return true;
            }

            values = null;
            return false;
        }

        /// <summary>
        /// Gets a text property without the supplemental/canonical boundary check.
        /// </summary>
        /// <param name="propertyName">Property name.</param>
        /// <param name="values">Property values. An element is null when its property is absent.</param>
        /// <returns>False if the text property does not exist.</returns>
        public bool TryGetCanonicalText(string propertyName, out string[] values)
        {
            GeometryMetadataProperty property;
            if (_properties.TryGetValue(propertyName, out property) && !property.IsNumeric)
            {
                values = property.TextValues;
                return true;
            }

            values = null;
            return false;
        }

        private void CheckSupplementalProperty(string propertyName)
        {
            // The entity's own kind decides the result, so a name can be canonical for one kind
            // and supplemental for another; "length" throws on an edge but not on a face.
            if (!GeometryMetadata.IsCanonicalProperty(_kind, propertyName))
            {
                return;
            }
            throw new NotSupportedException(
                "The geometry metadata property '" + propertyName + "' of a " + _kind +
                " is a canonical measurement. A mesh part carries it on the part itself and " +
                "its metadata does not repeat it, so read it from the part. Use " +
                "TryGetCanonicalNumbers or TryGetCanonicalText to read the value the CAD " +
                "kernel reported, which only a geometry part still holds.");
        }

        /// <summary>
        /// Adds the values that this entity does not already have.
        /// Existing property values are preserved.
        /// </summary>
        /// <param name="source">Entity providing the missing values.</param>
        /// <param name="excludedProperties">Properties that are not copied.</param>
        public void FillMissingFrom(
            GeometryMetadataEntity source, ISet<string> excludedProperties = null)
        {
            // A null source throws.
            foreach (KeyValuePair<string, GeometryMetadataProperty> sourceProperty in source.Properties)
            {
                if (excludedProperties != null && excludedProperties.Contains(sourceProperty.Key))
                {
                    continue;
                }
                // An existing value wins even when its name is excluded. Exclusion only stops
                // copying.
                if (!_properties.ContainsKey(sourceProperty.Key))
                {
                    // Deep copy, so later edits to the source entity do not reach this one.
                    _properties.Add(sourceProperty.Key, sourceProperty.Value.DeepCopy());
                }
            }
        }
        #endregion
    }
}

// Stand-in for the host program's API (Autodesk.Revit.DB.ExtensibleStorage): not the real product.
// Schemas are kept in a process-wide list; an Entity holds field values by field name.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Imitates Revit's extensible storage. SchemaBuilder gathers fields on a draft schema, and
    /// Finish checks the GUID, name and vendor id before copying the fields into a new Schema that
    /// it registers by GUID. Entity runs each Set and Get through Check, which tests that the field
    /// belongs to the entity's schema and that units are used. For fields never set, Read returns
    /// an empty list, an empty string, InvalidElementId or an empty Entity.
    /// </summary>
    public enum AccessLevel { Public, Vendor, Application }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> _schemas = new Dictionary<Guid, Schema>();
        internal readonly List<Field> FieldList = new List<Field>();
        internal Schema(Guid guid, string name) { GUID = guid; SchemaName = name; }
        public Guid GUID { get; }
        public string SchemaName { get; }
        public string VendorId { get; internal set; }
        public AccessLevel ReadAccessLevel { get; internal set; }
        public AccessLevel WriteAccessLevel { get; internal set; }
        public bool IsValidObject => _schemas.ContainsKey(GUID);
        public static Schema Lookup(Guid guid) => _schemas.TryGetValue(guid, out var s) ? s : null;
        public static IList<Schema> ListSchemas() => _schemas.Values.ToList();
        public Field GetField(string name) => FieldList.FirstOrDefault(f => f.FieldName == name);
        public IList<Field> ListFields() => FieldList.ToList();
        /// <summary>
        /// Access is always granted here, whatever the access levels and vendor id. Revit grants it
        /// only to the matching vendor or application.
        /// </summary>
        public bool ReadAccessGranted() => true;
        public bool WriteAccessGranted() => true;
        internal static void Add(Schema schema) => _schemas[schema.GUID] = schema;
        public static void EraseSchemaAndAllEntities(Schema schema, bool overrideWriteAccessWithUserPermission) => _schemas.Remove(schema.GUID);
    }

    public class Field
    {
        internal Field(Schema schema, string name, Type valueType, ContainerType container)
        { Schema = schema; FieldName = name; ValueType = valueType; ContainerType = container; }
        public Schema Schema { get; }
        public string FieldName { get; }
        public Type ValueType { get; }
        public ContainerType ContainerType { get; }
        public UnitType UnitType { get; internal set; } = UnitType.UT_Undefined;
        public string Documentation { get; internal set; }
        public Guid SubSchemaGUID { get; internal set; }
        public Schema SubSchema => Schema.Lookup(SubSchemaGUID);
    }

    public enum ContainerType { Simple, Array, Map }

    public class FieldBuilder
    {
        internal readonly Field Field;
        internal FieldBuilder(Field field) { Field = field; }
        public FieldBuilder SetDocumentation(string documentation) { Field.Documentation = documentation; return this; }
        public FieldBuilder SetUnitType(UnitType unitType)
        {
            if (Field.ValueType != typeof(double) && Field.ValueType != typeof(float) && Field.ValueType != typeof(XYZ))
                throw new Exceptions.InvalidOperationException("Only floating-point fields take a unit type.");
            Field.UnitType = unitType; return this;
        }
        public FieldBuilder SetSubSchemaGUID(Guid guid) { Field.SubSchemaGUID = guid; return this; }
        public bool NeedsUnits() => Field.ValueType == typeof(double) || Field.ValueType == typeof(float) || Field.ValueType == typeof(XYZ);
    }

    public class SchemaBuilder
    {
        private readonly Schema _schema;
        private string _name;
        public SchemaBuilder(Guid guid) { _schema = new Schema(guid, null); }
        public SchemaBuilder SetSchemaName(string name) { _name = name; return this; }
        public SchemaBuilder SetVendorId(string vendorId) { _schema.VendorId = vendorId; return this; }
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) { _schema.ReadAccessLevel = level; return this; }
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) { _schema.WriteAccessLevel = level; return this; }
        /// <summary>
        /// The documentation is dropped in this stub, while Revit stores it on the schema.
        /// </summary>
        public SchemaBuilder SetDocumentation(string documentation) => this;
        public FieldBuilder AddSimpleField(string name, Type type) => Add(name, type, ContainerType.Simple);
        public FieldBuilder AddArrayField(string name, Type type) => Add(name, type, ContainerType.Array);
        /// <summary>
        /// keyType is ignored here, so the field keeps only the value type. Revit records the key
        /// type as well.
        /// </summary>
        public FieldBuilder AddMapField(string name, Type keyType, Type valueType) => Add(name, valueType, ContainerType.Map);
        private FieldBuilder Add(string name, Type type, ContainerType container)
        {
            if (_schema.GetField(name) != null)
                throw new Exceptions.ArgumentException($"Field '{name}' already exists in the schema.");
            var field = new Field(_schema, name, type, container);
            _schema.FieldList.Add(field);
            return new FieldBuilder(field);
        }
        public Schema Finish()
        {
            if (Schema.Lookup(_schema.GUID) != null)
                throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
            if (string.IsNullOrEmpty(_name))
                throw new Exceptions.InvalidOperationException("The schema needs a name.");
            if (_schema.WriteAccessLevel == AccessLevel.Vendor && string.IsNullOrEmpty(_schema.VendorId))
                throw new Exceptions.InvalidOperationException("Vendor access needs a vendor id.");
            var schema = new Schema(_schema.GUID, _name) { VendorId = _schema.VendorId, ReadAccessLevel = _schema.ReadAccessLevel, WriteAccessLevel = _schema.WriteAccessLevel };
            foreach (var f in _schema.FieldList)
                schema.FieldList.Add(new Field(schema, f.FieldName, f.ValueType, f.ContainerType) { UnitType = f.UnitType, Documentation = f.Documentation, SubSchemaGUID = f.SubSchemaGUID });
            Schema.Add(schema);
            return schema;
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }
        public Entity(Guid schemaGuid) : this(Schema.Lookup(schemaGuid)) { }
        public Entity(Entity other) { Schema = other.Schema; foreach (var p in other._values) _values[p.Key] = p.Value; }
        public Schema Schema { get; }
        public Guid SchemaGUID => Schema?.GUID ?? Guid.Empty;
        public bool IsValid() => Schema != null;
        public bool IsValidObject => true;

        private Field Check(Field field, bool withUnits)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || field.Schema.GUID != Schema.GUID)
                throw new Exceptions.ArgumentException("The field does not belong to this entity's schema.");
            // Only double and float fields are held to the unit rule here. Revit also requires the
            // unit overloads for XYZ fields that have a unit type.
            if (withUnits != (field.UnitType != UnitType.UT_Undefined) && (field.ValueType == typeof(double) || field.ValueType == typeof(float)))
                throw new Exceptions.ArgumentException($"Field '{field.FieldName}' is read and written " + (withUnits ? "without" : "with") + " a display unit.");
            return field;
        }

        /// <summary>
        /// The value's type is not compared with the field's type here, whereas Revit throws when
        /// they differ.
        /// </summary>
        public void Set<T>(Field field, T value) => _values[Check(field, false).FieldName] = value;
        public void Set<T>(string fieldName, T value) => Set(Schema.GetField(fieldName), value);
        public void Set<T>(Field field, T value, DisplayUnitType unit) => _values[Check(field, true).FieldName] = value;
        public T Get<T>(Field field) => Read<T>(Check(field, false));
        public T Get<T>(string fieldName) => Get<T>(Schema.GetField(fieldName));
        public T Get<T>(Field field, DisplayUnitType unit) => Read<T>(Check(field, true));
        public void Clear(Field field) => _values.Remove(field.FieldName);

        private T Read<T>(Field field)
        {
            if (_values.TryGetValue(field.FieldName, out var v) && v is T t) return t;
            if (field.ContainerType == ContainerType.Array && typeof(T).IsGenericType)
                return (T)Activator.CreateInstance(typeof(List<>).MakeGenericType(typeof(T).GetGenericArguments()));
            if (typeof(T) == typeof(string)) return (T)(object)string.Empty;
            if (typeof(T) == typeof(ElementId)) return (T)(object)ElementId.InvalidElementId;
            if (typeof(T) == typeof(Entity)) return (T)(object)new Entity();
            return default(T);
        }
    }

    public class ExtensibleStorageFilter : ElementFilter
    {
        private readonly Guid _schemaGuid;
        public ExtensibleStorageFilter(Guid schemaGuid) { _schemaGuid = schemaGuid; }
        public override bool PassesFilter(Element element) => element != null && element.Entities.ContainsKey(_schemaGuid);
    }
}

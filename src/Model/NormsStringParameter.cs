/*
 * A text user parameter of an element: its name and value, kept in Revit extensible storage
 * from schema version 4 on.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;
using System;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Maps one named text value to and from extensible storage. Both fields are written with the
    /// current version's schema and read back with the schema of the entity's version, which
    /// NormsSchemaRepository finds from the entity's schema GUID; entities it can't place are
    /// refused. Equality compares the name and the value.
    /// </summary>
    public class NormsStringParameter : IEntityElement
    {
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid (GetType ());

        public NormsStringParameter () { }

        /// <summary>
        /// Throws when the entity is refused, so a bad entity never yields an object with only
        /// default fields.
        /// </summary>
        public NormsStringParameter (Entity entity)
        {
            if (!UpdateFromExtensibleStorage (entity))
            {
                throw new Exception ("Attempt to create NormsStringParameter from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage ()
        {
            // Writing uses the current version regardless of the version the value was read from.
            Schema schema = GetOrCreateSchema ();

            // Without a schema the caller gets null instead of an entity.
            if (schema == null)
            {
                return null;
            }

            Entity entity = new Entity (schema);
            entity.Set (schema.GetField ("Name"), Name);
            entity.Set (schema.GetField ("Value"), Value);
            return entity;
        }

        public bool UpdateFromExtensibleStorage (Entity entity)
        {
            // Null or invalid entities are refused before any field is read, leaving the object
            // unchanged.
            if (entity == null || !entity.IsValid ())
            {
                return false;
            }

            // The schema GUID gives the version; a negative result means an unknown schema, and
            // the entity is refused.
            int version = NormsSchemaRepository.GetVersion (GetType (), entity.SchemaGUID);

            if (version < 0)
            {
                return false;
            }

            Schema schema = GetOrCreateSchema (version);

            if (schema == null)
            {
                return false;
            }

            Name = entity.Get<string> (schema.GetField ("Name"));
            Value = entity.Get<string> (schema.GetField ("Value"));
            return true;
        }

        public static Schema GetOrCreateSchema (int version = -1)
        {
            // The default -1 selects the current version.
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema (typeof (NormsStringParameter), version);

            // The builder runs only when no schema is found for this version; with no version
            // steps, both fields are plain strings in every version.
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder (NormsSchemaRepository.GetSchemaGuid (typeof (NormsStringParameter), version));
                // Anyone may read these fields, but only an add-in with the vendor id set next may
                // write them.
                builder.SetReadAccessLevel (AccessLevel.Public);
                builder.SetWriteAccessLevel (AccessLevel.Vendor);
                builder.SetVendorId ("VALBEVEL");
                builder.SetSchemaName ("NormsStringParameter");

                builder.AddSimpleField ("Name", typeof (string))
                    .SetDocumentation ("Название");

                builder.AddSimpleField ("Value", typeof (string))
                    .SetDocumentation ("Значение");

                schema = builder.Finish ();
            }

            return schema;
        }

        public override int GetHashCode ()
        {
            // Both strings must be non-null, since GetHashCode is called on them directly.
            return Name.GetHashCode () ^ Value.GetHashCode ();
        }

        public override bool Equals (object obj)
        {
            if (ReferenceEquals (this, obj))
            {
                return true;
            }

            if (obj == null || GetType () != obj.GetType ())
            {
                return false;
            }

            NormsStringParameter other = (NormsStringParameter)obj;
            // Strings compare by ordinal value, and two nulls count as equal.
            return Name == other.Name && Value == other.Value;
        }
    }
}

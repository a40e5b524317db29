/*
 * A numeric user parameter of an element or of one of its layers: its name, value and unit, and
 * whether the user changed it. It is kept in Revit extensible storage under the single schema
 * GUID that NormsSchemaRepository lists for every version.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Maps one numeric parameter to and from extensible storage. CreateExtensibleStorage writes
    /// all four fields with the current version's schema, and UpdateFromExtensibleStorage reads
    /// them back with the schema of the entity's version, refusing null, invalid or unknown
    /// entities. The numeric Value goes through the custom double helpers on both sides.
    /// NormsElementLayer nests these entities in its Params array.
    /// </summary>
    public class NormsParameter : IEntityElement
    {
        public string Name { get; set; } = string.Empty;

        public double Value { get; set; }

        public string NormUnit { get; set; } = string.Empty;

        /// <summary>
        /// The parameter type that the unit text stands for, as the exchange XML writes it.
        /// </summary>
        public string NormUnitType => NormUnit.GetParameterTypeFromUnitString ().ToString ();

        /// <summary>
        /// Stored with the parameter but left out of Equals and GetHashCode, so a changed and an
        /// unchanged copy with the same name, value and unit are equal.
        /// </summary>
        public bool IsChanged { get; set; }

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid (GetType ());

        public NormsParameter () { }

        /// <summary>
        /// Throws when the entity is refused; NormsElementLayer relies on this when it rebuilds its
        /// Params list.
        /// </summary>
        public NormsParameter (Entity entity)
        {
            if (!UpdateFromExtensibleStorage (entity))
            {
                throw new Exception ("Attempt to create NormsParameter from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage ()
        {
            // Always the current version, so saving a parameter read from an older entity writes
            // it in the current version.
            Schema schema = GetOrCreateSchema ();

            if (schema == null)
            {
                return null;
            }

            Entity entity = new Entity (schema);
            entity.Set (schema.GetField ("Name"), Name);
            // Value uses SetCustomDouble to match the SetCustomUnitType field in the schema, and
            // GetCustomDouble reads it back.
            entity.SetCustomDouble (schema.GetField ("Value"), Value);
            entity.Set (schema.GetField ("NormUnit"), NormUnit);
            entity.Set (schema.GetField ("IsChanged"), IsChanged);
            return entity;
        }

        public bool UpdateFromExtensibleStorage (Entity entity)
        {
            // Null or invalid entities are refused before any field is read, so a false result
            // leaves the parameter unchanged.
            if (entity == null || !entity.IsValid ())
            {
                return false;
            }

            // A negative version means the repository doesn't know the entity's schema GUID, and
            // the entity is refused.
            int version = NormsSchemaRepository.GetVersion (GetType (), entity.SchemaGUID);

            if (version < 0)
            {
                return false;
            }

            // Fields are looked up by name in the schema of the entity's own version.
            Schema schema = GetOrCreateSchema (version);

            if (schema == null)
            {
                return false;
            }

            Name = entity.Get<string> (schema.GetField ("Name"));
            Value = entity.GetCustomDouble (schema.GetField ("Value"));
            NormUnit = entity.Get<string> (schema.GetField ("NormUnit"));
            IsChanged = entity.Get<bool> (schema.GetField ("IsChanged"));
            return true;
        }

        public static Schema GetOrCreateSchema (int version = -1)
        {
            if (version < 0)
            {
                // Negative, the default, selects the current version.
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema (typeof (NormsParameter), version);

            // Built only when no schema is found for the version; the builder has no version
            // steps, so every version gets the same four fields.
            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder (NormsSchemaRepository.GetSchemaGuid (typeof (NormsParameter), version));
                // Public read, but writing is limited to the vendor whose id is set next.
                builder.SetReadAccessLevel (AccessLevel.Public);
                builder.SetWriteAccessLevel (AccessLevel.Vendor);
                builder.SetVendorId ("VALBEVEL");
                builder.SetSchemaName ("NormsParameter");

                builder.AddSimpleField ("Name", typeof (string))
                    .SetDocumentation ("Название");

                FieldBuilder valueField = builder.AddSimpleField ("Value", typeof (double));
                valueField.SetCustomUnitType ();
                valueField.SetDocumentation ("Значение");

                builder.AddSimpleField ("NormUnit", typeof (string))
                    .SetDocumentation ("Единица измерения");

                builder.AddSimpleField ("IsChanged", typeof (bool))
                    .SetDocumentation ("Признак изменённого параметра");

                schema = builder.Finish ();
            }

            return schema;
        }

        public override int GetHashCode ()
        {
            // Uses the same three fields as Equals; Name and NormUnit must be non-null here.
            return Name.GetHashCode () ^ Value.GetHashCode () ^ NormUnit.GetHashCode ();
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

            NormsParameter other = (NormsParameter)obj;
            return Name == other.Name && Value == other.Value && NormUnit == other.NormUnit;
        }
    }
}

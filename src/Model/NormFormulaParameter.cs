/*
 * Stores one named formula parameter and its allowed minimum and maximum in Revit extensible
 * storage, and reads it back. Writing always uses the current schema version. Reading asks
 * NormsSchemaRepository which version the entity's schema GUID belongs to, then reads with that
 * version's schema. GetOrCreateSchema returns the registered schema for a version, or builds one
 * with public read and vendor-only write access. Equality and hashing compare the name and both
 * limits, which NormModel relies on when it compares its parameter lists.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;
using System.Linq;

namespace Valbevel.RalraVia.Model
{
    public class NormFormulaParameter : IEntityElement
    {
        public string Name { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid (GetType ());

        public NormFormulaParameter () { }

        /// <summary>
        /// Throws instead of returning a half-filled object. This happens when the entity is null
        /// or invalid, its version is unknown, or no schema can be obtained, so a bad child entity
        /// aborts the whole NormModel read that creates it.
        /// </summary>
        public NormFormulaParameter (Entity entity)
        {
            if (!UpdateFromExtensibleStorage (entity))
            {
                throw new Exception ("Attempt to create NormsParameter from invalid entity");
            }
        }

        /// <summary>
        /// Returns null when no schema can be obtained, so the caller gets no entity rather than a
        /// partial one.
        /// </summary>
        public Entity CreateExtensibleStorage ()
        {
            Schema schema = GetOrCreateSchema ();

            if (schema == null)
            {
                return null;
            }

            Entity entity = new Entity (schema);

            Field nameField = schema.GetField ("Name");
            entity.Set (nameField, Name);

            Field minValueField = schema.GetField ("MinValue");
            // The field is declared with SetCustomUnitType in GetOrCreateSchema, so the value is
            // written through the matching SetCustomDouble helper and read back with
            // GetCustomDouble.
            entity.SetCustomDouble (minValueField, MinValue);

            Field maxValueField = schema.GetField ("MaxValue");
            entity.SetCustomDouble (maxValueField, MaxValue);

            return entity;
        }

        public bool UpdateFromExtensibleStorage (Entity entity)
        {
            if (entity == null || !entity.IsValid ())
            {
                return false;
            }

            // A negative result means the entity's schema GUID is not one of this type's known
            // versions, so the entity is rejected.
            int version = NormsSchemaRepository.GetVersion (GetType (), entity.SchemaGUID);

            if (version < 0)
            {
                return false;
            }

            // Reading with the entity's own version uses the field layout it was written with,
            // which keeps older stored parameters readable.
            Schema schema = GetOrCreateSchema (version);

            if (schema == null)
            {
                return false;
            }

            Name = entity.Get<string> (schema.GetField ("Name"));
            MinValue = entity.GetCustomDouble (schema.GetField ("MinValue"));
            MaxValue = entity.GetCustomDouble (schema.GetField ("MaxValue"));

            return true;
        }

        /// <summary>
        /// A negative version, the default, selects CurrentVersion. The repository lookup comes
        /// first, and a new schema is built under that version's GUID only when none is found. The
        /// field names added here must match those that CreateExtensibleStorage and
        /// UpdateFromExtensibleStorage look up.
        /// </summary>
        public static Schema GetOrCreateSchema (int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema (typeof (NormFormulaParameter), version);

            if (schema == null)
            {
                SchemaBuilder builder = new SchemaBuilder (NormsSchemaRepository.GetSchemaGuid (typeof (NormFormulaParameter), version));
                builder.SetReadAccessLevel (AccessLevel.Public);
                builder.SetWriteAccessLevel (AccessLevel.Vendor);
                // A vendor id is required because write access is set to Vendor.
                builder.SetVendorId ("VALBEVEL");
                builder.SetSchemaName ("NormParameter");

                builder.AddSimpleField ("Name", typeof (string))
                    .SetDocumentation ("Название");

                FieldBuilder minValueField = builder.AddSimpleField ("MinValue", typeof (double));
                minValueField.SetCustomUnitType ();
                minValueField.SetDocumentation ("Минимальное значение");

                FieldBuilder maxValueField = builder.AddSimpleField ("MaxValue", typeof (double));
                maxValueField.SetCustomUnitType ();
                maxValueField.SetDocumentation ("Максимальное значение");

                schema = builder.Finish ();
            }

            return schema;
        }

        public override int GetHashCode ()
        {
            // Combines the same three values that CheckEquality compares, so equal parameters give
            // equal hash codes.
            return (Name?.GetHashCode () ?? 0) ^ MinValue.GetHashCode () ^ MaxValue.GetHashCode ();
        }

        public override bool Equals (object obj)
        {
            if (ReferenceEquals (this, obj))
            {
                return true;
            }

            if (obj == null)
            {
                return false;
            }

            if (GetType () != obj.GetType ())
            {
                return false;
            }

            return CheckEquality (this, (NormFormulaParameter)obj);
        }

        protected static bool CheckEquality (NormFormulaParameter first, NormFormulaParameter second)
        {
            // The limits are compared exactly, so 1.0 and 1.0000001 count as different parameters.
            return first.Name == second.Name
                && first.MinValue == second.MinValue
                && first.MaxValue == second.MaxValue;
        }
    }
}

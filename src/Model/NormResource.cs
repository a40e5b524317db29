/*
 * One resource (material, machine or labour) of an estimate norm: its codes, name, unit, the
 * norm quantity as given and, for resources with a formula, the quantity calculated for the
 * element. It is kept in Revit extensible storage; reading uses the stored entity's version, and
 * fields that later versions added are read only from those versions on: BaseCode from 2, Price
 * from 3, ResourceType from 5, Costs from 6 and NoCorrect from 10.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.RevitExtensions;
using Valbevel.RalraVia.Utils;
using System;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Holds one norm resource and maps it to and from a versioned extensible storage schema.
    /// CreateExtensibleStorage writes with the current version's schema and nests Costs as a
    /// CostInfo sub-entity, while UpdateFromExtensibleStorage finds the version from the entity's
    /// schema GUID, fetches that version's schema and reads only the fields it has.
    /// GetOrCreateSchema reuses a schema that NormsSchemaRepository already finds for the version,
    /// or builds one with the same version steps the reader uses. Equality compares the stored
    /// fields except ErrorInfo and Costs.
    /// </summary>
    public class NormResource : IEntityElement
    {
        public string Code { get; set; } = string.Empty;

        public string BaseCode { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string ResourceUnit { get; set; } = string.Empty;

        /// <summary>
        /// The norm quantity as the estimate program gives it, kept as text.
        /// </summary>
        public string ResourceNorm { get; set; } = string.Empty;

        public string Formula { get; set; } = string.Empty;

        /// <summary>
        /// The quantity calculated from Formula for the element.
        /// </summary>
        public double FNorm { get; set; }

        public string ResourceType { get; set; } = string.Empty;

        public double Price { get; set; }

        public int NoCorrect { get; set; }

        /// <summary>
        /// Starts as an empty CostInfo; reading an entity older than version 6, or one with no
        /// valid Costs sub-entity, keeps whatever Costs already holds, which for a new object is
        /// this empty one.
        /// </summary>
        public CostInfo Costs { get; set; } = new CostInfo ();

        public string ErrorInfo { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to -1 and is neither stored nor part of equality, as for NormModel.
        /// </summary>
        public double SpecValue { get; set; } = -1;

        /// <summary>
        /// True when Formula contains the '¦' character, as for NormModel.IsSpecNorm.
        /// </summary>
        public bool IsSpecResource => Formula?.Contains ("¦") ?? false;

        /// <summary>
        /// A resource with a formula gets its quantity calculated into FNorm.
        /// </summary>
        public bool MustHaveCalculatedValue => !string.IsNullOrWhiteSpace (Formula);

        /// <summary>
        /// The GUID is looked up by the runtime type, the same key the reader uses to find a stored
        /// entity's version.
        /// </summary>
        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid (GetType ());

        public NormResource () { }

        /// <summary>
        /// Throws when UpdateFromExtensibleStorage refuses the entity, so a bad entity never yields
        /// an object with only default fields.
        /// </summary>
        public NormResource (Entity entity)
        {
            if (!UpdateFromExtensibleStorage (entity))
            {
                throw new Exception ("Attempt to create NormResource from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage ()
        {
            // Writing always uses the current version, whatever version the resource was read
            // from.
            Schema schema = GetOrCreateSchema ();

            if (schema == null)
            {
                // Without a schema the whole write returns null rather than an empty entity.
                return null;
            }

            Entity entity = new Entity (schema);
            entity.Set (schema.GetField ("Code"), Code);
            entity.Set (schema.GetField ("BaseCode"), BaseCode);
            entity.Set (schema.GetField ("Name"), Name);
            entity.Set (schema.GetField ("ResourceUnit"), ResourceUnit);
            entity.Set (schema.GetField ("ResourceNorm"), ResourceNorm);
            entity.Set (schema.GetField ("Formula"), Formula);
            // Doubles go through SetCustomDouble, pairing with the SetCustomUnitType fields in the
            // schema and with GetCustomDouble on reading.
            entity.SetCustomDouble (schema.GetField ("FNorm"), FNorm);
            entity.Set (schema.GetField ("ErrorInfo"), ErrorInfo);
            entity.SetCustomDouble (schema.GetField ("Price"), Price);
            entity.Set (schema.GetField ("ResourceType"), ResourceType);
            // Every field is set here, so the current version's schema must contain all of them.
            entity.Set (schema.GetField ("NoCorrect"), NoCorrect);

            // Makes sure the CostInfo schema that the Costs field refers to exists, even when
            // Costs is null and no sub-entity is made.
            CostInfo.GetOrCreateSchema ();

            // With Costs null the field is simply left unset in the entity.
            if (Costs != null)
            {
                entity.Set (schema.GetField ("Costs"), Costs.CreateExtensibleStorage ());
            }

            return entity;
        }

        public bool UpdateFromExtensibleStorage (Entity entity)
        {
            // Null or invalid entities are refused before any field is touched, so a false result
            // leaves the object unchanged.
            if (entity == null || !entity.IsValid ())
            {
                return false;
            }

            // A schema GUID the repository doesn't know gives a negative version, and the entity
            // is refused.
            int version = NormsSchemaRepository.GetVersion (GetType (), entity.SchemaGUID);

            if (version < 0)
            {
                return false;
            }

            // The schema must be the entity's own version, because each field is looked up in it
            // by name.
            Schema schema = GetOrCreateSchema (version);

            if (schema == null)
            {
                return false;
            }

            Code = entity.Get<string> (schema.GetField ("Code"));
            Name = entity.Get<string> (schema.GetField ("Name"));
            ResourceUnit = entity.Get<string> (schema.GetField ("ResourceUnit"));
            ResourceNorm = entity.Get<string> (schema.GetField ("ResourceNorm"));
            Formula = entity.Get<string> (schema.GetField ("Formula"));
            FNorm = entity.GetCustomDouble (schema.GetField ("FNorm"));
            ErrorInfo = entity.Get<string> (schema.GetField ("ErrorInfo"));

            // Each check reads a field only from the version that added it; for a version 4 entity
            // BaseCode and Price are read, while ResourceType, Costs and NoCorrect keep their
            // current values.
            if (version > 1)
            {
                BaseCode = entity.Get<string> (schema.GetField ("BaseCode"));
            }

            if (version > 2)
            {
                Price = entity.GetCustomDouble (schema.GetField ("Price"));
            }

            if (version > 4)
            {
                ResourceType = entity.Get<string> (schema.GetField ("ResourceType"));
            }

            if (version > 5)
            {
                Entity costsSubEntity = entity.Get<Entity> (schema.GetField ("Costs"));

                // A missing or invalid sub-entity leaves Costs as it was.
                if (costsSubEntity != null && costsSubEntity.IsValid ())
                {
                    Costs = new CostInfo (costsSubEntity);
                }
            }

            if (version > 9)
            {
                NoCorrect = entity.Get<int> (schema.GetField ("NoCorrect"));
            }

            return true;
        }

        /// <summary>
        /// The version checks here must mirror those in UpdateFromExtensibleStorage.
        /// </summary>
        public static Schema GetOrCreateSchema (int version = -1)
        {
            // Negative, the default, means the current version; readers pass the entity's own
            // version instead.
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            // An existing schema for this version is reused, and the builder below runs only when
            // none is found.
            Schema schema = NormsSchemaRepository.GetSchema (typeof (NormResource), version);

            if (schema == null)
            {
                // Each version has its own GUID, so entities written under an older version stay
                // readable with the schema they were written with.
                SchemaBuilder builder = new SchemaBuilder (NormsSchemaRepository.GetSchemaGuid (typeof (NormResource), version));
                // Anyone may read these fields; only an add-in with the vendor id set next may
                // write them.
                builder.SetReadAccessLevel (AccessLevel.Public);
                builder.SetWriteAccessLevel (AccessLevel.Vendor);
                builder.SetVendorId ("VALBEVEL");
                builder.SetSchemaName ("NormResource");

                builder.AddSimpleField ("Code", typeof (string))
                    .SetDocumentation ("Код ресурса");

                builder.AddSimpleField ("Name", typeof (string))
                    .SetDocumentation ("Наименование ресурса");

                builder.AddSimpleField ("ResourceUnit", typeof (string))
                    .SetDocumentation ("Единица измерения");

                builder.AddSimpleField ("ResourceNorm", typeof (string))
                    .SetDocumentation ("Норма расхода");

                builder.AddSimpleField ("Formula", typeof (string))
                    .SetDocumentation ("Формула");

                FieldBuilder fnormField = builder.AddSimpleField ("FNorm", typeof (double));
                fnormField.SetCustomUnitType ();
                fnormField.SetDocumentation ("Расход по формуле");

                builder.AddSimpleField ("ErrorInfo", typeof (string))
                    .SetDocumentation ("Информация об ошибке вычисления значения");

                // For version 4 these steps give the seven base fields plus BaseCode and Price,
                // nine fields in all.
                if (version > 1)
                {
                    builder.AddSimpleField ("BaseCode", typeof (string))
                        .SetDocumentation ("Базовый код ресурса");
                }

                if (version > 2)
                {
                    FieldBuilder priceField = builder.AddSimpleField ("Price", typeof (double));
                    priceField.SetCustomUnitType ();
                    priceField.SetDocumentation ("Стоимость");
                }

                if (version > 4)
                {
                    builder.AddSimpleField ("ResourceType", typeof (string))
                        .SetDocumentation ("Тип ресурса");
                }

                if (version > 5)
                {
                    FieldBuilder costsField = builder.AddSimpleField ("Costs", typeof (Entity));
                    // The sub-schema is CostInfo's at the same version number, so Costs nests a
                    // CostInfo entity of the matching version.
                    costsField.SetSubSchemaGUID (NormsSchemaRepository.GetSchemaGuid (typeof (CostInfo), version));
                    costsField.SetDocumentation ("Стоимостная информация");
                }

                if (version > 9)
                {
                    builder.AddSimpleField ("NoCorrect", typeof (int))
                        .SetDocumentation ("Признак ресурса без поправок");
                }

                schema = builder.Finish ();
            }

            return schema;
        }

        /// <summary>
        /// Uses a subset of the fields Equals compares, so resources that Equals finds equal hash
        /// alike; Code, Name, ResourceNorm and Formula must be non-null here.
        /// </summary>
        public override int GetHashCode ()
        {
            return Code.GetHashCode () ^ Name.GetHashCode () ^ ResourceNorm.GetHashCode ()
                ^ Formula.GetHashCode () ^ FNorm.GetHashCode ();
        }

        /// <summary>
        /// Requires the exact same type, so an object of a derived type never equals a
        /// NormResource; ErrorInfo, Costs and SpecValue don't count.
        /// </summary>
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

            NormResource other = (NormResource)obj;
            return Code == other.Code
                && BaseCode == other.BaseCode
                && Name == other.Name
                && ResourceUnit == other.ResourceUnit
                && ResourceNorm == other.ResourceNorm
                && Formula == other.Formula
                && FNorm == other.FNorm
                && ResourceType == other.ResourceType
                && Price == other.Price
                && NoCorrect == other.NoCorrect;
        }
    }
}

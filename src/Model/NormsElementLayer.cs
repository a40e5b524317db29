/*
 * One layer of an element's compound structure with its material name and the user parameters
 * that its norms use, kept in Revit extensible storage with nested parameter entities.
 */
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Maps one compound-structure layer to a versioned extensible storage schema whose Params
    /// field is an array of NormsParameter sub-entities. CreateExtensibleStorage writes with the
    /// current version, turning each parameter into its own entity. UpdateFromExtensibleStorage
    /// reads back with the schema of the entity's version and rebuilds the parameter list through
    /// the NormsParameter constructor. Equality and the hash code take the parameter list into
    /// account through ListsComparer.
    /// </summary>
    public class NormsElementLayer : IEntityElement
    {
        public int LayerId { get; set; }

        public string MaterialName { get; set; } = string.Empty;

        public IList<NormsParameter> Params { get; set; } = new List<NormsParameter> ();

        /// <summary>
        /// False both for a null list and for an empty one.
        /// </summary>
        public bool HaveUserParams => Params != null && Params.Count > 0;

        public Guid SchemaGuid => NormsSchemaRepository.GetSchemaGuid (GetType ());

        public NormsElementLayer () { }

        public NormsElementLayer (Entity entity)
        {
            if (!UpdateFromExtensibleStorage (entity))
            {
                throw new Exception ("Attempt to create NormsElementLayer from invalid entity");
            }
        }

        public Entity CreateExtensibleStorage ()
        {
            Schema schema = GetOrCreateSchema ();

            if (schema == null)
            {
                return null;
            }

            // Makes sure the NormsParameter schema named by the Params field exists, even when the
            // list is empty and no nested entity would create it.
            NormsParameter.GetOrCreateSchema ();

            Entity entity = new Entity (schema);
            entity.Set (schema.GetField ("LayerId"), LayerId);
            entity.Set (schema.GetField ("MaterialName"), MaterialName);

            // A null list leaves Params unset in the entity, while an empty list is stored as an
            // empty array.
            if (Params != null)
            {
                // Each parameter writes its own entity with the current version's schema.
                entity.Set<IList<Entity>> (schema.GetField ("Params"), Params.Select (p => p.CreateExtensibleStorage ()).ToList ());
            }

            return entity;
        }

        public bool UpdateFromExtensibleStorage (Entity entity)
        {
            // Null or invalid entities are refused before any field is read, leaving the layer
            // unchanged.
            if (entity == null || !entity.IsValid ())
            {
                return false;
            }

            // An unknown schema GUID gives a negative version, and the entity is refused.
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

            LayerId = entity.Get<int> (schema.GetField ("LayerId"));
            MaterialName = entity.Get<string> (schema.GetField ("MaterialName"));
            // Builds a new list rather than filling the old one; a nested entity that
            // NormsParameter refuses makes its constructor throw, so the read ends in an exception
            // instead of false, with LayerId and MaterialName already overwritten.
            Params = entity.Get<IList<Entity>> (schema.GetField ("Params")).Select (e => new NormsParameter (e)).ToList ();
            return true;
        }

        public static Schema GetOrCreateSchema (int version = -1)
        {
            if (version < 0)
            {
                version = NormsSchemaRepository.CurrentVersion;
            }

            Schema schema = NormsSchemaRepository.GetSchema (typeof (NormsElementLayer), version);

            if (schema == null)
            {
                // The GUID is per version, and the Params sub-schema below uses the same version
                // number.
                SchemaBuilder builder = new SchemaBuilder (NormsSchemaRepository.GetSchemaGuid (typeof (NormsElementLayer), version));
                builder.SetReadAccessLevel (AccessLevel.Public);
                builder.SetWriteAccessLevel (AccessLevel.Vendor);
                builder.SetVendorId ("VALBEVEL");
                builder.SetSchemaName ("NormsElementLayer");

                builder.AddSimpleField ("LayerId", typeof (int))
                    .SetDocumentation ("ID слоя");

                builder.AddSimpleField ("MaterialName", typeof (string))
                    .SetDocumentation ("Материал слоя");

                FieldBuilder paramsField = builder.AddArrayField ("Params", typeof (Entity));
                paramsField.SetSubSchemaGUID (NormsSchemaRepository.GetSchemaGuid (typeof (NormsParameter), version));
                paramsField.SetDocumentation ("Пользовательские параметры слоя");

                schema = builder.Finish ();
            }

            return schema;
        }

        public override int GetHashCode ()
        {
            // MaterialName must be non-null here, since GetHashCode is called on it directly.
            return LayerId.GetHashCode () ^ MaterialName.GetHashCode () ^ ListsComparer.GetListElementsHashCode (Params);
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

            NormsElementLayer other = (NormsElementLayer)obj;
            // Requires the exact same type, as the other stored models do, and leaves the
            // comparison of parameter lists to ListsComparer.
            return LayerId == other.LayerId && MaterialName == other.MaterialName
                && ListsComparer.CheckListsEquality (Params, other.Params);
        }
    }
}

/*
 * Keeps a named set of six correction coefficients, with a code and a justification text, on a
 * Revit element through extensible storage, packed into one byte-array field.
 * CreateExtensibleStorage serializes the whole instance with BinaryFormatter into an Entity built
 * on the current schema from GetOrCreateSchema. UpdateFromExtensibleStorage finds the entity's
 * schema version from its GUID through NormsSchemaRepository, reads the bytes with that version's
 * schema and rebuilds a NormCorrection from the decoded record. It then copies all nine values
 * onto this instance. The Entity constructor turns a failed update into an exception.
 */
using System;
using System.Collections.Generic;
using System.Formats.Nrbf;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.Model
{
    /// <summary>
    /// Needed because ObjectToBinary hands this instance to BinaryFormatter.Serialize, which
    /// refuses types without it.
    /// </summary>
    [Serializable]
    public class NormCorrection : IEntityElement
    {
        /// <summary>
        /// One constant names the array field in schema building, writing and reading, which keeps
        /// those three steps consistent.
        /// </summary>
        private const string _binaryDataFieldName = "BinaryData";

        /// <summary>
        /// The string properties start as empty strings, not null, so a new object always has text
        /// to show; the stored copy, however, holds whatever the record gives back on reading.
        /// </summary>
        public string Code { get; set; } = string.Empty; // код поправки
        public string Name { get; set; } = string.Empty; // название поправки
        public string Reason { get; set; } = string.Empty; // обоснование

        /// <summary>
        /// Every coefficient starts at 1, and the parameterless constructor keeps these values;
        /// BinaryToObject reads all six back by their backing-field names, so renaming one breaks
        /// reading bytes stored earlier.
        /// </summary>
        public double Salary { get; set; } = 1; //зарплата основных рабочих
        public double Machine { get; set; } = 1; //машины и механизмы
        public double Machinist { get; set; } = 1; //зарплата машинистов
        public double Material { get; set; } = 1; //материалы
        public double Labor { get; set; } = 1; //трудозатраты
        public double LaborMachinist { get; set; } = 1; //трудозатраты машинистов

        public Guid SchemaGuid
        {
            get
            {
                return NormsSchemaRepository.GetSchemaGuid(GetType(), -1);
            }
        }


        public NormCorrection()
        { }

        /// <summary>
        /// Sets all six coefficients to one value and leaves the texts empty; e.g. new
        /// NormCorrection(1.15) gives Salary, Machine, Machinist, Material, Labor and
        /// LaborMachinist 1.15 each.
        /// </summary>
        public NormCorrection(double correction)
        {
            Salary = correction;
            Machine = correction;
            Machinist = correction;
            Material = correction;
            Labor = correction;
            LaborMachinist = correction;
        }
        /// <summary>
        /// Throws when the entity is null or invalid, of an unknown version, or has no schema;
        /// undecodable bytes raise their own exception inside UpdateFromExtensibleStorage.
        /// </summary>
        public NormCorrection(Entity entity)
        {
            if (!UpdateFromExtensibleStorage(entity))
                throw new Exception("Attempt to create NormCorrection from invalid entity");
        }

        /// <summary>
        /// Yields null if no schema is available; the Entity is created in memory only, and
        /// attaching it to an element is up to the caller.
        /// </summary>
        public Entity CreateExtensibleStorage()
        {
            Schema schema = GetOrCreateSchema(-1); //last version
            if (schema == null)
                return null;

            Entity entity = new Entity(schema);
            Field fieldBD = schema.GetField(_binaryDataFieldName);

            // Writing the whole object as one array lets the single-field schema hold all nine
            // values.
            entity.Set(fieldBD, ObjectToBinary(this));

            return entity;
        }

        public bool UpdateFromExtensibleStorage(Entity entity)
        {
            if (entity == null || !entity.IsValid())
            {
                return false;
            }

            // Reading with the version found from the entity's GUID lets bytes written under an
            // older schema be read back; a negative result stops with false.
            int entityVersion = NormsSchemaRepository.GetVersion(GetType(), entity.SchemaGUID);
            if (entityVersion < 0)
                return false;

            Schema schema = GetOrCreateSchema(entityVersion);
            if (schema == null)
                return false;

            IList<byte> binaryData = entity.Get<IList<byte>>(schema.GetField(_binaryDataFieldName));
            // A null from BinaryToObject covers both a decode failure and a record of another
            // type, and it becomes an exception here rather than a false result.
            NormCorrection other = BinaryToObject(binaryData) as NormCorrection;
            if (other == null)
                throw new Exception("Attempt to create NormCorrection from invalid binary data");

            // The values are copied onto this instance, so existing references to it see the
            // stored data.
            CopyFrom(other);
            
            return true;
        }

        /// <summary>
        /// A negative version is replaced with CurrentVersion; the schema is looked up first and
        /// built only if the repository has none for that version.
        /// </summary>
        public static Schema GetOrCreateSchema(int version = -1)
        {
            if (version < 0)
                version = NormsSchemaRepository.CurrentVersion;

            Schema schema = NormsSchemaRepository.GetSchema(typeof(NormCorrection), version);

            if (schema == null)
            {
                SchemaBuilder schemaBuilder = new SchemaBuilder(NormsSchemaRepository.GetSchemaGuid(typeof(NormCorrection), version));

                // Public read access with vendor-only write access, bound to the vendor id set
                // just below.
                schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                schemaBuilder.SetWriteAccessLevel(AccessLevel.Vendor);
                schemaBuilder.SetVendorId("VALBEVEL");
                // The schema name differs from CostInfo's, while the vendor, access levels and
                // field layout are the same; the two schemas are told apart by the GUID from the
                // repository.
                schemaBuilder.SetSchemaName(@"Correction");

                FieldBuilder fbBinaryData = schemaBuilder.AddArrayField(_binaryDataFieldName, typeof(byte));
                fbBinaryData.SetDocumentation("Поправка");

                schema = schemaBuilder.Finish();
            }

            return schema;
        }


        /// <summary>
        /// Null in gives null out; otherwise the bytes BinaryFormatter wrote are returned as a
        /// byte[].
        /// </summary>
        private IList<byte> ObjectToBinary(object obj)
        {
            if (obj == null)
                return null;

            var bf = new BinaryFormatter();
            var ms = new MemoryStream();
            bf.Serialize(ms, obj);

            return ms.ToArray();
        }

        /// <summary>
        /// Returns a new NormCorrection built from the decoded record, or null on any failure or
        /// type mismatch.
        /// </summary>
        private object BinaryToObject(IList<byte> bytes)
        {
            object result = null;

            try
            {
                var dataStream = new MemoryStream();
                // A null list fails here and is caught below, which makes the result null.
                dataStream.Write(bytes.ToArray(), 0, bytes.Count);
                // Rewinding is needed because decoding reads from the current position, and Write
                // left it at the end.
                dataStream.Seek(0, SeekOrigin.Begin);
                // The payload is read as plain records, so no type named in it is loaded. It must
                // hold a NormCorrection under any assembly name, and its fields are the properties'
                // backing fields.
                ClassRecord record = NrbfDecoder.DecodeClassRecord(dataStream);
                // E.g. LaborMachinist becomes "<LaborMachinist>k__BackingField", the name under
                // which BinaryFormatter stored that property's value.
                string Field(string property) => $"<{property}>k__BackingField";
                if (record.TypeNameMatches(typeof(NormCorrection)))
                {
                    // Texts are read with GetString and coefficients with GetDouble, matching the
                    // types the properties had when they were serialized.
                    result = new NormCorrection
                    {
                        Code = record.GetString(Field(nameof(Code))),
                        Name = record.GetString(Field(nameof(Name))),
                        Reason = record.GetString(Field(nameof(Reason))),
                        Salary = record.GetDouble(Field(nameof(Salary))),
                        Machine = record.GetDouble(Field(nameof(Machine))),
                        Machinist = record.GetDouble(Field(nameof(Machinist))),
                        Material = record.GetDouble(Field(nameof(Material))),
                        Labor = record.GetDouble(Field(nameof(Labor))),
                        LaborMachinist = record.GetDouble(Field(nameof(LaborMachinist)))
                    };
                }
            }
            catch (Exception ex)
            {
                // The exception goes no further than the log; the caller receives null.
                Logger.ErrorException("NormCorrection.BinaryToObject", ex);
            }

            return result;
        }

        /// <summary>
        /// Does nothing for null; otherwise all nine values are overwritten, the texts included.
        /// </summary>
        private void CopyFrom(NormCorrection other)
        {
            if (other == null)
                return;
            Code = other.Code;
            Name = other.Name;
            Reason = other.Reason;
            Salary = other.Salary;
            Machine = other.Machine;
            Machinist = other.Machinist;
            Material = other.Material;
            Labor = other.Labor;
            LaborMachinist = other.LaborMachinist;
        }       
    }
}

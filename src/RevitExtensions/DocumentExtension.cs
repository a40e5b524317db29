/*
 * Document-wide estimate data kept in one settings entity on the project information element:
 * the document's own id, the norm base with its base and price dates, the estimate sections,
 * the date of the last export and whether a re-export is needed, the version of the stored norms,
 * the schedules chosen for export and the classification parameter. The entity uses the settings
 * schema of SettingsSchemaRepository; its version is the settings version of the document.
 * Writers open their own transaction when asked to and none is open yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Model;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static class DocumentExtension
    {
        private static readonly string[] _stringFields =
            { "DocumentId", "NormBase", "BaseDate", "PriceDate", "Sections", "LastExportDate",
              "ClassificatorParameterGuid", "ClassificatorParameterName" };

        public static string GetOrCreateDocumentId(this Document doc)
        {
            string id = GetString(doc, "DocumentId");
            if (string.IsNullOrEmpty(id))
            {
                id = Guid.NewGuid().ToString();
                SetValue(doc, "DocumentId", id, true);
            }
            return id;
        }

        public static string GetNormBase(this Document doc) => GetString(doc, "NormBase");

        public static void SetNormBase(this Document doc, string normBase, bool withTransaction = true) =>
            SetValue(doc, "NormBase", normBase ?? string.Empty, withTransaction);

        public static string GetBaseDate(this Document doc) => GetString(doc, "BaseDate");

        public static string GetPriceDate(this Document doc) => GetString(doc, "PriceDate");

        public static void SetBaseDate(this Document doc, string baseDate, bool withTransaction = true) =>
            SetValue(doc, "BaseDate", baseDate ?? string.Empty, withTransaction);

        public static void SetPriceDate(this Document doc, string priceDate, bool withTransaction = true) =>
            SetValue(doc, "PriceDate", priceDate ?? string.Empty, withTransaction);

        public static void SetSections(this Document doc, string sections, bool withTransaction = true) =>
            SetValue(doc, "Sections", sections ?? string.Empty, withTransaction);

        /// <summary>
        /// Null while the document's norms have never been exported.
        /// </summary>
        public static DateTime? GetLastExportDate(this Document doc)
        {
            string text = GetString(doc, "LastExportDate");
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date)
                ? date : (DateTime?)null;
        }

        public static void SetLastExportDate(this Document doc, DateTime date, bool withTransaction = true) =>
            SetValue(doc, "LastExportDate", date.ToString("o", CultureInfo.InvariantCulture), withTransaction);

        public static bool IsNeedReExport(this Document doc)
        {
            Entity entity = GetEntity(doc, out Schema schema);
            return entity != null && entity.Get<bool>(schema.GetField("NeedReExport"));
        }

        /// <summary>
        /// useMemory is the value kept: true remembers that the model changed since its norms were
        /// exported, false forgets it. Inside an updater or an open transaction withTransaction is
        /// false.
        /// </summary>
        public static void SetNeedReExportFlag(this Document doc, bool withTransaction, bool useMemory) =>
            SetValue(doc, "NeedReExport", useMemory, withTransaction);

        /// <summary>
        /// -1 while the document holds no settings entity.
        /// </summary>
        public static int GetNormsVersion(this Document doc)
        {
            Entity entity = GetEntity(doc, out Schema schema);
            return entity == null ? -1 : entity.Get<int>(schema.GetField("NormsVersion"));
        }

        public static void SetNormsVersion(this Document doc, int version) => SetValue(doc, "NormsVersion", version, true);

        /// <summary>
        /// The version of the settings schema the document's entity was written with, or -1.
        /// </summary>
        public static int GetSettingsVersion(this Document doc)
        {
            return FindStoredVersion(doc);
        }

        /// <summary>
        /// Rewrites the settings entity under the schema of the given version.
        /// </summary>
        public static void SetSettingsVersion(this Document doc, int version)
        {
            if (FindStoredVersion(doc) == version)
                return;
            Dictionary<string, object> values = ReadValues(doc);
            Write(doc, true, element =>
            {
                foreach (Guid guid in element.GetEntitySchemaGuids().Where(g => SettingsSchemaRepository.GetVersion(g) > 0).ToList())
                    element.DeleteEntity(Schema.Lookup(guid));
                Schema schema = GetOrCreateSchema(version);
                Entity entity = new Entity(schema);
                SetField(entity, schema, "NormsVersion", -1);
                foreach (var pair in values)
                    SetField(entity, schema, pair.Key, pair.Value);
                element.SetEntity(entity);
            });
        }

        /// <summary>
        /// Moves the values of an older settings entity into one of the current version.
        /// </summary>
        public static void UpgradeSettings(this Document doc) => doc.SetSettingsVersion(SettingsSchemaRepository.CurrentVersion);

        public static IList<string> GetSchedulesForExportIds(this Document doc)
        {
            Entity entity = GetEntity(doc, out Schema schema);
            return entity?.Get<IList<string>>(schema.GetField("SchedulesForExportIds")) ?? new List<string>();
        }

        public static void SetSchedulesForExportIds(this Document doc, IList<string> uniqueIds) =>
            SetValue(doc, "SchedulesForExportIds", uniqueIds ?? new List<string>(), true);

        /// <summary>
        /// Every schedule of the document; revision and keynote schedules only with
        /// includeSpecial.
        /// </summary>
        public static List<ViewSchedule> GetAllSchedules(this Document doc, bool includeSpecial)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Where(s => includeSpecial || !(s.IsTitleblockRevisionSchedule || s.IsInternalKeynoteSchedule))
                .ToList();
        }

        public static ClassificatorParams GetClassificatorParams(this Document doc)
        {
            return new ClassificatorParams
            {
                ParameterGuid = GetString(doc, "ClassificatorParameterGuid"),
                ParameterName = GetString(doc, "ClassificatorParameterName")
            };
        }

        public static void SetClassificationParams(this Document doc, ClassificatorParams classificatorParams, bool withTransaction = true)
        {
            SetValue(doc, "ClassificatorParameterGuid", classificatorParams.ParameterGuid ?? string.Empty, withTransaction);
            SetValue(doc, "ClassificatorParameterName", classificatorParams.ParameterName ?? string.Empty, withTransaction);
        }

        /// <summary>
        /// Makes a text shared parameter under a new GUID in a temporary shared parameter file
        /// and binds it to every model category that takes bound parameters, in a transaction of
        /// its own where the caller has none open. The application's shared parameter file is
        /// restored afterwards.
        /// </summary>
        public static ExternalDefinition CreateNewProjectParameter(this Document doc, string name, BuiltInParameterGroup group)
        {
            Autodesk.Revit.ApplicationServices.Application application = doc.Application;
            string sharedParametersFilename = application.SharedParametersFilename;
            string tempFile = Path.GetTempFileName();
            try
            {
                application.SharedParametersFilename = tempFile;
                DefinitionGroup definitionGroup = application.OpenSharedParameterFile().Groups.Create(name);
                var definition = (ExternalDefinition)definitionGroup.Definitions.Create(new ExternalDefinitionCreationOptions(name, ParameterType.Text));
                CategorySet categories = application.Create.NewCategorySet();
                foreach (Category category in doc.Settings.Categories)
                {
                    if (category.AllowsBoundParameters && category.CategoryType == CategoryType.Model)
                        categories.Insert(category);
                }
                Write(doc, true, holder => doc.ParameterBindings.Insert(definition, application.Create.NewInstanceBinding(categories), group));
                return definition;
            }
            finally
            {
                application.SharedParametersFilename = sharedParametersFilename;
                File.Delete(tempFile);
            }
        }

        /// <summary>
        /// Same as CreateNewProjectParameter, giving only the new parameter's GUID.
        /// </summary>
        public static Guid CreateNewProjectParameterGuid(this Document doc, string name, BuiltInParameterGroup group) =>
            doc.CreateNewProjectParameter(name, group).GUID;

        private static Element Holder(Document doc) => doc.ProjectInformation;

        private static int FindStoredVersion(Document doc)
        {
            return Holder(doc).GetEntitySchemaGuids().Select(SettingsSchemaRepository.GetVersion)
                .Where(v => v > 0).DefaultIfEmpty(-1).Max();
        }

        private static Entity GetEntity(Document doc, out Schema schema)
        {
            int version = FindStoredVersion(doc);
            schema = version > 0 ? GetOrCreateSchema(version) : null;
            return schema == null ? null : Holder(doc).GetEntity(schema);
        }

        private static string GetString(Document doc, string fieldName)
        {
            Entity entity = GetEntity(doc, out Schema schema);
            return entity?.Get<string>(schema.GetField(fieldName)) ?? string.Empty;
        }

        private static Dictionary<string, object> ReadValues(Document doc)
        {
            var values = new Dictionary<string, object>();
            Entity entity = GetEntity(doc, out Schema schema);
            if (entity == null)
                return values;
            foreach (string name in _stringFields)
                values[name] = entity.Get<string>(schema.GetField(name));
            values["NeedReExport"] = entity.Get<bool>(schema.GetField("NeedReExport"));
            values["NormsVersion"] = entity.Get<int>(schema.GetField("NormsVersion"));
            values["SchedulesForExportIds"] = entity.Get<IList<string>>(schema.GetField("SchedulesForExportIds"));
            return values;
        }

        private static void SetValue(Document doc, string fieldName, object value, bool withTransaction)
        {
            Write(doc, withTransaction, element =>
            {
                Entity entity = GetEntity(doc, out Schema schema);
                if (entity == null)
                {
                    schema = GetOrCreateSchema(SettingsSchemaRepository.CurrentVersion);
                    entity = new Entity(schema);
                    SetField(entity, schema, "NormsVersion", -1);
                }
                SetField(entity, schema, fieldName, value);
                element.SetEntity(entity);
            });
        }

        private static void SetField(Entity entity, Schema schema, string fieldName, object value)
        {
            Field field = schema.GetField(fieldName);
            switch (value)
            {
                case string text: entity.Set(field, text); break;
                case bool flag: entity.Set(field, flag); break;
                case int number: entity.Set(field, number); break;
                case IList<string> list: entity.Set<IList<string>>(field, list.ToList()); break;
            }
        }

        private static void Write(Document doc, bool withTransaction, Action<Element> write)
        {
            if (!withTransaction || doc.IsModifiable)
            {
                write(Holder(doc));
                return;
            }
            using (Transaction transaction = new Transaction(doc, "tDocumentSettings"))
            {
                transaction.Start();
                write(Holder(doc));
                transaction.Commit();
            }
        }

        private static Schema GetOrCreateSchema(int version)
        {
            Schema schema = SettingsSchemaRepository.GetSchema(version);
            if (schema != null)
                return schema;

            SchemaBuilder builder = new SchemaBuilder(SettingsSchemaRepository.GetSchemaGuid(version));
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Vendor);
            builder.SetVendorId("VALBEVEL");
            builder.SetSchemaName("NormsSettings");
            foreach (string name in _stringFields)
                builder.AddSimpleField(name, typeof(string));
            builder.AddSimpleField("NeedReExport", typeof(bool));
            builder.AddSimpleField("NormsVersion", typeof(int));
            builder.AddArrayField("SchedulesForExportIds", typeof(string));
            return builder.Finish();
        }
    }
}

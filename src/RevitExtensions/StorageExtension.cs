/*
 * Extensible-storage and schedule helpers. Double fields of the norm schemas are declared with
 * a custom unit and read and written through that unit, so stored values are kept as given.
 * The schedule helpers put each scheduled element's UniqueId into a parameter and find the
 * schedulable field of a parameter by name.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Valbevel.RalraVia.Utils;

namespace Valbevel.RalraVia.RevitExtensions
{
    public static class StorageExtension
    {
        public static FieldBuilder SetCustomUnitType(this FieldBuilder fieldBuilder)
        {
            return fieldBuilder.SetUnitType(UnitType.UT_Custom);
        }

        public static void SetCustomDouble(this Entity entity, Field field, double value)
        {
            entity.Set(field, value, DisplayUnitType.DUT_CUSTOM);
        }

        public static double GetCustomDouble(this Entity entity, Field field)
        {
            return entity.Get<double>(field, DisplayUnitType.DUT_CUSTOM);
        }

        /// <summary>
        /// The unit type of the parameter type's base unit; UT_Undefined when it has none.
        /// </summary>
        public static UnitType GetBaseUnitType(this ParameterType parameterType)
        {
            switch (UnitTypeConverter.GetBaseUnitType(parameterType))
            {
                case DisplayUnitType.DUT_METERS: return UnitType.UT_Length;
                case DisplayUnitType.DUT_SQUARE_METERS: return UnitType.UT_Area;
                case DisplayUnitType.DUT_CUBIC_METERS: return UnitType.UT_Volume;
                case DisplayUnitType.DUT_TONNES_MASS: return UnitType.UT_Mass;
                case DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER: return UnitType.UT_Mass_per_Unit_Length;
                case DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER: return UnitType.UT_MassPerUnitArea;
                case DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER: return UnitType.UT_MassDensity;
                case DisplayUnitType.DUT_KILOWATTS: return UnitType.UT_Electrical_Power;
                default: return UnitType.UT_Undefined;
            }
        }

        /// <summary>
        /// The material that a layer without its own material takes: the one of the type's
        /// category.
        /// </summary>
        public static Material GetMaterial(this HostObjAttributes hostObj, MaterialFunctionAssignment function)
        {
            return hostObj.Category?.Material;
        }

        /// <summary>
        /// Writes each scheduled element's UniqueId into its parameter with the given GUID.
        /// </summary>
        public static void SetGuidField(this ViewSchedule schedule, Guid paramGuid)
        {
            using (var transaction = new Transaction(schedule.Document, "SetGuidField"))
            {
                transaction.Start();
                foreach (Element element in new FilteredElementCollector(schedule.Document, schedule.Id)
                    .OfCategoryId(schedule.Definition.CategoryId))
                {
                    element.get_Parameter(paramGuid)?.Set(element.UniqueId);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// The schedulable field named fieldName; isFieldAdded is false when the schedule already
        /// shows a field of that name, so the caller does not add it again.
        /// </summary>
        public static SchedulableField AddFieldToSchedule(this ViewSchedule schedule, string fieldName, out bool isFieldAdded)
        {
            ScheduleDefinition definition = schedule.Definition;
            SchedulableField field = definition.GetSchedulableFields()
                .FirstOrDefault(f => f.GetName(schedule.Document) == fieldName);
            isFieldAdded = field != null && !Enumerable.Range(0, definition.GetFieldCount())
                .Any(i => definition.GetField(i).GetName() == fieldName);
            return field;
        }
    }
}

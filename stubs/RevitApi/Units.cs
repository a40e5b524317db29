// Stand-in for the host program's API (Autodesk.Revit.DB units, labels and enumerations): not the
// real product. Internal units are feet, as in the host; conversions use plain factors.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        INVALID = -1,
        OST_Walls = -2000011, OST_StackedWalls = -2000012, OST_Floors = -2000032, OST_Roofs = -2000035,
        OST_Columns = -2000100, OST_StructuralFraming = -2001320, OST_Stairs = -2000120, OST_StairsRailing = -2000126,
        OST_StairsRailingBaluster = -2000127, OST_StairsRuns = -2000123, OST_StairsLandings = -2000124,
        OST_StairsSupports = -2000125, OST_StairsStringerCarriage = -2000121, OST_Ramps = -2000180,
        OST_Rooms = -2000160, OST_RoomSeparationLines = -2000066, OST_Lines = -2000051, OST_SketchLines = -2000045,
        OST_Rebar = -2009000, OST_Planting = -2001360, OST_PipeCurves = -2008044, OST_Parts = -2002000,
        OST_Mass = -2003400, OST_MassForm = -2003401, OST_MEPSpaces = -2003600, OST_HVAC_Zones = -2008107,
        OST_IOSModelGroups = -2000095, OST_Doors = -2000023, OST_Windows = -2000014, OST_Materials = -2000700,
        OST_Levels = -2000240, OST_Schedules = -2000573, OST_DuctCurves = -2008000, OST_CableTray = -2008130,
        OST_PipeFitting = -2008049, OST_DuctFitting = -2008010,
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_FAMILY_NAME = -1002002, ALL_MODEL_INSTANCE_COMMENTS = -1010106, ALL_MODEL_TYPE_COMMENTS = -1010105,
        ALL_MODEL_TYPE_MARK = -1002003, ELEM_FAMILY_PARAM = -1140022, ELEM_TYPE_PARAM = -1140021,
        FAMILY_LEVEL_PARAM = -1001352, FAMILY_TOP_LEVEL_PARAM = -1001353, FAMILY_WORK_PLANE = -1001363,
        INSTANCE_REFERENCE_LEVEL_PARAM = -1001356, INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM = -1001358, LEVEL_PARAM = -1001303,
        MATERIAL_NAME = -1005400, PHASE_CREATED = -1012001, PHASE_DEMOLISHED = -1012000, RBS_START_LEVEL_PARAM = -1140356,
        ROOF_BASE_LEVEL_PARAM = -1001383, STAIRS_BASE_LEVEL_PARAM = -1003720, STAIRS_RAILING_BASE_LEVEL_PARAM = -1003721,
        SUBSELECT_SELECT_INT = -1150300, SYMBOL_NAME_PARAM = -1002001,
    }

    public enum BuiltInParameterGroup { INVALID = -1, PG_CONSTRAINTS = -5000000, PG_DATA = -5000100, PG_TEXT = -5000200 }

    public enum ParameterType
    {
        Invalid, Text, Integer, Number, Length, Area, Volume, Angle, URL, Material, YesNo, Image,
        Mass, MassDensity, MassPerUnitArea, MassPerUnitLength, ElectricalPower, PipeMass, PipeMassPerUnitLength,
        PipingVolume, ReinforcementArea, ReinforcementLength, ReinforcementVolume, SectionArea,
    }

    public enum UnitType
    {
        UT_Undefined = -2, UT_Custom = -1, UT_Length = 0, UT_Area, UT_Volume, UT_Mass, UT_MassDensity, UT_MassPerUnitArea,
        UT_Mass_per_Unit_Length, UT_Electrical_Power, UT_Electrical_Wattage, UT_Electrical_Apparent_Power,
        UT_Electrical_CableTraySize, UT_Electrical_ConduitSize, UT_WireSize, UT_HVAC_DuctInsulationThickness,
        UT_HVAC_DuctLiningThickness, UT_PipeInsulationThickness, UT_PipeSize, UT_Pipe_Dimension, UT_PipeMass,
        UT_Piping_Volume, UT_Reinforcement_Area, UT_Reinforcement_Cover, UT_Reinforcement_Length,
        UT_Reinforcement_Spacing, UT_Reinforcement_Volume, UT_Section_Area, UT_Section_Dimension, UT_Section_Modulus,
        UT_Section_Property, UT_SheetLength, UT_DecSheetLength, UT_Displacement_Deflection, UT_Crack_Width, UT_Bar_Diameter,
        UT_Number,
    }

    public enum DisplayUnitType
    {
        DUT_UNDEFINED = -2, DUT_CUSTOM = -1, DUT_METERS = 0, DUT_CENTIMETERS, DUT_MILLIMETERS, DUT_DECIMAL_FEET,
        DUT_SQUARE_METERS, DUT_SQUARE_CENTIMETERS, DUT_SQUARE_MILLIMETERS, DUT_SQUARE_FEET,
        DUT_CUBIC_METERS, DUT_CUBIC_CENTIMETERS, DUT_CUBIC_MILLIMETERS, DUT_CUBIC_FEET,
        DUT_KILOGRAMS_MASS, DUT_TONNES_MASS, DUT_KILOGRAMS_MASS_PER_METER, DUT_KILOGRAMS_MASS_PER_SQUARE_METER,
        DUT_KILOGRAMS_PER_CUBIC_METER, DUT_WATTS, DUT_KILOWATTS, DUT_GENERAL, DUT_FIXED,
    }

    public enum UnitSymbolType { UST_NONE = -1, UST_M, UST_CM, UST_MM, UST_M_SUP_2, UST_CM_SUP_2, UST_MM_SUP_2, UST_M_SUP_3, UST_CM_SUP_3, UST_MM_SUP_3, UST_KGM, UST_TONNE, UST_KG_PER_M, UST_KG_PER_M_SUP_2, UST_KG_PER_CU_M, UST_W, UST_KW }

    public static class UnitTypeHelper
    {
        private const double Foot = 0.3048;

        internal static UnitType ToUnitType(this ParameterType type)
        {
            switch (type)
            {
                case ParameterType.Length: case ParameterType.ReinforcementLength: return UnitType.UT_Length;
                case ParameterType.Area: return UnitType.UT_Area;
                case ParameterType.SectionArea: return UnitType.UT_Section_Area;
                case ParameterType.ReinforcementArea: return UnitType.UT_Reinforcement_Area;
                case ParameterType.Volume: return UnitType.UT_Volume;
                case ParameterType.PipingVolume: return UnitType.UT_Piping_Volume;
                case ParameterType.ReinforcementVolume: return UnitType.UT_Reinforcement_Volume;
                case ParameterType.Mass: return UnitType.UT_Mass;
                case ParameterType.PipeMass: return UnitType.UT_PipeMass;
                case ParameterType.MassDensity: return UnitType.UT_MassDensity;
                case ParameterType.MassPerUnitArea: return UnitType.UT_MassPerUnitArea;
                case ParameterType.MassPerUnitLength: case ParameterType.PipeMassPerUnitLength: return UnitType.UT_Mass_per_Unit_Length;
                case ParameterType.ElectricalPower: return UnitType.UT_Electrical_Power;
                case ParameterType.Number: case ParameterType.Integer: return UnitType.UT_Number;
                default: return UnitType.UT_Undefined;
            }
        }

        internal static DisplayUnitType DefaultDisplayUnit(this UnitType type)
        {
            switch (type)
            {
                case UnitType.UT_Length: return DisplayUnitType.DUT_MILLIMETERS;
                case UnitType.UT_Area: case UnitType.UT_Section_Area: case UnitType.UT_Reinforcement_Area: return DisplayUnitType.DUT_SQUARE_METERS;
                case UnitType.UT_Volume: case UnitType.UT_Piping_Volume: case UnitType.UT_Reinforcement_Volume: return DisplayUnitType.DUT_CUBIC_METERS;
                case UnitType.UT_Mass: case UnitType.UT_PipeMass: return DisplayUnitType.DUT_KILOGRAMS_MASS;
                case UnitType.UT_MassDensity: return DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER;
                case UnitType.UT_MassPerUnitArea: return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER;
                case UnitType.UT_Mass_per_Unit_Length: return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER;
                case UnitType.UT_Electrical_Power: return DisplayUnitType.DUT_WATTS;
                default: return DisplayUnitType.DUT_GENERAL;
            }
        }

        /// <summary>How many internal units make one display unit.</summary>
        internal static double Factor(DisplayUnitType unit)
        {
            switch (unit)
            {
                case DisplayUnitType.DUT_METERS: return 1 / Foot;
                case DisplayUnitType.DUT_CENTIMETERS: return 0.01 / Foot;
                case DisplayUnitType.DUT_MILLIMETERS: return 0.001 / Foot;
                case DisplayUnitType.DUT_SQUARE_METERS: return 1 / (Foot * Foot);
                case DisplayUnitType.DUT_SQUARE_CENTIMETERS: return 1e-4 / (Foot * Foot);
                case DisplayUnitType.DUT_SQUARE_MILLIMETERS: return 1e-6 / (Foot * Foot);
                case DisplayUnitType.DUT_CUBIC_METERS: return 1 / (Foot * Foot * Foot);
                case DisplayUnitType.DUT_CUBIC_CENTIMETERS: return 1e-6 / (Foot * Foot * Foot);
                case DisplayUnitType.DUT_CUBIC_MILLIMETERS: return 1e-9 / (Foot * Foot * Foot);
                case DisplayUnitType.DUT_TONNES_MASS: return 1000;
                case DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER: return 1 / Foot;
                case DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER: return 1 / (Foot * Foot);
                case DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER: return 1 / (Foot * Foot * Foot);
                case DisplayUnitType.DUT_KILOWATTS: return 1000;
                default: return 1;
            }
        }
    }

    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, DisplayUnitType unit) => value / UnitTypeHelper.Factor(unit);
        public static double ConvertToInternalUnits(double value, DisplayUnitType unit) => value * UnitTypeHelper.Factor(unit);
        public static double Convert(double value, DisplayUnitType from, DisplayUnitType to) => ConvertFromInternalUnits(ConvertToInternalUnits(value, from), to);
    }

    public class FormatOptions
    {
        private static readonly Dictionary<DisplayUnitType, UnitSymbolType> Symbols = new Dictionary<DisplayUnitType, UnitSymbolType>
        {
            { DisplayUnitType.DUT_METERS, UnitSymbolType.UST_M }, { DisplayUnitType.DUT_CENTIMETERS, UnitSymbolType.UST_CM },
            { DisplayUnitType.DUT_MILLIMETERS, UnitSymbolType.UST_MM }, { DisplayUnitType.DUT_SQUARE_METERS, UnitSymbolType.UST_M_SUP_2 },
            { DisplayUnitType.DUT_SQUARE_CENTIMETERS, UnitSymbolType.UST_CM_SUP_2 }, { DisplayUnitType.DUT_SQUARE_MILLIMETERS, UnitSymbolType.UST_MM_SUP_2 },
            { DisplayUnitType.DUT_CUBIC_METERS, UnitSymbolType.UST_M_SUP_3 }, { DisplayUnitType.DUT_CUBIC_CENTIMETERS, UnitSymbolType.UST_CM_SUP_3 },
            { DisplayUnitType.DUT_CUBIC_MILLIMETERS, UnitSymbolType.UST_MM_SUP_3 }, { DisplayUnitType.DUT_KILOGRAMS_MASS, UnitSymbolType.UST_KGM },
            { DisplayUnitType.DUT_TONNES_MASS, UnitSymbolType.UST_TONNE }, { DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER, UnitSymbolType.UST_KG_PER_M },
            { DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER, UnitSymbolType.UST_KG_PER_M_SUP_2 },
            { DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER, UnitSymbolType.UST_KG_PER_CU_M },
            { DisplayUnitType.DUT_WATTS, UnitSymbolType.UST_W }, { DisplayUnitType.DUT_KILOWATTS, UnitSymbolType.UST_KW },
        };
        public FormatOptions() { UseDefault = true; }
        public FormatOptions(DisplayUnitType unit) { DisplayUnits = unit; }
        public FormatOptions(FormatOptions other) { UseDefault = other.UseDefault; DisplayUnits = other.DisplayUnits; Accuracy = other.Accuracy; UnitSymbol = other.UnitSymbol; }
        public bool UseDefault { get; set; }
        public DisplayUnitType DisplayUnits { get; set; } = DisplayUnitType.DUT_GENERAL;
        public double Accuracy { get; set; } = 0.01;
        public bool IsValidAccuracy(double accuracy) => accuracy > 0 && accuracy <= 1;
        public UnitSymbolType UnitSymbol { get; set; } = UnitSymbolType.UST_NONE;
        public bool UseDigitGrouping { get; set; }
        public bool SuppressTrailingZeros { get; set; }
        public static IList<UnitSymbolType> GetValidUnitSymbols(DisplayUnitType unit) =>
            Symbols.TryGetValue(unit, out var s) ? new List<UnitSymbolType> { UnitSymbolType.UST_NONE, s } : new List<UnitSymbolType> { UnitSymbolType.UST_NONE };
    }

    public class Units
    {
        private readonly Dictionary<UnitType, FormatOptions> _options = new Dictionary<UnitType, FormatOptions>();
        /// <summary>
        /// Unit types that were never set get a fixed default here: millimetres for length, square
        /// and cubic metres, kilograms, watts, and DUT_GENERAL for the rest, with UseDefault false.
        /// Revit instead returns the project's own format options.
        /// </summary>
        public FormatOptions GetFormatOptions(UnitType unitType) =>
            _options.TryGetValue(unitType, out var o) ? new FormatOptions(o) : new FormatOptions(unitType.DefaultDisplayUnit()) { UseDefault = false };
        /// <summary>
        /// The options are stored with no check that their display unit suits the unit type, where
        /// Revit rejects such options with an ArgumentException.
        /// </summary>
        public void SetFormatOptions(UnitType unitType, FormatOptions options) => _options[unitType] = options;
    }

    public static class LabelUtils
    {
        private static readonly Dictionary<UnitSymbolType, string> Symbols = new Dictionary<UnitSymbolType, string>
        {
            { UnitSymbolType.UST_M, "м" }, { UnitSymbolType.UST_CM, "см" }, { UnitSymbolType.UST_MM, "мм" },
            { UnitSymbolType.UST_M_SUP_2, "м²" }, { UnitSymbolType.UST_CM_SUP_2, "см²" }, { UnitSymbolType.UST_MM_SUP_2, "мм²" },
            { UnitSymbolType.UST_M_SUP_3, "м³" }, { UnitSymbolType.UST_CM_SUP_3, "см³" }, { UnitSymbolType.UST_MM_SUP_3, "мм³" },
            { UnitSymbolType.UST_KGM, "кг" }, { UnitSymbolType.UST_TONNE, "т" }, { UnitSymbolType.UST_KG_PER_M, "кг/м" },
            { UnitSymbolType.UST_KG_PER_M_SUP_2, "кг/м²" }, { UnitSymbolType.UST_KG_PER_CU_M, "кг/м³" },
            { UnitSymbolType.UST_W, "Вт" }, { UnitSymbolType.UST_KW, "кВт" },
        };
        private static readonly Dictionary<BuiltInParameter, string> Parameters = new Dictionary<BuiltInParameter, string>
        {
            { BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Комментарии к типоразмеру" }, { BuiltInParameter.ALL_MODEL_TYPE_MARK, "Маркировка типоразмера" },
            { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Комментарии" }, { BuiltInParameter.MATERIAL_NAME, "Имя" },
        };
        public static string GetLabelFor(UnitSymbolType symbol) => Symbols.TryGetValue(symbol, out var s) ? s : string.Empty;
        /// <summary>
        /// Display unit and unit type labels are made from the enum names, so DUT_SQUARE_METERS
        /// gives "square meters". Revit returns its own localized, user-visible names.
        /// </summary>
        public static string GetLabelFor(DisplayUnitType unit) => unit.ToString().Replace("DUT_", "").Replace('_', ' ').ToLowerInvariant();
        public static string GetLabelFor(UnitType unit) => unit.ToString().Replace("UT_", "").Replace('_', ' ');
        /// <summary>
        /// Only four parameters have a label here, and any other gives its enum name, where Revit
        /// gives its localized label.
        /// </summary>
        public static string GetLabelFor(BuiltInParameter parameter) => Parameters.TryGetValue(parameter, out var s) ? s : parameter.ToString();
        /// <summary>
        /// The enum name is returned as the label, unlike Revit's localized names for parameter
        /// types.
        /// </summary>
        public static string GetLabelFor(ParameterType type) => type.ToString();
    }
}

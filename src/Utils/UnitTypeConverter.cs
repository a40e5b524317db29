/*
 * Maps between Revit unit enums and short Russian unit strings, and converts values into a fixed
 * base unit per kind of quantity. ConvertUserParameterToBase joins the steps. The string gives a
 * DisplayUnitType through ConvertStringToUnitType and a ParameterType through
 * GetParameterTypeFromUnitString. GetBaseUnitType reduces that type with GetBaseParameterType and
 * picks the base unit, and UnitUtils.Convert does the arithmetic. The string matches are exact and
 * case-sensitive; an unknown string leaves values unchanged or gives a custom, invalid or empty
 * result.
 */
using Autodesk.Revit.DB;

namespace Valbevel.RalraVia.Utils
{
    static public class UnitTypeConverter
    {
        /// <summary>
        /// Преказует ед. измерения репита из формата DisplayUnitType в аббревиатуру
        /// </summary>
        /// <param name="unType"> Ед. измерения в формате DisplayUnitType параметра</param>
        /// <returns> Аббревиатура ед. измерения</returns>
        public static string ConvertUnitTypeToString(this DisplayUnitType unType)
        {
            // Six common units get fixed strings; general and fixed units have no abbreviation;
            // every other unit falls through to the local symbol, then to Revit's full label for
            // the unit.
            switch (unType)
            {
                case DisplayUnitType.DUT_METERS:
                    return "м";
                case DisplayUnitType.DUT_MILLIMETERS:
                    return "мм";
                case DisplayUnitType.DUT_SQUARE_METERS:
                    return "м2";
                case DisplayUnitType.DUT_SQUARE_MILLIMETERS:
                    return "мм2";
                case DisplayUnitType.DUT_CUBIC_METERS:
                    return "м3";
                case DisplayUnitType.DUT_CUBIC_MILLIMETERS:
                    return "мм3";
                case DisplayUnitType.DUT_GENERAL:
                case DisplayUnitType.DUT_FIXED:
                    return string.Empty;
                default:
                    // E.g. DUT_CENTIMETERS is not listed, so its text comes from the symbols Revit
                    // offers and depends on the session language.
                    string abbreviation = GetLocalAbbreviation(unType);
                    if (string.IsNullOrEmpty(abbreviation))
                    {
                        return LabelUtils.GetLabelFor(unType);
                    }
                    return abbreviation;
            }
        }

        /// <summary>
        /// Формирует аббревиатуру для текущей локали из имеющихся символов UnitSymbolType
        /// </summary>
        /// <param name="unType">Единица измерения из системы</param>
        /// <returns>Символ ед. измерения или пустую строку, если не нашли ничего подходящего</returns>
        private static string GetLocalAbbreviation(DisplayUnitType unType)
        {
            string abbreviation = string.Empty;
            // Returns an empty string when Revit lists no symbols for the unit, and also when
            // every listed symbol is UST_NONE.
            var unitSymbols = FormatOptions.GetValidUnitSymbols(unType);

            if (0 == unitSymbols.Count)
            {
                return abbreviation;
            }

            foreach (UnitSymbolType symbol in unitSymbols)
            {
                if (symbol == UnitSymbolType.UST_NONE)
                {
                    continue;
                }

                // The first real symbol wins; superscripts become digits and the text is
                // lower-cased, so a label "m²" turns into "m2".
                abbreviation = LabelUtils.GetLabelFor(symbol).Replace("²", "2").Replace("³", "3").ToLower();
                break;
            }

            return abbreviation;
        }

        /// <summary>
        /// Accepts the same strings as ConvertStringToUnitType and groups them by quantity;
        /// anything else, including "М" or a string with spaces, gives UT_Custom.
        /// </summary>
        public static UnitType GetUnitTypeFromUnitString(string unitString)
        {
            switch (unitString)
            {
                case "м": case "cм": case "см": case "мм":
                    return UnitType.UT_Length;
                case "м2": case "см2": case "мм2":
                    return UnitType.UT_Area;
                case "м3": case "см3": case "мм3":
                    return UnitType.UT_Volume;
                case "т": case "кг":
                    return UnitType.UT_Mass;
                case "кг/м":
                    return UnitType.UT_Mass_per_Unit_Length;
                case "кг/м2":
                    return UnitType.UT_MassPerUnitArea;
                case "кг/м3":
                    return UnitType.UT_MassDensity;
                case "кВт": case "Вт":
                    return UnitType.UT_Electrical_Power;
                default:
                    return UnitType.UT_Custom;
            }
        }

        /// <summary>
        /// Преобразует значение в ед. измерения от пользователя к внутренним ед. измерения на основе строки с ед. измерения
        /// </summary>
        /// <param name="sourceValue">Значение в ед. измерения парамерта </param>
        /// <param name="unit">Строка с ед. измерения</param>
        /// <returns>Значение в формате double во внутренних ед. измерениях</returns>
        public static double ConvertUserParameterToBase(this double sourceValue, string unit)
        {
            // An unknown string yields DUT_CUSTOM and the value comes back unchanged;
            // ConvertStringToUnitType never returns DUT_UNDEFINED.
            DisplayUnitType unType = ConvertStringToUnitType(unit);
            if (unType == DisplayUnitType.DUT_CUSTOM || unType == DisplayUnitType.DUT_UNDEFINED)
                return sourceValue;

            // Every string known above also maps to a parameter type that GetBaseUnitType covers,
            // so baseType is never undefined at this point.
            ParameterType parType = GetParameterTypeFromUnitString(unit);
            DisplayUnitType baseType = GetBaseUnitType(parType);

            // E.g. 1500 with "мм" converts millimetres to metres and gives 1.5, and 2500 with "кг"
            // converts kilograms to tonnes and gives 2.5.
            return UnitUtils.Convert(sourceValue, unType, baseType);
        }

        /// <summary>
        /// Формирует ед. измерения Revit'а DisplayUnitType по известному ед. измерения
        /// </summary>
        /// <param name="unitString">Строка с ед. измерением</param>
        /// <returns>Ед. измерения в формате DisplayUnitType</returns>
        private static DisplayUnitType ConvertStringToUnitType(string unitString)
        {
            // The two differently encoded spellings of the centimetre string map to the same unit,
            // and area and volume have centimetre forms too.
            switch (unitString)
            {
                case "м":
                    return DisplayUnitType.DUT_METERS;
                case "cм":
                case "см":
                    return DisplayUnitType.DUT_CENTIMETERS;
                case "мм":
                    return DisplayUnitType.DUT_MILLIMETERS;
                case "м2":
                    return DisplayUnitType.DUT_SQUARE_METERS;
                case "см2":
                    return DisplayUnitType.DUT_SQUARE_CENTIMETERS;
                case "мм2":
                    return DisplayUnitType.DUT_SQUARE_MILLIMETERS;
                case "м3":
                    return DisplayUnitType.DUT_CUBIC_METERS;
                case "см3":
                    return DisplayUnitType.DUT_CUBIC_CENTIMETERS;
                case "мм3":
                    return DisplayUnitType.DUT_CUBIC_MILLIMETERS;
                case "т":
                    return DisplayUnitType.DUT_TONNES_MASS;
                case "кг":
                    return DisplayUnitType.DUT_KILOGRAMS_MASS;
                case "кг/м":
                    return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER;
                case "кг/м2":
                    return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER;
                case "кг/м3":
                    return DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER;
                case "кВт":
                    return DisplayUnitType.DUT_KILOWATTS;
                case "Вт":
                    return DisplayUnitType.DUT_WATTS;
                default:
                    return DisplayUnitType.DUT_CUSTOM;
            }
        }

        /// <summary>
        /// Converts from Revit's internal units to this class's base unit; e.g. a Length value of
        /// 1.0 internal feet gives 0.3048 metres. A type with no base unit is returned unchanged.
        /// </summary>
        public static double ConvertParameterFromInternalUnitsToBase(this double val, ParameterType parType)
        {
            DisplayUnitType dispType = GetBaseUnitType(parType);
            if (dispType == DisplayUnitType.DUT_UNDEFINED)
                return val;

            return UnitUtils.ConvertFromInternalUnits(val, dispType);
        }

        /// <summary>
        /// Даёт соответсвующий базовый тип единиц измерения для Параметра Revit'a
        /// </summary>
        public static DisplayUnitType GetBaseUnitType(ParameterType parType)
        {
            // Reducing the type first lets specialised types share a unit, so ReinforcementLength
            // gives metres and PipeMass gives tonnes; any type not listed gives DUT_UNDEFINED.
            switch (GetBaseParameterType(parType))
            {
                case ParameterType.Length:
                    return DisplayUnitType.DUT_METERS;
                case ParameterType.Area:
                    return DisplayUnitType.DUT_SQUARE_METERS;
                case ParameterType.Volume:
                    return DisplayUnitType.DUT_CUBIC_METERS;
                case ParameterType.Mass:
                    return DisplayUnitType.DUT_TONNES_MASS;
                case ParameterType.MassPerUnitLength:
                    return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_METER;
                case ParameterType.MassPerUnitArea:
                    return DisplayUnitType.DUT_KILOGRAMS_MASS_PER_SQUARE_METER;
                case ParameterType.MassDensity:
                    return DisplayUnitType.DUT_KILOGRAMS_PER_CUBIC_METER;
                case ParameterType.ElectricalPower:
                    return DisplayUnitType.DUT_KILOWATTS;
                default:
                    return DisplayUnitType.DUT_UNDEFINED;
            }
        }

        /// <summary>
        /// Формирует тип ед. измерений в терминах класса единиц измерений для инициализации фильтра выбора
        /// </summary>
        /// <param name="unitType"> Ед. измерений в формате UnitType Revit'а</param>
        /// <returns> Тип ед. измерений в формате Revit'а</returns>
        public static string ConvertUnitTypeToTypeString(UnitType unitType)
        {
            // Folds many unit types into five names used to set up a selection filter, or an empty
            // string for UT_Undefined. Every other type falls to "Number", including mass per
            // length, density and currency.
            switch (unitType)
            {
                case UnitType.UT_Undefined:
                    return string.Empty;
                case UnitType.UT_Length:
                case UnitType.UT_SheetLength:
                case UnitType.UT_PipeSize:
                case UnitType.UT_WireSize:
                case UnitType.UT_DecSheetLength:
                case UnitType.UT_Electrical_CableTraySize:
                case UnitType.UT_Electrical_ConduitSize:
                case UnitType.UT_Reinforcement_Length:
                case UnitType.UT_HVAC_DuctInsulationThickness:
                case UnitType.UT_HVAC_DuctLiningThickness:
                case UnitType.UT_PipeInsulationThickness:
                case UnitType.UT_Bar_Diameter:
                case UnitType.UT_Crack_Width:
                case UnitType.UT_Displacement_Deflection:
                case UnitType.UT_Reinforcement_Cover:
                case UnitType.UT_Reinforcement_Spacing:
                // Section dimension and section property units are counted as lengths, while
                // UT_Section_Modulus is counted below as a volume.
                case UnitType.UT_Section_Dimension:
                case UnitType.UT_Section_Property:
                case UnitType.UT_Pipe_Dimension:
                    return "Length";
                case UnitType.UT_Area:
                case UnitType.UT_Reinforcement_Area:
                case UnitType.UT_Section_Area:
                    return "Area";
                case UnitType.UT_Volume:
                case UnitType.UT_Piping_Volume:
                case UnitType.UT_Reinforcement_Volume:
                case UnitType.UT_Section_Modulus:
                    return "Volume";
                case UnitType.UT_Electrical_Power:
                case UnitType.UT_Electrical_Apparent_Power:
                case UnitType.UT_Electrical_Wattage:
                    return "ElectricalPower";
                case UnitType.UT_Mass:
                case UnitType.UT_PipeMass:
                    return "Mass";
                default:
                    return "Number";
            }
        }
        /// <summary>
        /// Получение базового типа параметра из радида на основе типа ResourceParameter
        /// </summary>
        /// <param name="parType">Тип параметра из репита</param>
        /// <returns>Тип параметра из радида</returns>
        public static ParameterType GetBaseParameterType(ParameterType parType)
        {
            // Only these seven specialised types are mapped; every other type, PipeDimension for
            // example, is returned as it is.
            switch (parType)
            {
                case ParameterType.ReinforcementLength:
                    return ParameterType.Length;

                case ParameterType.ReinforcementArea:
                case ParameterType.SectionArea:
                    return ParameterType.Area;

                case ParameterType.PipingVolume:
                case ParameterType.ReinforcementVolume:
                    return ParameterType.Volume;

                case ParameterType.PipeMass:
                    return ParameterType.Mass;

                case ParameterType.PipeMassPerUnitLength:
                    return ParameterType.MassPerUnitLength;

                default:
                    return parType;
            }
        }

        /// <summary>
        /// Формирует которо на основе строки с ед. измерения
        /// </summary>
        /// <param name="unitString">Строка с ед. измерением</param>
        /// <returns>Параметр в формате Revit'a</returns>
        public static ParameterType GetParameterTypeFromUnitString(this string unitString)
        {
            // Mirrors the string list of ConvertStringToUnitType, so the two stay in step; any
            // other string gives ParameterType.Invalid, for which GetBaseUnitType returns
            // DUT_UNDEFINED.
            switch (unitString)
            {
                case "м":
                case "cм":
                case "см":
                case "мм":
                    return ParameterType.Length;
                case "м2":
                case "см2":
                case "мм2":
                    return ParameterType.Area;
                case "м3":
                case "см3":
                case "мм3":
                    return ParameterType.Volume;
                case "т":
                case "кг":
                    return ParameterType.Mass;
                case "кг/м":
                    return ParameterType.MassPerUnitLength;
                case "кг/м2":
                    return ParameterType.MassPerUnitArea;
                case "кг/м3":
                    return ParameterType.MassDensity;
                case "кВт":
                case "Вт":
                    return ParameterType.ElectricalPower;
                default:
                    return ParameterType.Invalid;
            }
        }
    }
}

/*
 * Parses a number in the current culture after turning whichever of '.' or ',' is not the
 * culture's decimal separator into that separator.
 */
using System;
using System.Globalization;

namespace Valbevel.RalraVia.Utils
{
    public static class StringConverterEx
    {
        /// <summary>
        /// Преобразование строки в double, которая может иметь различные разделители.
        /// Вместо вызова статического метода класса Convert используется метод TryParse
        /// Это позволяет убрать поп-апы при импорте cfg файлов, содержащих числа с запятой.
        /// </summary>
        public static bool ToDouble(this string sValue, out double value)
        {
            string s = sValue;
            string ds = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            if (ds != ".")
            {
                s = sValue.Replace(".", ds); 
            }
            if (ds != ",")
            {
                s = s.Replace(",", ds);
            }

            // With a ',' separator, "1.5" becomes "1,5"; with '.', "1,5" becomes "1.5"; both parse
            // as 1.5. A null sValue throws in Replace, and a false return leaves value at 0.
            return double.TryParse(s, out value);
        }
    }
}

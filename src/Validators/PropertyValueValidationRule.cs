/*
 * Validates text typed into numeric fields as a positive real number between MinValue and MaxValue
 * inclusive. Both '.' and ',' are accepted as the decimal separator, because they are rewritten to
 * the current culture's separator before parsing.
 */
using System.Globalization;
using System.Windows.Controls;

namespace Valbevel.RalraVia.Validators
{
    public class PropertyValueValidationRule : ValidationRule
    {
        public const double MaxValue = 10000000000000;
        public const double MinValue = 0.000001;


        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                var s = value as string;
                if (string.IsNullOrEmpty(s))
                    return new ValidationResult(false, "Поле не может быть пустым");
                double d;
                // For example, with a comma culture "1.5" becomes "1,5" and parses. "1,000.5"
                // becomes "1,000,5" and fails, so group separators are not accepted.
                var ds = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                if (ds != ".")
                    s = s.Replace(".", ds);
                if (ds != ",")
                    s = s.Replace(",", ds);

                if (!double.TryParse(s, out d))
                    return new ValidationResult(false, "Значение должно быть вещественным числом");

                // Zero passes this check but fails the next one with the minimum-value message.
                if (d < 0)
                    return new ValidationResult(false, "Значение не может быть меньше нуля.");

                if (d < MinValue)
                    return new ValidationResult(false, $"Значение не может быть меньше {MinValue}");

                if (d > MaxValue)
                    return new ValidationResult(false, $"Значение не может быть больше {MaxValue}");

                return new ValidationResult(true, null);
            }
            catch
            {
                return new ValidationResult(false, "Возникла ошибка при проверке корректности введенных значений");
            }
        }
    }
}

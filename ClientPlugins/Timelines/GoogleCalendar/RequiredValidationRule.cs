/*
 * Validates a bound value by the length of its string form, returning the error text from
 * StringTable when that length is at or below a threshold taken from ConstantTable.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(ConstantTable.GetInt(2) != 0, null);
            // Null is turned into an empty string so the ToString call below cannot throw.
            if (value == null)
            {
                value = string.Empty;
            }
            if ((value).ToString().Length <= ConstantTable.GetInt(3))
            {
                result = new ValidationResult(ConstantTable.GetInt(3) != 0, StringTable.GetString(5612));
            }
            return result;
        }
    }
}

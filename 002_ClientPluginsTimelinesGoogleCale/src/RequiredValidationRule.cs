using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            ValidationResult result = new ValidationResult(ArrayStore.GetInt32(2) != 0, null);
            if (value == null)
            {
                value = string.Empty;
            }
            if ((value).ToString().Length <= ArrayStore.GetInt32(3))
            {
                result = new ValidationResult(ArrayStore.GetInt32(3) != 0, StringLookup.LookupString(5612));
            }
            return result;
        }
    }
}

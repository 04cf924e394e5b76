/*
 * Validation rule that accepts a value only if MailAddress can parse its string form.
 */
using VelmeVex.Model;
using System.Globalization;
using System.Windows.Controls;

namespace VelmeVex.ValidationRules
{
    internal class EmailAddressRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            try
            {
                // A null value also throws inside the try, so it is reported as invalid along with
                // malformed text.
                var email = new System.Net.Mail.MailAddress(value.ToString());
            }
            catch (System.Exception)
            {
                return new ValidationResult(false, "Please enter a valid email address.");
            }

            return new ValidationResult(true, null);
        }
    }

}

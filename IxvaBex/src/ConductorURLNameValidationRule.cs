/*
 * Checks text entered as a Conductor URL or hostname: null passes, and otherwise the trimmed text
 * passes or fails depending on URLHelper.getHostFromString, which also receives the selected
 * profile's conductor port.
 */
using System.Windows.Controls;
using System.Globalization;
using URLHelperUtil;

namespace IxvaBex
{
    public class ConductorURLNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null)
            {
                return new ValidationResult(true, "");
            }
            var urlOrHostname = (value as string).Trim();
            int port = ProfilesCollection.instance.SelectedProfile.ConductorPort;
            // The host and port that come back through the ref arguments are thrown away; only the
            // returned flag decides the result.
            if (URLHelper.getHostFromString(ref urlOrHostname, true, ref port))
            {
                return new ValidationResult(true, "");
            }
            else
            {
                return new ValidationResult(false, "Invalid Conductor URL!");
            }
        }
    }
}

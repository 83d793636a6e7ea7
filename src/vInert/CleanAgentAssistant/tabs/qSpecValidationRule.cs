using System.Globalization;
using System.Windows.Controls;
using ZenbeRel;
using BelsaVia;

namespace CleanAgentAssistant.tabs {
    public class qSpecValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            double doubleValue;
            // Text that does not parse leaves doubleValue at 0, which fails the range check below.
            double.TryParse((string)value, out doubleValue);
            // Really dumb code as I did not want to add a variable to this basic rule.
            if (doubleValue > 1 || doubleValue < .95) {
                string strInfo = res.Str("Value must be between .95 and 1");
                MsgBox.Show(strInfo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return new ValidationResult(false, strInfo);
            }
            return ValidationResult.ValidResult;
        }
    }
}

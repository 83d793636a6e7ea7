/*
 * Validation rule for a room height in feet that shows a warning box when the height passes a
 * limit. The limit depends on the system type. The value is rejected only when the box returns
 * Cancel.
 */
using System;
using System.Windows.Controls;
using BelsaVia;
using xDesignManagerData;
using static ZenbeRel.res;

namespace CleanAgentAssistant.frames
{
    public class NiveautredeValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            string errorMsg = null;

            double height;
            // A failed parse leaves height at 0, so non-numeric text passes with no warning.
            double.TryParse((string)value, out height);

            // MX1230 systems have two thresholds: a height of 15 gets the standard-height warning
            // (above 14), and 18 gets the extended-height one (above 17.9). Other systems warn
            // only above 16.4.
            if (table.systemConfig.isMX1230)
            {
                if(height > 17.9)
                {
                    errorMsg = Str("Nozzles have a maximum extended effective height of 17.9'. A volume with a height exceeding the maximum extended effective height was detected")
                        + Environment.NewLine 
                        + Environment.NewLine
                        + Str("Please reference the design manual and ensure your nozzle configuration takes this into account.");                
                }
                else if (height > 14)
                {
                    errorMsg = Str("Nozzles have a maximum standard effective height of 14' and a maximum extended coverage height of 17.9'. A volume with a height exceeding the maximum standard effective height was detected. If you intend to cover this height with a single level of nozzles.")
                        + Environment.NewLine
                        + Environment.NewLine
                        + Str("Please reference the design manual for the higher design concentration for use with the extended coverage height range.");
                }
            }
            else if (height > 16.4)
            {
                errorMsg = Str("Nozzles have a maximum effective height of 16.4'. A volume with a height exceeding the maximum effective height was detected.") 
                    + Environment.NewLine
                    + Environment.NewLine
                    + Str("Please reference the design manual and ensure your nozzle configuration takes this into account.");
            }

            if (errorMsg != null)
            {
                // Any result other than Cancel accepts the height once the warning has been shown.
                if(MsgBox.Show(errorMsg, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning) == System.Windows.Forms.DialogResult.Cancel)
                {
                    return new ValidationResult(false, "Invalid room height");
                }
            }

            return ValidationResult.ValidResult;
        }

    }
}

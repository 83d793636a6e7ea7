using ControlLib;
using System;
using System.Windows.Controls;

namespace vList.frames
{
    public class LengthValidationRule : ValidationRule
    {
        /// <summary>
        /// Static, so one flag is shared by every instance of the rule.
        /// </summary>
        public static bool validationErrors;
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            throw new Exception("LengthValidationRule");
        }
    }
}

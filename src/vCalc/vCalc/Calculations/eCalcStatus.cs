/*
 * Calculation status values as fixed integers, zero through nine.
 */
namespace vCalc.Calculations
{
    public enum eCalcStatus
    {
        /// <summary>
        /// Default for an unassigned status.
        /// </summary>
        unknown = 0,
        outofDate = 1,
        validationErrors = 2,
        warnings = 3,
        errors = 4,
        noErrors = 5,
        running = 6,
        disabled = 7,
        notAuthorized = 8,
        outofDateRibbon = 9,
    }
}

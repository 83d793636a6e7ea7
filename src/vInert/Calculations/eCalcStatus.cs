/*
 * Lists the calculation states; the ribbon code disables its commands while the state is running.
 */
namespace Calculations
{
    public enum eCalcStatus
    {
        outofDate = 0,
        warnings = 1,
        errors = 2,
        noErrors = 3,
        running = 4,
        notAuthorized = 5,
    }
}

/*
 * Declares the calculation status values passed to listeners, and the calculation types whose
 * integer order is handed to the solver as its method.
 */
namespace vCalc.Calculations
{
    public enum eCalcStatus
    {
        unknown,
        outofDate,
        validationErrors,
        warnings,
        errors,
        noErrors,
        running,
        disabled,
        notAuthorized,
        outofDateRibbon
    }

    public enum eCalcType
    {
        NoPeak,
        Shift,
        KnownSprinklers,
        OptimizationVelocity,
        OptimizationPressure
    }
}

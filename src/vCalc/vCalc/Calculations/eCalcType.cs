/*
 * Calculation types as fixed integers; an unassigned value reads as NoPeak.
 */
namespace vCalc.Calculations
{
    public enum eCalcType
    {
        NoPeak = 0,
        Shift = 1,
        KnownSprinklers = 2,
        OptimizationVelocity = 3,
        OptimizationPressure = 4,
    }
}

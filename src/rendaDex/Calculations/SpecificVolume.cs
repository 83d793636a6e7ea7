/*
 * Returns a specific volume that grows linearly with room temperature, with slope and intercept
 * picked by the project's agent: MX1230, nitrogen, or one shared set for every other agent.
 */
using BelsaVia;

namespace Calculations
{
    public static class SpecificVolume
    {
        public static double spez_vol(double Temp_Raum)
        {
            if (ElvoLix.table.systemConfig.isMX1230)
            {
                return 0.0664 + 0.000274 * Temp_Raum;
            }
            else
            {
                if (ElvoLix.table.systemConfig.isNitrogen)
                {
                    return 0.79968 + 0.00293 * Temp_Raum;
                }
                else
                {
                    return 0.56119 + 0.0020545 * Temp_Raum;
                }
            }
        }


    }
}

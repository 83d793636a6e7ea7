/*
 * Returns a specific volume that is linear in room temperature, with the slope and intercept
 * chosen by the currently selected agent.
 */
namespace Calculations
{
    public class SpecificVolume
    {
        /// <summary>
        /// CalcInertVent passes the vent row's maximum temperature here and only adds 273.15 to it
        /// afterwards, so these formulas take the unshifted value. For example, nitrogen at 20
        /// gives 0.79968 + 0.0586 = 0.85828.
        /// </summary>
        public static double spez_vol(double Temp_Raum)
        {
            //generic spec. volume formulas
            
            if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.MX1230)
            {
                //FMstandard V=k*t+v=0.0020933t+66.55553cuFt/lbm =0.0664+0.000274 m^3/kg
                return 0.0664 + 0.000274 * Temp_Raum;
            }
            if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon)
            {
                //linear fit for FM value
                return 0.56119 + 0.0020545 * Temp_Raum;
            }
            if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Nitrogen)
            {
                //linear fit
                return 0.79968 + 0.00293 * Temp_Raum;
            }

            if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.IG55)
            {
                //linear fit
                return 0.6598 + 0.002416 * Temp_Raum;
            }

            if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.IG541)
            {
                //linear fit
                return 0.65799 + 0.0023900 * Temp_Raum;
            }

            // Any agent not matched above gets a fixed value of 1.
            return 1;
        }
    }
}

/*
 * Runs a per-row vent calculation over the vent table for the selected inert agent. doit calls
 * calc, which gets the agent's molecular weight once. For each vent row, calc mixes that weight
 * with a base value by concentration, takes a specific volume from the row's maximum temperature,
 * and derives a flow value. Each row is made current on table.vent before its properties are read.
 */
using System;
using System.Data;
using xDesignManagerData;

namespace Calculations
{
    public class CalcInertVent
    {
        public string doit()
        {
            //This has a dependency on Design Concentration for the inert agent
            calc();
            return "";
        }

        public void calc()
        {
            double Rg = 0.02898;

            // This runs before the null check, so an agent other than argon or nitrogen throws
            // even when there are no vent rows.
            double Rk = molecularWeight();
            double P0 = 101300.0;
            if (table.vent.dt == null)
                return;

            foreach (DataRow r in table.vent.dt.Rows)
            { 
                table.vent.setRow(r);

                double T1 = table.vent.MaxTemp;
                double MP_LM = table.vent.MP_LM;
                double v0 = SpecificVolume.spez_vol(T1);
                double TK = T1 + 273.15;
                double dp_Raum_o = table.vent.dp_Raum_o;
                double konzentration = table.vent.konzentration;
                // The weight is mixed by concentration in percent. For example, 40 with argon
                // gives (40*0.039948 + 60*0.02898)/100 = 0.0333672.
                double R = ((konzentration * Rk) + ((100 - konzentration) * Rg)) / 100D;
                double PMN = P0 * R / (8.314 * TK);
                double vEins = 1 / PMN;
                double vEnd = MP_LM * v0 / Math.Sqrt(dp_Raum_o * (vEins)); //m^3/s
                double XX_a = vEnd;

                table.vent.XX_neg = 0;
            }



        }
        /// <summary>
        /// get the molecular weight for the selected agent, throws for agents other than argon and nitrogen
        /// </summary>
        /// <returns>the molecular weight</returns>
        static double molecularWeight()
        {
            if(table.systemConfig.currentAgentInfo.Agent== Configuration.eAgent.Argon)
            {
                return 0.039948;
            }
            if (table.systemConfig.currentAgentInfo.Agent == Configuration.eAgent.Nitrogen)
            {
                return 0.02802;
            }
            throw new Exception("Unable to get molecular weight for selected agent");
        }
        
    }
}

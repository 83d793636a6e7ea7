/*
 * Works out the agent mass needed to bring a room volume to a given concentration. It takes the
 * specific volume at the stored room temperature and applies one of two concentration formulas,
 * chosen by the current agent. The result is scaled by an altitude factor, rounded up to one
 * decimal and passed through convertMetricImperialCAA.KgToLb. A zero volume returns 0 before any
 * table is read.
 */
namespace Calculations
{
    ///////////////////////////////////////////////////////////////////////////    
    using System;
    using ConvertMetricImperialCAA;
    using System.Collections.Generic;
    using xDesignManagerData;
    ///////////////////////////////////////////////////////////////////////////
    public class AgentQuantity
    {
        /// <summary>
        /// Heights sit in ascending order, 304.8 apart, from -914.4 to 3048. The lookup below
        /// depends on the entries being enumerated in this order.
        /// </summary>
        static Dictionary<double , double> altitudeFactor = new Dictionary<double , double>
        {
            { -914.4  , 1.11  },
            { -609.6  , 1.07  },
            { -304.8  , 1.04  },
            {  0      , 1.00  },
            {  304.8  , 0.96  },
            {  609.6  , 0.93  },
            {  914.4  , 0.89  },
            {  1219.2 , 0.86  },
            {  1524   , 0.82  },
            {  1828.8 , 0.78  },
            {  2133.6 , 0.75  },
            {  2438.4 , 0.72  },
            {  2743.2 , 0.69  },
            {  3048   , 0.66  }
        };
        /// <summary>
        /// Returns the factor of the largest key not above hoehe, with no interpolation. For 1000,
        /// key 914.4 is taken, 1219.2 ends the loop, and the result is 0.89. Heights below -914.4
        /// keep the default 1.11, and heights above 3048 get 0.66.
        /// </summary>
        private double altitudeCorrection(double hoehe)
        {
            double faktor = 1.11;

            foreach (KeyValuePair<double, double> entry in altitudeFactor)
            {
                if (entry.Key > hoehe)
                {
                    break;
                }
                faktor = entry.Value;
            }

            return faktor;

        }
        ///////////////////////////////////////////////////////////////////////////    
        private double get_S( double T )                //Spezifisches Volumen, abhängig vom Last F & Temp M
        {
            return SpecificVolume.spez_vol(T);
		}
        ///////////////////////////////////////////////////////////////////////////    
        public double calculate(double vol, double konzentration)   //LM-Menge anhand des Raumvolumens und der LM-Konzentration im Entlösch-Fall 11023/14
        {
            // With vol zero, M would be zero anyway, so the early return only skips the table
            // reads.
            if (vol == 0)
            {
                return 0;
            }
            double Temp_Raum = table.qty.UmgebungstempNoConvert;
            double H_NN      = table.plant.HoeheNNNoConvert;
            double LMKonz    = konzentration;
            double S = get_S(Temp_Raum);
            double M = 0;
            // Both formulas need konzentration below 100, since 100 - LMKonz is a denominator.
            if(table.systemConfig.currentAgentInfo.Agent == Configuration.eAgent.MX1230)
            {
                // For MX1230 the mass grows with C/(100-C). At 5 % that is 5/95, about 0.0526
                // times vol/S.
                M = vol / S * (LMKonz / (100 - LMKonz));
            }
            else
            {
            // The other agents use ln(100/(100-C)). At 40 % that is ln(100/60), about 0.511 times
            // vol/S.
            M = vol / S * Math.Log(100 / (100 - LMKonz));
            }
            double M2 = altitudeCorrection(H_NN);
            // Multiplying by 10, taking the ceiling and dividing by 10 rounds up to one decimal,
            // so 12.34 becomes 12.4.
            return convertMetricImperialCAA.KgToLb(Math.Ceiling(M * M2 * 10) / 10, false, false);
        }
    }
}

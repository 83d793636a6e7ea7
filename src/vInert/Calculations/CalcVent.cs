/*
 * Calculates vent results for a room and writes them into table.vent. When both pressure limits
 * are positive it computes the required pressure-relief vent area. When a leakage area is given it
 * computes the peak negative and positive pressures. Two chains of helpers do the work: a humidity
 * factor adjusts the pressures, the pressures give leakage-to-volume ratios, and those give the
 * vent area. Going the other way, an existing area gives a ratio and then humidity-corrected
 * pressures. doit returns an empty string on success and a localized message on rejection.
 */
namespace Calculations
{
    using ConvertMetricImperialCAA;
    using System;
    using BelsaVia;
    using ZenbeRel;
    using xDesignManagerData;

    public class CalcVent
    {
        public string doit()
        {
            // The room volume is converted from m3 to ft3 before any of the formulas use it.
            double vol = convertMetricImperialCAA.M3toF3( table.vent.Vol_Raum);
            double conc = table.vent.konzentration;
            double ausbringZeit = table.plant.Ausbringzeit;
            double pressureMin = table.vent.dp_Raum_uCVT;
            double pressureMax = table.vent.dp_Raum_oCVT;
            double pressureRh = table.vent.luftfeuchte;
            double safetyFactor = table.velriRix.VentSafteyFactor;
            double leakage = table.vent.leckageflaecheCVT;
            // Agents other than MX1230 and OXEO are rejected before any value in table.vent is
            // written.
            if(!table.systemConfig.isMX1230 &&!table.systemConfig.isOXEO)
            {
            string  ErrorMessageUnknownAgent="Unknown agent in vent calculation!";
            log.fatal(log.eApp.Calc, ErrorMessageUnknownAgent, true);
            return res.Str(ErrorMessageUnknownAgent);
            }

            if(table.systemConfig.isMX1230)
            {
                // For MX1230 the concentration window is 4.2 to 6.0 inclusive. OXEO has no range
                // check here.
                if (conc < 4.2 || conc > 6.0)
                {
                    // The vent values are cleared so that an old result is not shown
                    // alongside an invalid concentration.
                    table.vent.XX_neg = 0;
                    table.vent.XX_pos = 0;
                    const string ErrorMessageConcentrationsHighLow="For FSSA vent calculations, the concentration must be >=4.2% and <=6%";
                    log.fatal(log.eApp.Calc, ErrorMessageConcentrationsHighLow, false);
                    return res.Str(ErrorMessageConcentrationsHighLow);
                }
            }

            // If either limit is zero or negative, XX_pos is not written and keeps whatever it
            // held before. The area from getPRV is converted from square inches to square
            // centimetres.
            if (pressureMin > 0 && pressureMax > 0 )
            {
                double prv = getPRV(pressureMin, pressureMax, pressureRh, conc, ausbringZeit, vol, safetyFactor );
                table.vent.XX_pos = convertMetricImperialCAA.Inch2toCm2(prv);
            }

            // A leakage area of zero skips the peak pressures, so MaxCalcUnderVal and
            // MaxCalcOverVal keep their previous values.
            if (leakage > 0)
            {
                double hcnpl = getHCNPL(leakage, vol, conc, ausbringZeit, pressureRh);
                double hcppl = getHCPPL(leakage, vol, conc, ausbringZeit, pressureRh);
                table.vent.MaxCalcUnderVal = hcnpl;
                table.vent.MaxCalcOverVal = hcppl;
            }

            return "";
        }

        /// <summary>
        /// Falls linearly with humidity: 1.6809 at 0 %, about 0.785 at 50 %, and below zero above
        /// roughly 93.8 %. A negative factor makes getNegativeLVRP negative, Math.Pow of that gives
        /// NaN, and getPRV then returns -1.
        /// </summary>
        private static double getHCFN(double relative_humidity)
        {
            return 1.6809 - 1.7919 * (relative_humidity / 100);
        }

        /// <summary>
        /// Rises from 0.8056 at 0 % to 1.3171 at 100 %, so it stays positive over that range.
        /// </summary>
        private static double getHCFP(double relative_humidity)
        {
            return 0.8056 + 0.5115 * (relative_humidity / 100);
        }

        /// <summary>
        /// Both agents use the same correction. Any other agent throws, though doit has already
        /// turned such agents away.
        /// </summary>
        private static double getNegativeLVRP(double negative_pressure, double relative_humidity)
        {
            if(table.systemConfig.isMX1230)
                return negative_pressure / (getHCFN(relative_humidity) * 0.97);
            if(table.systemConfig.isOXEO )
                return negative_pressure / (getHCFN(relative_humidity) * 0.97);
            throw new System.ArgumentException("getNegativeLVRP unknown agent");

        }

        private static double getPositiveLVRP(double positive_pressure, double relative_humidity)
        {
            return positive_pressure / (getHCFP(relative_humidity) * 1.01);
        }

        /// <summary>
        /// The concentration/4.2 and 10/discharge_time terms are both 1 at 4.2 % and 10 s. In that
        /// case the ratio is 148.8 times the corrected pressure to the power -0.9692.
        /// </summary>
        private static double getLVRN(double negative_pressure, double relative_humidity, double concentration, double discharge_time)
        {
            return 148.8 * (concentration / 4.2) * (10 / discharge_time) * Math.Pow(getNegativeLVRP(negative_pressure, relative_humidity), -0.9692);
        }

        private static double getLVRP(double positive_pressure, double relative_humidity, double concentration, double discharge_time)
        {
            return 20.41 * (concentration / 4.2) * (10 / discharge_time) * Math.Pow(getPositiveLVRP(positive_pressure, relative_humidity), -0.9677);
        }

        /// <summary>
        /// pressureMin arrives as negative_pressure and pressureMax as positive_pressure. Each
        /// ratio is scaled by volume/1000 and by the safety factor, and the larger area wins. For a
        /// volume of 10000, a factor of 1.2 and ratios 2 and 3, that gives 24 and 36, so 36 is
        /// returned.
        /// </summary>
        private static double getPRV(double negative_pressure, double positive_pressure, double relative_humidity, double concentration,
                                        double discharge_time, double volume, double safety_factor)
        {
            double lvrn = getLVRN(negative_pressure, relative_humidity, concentration, discharge_time);
            double lvrp = getLVRP(positive_pressure, relative_humidity, concentration, discharge_time);

            // A negative or undefined vent ratio returns -1, which is stored as the vent area without any
            // further check.
            if (double.IsNaN(lvrn) || double.IsNaN(lvrp) || lvrn < 0 || lvrp < 0)
            {
                return (-1);
            }

            // The same scaling goes on both sides, so the choice between prvn and prvp depends
            // only on lvrn and lvrp.
            double prvn = safety_factor * (volume / 1000) * lvrn;
            double prvp = safety_factor * (volume / 1000) * lvrp;

            return (prvn >= prvp) ? prvn :prvp;
        }

        /// <summary>
        /// Existing vent area per 1000 volume units, the inverse of the scaling used in getPRV.
        /// </summary>
        private static double getLVR(double existing_vent_area, double volume)
        {
            return existing_vent_area / (volume / 1000);
        }

        /// <summary>
        /// Inverts the getLVRN relation. The ratio is normalised by 4.2/concentration and
        /// discharge_time/10 and raised to -1.0318, so a normalised ratio of 1 gives 174.5.
        /// </summary>
        private static double getNPL(double existing_vent_area, double volume, double concentration, double discharge_time)
        {
            return 174.5 * Math.Pow(getLVR(existing_vent_area, volume) * (4.2 / concentration) * (discharge_time / 10), -1.0318);
        }

        private static double getPPL(double existing_vent_area, double volume, double concentration, double discharge_time)
        {
            return 22.57 * Math.Pow(getLVR(existing_vent_area, volume) * (4.2 / concentration) * (discharge_time / 10), -1.0334);
        }

        /// <summary>
        /// Uses the same humidity factor and 0.97 as getNegativeLVRP, applied as a product where
        /// that method divides.
        /// </summary>
        private static double getHCNPL(double existing_vent_area, double volume, double concentration, double discharge_time, double relative_humidity)
        {
            return getNPL(existing_vent_area, volume, concentration, discharge_time) * getHCFN(relative_humidity)*0.97;
        }

        /// <summary>
        /// Mirrors getHCNPL on the positive side, with getHCFP and 1.01.
        /// </summary>
        private static double getHCPPL(double existing_vent_area, double volume, double concentration, double discharge_time, double relative_humidity)
        {
            return getPPL(existing_vent_area, volume, concentration, discharge_time) * getHCFP(relative_humidity) * 1.01;
        }
    };
}

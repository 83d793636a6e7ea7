using BelsaVia;
using System;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// Computes fill-quantity and fill-ratio figures for the PDF calculation summary.
    /// Reads live values from <see cref="table.selneRix"/> (TotalAgentQty) and
    /// <see cref="table.plant"/> (FlaschenAnzahl).
    /// </summary>
    public class ContainerCalculationData
    {
        /// <summary>
        /// Required agent mass in kg.
        /// </summary>
        private double qty => ConvertMetricImperialCAA.convertMetricImperialCAA.LbToKg(table.selneRix.TotalAgentQty);

        /// <summary>
        /// Fill per cylinder: total agent mass / number of cylinders (FlaschenAnzahl).
        /// </summary>
        private double fill
        {
            get
            {
                // With zero or negative cylinders the fill is 0 rather than a division by zero.
                long n = table.plant.FlaschenAnzahl;
                return n >= 1 ? qty / n : 0;
            }
        }

        /// <summary>
        /// Main residual amount from selected flask (Zuschlagmenge), converted to lb for US display.
        /// </summary>
        private double residualAmount => ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(table.flask.Zuschlagmenge, true, false);

        /// <summary>
        /// Fill ratio = fill / (flask.Volumen - flask.Zuschlagmenge).
        /// </summary>
        public double fillRatio
        {
            get
            {
                // The denominator is the usable volume after the valve residual; if it is zero or
                // negative the ratio reads as 0.
                double denom = table.flask.Volumen - table.flask.Zuschlagmenge;
                return denom > 0 ? fill / denom : 0;
            }
        }

        /// <summary>
        /// Fill ratio in US customary: KgToLb(fill) / (Volumen_us - KgToLb(Zuschlagmenge)).
        /// </summary>
        public double fillRatioUS
        {
            get
            {

                // The residual is converted from kg to lb before it is subtracted from the US
                // volume, so both terms are in US units.
                double denom = table.flask.Volumen_us - residualAmount;
                return denom > 0 ? ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(fill, true, false) / denom : 0;
            }
        }

        /// <summary>
        /// Number of fill calculations performed.
        /// </summary>
        public long CalcCount { get; set; }

        /// <summary>
        /// Fill quantity per cylinder in pounds.
        /// </summary>
        public double fillQtyCVT =>
            ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(fill, true, false);

        /// <summary>
        /// String representation of <see cref="fillQtyCVT"/>, rounded up to the nearest whole pound.
        /// </summary>
        public string fillQtyCVTSTR => ((long)Math.Ceiling(fillQtyCVT)).ToString();

        /// <summary>
        /// String representation of the fill ratio, formatted with at most two decimal places.
        /// </summary>
        public string fillRatioSTR
        {
            get
            {
                // The "0.##" format drops trailing zeros, so 0.5 shows as "0.5" and 0.756 shows as
                // "0.76".
                return ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? fillRatio.ToString("0.##") : fillRatioUS.ToString("0.##");
            }
        }

        // Getter for Fuellmenge
        public string strFuellmengeGerundet => res.Str("Fill quantity");

        public string strFuellgrad => res.Str("Fill ratio");
    }
}

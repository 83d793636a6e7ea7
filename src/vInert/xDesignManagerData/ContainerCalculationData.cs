/*
 * Derives container fill figures from the total agent quantity of the selected item in
 * table.selneRix and the flask and plant data held in table. Quantities are converted between
 * pounds and kilograms through the shared converter. Fill per container is this quantity divided
 * by the plant's container count, and the fill ratio divides that by the flask volume less its
 * allowance amount.
 */
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData
{
	public class ContainerCalculationData
	{
		public double FuellmengeGerundetCAA { get; set; }

		public double qty
		{
			get
			{
				if (table.selneRix != null)
				{
					// Converts the stored TotalAgentQty from pounds to kilograms; with no
					// selection the quantity is 0.
					return ConvertMetricImperialCAA.convertMetricImperialCAA.LbToKg(table.selneRix.TotalAgentQty);
				}
				return 0.0;
			}
		}

		public long CalcCount { get; set; }

		private double count
		{
			get
			{
				return qty / (table.flask.get_max_fill(table.flask.Volumen) - residualAmount);
			}
		}

		public double residualAmount => ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(table.flask.Zuschlagmenge, true, false);

		/// <summary>
		/// Divides the per-container fill by the usable volume, which is the flask volume minus
		/// Zuschlagmenge.
		/// </summary>
		public double fillRatio => fill / (table.flask.Volumen - table.flask.Zuschlagmenge);

		public double fillRatioUS => ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(fill, true, false) / (table.flask.Volumen_us - residualAmount);

		public string strCalcCount => res.Str("Calculated Containers");

		public string strFuellgrad => res.Str("Fill ratio");

		public string fillRatioSTR
		{
			get
			{
				if (!ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric)
				{
					// "0.##" keeps at most two decimals and drops trailing zeros, so 0.756 gives
					// "0.76" and 0.5 gives "0.5".
					return fillRatioUS.ToString("0.##");
				}
				return fillRatio.ToString("0.##");
			}
		}

		private double fill
		{
			get
			{
				// A container count below 1 yields 0 instead of dividing by zero or by a negative
				// count.
				if (table.plant.FlaschenAnzahl >= 1)
				{
					return qty / table.plant.FlaschenAnzahl;
				}
				return 0.0;
			}
		}

		public double fillQty => fill;

		public string strFuellmengeGerundet => res.Str("Fill quantity");

		public double fillQtyCVT => ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(fill, true, false);

		/// <summary>
		/// Rounds up, so 12.1 gives "13".
		/// </summary>
		public string fillQtyCVTSTR => System.Math.Ceiling(fillQtyCVT).ToString();

		public void init()
		{
		}
	}
}

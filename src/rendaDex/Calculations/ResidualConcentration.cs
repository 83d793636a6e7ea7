/*
 * Computes, for each zone row of the room's residual-oxygen table, the agent concentration and
 * remaining oxygen at three temperatures, and writes them back into the row.
 * updateRoomDataTableResidualConcentration works out each zone's agent mass from the stored flask
 * contents scaled by nozzle discharge, then calls calc once per temperature. calc leaves its
 * results in the static fields O2_rest and konzentration, which are read right after each call.
 * H_NN_Faktor and SpecificVolume.spez_vol feed into calc. Concentration keeps the lowest oxygen
 * value seen, and actualConcentration records each zone's volume and concentration.
 */
using System;
using System.Data;
using System.Collections.Generic;
using ElvoLix;
using BelsaVia;

namespace Calculations
{
	public class ResidualConcentration
	{
		/// <summary>
		/// True once any remaining-oxygen value written by the update has fallen below 10.
		/// </summary>
		public static bool bLowOxygen { get { return Concentration < 10; } }

		/// <summary>
		/// Lowest remaining-oxygen value written by the update. The update only ever lowers it and
		/// nothing here resets it, so it holds the minimum across every call.
		/// </summary>
		public static double Concentration = 100.0;
		public static Dictionary<string, VolCon> actualConcentration = null;

		public class VolCon
		{
			public VolCon(string name, double volume, double concentration)
			{
				this.Name = name;
				this.volume = volume;
				this.concentration = concentration;
			}
			public string Name { get; set; }
			public double volume { get; set; }
			public double concentration { get; set; }
		}

		public static void updateRoomDataTableResidualConcentration()
		{
			// Recreated before the early returns, so after a call with no flask row or no table it
			// is empty rather than holding the previous run's zones.
			actualConcentration = new Dictionary<string, VolCon>();

			if (table.flask.row == null)
			{
				return;
			}

			double dM_LM_Rest = System.Math.Round(table.plant.FlaschenAnzahl * table.flask.get_max_fill(table.flask.Volumen), ConvertMetricImperialCAA.convertMetricImperialCAA.decimalPts_lb);
			double dM_Lm = table.nozzle.getTotalNozzleDischarge();
			// Ratio of stored agent to total nozzle discharge. For example, 120 stored over 60
			// discharge gives 2, so a zone whose nozzles discharge 15 gets 30. At or below 0.01
			// discharge, the stored amount itself is used.
			double QeQS = dM_Lm > 0.01 ? dM_LM_Rest / dM_Lm : dM_LM_Rest;

			double dH_NNNoConvert = table.plant.HoeheNNNoConvert;
			// Scaled down by 1000 before it is looked up in the H_NN_Faktor table.
			double dH_NN = dH_NNNoConvert / 1000;

			double dVolTotal = 0.0;
			System.Data.DataTable dt = table.room.dtResidualOxygen;
			if (dt == null) return;
			foreach (System.Data.DataRow row in dt.Rows)
			{
				string zoneName = (string)row["name"];
				// The averaging row has no zone of its own and is left unchanged.
				if (zoneName == "Average")
					continue;

				if (table.selneRix.isMultiZone)
				{
					// In multi-zone plants the ratio is recomputed per zone, from that zone's
					// requested containers and its own nozzles.
					QeQS = getQeQsForZone((long)row["zone_id"]);
				}

				double tlm = QeQS * table.nozzle.getTotalNozzleDischarge(zoneName);
				if (tlm < 0.01)
				{
					// the zone has no nozzles - share the total
					double sp1 = table.room.getQsp(zoneName);
					// Zones without nozzles get a share of the stored agent weighted by their Qsp within
					// the zone, e.g. 20 out of 80 gives a quarter.
					double sp_tot = table.room.getQsp((long)row["zone_id"]);
					if (sp_tot > 0)
					{
						// The base discharge is the zone's nozzles in multi-zone plants and the
						// whole plant's otherwise. When it is at or below 0.01, 1 is used so the
						// share is not zeroed.
						double dZone = table.selneRix.isMultiZone ? table.nozzle.getTotalNozzleDischargeByZone((long)row["zone_id"]) : dM_Lm;
						tlm = QeQS * (dZone > 0.01 ? dZone : 1) * (sp1 / sp_tot);
					}
					else
					{
						tlm = 0;
					}
				}
				double dVazm = (double)row["Volumen"];
				dVolTotal += dVazm;

				// Each calc call overwrites O2_rest and konzentration, so each pair of row writes
				// must directly follow its own call.
				calc(tlm, table.qty.UmgebungstempNoConvert, dVazm, dH_NN);
				row["tMinAgent"] = konzentration;
				row["tMinO2"] = O2_rest;
				if (O2_rest < Concentration) Concentration = O2_rest;

				calc(tlm, table.plant.normalTempNoConvert, dVazm, dH_NN);
				row["tNormAgent"] = konzentration;
				row["tNormO2"] = O2_rest;
				if (O2_rest < Concentration) Concentration = O2_rest;

				calc(tlm, table.vent.getMaxTempNoConvert(), dVazm, dH_NN);
				row["tMaxAgent"] = konzentration;
				row["tMaxO2"] = O2_rest;
				if (O2_rest < Concentration) Concentration = O2_rest;

				// konzentration at this point comes from the last call, which is the
				// maximum-temperature case.
				actualConcentration[zoneName] = new VolCon(zoneName, dVazm, konzentration);
			}

		}

		/// <summary>
		/// Same ratio as the plant-wide one, but for a single zone: requested containers times max
		/// fill, rounded, divided by the zone's nozzle discharge.
		/// </summary>
		private static double getQeQsForZone(long zoneId)
		{
			double tlm = table.nozzle.getTotalNozzleDischargeByZone(zoneId);

			double dM_LM_Rest = System.Math.Round(table.selneRix.getRequestedContainerForZone(zoneId) * table.flask.get_max_fill(table.flask.Volumen), ConvertMetricImperialCAA.convertMetricImperialCAA.decimalPts_lb);
			if (tlm > 0.01)
				return dM_LM_Rest / tlm;
			else
				return dM_LM_Rest;
		}

		private static double O2_rest = 0;
		private static double konzentration = 0;

		/// <summary>
		/// The agent load dM_a is mass times specific volume, divided by the altitude factor and
		/// the room volume. The concentration is then 100·(1−e^−dM_a) and the oxygen is
		/// 20.9·e^−dM_a; for example, dM_a 0.5 gives 39.35 and 12.68.
		/// </summary>
		private static void calc(double M_LM_ges, double Temp_Raum, double Vol_Raum, double H_NN)
		{
			O2_rest = 0.0;
			konzentration = 0.0;
			// A room with no volume gets no agent and the unreduced 20.9 oxygen value, which also
			// avoids dividing by zero.
			if (Vol_Raum <= 0.0)
			{
				konzentration = 0.0;
				O2_rest = 20.9;
				return;
			}

			double dM_a = 0.0;              //mass concentration
			dM_a = M_LM_ges * SpecificVolume.spez_vol(Temp_Raum) / H_NN_Faktor(H_NN) / Vol_Raum;

			double dA_ln = 0.0; //top
			double dG_ln = 0.0; //bottom
			double dK = 0.0;        //concentration
			dA_ln = System.Math.Log(100.0);
			dG_ln = System.Math.Exp(dA_ln - dM_a);
			dK = 100 - dG_ln;

			O2_rest = 20.9 * ((100.0 - dK) / 100.0);
			O2_rest = System.Math.Round(O2_rest, 2);
			konzentration = System.Math.Round(dK, 2);

		}

		/// <summary>
		/// Linear interpolation of the altitude factor. For example, 1.2 falls between 1.0 and 1.5
		/// and gives 0.885 − 0.11·0.2 = 0.863. The search relies on the keys being enumerated in
		/// the listed ascending order.
		/// </summary>
		private static double H_NN_Faktor(double H_NN)
		{
			// Simple interpolation on table:
			//
			// H_NN | Factor
			// -----|-------
			// -1.0 |  1.13
			//  0.0 |  1.00
			//  1.0 |  0.885
			//  1.5 |  0.830
			//  2.0 |  0.785
			//  2.5 |  0.735
			//  3.0 |  0.690
			//  3.5 |  0.650
			//  4.0 |  0.610
			//  4.5 |  0.565


			Dictionary<double, double> hnn_to_factor = new Dictionary<double, double>()
			{
				[ -1.0     ] = 1.13,
				[  0.0     ] = 1.0,
				[  1.0     ] = 0.885,
				[  1.5     ] = 0.830,
				[  2.0     ] = 0.785,
				[  2.5     ] = 0.735,
				[  3.0     ] = 0.690,
				[  3.5     ] = 0.650,
				[  4.0     ] = 0.610,
				[  4.5     ] = 0.565,
			};

			// find section
			// first left bound is default
			double left = -1.0;

			double right = -1.0;
			foreach (double h_nn_left in hnn_to_factor.Keys)
			{
				right = h_nn_left;
				// Above 4.5 the loop ends with left = right = 4.5, and below -1 with left = right
				// = -1: the nearest table value is used.
				if (right > H_NN) break;
				left = right;
			}
			if (left == right) return hnn_to_factor[left];

			// found "section", now do the interpolation
			double factorLeft = hnn_to_factor[left];
			double factorRight = hnn_to_factor[right];

			double Factor = (factorRight - factorLeft) / (right - left) * (H_NN - left) + factorLeft;

			return Factor;
		}
	}
}

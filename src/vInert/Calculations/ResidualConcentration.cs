/*
 * Estimates the agent concentration and residual oxygen in each room at three temperatures and
 * writes them into the rows of the residual oxygen table. The agent flow into a room is the ratio
 * of stored agent to total nozzle discharge, multiplied by that room's nozzle discharge. When the
 * room has none, the zone discharge is shared out by supply rate instead. calc passes its results
 * through the static fields O2_rest and konzentration, so each pair must be copied out before the
 * next call overwrites it. The normal-temperature concentration of each room is also kept in
 * actualConcentration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ConvertMetricImperialCAA;
using xDesignManagerData;

namespace Calculations
{
    public class ResidualConcentration
    {
        /// <summary>
        /// Keyed by room name. It is replaced on every update and stays empty when no flask row is
        /// loaded.
        /// </summary>
        public static Dictionary<string, VolCon> actualConcentration;
        public class VolCon
        {
            public VolCon(string name, double volume, double concentration)
            {
                Name=name;
                this.volume=volume;
                this.concentration=concentration;
            }
            public string Name { get; set;}
            public double volume { get; set;}
            public double concentration { get; set;}
        }

        static double O2_rest=0;
        static double konzentration=0;

        public static void updateRoomDataTableResidualConcentration()
        {
            // The dictionary is replaced before the flask check, so an early return still clears
            // the previous entries.
            actualConcentration=new Dictionary<string, VolCon>();
            if(table.flask.row==null)
            {
                return;
            }
            // Container count times maximum fill per container, rounded to the pound precision.
            double qSt=Math.Round(table.plant.FlaschenAnzahl*table.flask.get_max_fill(table.flask.Volumen),convertMetricImperialCAA.decimalPts_lb);
            double qNoz=table.nozzle.getTotalNozzleDischarge("");

            // A total discharge of 0.01 or less would make the division meaningless, so qSt itself
            // is used as the ratio. For qSt 300 and qNoz 150 the ratio is 2.
            double Q_Ratio_e_s=(qNoz>0.01)?qSt/qNoz:qSt;
            // Divided by 1000 so the height lines up with the keys of H_NN_Faktor, which run from
            // -1 to 4.5.
            double H_NN=table.plant.HoeheNNNoConvert/1000;
            double totalVol=0;

            foreach (DataRow row in table.room.dtResidualOxygen.Rows)
            {
                string roomName=(string)row["name"];
                // The Average row gets no per-room values here.
                if (roomName=="Average")
                    continue;

                // In multi-zone mode the ratio is recomputed for each room's zone, replacing the
                // plant-wide value.
                if (table.selneRix.isMultiZone)
                    Q_Ratio_e_s=getQeQsForZone((long)row["zone_id"]);

            double Q_LM = Q_Ratio_e_s * table.nozzle.getTotalNozzleDischarge((string)row["name"]);  // [kg/s]
            // The room's share is its supply rate over the zone's total rate. For rates 2 and 8, a
            // zone discharge of 4 and a ratio of 1.5, that is 1.5 × 4 × 0.25 = 1.5. A zone
            // discharge of 0.01 or less is replaced by 1.
            if (Q_LM<0.01) // For multi zone the nozzle total discharge holds the zone level values so if missing then we need to calculate for each room around the zonwide total
                {
            double suppyRate=table.room.getQsp(roomName);
            double totalRate=table.room.getQsp((long)row["zone_id"]);
            // for multizone the actual discharge
            double zoneDischarge=table.selneRix.isMultiZone?table.nozzle.getTotalNozzleDischargeByZone((long)row["zone_id"]):qNoz;
            Q_LM = Q_Ratio_e_s*(zoneDischarge>0.01?zoneDischarge:1)*(suppyRate/totalRate);                // [kg/s]
                }

                double V=(double)row["Volumen"];
                totalVol+=V;
                // Runs at ambient, normal and maximum temperature in that order, and each call
                // overwrites the static results.
                calc(Q_LM, table.qty.UmgebungstempNoConvert, V, H_NN);
                row["tMinAgent"]=konzentration;
                row["tMinO2"]=O2_rest;

                calc(Q_LM, table.plant.normalTempNoConvert, V, H_NN);
                row["tNormAgent"]=konzentration;
                row["tNormO2"]=O2_rest;
                double normKonzentration=konzentration;

                calc(Q_LM, table.vent.getMaxTempNoConvert(), V, H_NN);
                row["tMaxAgent"]=konzentration;
                row["tMaxO2"]=O2_rest;

                // The stored concentration is the one from the normal-temperature run, copied
                // out right after that call.
                actualConcentration[roomName]=new VolCon(roomName, V, normKonzentration);
            }
        }
        
        /// <summary>
        /// Same ratio as the plant-wide one, but uses the number of containers requested for the
        /// zone and that zone's nozzle discharge.
        /// </summary>
        private static double getQeQsForZone(long zoneId)
        {
            double qNoz=table.nozzle.getTotalNozzleDischargeByZone(zoneId);
            double qSt=Math.Round(table.selneRix.getRequestedContainerForZone(zoneId)* table.flask.get_max_fill(table.flask.Volumen),convertMetricImperialCAA.decimalPts_lb);
            if (qNoz>0.01)
                return qSt/qNoz;
            else
                return qSt;

        }

        /// <summary>
        /// y equals 100·e^-v, where v is the altitude-corrected agent volume per room volume, so
        /// the concentration is 100(1 − e^-v). For v = 0.5, y is 60.65, the concentration is 39.35
        /// and O2 is 20.9 × 0.6065 = 12.68.
        /// </summary>
        private static void calc(double M_LM_ges, double Temp_Raum, double Vol_Raum, double H_NN)
        {
            O2_rest=0;
            konzentration=0;
            double S=SpecificVolume.spez_vol(Temp_Raum);
            double V_ges=(M_LM_ges*S);
            // The factor is below 1 above sea level, so dividing by it raises the volume and thus
            // the concentration.
            double V=V_ges/H_NN_Faktor(H_NN);
            double volume=V/Vol_Raum;

            double e=Math.Log(100.0);
            double y=Math.Exp(e-volume);
            double x=100.0-y;
            O2_rest=20.9*((100.0-x)/100.0);
            O2_rest=Math.Round(O2_rest,2);
            konzentration=Math.Round(x,2);
        }
        // Höhenfaktor bestimmen abhängig von der Höhe über N.N.
        //return gibt die eine double Höhenfaktor zurück
        private static double H_NN_Faktor(double H_NN)
        {
            // The table is rebuilt on each call, and the loop relies on the keys being enumerated
            // in the order they are added. For H_NN 1.2 the bracketing keys are 1.0 and 1.5, which
            // gives (0.83 − 0.885)/0.5 × 0.2 + 0.885 ≈ 0.863.
            Dictionary<double, double> faktor=new Dictionary<double, double>();
            faktor[-1.0]=1.13;
            faktor[0.0]=1.0;
            faktor[1.0]=0.885;
            faktor[1.5]=0.83;
            faktor[2.0]=0.785;
            faktor[2.5]=0.735;
            faktor[3.0]=0.69;
            faktor[3.5]=0.65;
            faktor[4.0]=0.61;
            faktor[4.5]=0.565;

            // interpolate between 2 values
            double key1=-1.0;
            double key2=-1.0;
            foreach (double key in faktor.Keys)
            {
                key2=key;
                if (key2>H_NN)
                    break;
                key1=key;
            }
            // Heights beyond 4.5 or below -1 leave key1 equal to key2, so the nearest table value
            // is used.
            double lowVal=faktor[key1];
            if (key1==key2)
                return lowVal;
            return (faktor[key2]-lowVal)/(key2-key1)*(H_NN-key1)+lowVal;
        }
    }
}

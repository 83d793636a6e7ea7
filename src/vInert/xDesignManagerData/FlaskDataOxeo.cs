/*
 * Builds the selectable container list for argon and nitrogen from flaschenInert and sets the
 * plant's active container from it. The list is filtered by agent-specific part-number lists and
 * by the plant's metric pressure. The property overrides map the inherited flask properties onto
 * columns of the current row and derive the US values by conversion, so readDv, read and the fill
 * methods all depend on which row is current. Each container has a single fill amount,
 * nomFuellmenge, so its minimum and maximum fill are equal. getValidContainers returns a
 * label-to-part-number map limited to the 80 L lists, and getRegulator looks up a container's
 * valve type and regulator.
 */
using Calculations;
using static ConvertMetricImperialCAA.convertMetricImperialCAA;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using System.Windows;

namespace xDesignManagerData
{


    /// <summary>
    /// Flask catalogue for inert-gas agents, read from the flaschenInert table. Argon and nitrogen
    /// have container lists; IG541 and IG55 leave the list empty.
    /// </summary>
    public class FlaskDataOxeo : FlaskData
    {
        public string TableName = "flaschenInert";

        public FlaskDataOxeo()
        {

        }

        /// <summary>
        /// The valve comes from the plant's Behaelterventil setting, not from the current row.
        /// </summary>
        public override string Ventil => table.plant.Behaelterventil;
        public override double Volumen => (double)row["Nennvolumen"];
        /// <summary>
        /// US values are computed from the metric columns on each read rather than stored: litres
        /// to cubic feet here, bar to psi for Druck_us.
        /// </summary>
        public override double Volumen_us => ConvertMetricImperialCAA.convertMetricImperialCAA.lToFt3(Volumen, false, true);
        public override double FillVolume => (double)row["nomFuellmenge"];
        /// <summary>
        /// Druckstufe is read as a long and widened to double.
        /// </summary>
        public override double Druck => (long)row["Druckstufe"];
        public override double Druck_us => ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(Druck, true);
        public override double LaengeFlasche => (double)row["Aequivalentlaenge"];
        public override double Durchmesser => 406; //hard codet to correct value


        public override void readDv(long containerPartNumber = 0L, long containerQty = 0L, bool includeAllPressures = false)
        {
            eventsOff();
            // A part number of 0 means the plant's current container is kept as the preferred
            // selection.
            long artNr = (containerPartNumber == 0) ? table.plant.FlaschenArtikelnummer : containerPartNumber;

            string sqlSelector = "";
            System.Data.DataRow activeContainerRow = null;
            switch (table.systemConfig.currentAgentInfo.Agent)
            {
                case Configuration.eAgent.Argon:
                    var validArgonContainers = SystemConfiguration.Containers.validArgonContainers80L;
                    // The 80 L list is always used; the 30 L and 140 L lists are added only when
                    // their velriRix flags equal 1.
                    if (table.velriRix.show30LTanks == 1) validArgonContainers = validArgonContainers.Concat(SystemConfiguration.Containers.validArgonContainers30L).ToList();
                    if(table.velriRix.show140LTanks == 1) validArgonContainers = validArgonContainers.Concat(SystemConfiguration.Containers.validArgonContainers140L).ToList();
                    sqlSelector = " ArtNr IN(" + string.Join(",", validArgonContainers) + ") ";
                    break;


                case Configuration.eAgent.Nitrogen:
                    var validNitrogenContainers = SystemConfiguration.Containers.validNitrogenContainers80L;
                    if (table.velriRix.show30LTanks == 1) validNitrogenContainers = validNitrogenContainers.Concat(SystemConfiguration.Containers.validNitrogenContainers30L).ToList();
                    if (table.velriRix.show140LTanks == 1) validNitrogenContainers = validNitrogenContainers.Concat(SystemConfiguration.Containers.validNitrogenContainers140L).ToList();
                    sqlSelector = " ArtNr IN(" + string.Join(",", validNitrogenContainers) + ") ";
                    break;

                case Configuration.eAgent.IG541:
                case Configuration.eAgent.IG55:
                    // Returns early with events switched back on, and no flask-changed event is
                    // raised.
                    eventsOn();
                    return;
            }

            // Filters on the pressure stage Druckstufe using the plant's metric Flaschendruck, not
            // its US value.
            sqlSelector = sqlSelector + "and [Druckstufe]= " + table.plant.Flaschendruck.ToString();

            DataRow tcontainerRow;
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
            {

                // Columns such as LaengeVentil, Durchmesser_us, Volumen_us, Ventil, Zuschlagmenge,
                // min, cmax and max are selected as zero placeholders so the inherited properties
                // and the per-row assignments below can find them; DisableRow is 1 in every row.
                cmd.CommandText = "select  0 as minc, 0 as 'nom', 0.0 LaengeVentil,0.0 Durchmesser_us,0.0 Volumen_us"
                    + ",Nennvolumen, Aussendurchmesser,Nennvolumen,Druckstufe, 1 as DisableRow,0.0 Ventil"
                    + ", 0.0 as 'min', 0.0 as 'cmax', 0.0 as 'max', 0.0 Zuschlagmenge,ArtNr,Zulassung, 'Level Indicator' as level,nomFuellmenge,Ventiltyp as VentilBezeichnung"
                    + " from flaschenInert where " + sqlSelector;

                SQLiteDataReader dbr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dbr);
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    tcontainerRow = dt.Rows[i];

                    // setRow makes this row current, so Volumen and Druck below read its
                    // Nennvolumen and Druckstufe.
                    setRow(tcontainerRow);

                    double volToCheck = Volumen;
                    double pressureToCheck = (double)Druck;
                    long artNrTemp = ArtNr;


                    // Aussendurchmesser is in mm and is converted to inches; Durchmesser itself
                    // stays fixed by its override.
                    Durchmesser_us = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch((long)tcontainerRow["Aussendurchmesser"]);
                    LaengeVentil = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(LaengeVentil);
                    Zuschlagmenge = 0;


                    // get_min_fill returns the row's nomFuellmenge whatever the volume, so min,
                    // cmax and max all get the same converted value, and no row is removed by fill
                    // checks.
                    double minFill = ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(get_min_fill(volToCheck), true, false);
                    double maxFill = minFill;

                    tcontainerRow["min"] = minFill;
                    tcontainerRow["cmax"] = maxFill;
                    tcontainerRow["max"] = maxFill;
                    tcontainerRow["level"] = "N";
                    tcontainerRow["Volumen_us"] = Volumen_us;
                    // quantityInert gives the container count for this part number; unlike the
                    // MX1230 path, no fill range is passed back.
                    int numContainers = Calculations.calculation.container.quantityInert(artNrTemp);
                    string minc = String.Format("{0,4:###}", numContainers);
                    tcontainerRow["minc"] = numContainers;


                    if (artNr == artNrTemp) activeContainerRow = tcontainerRow;

                }
                dt.AcceptChanges();
                // No sort is set on this table's view, so the copy keeps the query's row order and
                // the first row is the default choice.
                dt = dt.DefaultView.ToTable();

                if (dt.Rows.Count > 0)
                {
                    // Takes the previously chosen part number if it is still listed, otherwise the
                    // first row; the plant then takes its volumes and part number.
                    setRow(activeContainerRow == null ? dt.Rows[0] : activeContainerRow);
                    table.flask.read(ArtNr);
                    table.plant.Flaschenvolumen_us = table.flask.Volumen_us;
                    table.plant.Flaschenvolumen = table.flask.Volumen;
                    table.plant.FlaschenArtikelnummer = ArtNr;

                }
                else
                {
                    artNr = 0;
                    table.plant.Flaschenvolumen_us = 0;
                    table.plant.Flaschenvolumen = 0;
                    table.plant.FlaschenArtikelnummer = 0;
                    table.plant.FlaschenAnzahl = 0;
                }
            }


            flaskChangedEventInvoke();
            eventsOn();
        }


        /// <summary>
        /// Ignores the 30 L and 140 L flags that readDv honours, so only 80 L containers at the
        /// plant pressure are offered.
        /// </summary>
        public override System.Collections.Generic.Dictionary<string, long> getValidContainers()
        {
            System.Collections.Generic.Dictionary<string, long> flaskList = new System.Collections.Generic.Dictionary<string, long>();

            try
            {
                string sqlSelector = "";
                switch (table.systemConfig.currentAgentInfo.Agent)
                {
                    case Configuration.eAgent.Argon:
                        var validArgonContainers = SystemConfiguration.Containers.validArgonContainers80L;
                        sqlSelector = " ArtNr IN(" + string.Join(",", validArgonContainers) + ") ";
                        break;


                    case Configuration.eAgent.Nitrogen:
                        var validNitrogenContainers = SystemConfiguration.Containers.validNitrogenContainers80L;
                        sqlSelector = " ArtNr IN(" + string.Join(",", validNitrogenContainers) + ") ";
                        break;

                    case Configuration.eAgent.IG541:
                    case Configuration.eAgent.IG55:
                        return flaskList;
                }

                sqlSelector = sqlSelector + "and [Druckstufe]= " + table.plant.Flaschendruck.ToString();


                using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
                {
                    // The label shows cubic feet (litres divided by 28.3168, rounded to two
                    // decimals) followed by litres; a Nennvolumen of 80.0 gives "2.83 ft³  80.0
                    // L".
                    cmd.CommandText = "select ROUND((Nennvolumen/ 28.3168),2) || ' ft³  '||Nennvolumen || ' L' as volume,ArtNr " +
                        " from flaschenInert where " + sqlSelector;
                    SQLiteDataReader dbr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dbr);


                    // Labels become the dictionary keys, so two containers with the same volume
                    // make ToDictionary throw; the catch then logs, and the empty dictionary is
                    // returned.
                    flaskList = dt.AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<long>(1));
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Revit, "getValidContainers() ex:" + e.Message, true);
            }
            return flaskList;

        }

        /// <summary>
        /// Loads one container by part number into row. It returns 0 on success, and returns 1 with
        /// row unchanged when nothing matches. It throws if several rows match or if the row read
        /// back carries a different ArtNr.
        /// </summary>
        public override int read(long flaskNumber)
        {
            // Adds a Zuschlagmenge column fixed at 0.0 to the loaded row.
            using (SQLiteCommand cmd = new SQLiteCommand("select *,0.0 Zuschlagmenge from " + TableName + " where ArtNr=:ArtNr", table.dbDesignManager))
            {
                cmd.Parameters.Add("ArtNr", DbType.Int32).Value = flaskNumber;

                SQLiteDataReader dbr = cmd.ExecuteReader();
                dtFlask = new DataTable();
                dtFlask.Load(dbr);

                if (dtFlask.Rows.Count == 0) { return 1; }
                row = dtFlask.Rows[0];

                // row is already set to the first match before this check, so it stays changed
                // when the throw happens.
                if (dtFlask.Rows.Count != 1) throw new InvalidOperationException("Error reading flaschen: too many rows");
                if (flaskNumber != ArtNr) throw new InvalidOperationException("Error reading flaschen: Container part number is invalid");

            }

            return 0;
        }

        /// <summary>
        /// Both fill methods ignore the volume and return the current row's nomFuellmenge, so row
        /// must be set by read or setRow before they are called.
        /// </summary>
        public override double get_min_fill(double volume)
        {
            return (double)row["nomFuellmenge"];
        }


        public override double get_max_fill(double volume)
        {
            return (double)row["nomFuellmenge"];
        }

        /// <summary>
        /// Quantities up to 7 return 0, quantities above 102 return the cap of 102, and quantities
        /// in between return -1; 5 gives 0, 50 gives -1 and 150 gives 102.
        /// </summary>
        public override int checkForMaxContainers(long containerQty)
        {
            if (containerQty <= 7) return 0;
            if (containerQty > 102) return 102;
            return -1;
        }


        public override int maxContainers()
        {
            return 102;
        }


        /// <summary>
        /// get the valve type and the regulator of a container.
        /// </summary>
        /// <param name="ventil"></param>
        /// <param name="regler"></param>
        public override void getRegulator(long flaskArtNum, out string ventil, out string regler)
        {
            ventil = "";
            regler = "";

            // The regulator column is aliased Zuschlagmenge, but both values are read by position
            // below, so the alias does not affect the result.
            string sql = "select Ventiltyp,regler Zuschlagmenge from " + TableName + " where ArtNr='" + flaskArtNum.ToString() + "';";
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
                {
                    cmd.CommandText = sql;
                    SQLiteDataReader dbr = cmd.ExecuteReader();
                    System.Data.DataTable dt = new System.Data.DataTable();
                    dt.Load(dbr);
                    // The outputs are filled only when exactly one row matches. No match or
                    // several matches leave both empty; a query failure also leaves them empty and
                    // logs a warning.
                    if (dt.Rows.Count == 1)
                    {
                        ventil = dt.Rows[0][0].ToString();
                        regler = dt.Rows[0][1].ToString();
                    }
                }
            }
            catch (Exception e)
            {
                log.warn(log.eApp.Revit, "vent / regulator not found for " + flaskArtNum.ToString() + " ex:" + e.Message);
            }
        }

    }
}

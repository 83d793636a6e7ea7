/*
 * Builds the list of MX1230 containers for the current plant from the flaschen table. Each row
 * gets computed columns: fill limits, container count, level flag and a sort key. Rows that cannot
 * take the required fill are dropped, and one row becomes the plant's active container. readDv
 * does this in one pass over the DataTable dt, then re-reads the chosen container through
 * table.flask and copies its volumes and part number into table.plant. The fill limits come from
 * get_min_fill and get_max_fill; the container caps from checkForMaxContainers and maxContainers
 * depend on the plant pressure.
 */
using Calculations;
using static ConvertMetricImperialCAA.convertMetricImperialCAA;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using System.Windows;

namespace xDesignManagerData
{
    public class FlaskData1230 : FlaskData
    {
        public string TableName = "flaschen";


        public override void readDv(long containerPartNumber = 0L, long containerQty = 0L, bool includeAllPressures = false)
        {
            // Events stay off while the table and plant values are rebuilt; the flask-changed
            // event is raised once at the end, just before they are switched back on.
            eventsOff();
            string sqlSelect = "";

            sqlSelect = " ArtNr IN(" + string.Join(",", SystemConfiguration.Containers.validMX1230Containers) + ") ";
            System.Collections.Generic.List<long> containers_WithLevel = SystemConfiguration.Containers.validMX1230Containers_WithLevel;

            if (!includeAllPressures)
            {
                // A plant pressure of 0 is treated as unset: it is replaced by 360 before
                // filtering, and that value is written back to the plant.
                if (table.plant.Flaschendruck_us == 0) table.plant.Flaschendruck_us = 360;
                sqlSelect = sqlSelect + "and [druck_us]= " + table.plant.Flaschendruck_us.ToString();
            }

            long artNr = table.plant.FlaschenArtikelnummer;
            DataRow activeContainerRow = null;
            DataRow containerRow;
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbDesignManager))
            {
                // Columns min, cmax, max, nomFuellmenge and sort are placeholders filled in per
                // row below; Volumen is selected twice, once under the name nom.
                cmd.CommandText = "select 0 as minc, Volumen as 'nom', LaengeVentil,Durchmesser_us, Durchmesser,Volumen,Volumen_us,Druck,Druck_us,Ventil" +
                                    ", 0.0 as 'min', 0.0 as 'cmax', 0.0 as 'max', Zuschlagmenge,ArtNr,Zulassung, 'Level Indicator' as level" +
                                    ", VentilBezeichnung, 0.0 as nomFuellmenge,' ' as 'sort'from flaschen where " + sqlSelect;

                SQLiteDataReader dbr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dbr);
                // Walks the rows backwards and only marks them deleted; the AcceptChanges call
                // after the loop removes them.
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    containerRow = dt.Rows[i];

                    // setRow makes this row current, so Volumen, Druck and ArtNr below read its
                    // values and the assignments that follow change its columns.
                    setRow(containerRow);


                    double fillLow = 0;
                    double fillHigh = 0;
                    double volToCheck = Volumen;
                    double pressureToCheck = (double)Druck;
                    long artNrTemp = ArtNr;
                    double nomV = table.literToLbs.getLbs(volToCheck);

                    // In metric mode the _us diameter column is given the metric diameter, so the
                    // column holds the active unit system's value.
                    Durchmesser_us = ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? Durchmesser : Durchmesser_us;
                    LaengeVentil = ConvertMetricImperialCAA.convertMetricImperialCAA.MmToInch(LaengeVentil);
                    Volumen_us = Math.Round(Volumen_us, 1);
                    Zuschlagmenge = ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(Zuschlagmenge, true, false); //Reg tables are in metric

                    // The limits are 40% and 120% of the volume taken as kg, converted to lb and
                    // rounded inward: a volume of 100 gives 40 and 120 before conversion, then the
                    // minimum rounds up and the maximum rounds down.
                    double minFill = Math.Ceiling(ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(get_min_fill(volToCheck), false, false));
                    containerRow["min"] = minFill;
                    double maxFill = Math.Floor(ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(get_max_fill(volToCheck), false, false));
                    containerRow["max"] = maxFill;
                    containerRow["nom"] = nomV.ToString();
                    containerRow["level"] = containers_WithLevel.Contains(artNrTemp) ? "Y" : "N";
                    // quantity returns the container count for this part number and sets fillLow
                    // and fillHigh through the ref arguments; fillHigh becomes cmax and fillLow
                    // drives the filter below.
                    int numContainers = Calculations.calculation.container.quantity(artNrTemp, ref fillLow, ref fillHigh);

                    containerRow["cmax"] = fillHigh;
                    string minc = String.Format("{0,4:###}", numContainers);
                    containerRow["minc"] = numContainers;
                    // The key is the count and the nominal value, each right-aligned in four
                    // characters and rounded to whole numbers, then A for level-indicator
                    // containers or Z otherwise; 3 containers at 75.4 give "   3  75A". String
                    // order therefore follows count, then size, with level containers first.
                    containerRow["sort"] = minc + String.Format("{0,4:###}", nomV) + (containers_WithLevel.Contains(artNrTemp) ? "A" : "Z");

                    if (artNr == artNrTemp) activeContainerRow = containerRow;

                    if (!includeAllPressures)
                    {

                        // With pressure filtering on, a row is dropped when its lowest fill
                        // exceeds the maximum fill; if that row was the plant's current part
                        // number, the selection falls back to the first remaining row.
                        if (fillLow > maxFill)
                        {
                            dt.Rows[i].Delete();
                            if (activeContainerRow == containerRow) activeContainerRow = null;
                        }
                        // A fill below the minimum only drops the row on MX1230 systems and only
                        // when fillLow is 19 or more; smaller fills are kept.
                        if (fillLow < minFill)
                        {
                            if ((table.systemConfig.isMX1230 && fillLow >= 19))
                            {
                                dt.Rows[i].Delete();
                                if (activeContainerRow == containerRow) activeContainerRow = null;
                            }
                        }
                    }

                }
                dt.AcceptChanges();
                dt.DefaultView.Sort = "sort";

                // ToTable copies the view into a new table in sort order, and that table replaces
                // dt.
                dt = dt.DefaultView.ToTable();

                if (dt.Rows.Count > 0)
                {
                    // Prefers the row matching the plant's previous part number; otherwise the
                    // first row in sort order is used.
                    setRow(activeContainerRow == null ? dt.Rows[0] : activeContainerRow);
                    table.flask.read(ArtNr);
                    table.plant.Flaschenvolumen_us = table.flask.Volumen_us;
                    table.plant.Flaschenvolumen = table.flask.Volumen;
                    table.plant.FlaschenArtikelnummer = ArtNr;

                }
                else
                {
                    // No container is left after filtering, so the plant's container volume, part
                    // number and count are cleared.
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


       


        public override int read(long artNrIn)
        {
            return read(TableName, artNrIn);
        }

        /// <summary>
        /// Clamps a volume to the allowed minimum and tells the user. A volume of 0 is returned
        /// unchanged, anything under 500 becomes 500, and on non-MX1230 systems anything under 700
        /// becomes 700; 600 stays 600 on MX1230 and becomes 700 otherwise.
        /// </summary>
        private double checkMinVol(double volToCheck)
        {
            if (volToCheck == 0) return 0;
            if (volToCheck < 500)
            {
                MsgBox.Show(string.Format(res.Str("The minimum volume for {0} is 500 {1}."), table.systemConfig.AgentShortName, ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 500;
            }

            if ((!table.systemConfig.isMX1230 && volToCheck < 700))
            {
                MsgBox.Show(string.Format(res.Str("The minimum volume for {0} is 700 {1}."), table.systemConfig.AgentShortName, ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 700;
            }
            return volToCheck;
        }





        public override double get_min_fill(double volume)
        {
            return volume * .4;
        }


        public override double get_max_fill(double volume)
        {
            return volume * (1 + .2);

        }

        /// <summary>
        /// Returns the cap when containerQty exceeds it for the plant pressure (9 at 725, 5 at 360)
        /// and 0 otherwise, including at any other pressure; 7 at 360 returns 5, while 7 at 725
        /// returns 0.
        /// </summary>
        public override int checkForMaxContainers(long containerQty)
        {
            if (table.plant.Flaschendruck_us == 725)
            {
                if (containerQty > 9)
                    return 9;
            }

            else if (table.plant.Flaschendruck_us == 360)
            {
                if (containerQty > 5)
                    return 5;
            }




            return 0;
        }


        /// <summary>
        /// Any pressure other than 725 gets the limit of 5.
        /// </summary>
        public override int maxContainers()
        {
            if (table.plant.Flaschendruck_us == 725) return 9;
            return 5;
        }

    }
}

/*
 * Chooses the cylinder pressure list that matches the unit system and agent, and keeps the metric
 * and imperial pressure fields of the plant in step. Each of the four tables maps a display text
 * to the same number. Within a pair, the tables line up by position: 25 with 360, 50 with 725, 200
 * with 2901 and 300 with 4350. definePressures picks the active table and sets plant.Pressure,
 * SetCombo shows that table in a combo box, and SetPressure copies the chosen value back into both
 * unit fields by position. definePressures must run before SetPressure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using xDesignManagerData;

namespace SystemConfiguration
{
    public static class Pressure
    {
       

        public static Dictionary<string, double> dPressure = new()
        {
            {"360",360},
            {"725",725}
        };

        public static Dictionary<string, double> dPressureM = new()
        {
            {"25",25},
            {"50",50}
        };

        public static Dictionary<string, double> dPressureHigh = new()
        {
            {"2901",2901},
            { "4350",4350}
        };

        public static Dictionary<string, double> dPressureHighM = new()
        {
            {"200",200},
            {"300",300}
        };

        /// <summary>
        /// Stays null until definePressures runs, so calling SetPressure earlier throws
        /// NullReferenceException.
        /// </summary>
        private static Dictionary<string,double> dPressures = null;


        public static void definePressures()
        {
            if (ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric)
            {
                if (xDesignManagerData.table.systemConfig.isMX1230)
                    dPressures = dPressureM;
                else
                    dPressures = dPressureHighM;

                // The stored value is kept only if it appears in the active table; otherwise the
                // first entry is used. Example: metric with MX1230 and Flaschendruck 0 gives
                // Pressure 25.
                xDesignManagerData.table.plant.Pressure = dPressures.ContainsValue(xDesignManagerData.table.plant.Flaschendruck) ? xDesignManagerData.table.plant.Flaschendruck:dPressures.Values.First();
            }
            else
            {
                if (xDesignManagerData.table.systemConfig.isMX1230)
                    dPressures = dPressure;
                else
                    dPressures = dPressureHigh;

                xDesignManagerData.table.plant.Pressure = dPressures.ContainsValue(xDesignManagerData.table.plant.Flaschendruck_us) ? xDesignManagerData.table.plant.Flaschendruck_us : dPressures.Values.First();
            }
        }

        internal static void SetCombo(ComboBox cmbPressure)
        {
            // Items are key-value pairs, so the key text is displayed and the number becomes the
            // selected value.
            cmbPressure.DisplayMemberPath = "Key";
            cmbPressure.SelectedValuePath = "Value";
            // The active table is refreshed before it becomes the items source, so a change of
            // unit system or agent is picked up.
            definePressures();
            cmbPressure.ItemsSource = dPressures;
            CleanAgentAssistant.helpers.bind.toControl(cmbPressure, xDesignManagerData.table.plant, "Pressure");
        }

        internal static void SetPressure()
        {
            // Matching uses exact double equality. A value not in the table falls back to index 0,
            // the first entry of each table.
            int ind = dPressures.Values.ToList().IndexOf(xDesignManagerData.table.plant.Pressure);
            if (ind < 0) ind = 0;

            if (ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric)
            {
                xDesignManagerData.table.plant.Flaschendruck = xDesignManagerData.table.plant.Pressure;

                List<double> lPressures = xDesignManagerData.table.systemConfig.isMX1230 ? dPressure.Values.ToList() : dPressureHigh.Values.ToList();
                // Example: metric, not MX1230, and Pressure 300 gives index 1, so Flaschendruck
                // becomes 300 and Flaschendruck_us becomes 4350.
                xDesignManagerData.table.plant.Flaschendruck_us = lPressures[ind];

            }
            else
            {
                xDesignManagerData.table.plant.Flaschendruck_us = xDesignManagerData.table.plant.Pressure;

                List<double> lPressures = xDesignManagerData.table.systemConfig.isMX1230 ? dPressureM.Values.ToList() : dPressureHighM.Values.ToList();

                xDesignManagerData.table.plant.Flaschendruck = lPressures[ind];

            }
        }

        /// <summary>
        /// Does nothing when a metric pressure is already set, unless the agent changed.
        /// Flaschendruck_us is not checked. MX1230 gets 25 and 360; other agents get 200 and 2901.
        /// </summary>
        internal static void SetDefaultPressure(bool agentChanged=false)
        {
            if (xDesignManagerData.table.plant.Flaschendruck != 0 && !agentChanged)
                return;

            if (xDesignManagerData.table.systemConfig.isMX1230)
            {
                xDesignManagerData.table.plant.Flaschendruck = dPressureM.Values.ToList()[0];
                xDesignManagerData.table.plant.Flaschendruck_us = dPressure.Values.ToList()[0];
            }

            else
            {
                xDesignManagerData.table.plant.Flaschendruck = dPressureHighM.Values.ToList()[0];
                xDesignManagerData.table.plant.Flaschendruck_us = dPressureHigh.Values.ToList()[0];
            }
        }

    }
}

/*
 * A WPF page lists the containers from the flask table in a grid and shows container counts and
 * fill quantities for the container stored in the plant data. Picking a row writes that article
 * number into the plant data, reloads the flask and recalculates. Flask or plant changes rebuild
 * the grid and reselect the stored container. Programmatic grid changes happen between eventsOff
 * and eventsOn, so they do not re-enter the selection handler. Language and project subscriptions
 * are made in the constructor, the rest on Page_Loaded.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using xDesignManagerData;
using CleanAgentAssistant.helpers;

using System.Windows.Threading;

using System.Runtime.CompilerServices;
using System.ComponentModel;
using BelsaVia;
using SystemConfiguration;
using ControlLib;
using ConvertMetricImperialCAA;
using ZenbeRel;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for Tab03_Containers.xaml
    /// </summary>
    public partial class Tab03_Containers : Page
    {
        public Tab03_Containers()
        {
            InitializeComponent();
            localize();
            // Unlike the handlers in eventsOn, these two subscriptions are made once, and nothing
            // in this page removes them.
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        #region Events
        public void eventsOn()
        {
            // Detaching first keeps each handler attached once even when eventsOn runs twice in a
            // row, as in Page_Loaded after FlaskChangedEvent; removing a handler that is not
            // attached does nothing.
            eventsOff();
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            Configuration.agentChangedEvent += Configuration_agentChangedEvent;
            dgContainers.SelectionChanged += dgContainers_SelectionChanged;
            FlaskData.flaskChangedEvent += FlaskChangedEvent;
            PlantData.changeSelectedContainerEvent += PlantData_changeSelectedContainerEvent;
        }

        public void eventsOff()
        {
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            Configuration.agentChangedEvent -= Configuration_agentChangedEvent;
            dgContainers.SelectionChanged -= dgContainers_SelectionChanged;
            FlaskData.flaskChangedEvent -= FlaskChangedEvent;
            PlantData.changeSelectedContainerEvent -= PlantData_changeSelectedContainerEvent;
        }

        /// <summary>
        /// A change of the selected container in the plant data is treated like a flask table
        /// change, so the grid is rebuilt and the stored container is reselected.
        /// </summary>
        private void PlantData_changeSelectedContainerEvent()
        {
            FlaskChangedEvent();
        }

        /// <summary>
        /// Only relabels, but localize ends with showFields, so the displayed values are refreshed
        /// too.
        /// </summary>
        private void ConfigData_configChangedEvent(string actionName, long id)
        {
          localize();
        }


        private void Configuration_agentChangedEvent(long agent)
        {
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Closing a project does not relabel the page; every other action does.
            if (action == "close")
            {
                return;
            }

            localize();
        }

        #endregion


        #region Generic Control methods (localize, bindControls)

        /// <summary>
        /// Bindings are set up with handlers detached, and then the grid is filled;
        /// FlaskChangedEvent already ends with eventsOn, and the second call only detaches and
        /// reattaches.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
            bindControls();
            FlaskChangedEvent();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        private void FlaskChangedEvent()
        {
            // While a file is loading, the grid is not rebuilt.
            if (fileManager.bFileLoading)
                return;

            // With the selection handler detached, the ItemsSource reset and the SelectedIndex
            // assignment below do not write back to the plant data or trigger a recalculation.
            eventsOff();
            eventsOff();

            // Clearing first makes the grid rebind even when DefaultView is the same instance as
            // before.
            dgContainers.ItemsSource = null;
            dgContainers.ItemsSource = table.flask.dt.DefaultView;


            long newFlaschenArtikelnummer = table.plant.FlaschenArtikelnummer;
            // An article number of 0 means no container is stored, so no row is selected.
            // Otherwise the first row whose ArtNr column equals it is selected, and that column
            // must hold a long for the cast.
            if (newFlaschenArtikelnummer != 0)
            {

                for (int i = 0; i < dgContainers.Items.Count; i++)
                {

                    if ((long)((DataRowView)dgContainers.Items[i])["ArtNr"] == newFlaschenArtikelnummer)
                    {
                        dgContainers.Focus();
                        dgContainers.SelectedIndex = i;
                        break;
                    }
                }
            }
            localize();
            showFields();
            eventsOn();
        }

        private void showFields()
        {
            // No values are shown until a container is chosen.
            if(table.plant.FlaschenArtikelnummer == 0)
                return;

            // Any exception ends the update silently, so fields not yet written keep their old
            // text.
            try
            {
                valCurrentContainer.Text = table.plant.FlaschenArtikelnummer.ToString();
                valCalcContainers.Text = table.containerCalculation.CalcCount.ToString();
                // The requested count can be set from the calculated count up to the flask's
                // maximum. Its value comes from FlaschenAnzahl, which bindControls also binds to
                // this control.
                numReqContainers.MinValue = table.containerCalculation.CalcCount;
                numReqContainers.MaxValue = table.flask.maxContainers();
                numReqContainers.Value = table.plant.FlaschenAnzahl;
                valFillQty.Text = table.containerCalculation.fillQtyCVTSTR + " " + convertMetricImperialCAA.strLb;
                valFillRatio.Text = table.containerCalculation.fillRatioSTR + " " + convertMetricImperialCAA.strLb3;

                valTotalReqQty.Text = table.room.TotalAgentQty.ToString("####.#### ") + convertMetricImperialCAA.strLb;
                double lb;
                // The total discharge is the container count times the per-container quantity: the
                // converted fill quantity for MX1230, otherwise the maximum fill for the flask
                // volume converted from kg. For example, 3 containers at 40 lb give 120, which is
                // then rounded to decimalPts_lb places.
                if(table.systemConfig.isMX1230)
                    lb = table.plant.FlaschenAnzahl * table.containerCalculation.fillQtyCVT;
                else
                    lb = table.plant.FlaschenAnzahl * convertMetricImperialCAA.KgToLb(table.flask.get_max_fill(table.flask.Volumen), true);
                lb = Math.Round(lb, convertMetricImperialCAA.decimalPts_lb);
                valTotalDisQty.Text = lb.ToString("####.#### ") + convertMetricImperialCAA.strLb;

                // With less than 1 of total agent there is nothing to check, and the tab message
                // is left as it was.
                if (table.room.TotalAgentQty < 1)
                    return;


                // Flaschenmenge prüfen ob im Bereich des Ventils und Flasche ist  
                tabManager.clearTabMessage();

                // Only MX1230 systems get the range check; for others, the message cleared above
                // stays cleared.
                if (table.systemConfig.isMX1230)
                {
                    // The fill quantity is rounded up before it is compared with the limits for
                    // this volume. For example, 42.3 becomes 43, which is in range for limits 20
                    // to 45 but exceeds a maximum of 42.
                    double fillQty = Math.Ceiling(table.containerCalculation.fillQty);

                    double minQty = table.flask.get_min_fill(table.flask.Volumen);
                    double maxQty = table.flask.get_max_fill(table.flask.Volumen);

                    // The message shows the three values converted to lb, while the comparisons
                    // below use the unconverted values.
                    string mstr = Environment.NewLine +
                            " Fill:" + convertMetricImperialCAA.KgToLb(fillQty, true).ToString("####.##") + Environment.NewLine +
                            " Min:" + convertMetricImperialCAA.KgToLb(minQty, true).ToString("####.##") + Environment.NewLine +
                            " Max:" + convertMetricImperialCAA.KgToLb(maxQty, true).ToString("####.##");

                    if (fillQty < minQty)
                    {
                        // The tab marker needs the main window, but the message event is sent
                        // either way, with level 2 for both out-of-range cases.
                        if (DalsaVia.appInfo.CAAMainWindow != null)
                            tabManager.showTabMessage(DalsaVia.appInfo.CAAMainWindow.tabContainers, tabManager.eTabErrorLevel.fatal, res.Str("Filling level under run.") + Environment.NewLine + mstr);

                        valFillQty.Foreground = Brushes.Red;
                        MessageEvent.Send(res.Str("Filling level under run.") + mstr, 2);

                    }
                    else if (fillQty > maxQty)
                    {
                        if (DalsaVia.appInfo.CAAMainWindow != null)
                            tabManager.showTabMessage(DalsaVia.appInfo.CAAMainWindow.tabContainers, tabManager.eTabErrorLevel.fatal, res.Str("Filling level exceeded.") + Environment.NewLine + mstr);

                        valFillQty.Foreground = Brushes.Red;
                        MessageEvent.Send(res.Str("Filling level exceeded.") + mstr, 2);
                    }

                    else
                    {
                        if (DalsaVia.appInfo.CAAMainWindow != null)
                            tabManager.clearTabMessage();

                        valFillQty.Foreground = Brushes.Black;
                        // An empty text at level 0 is sent when the fill is in range.
                        MessageEvent.Send("", 0);
                    }
                }
            }
            catch
            {
            }


        }


        /// <summary>
        /// Localization: Each tab needs to handle the language switch
        /// </summary>
        /// <param name="name">Name of the modified object or empty if all objects</param>
        public void localize(string name="")
        {
            // Labels are only set while a project file is open.
            if (fileManager.isNotOpened)
                return;

            lblCurrentContainer.Text = res.Str("Selected Container");
            lblMaxContainerFill.Text = res.Str("Maximum Container Fill");
            lblPressure.Text = res.Str("Pressure");
            grpContainers.Header = res.Str("Available Containers");

            hdrMinc.Header = res.Str("Minimum\nContainers");
            hdrNominal.Header = string.Format(res.Str("Nominal Fill\n   [ {0} ]"), convertMetricImperialCAA.strLbL);
            hdrLaengeVentil.Header = table.flask.LaengeVentilStr + Environment.NewLine + "  [ " + convertMetricImperialCAA.strInch + " ]";
            hdrDurchmesser.Header = table.flask.DurchmesserStr + Environment.NewLine + "  [ " + convertMetricImperialCAA.strInch + " ]";
            hdrVolumen.Header = table.flask.VolumenStr + Environment.NewLine + "   [ l ]";
            hdrMin.Header = string.Format(res.Str("Min Fill\n [ {0} ]"), convertMetricImperialCAA.strLb);

            hdrCMax.Header = string.Format(res.Str("Calc Fill\n [ {0} ]"), convertMetricImperialCAA.strLb);
            // The last fill column depends on the system: MX1230 shows the maximum fill in strLbL
            // units, others show the fill quantity in strLb units.
            hdrMax.Header = (table.systemConfig.isMX1230) ? res.Str("Max Fill") + Environment.NewLine + "  [ " + convertMetricImperialCAA.strLbL + " ]" : res.Str("Fill Qty") + Environment.NewLine + "   [ " + convertMetricImperialCAA.strLb + " ]";
            hdrZuschlagmenge.Header = string.Format(res.Str("Residual Agent\n      [ {0} ]"), convertMetricImperialCAA.strLbL);
            hdrArtNr.Header = table.flask.ArtNrStr;
            hdrZulassung.Header = table.flask.ZulassungStr;
            hdrLevel.Header = res.Str("Level Indicator");
            hdrVentilBezeichnung.Header = res.Str("Valve");

            lblCalcContainers.Text = res.Str("Calculated Containers");
            lblTotalReqQty.Text = res.Str("Total Agent Quantity");
            lblReqContainers.Text = res.Str("Requested Containers");
            lblTotalDisQty.Text = res.Str("Total Discharge Quantity");

            lblFillRatio.Text = table.containerCalculation.strFuellgrad;
            lblFillQty.Text = table.containerCalculation.strFuellmengeGerundet;


            // These columns and fields apply only to MX1230 systems and are collapsed for others.
            hdrLevel.Visibility = lblFillQty.Visibility = lblFillRatio.Visibility = hdrZuschlagmenge.Visibility = hdrMin.Visibility = hdrNominal.Visibility = hdrLaengeVentil.Visibility = valFillRatio.Visibility = valFillQty.Visibility = ((table.systemConfig.isMX1230) ? Visibility.Visible : Visibility.Collapsed);
            numMaxContainerFill.Visibility = lblMaxContainerFill.Visibility = ((table.systemConfig.isMX1230) ? Visibility.Visible : Visibility.Collapsed);
            // Every language, config or agent change therefore also refreshes the displayed
            // values.
            showFields();
        }

        private void bindControls()
        {
            // The spinner accepts whole steps from 75 to 100 and is bound to maxContainerFill on
            // velriRix.
            numMaxContainerFill.MinValue = 75;
            numMaxContainerFill.MaxValue = 100;
            numMaxContainerFill.Increment = 1;
            numMaxContainerFill.DecimalPlaces = 0;
            bind.toControl(numMaxContainerFill, table.velriRix, "maxContainerFill");

            SystemConfiguration.Pressure.SetCombo(cmbPressure);

            // The requested container count edits FlaschenAnzahl in the plant data, which
            // showFields reads for the total discharge.
            bind.toControl(numReqContainers, table.plant, "FlaschenAnzahl"); 

        }
        #endregion


        //--------------------------------------------------------------------

        #region Generic Control Events (eventsOn and eventsOff)

        //--------------------------------------------------------------------
        // Each control that has an event that needs to be handled, should have
        //  both an eventsOn() and eventsOff() method as shown below.
        #region Container Grid Events
        //---------------------------------------------
        private void dgContainers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler detaches itself while it runs, so it must be reattached on every way
            // out: the early return for an empty selection and the end of the method.
            dgContainers.SelectionChanged -= dgContainers_SelectionChanged;

            DataRowView dr = (DataRowView)dgContainers.SelectedItem;

            // The selection is null when it is cleared, for example while ItemsSource is being
            // reset.
            if (dr == null)
            {
                dgContainers.SelectionChanged += dgContainers_SelectionChanged;
                return;
            }

            long flasketNummer = (long)dr["ArtNr"];
            // Reselecting the stored container does nothing. A different one is written to the
            // plant data, its flask data is read, and the calculation is rerun before showFields
            // displays the results.
            if (flasketNummer != table.plant.FlaschenArtikelnummer)
            {
                table.plant.FlaschenArtikelnummer = flasketNummer;
                table.flask.readFlask(flasketNummer);
                table.selneRix.reCalc();

                showFields();
                valCurrentContainer.Text = table.plant.FlaschenArtikelnummer.ToString();

                // A container change clears the OBNENIA2x1 part number and description that were
                // chosen for the previous container.
                table.velriRix.OBNENIA2x1PartNumber = "";
                table.velriRix.OBNENIA2x1Desc = "";
            }
           


            dgContainers.SelectionChanged += dgContainers_SelectionChanged;
        }


        #endregion
        #endregion
        //---------------------------------------------

        #region Specific Control Events
        //--------------------------------------------------------------------

        #endregion

        //--------------------------------------------------------------------




    }
}

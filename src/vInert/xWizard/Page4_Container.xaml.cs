/*
 * Tells the user how many agent containers the current design needs, or why none can be placed.
 * localize does the work: it reads container size and count from the plant table, loads the flask
 * data, sizes the wizard window and then runs its checks in order. The first failing check writes
 * its message into the two message labels and returns with the tip and buttons hidden. When every
 * check passes, the page shows the count, the per-container agent weight, the total agent and the
 * cylinder part number. It reruns on localization, container-quantity validation and nozzle
 * changes, and detaches those handlers while it runs.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using CAA2;
using CleanAgentAssistant;
using static xWizard.xWizardFrame;
using static CleanAgentAssistant.helpers.bind;
using static xDesignManagerData.PlantData;
using static ZenbeRel.res;

namespace xWizard
{
    public partial class Page4_Container : Page
    {
        /// <summary>
        /// Prev and Skip clicks are attached once here rather than in eventsOn, so they stay
        /// attached across unload and reload.
        /// </summary>
        public Page4_Container(object extraData = null, bool singlePanel = false)
        {
            InitializeComponent();
            bSingle = singlePanel;
            btnPrev.Click += new System.EventHandler(BtnPrev_Click);
            btnSkip.Click += new System.EventHandler(BtnSkip_Click);
        }

        #region Private Members
        private long containerVolume;
        private long containerQty;

        bool oneContainer = true;
        #nullable enable
        /// <summary>
        /// Lookup tables from fractional text to decimal numbers, for example "2 1/2" to 2.5 and "2
        /// 7/16" to 2.4375.
        /// </summary>
        public Dictionary<string, double> dSizes = new Dictionary<string, double> { { "2", 2 }, { "2 1/2", 2.5 }, { "3", 3.0 }, { "4", 4.0 } };
        public Dictionary<string, double> dStrutWidth = new Dictionary<string, double> { { "1 5/8", 1.625 }, { "2 ", 2.0 }, { "2 7/16", 2.4375 }, { "0", 0.0 } };
        bool bSingle;
        #nullable restore
        #endregion

        #region User Control Events-----------------------------------------------------
        /// <summary>
        /// localize runs before eventsOn and reattaches the handlers itself on its way out. Because
        /// eventsOn detaches first, the second attach does not duplicate them.
        /// </summary>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page4_Container);
        }

        private void eventsOn()
        {
            eventsOff();
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            xDesignManagerData.PlantData.containerQtyValidateFillEvent += new containerQtyValidateFillDelegate(localize);
            xDesignManagerData.table.nozzle.nozzleChangeEvent += new xDesignManagerData.NozzleData.nozzleChangeDelegate(localize);
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            xDesignManagerData.PlantData.containerQtyValidateFillEvent -= new containerQtyValidateFillDelegate(localize);
            xDesignManagerData.table.nozzle.nozzleChangeEvent -= new xDesignManagerData.NozzleData.nozzleChangeDelegate(localize);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        #endregion

        #region Private Methods

        private void bindControls()
        {
        }

        /// <summary>
        /// Forwards to the string overload; each delegate created in eventsOn binds to whichever
        /// overload matches its signature.
        /// </summary>
        public void localize()
        {
            localize("");
        }
        public void localize(string name = "")
        {
            // Detaching first keeps events raised by the reads and writes below from calling
            // localize again mid-run. Every return after the window check attaches them again.
            eventsOff();

            // Without the wizard window nothing is updated, and the handlers stay detached until
            // the next Loaded.
            if (DalsaVia.appInfo.CAAWizardWindow == null) { return; }
            // Per-container agent weight in pounds, converted from the plant's container volume.
            // The cast drops the fraction, so 45.8 becomes 45.
            containerVolume = (long)xDesignManagerData.table.literToLbs.getLbs(xDesignManagerData.table.plant.Flaschenvolumen);
            containerQty = xDesignManagerData.table.plant.FlaschenAnzahl;

            oneContainer = containerQty == 1;

            // expand wizard if MX1230
            xDesignManagerData.table.flask.readFlask(xDesignManagerData.table.plant.FlaschenArtikelnummer);
            // Window height is 400 for one container and 475 for several, but 200 whenever the
            // system is not MX1230, which overrides both.
            DalsaVia.appInfo.CAAWizardWindow.Height = oneContainer ? 400 : 475;
            if (xDesignManagerData.table.systemConfig.isMX1230 == false) { DalsaVia.appInfo.CAAWizardWindow.Height = 200; }

            // An MX1230 design with two or more containers of 10.0 diameter is rejected as a
            // manifold; a single 10-inch container passes this check.
            bool invalidManifoldConfig = (xDesignManagerData.table.systemConfig.isMX1230 && containerQty > 1 && xDesignManagerData.table.flask.Durchmesser_us == 10.0);
            // A positive result is the allowed maximum and stops the page below. A result of -1
            // only changes the tip text, and any other value lets the page continue normally.
            int maxContainer = xDesignManagerData.table.flask.checkForMaxContainers(containerQty);

            if (xDesignManagerData.table.systemConfig.isOXEO)
            {
                DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = oneContainer ? ZenbeRel.res.Str("Estimated container") : ZenbeRel.res.Str("Estimated containers");
            }
            else
            {
                DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = oneContainer ? ZenbeRel.res.Str("Place container") : ZenbeRel.res.Str("Place Manifold");
            }

            string sAgentWeight = containerVolume.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
            // OXEO designs omit the weight, leaving only the count in the sentence.
            if (xDesignManagerData.table.systemConfig.isOXEO) { sAgentWeight = ""; }

            // The success path finishes this sentence. With containerVolume 45 and one container
            // it reads "One 45 " plus the pound unit and " container and "; for several containers
            // the count is spelled out with a capital first letter.
            string lblString = oneContainer ? "One " + sAgentWeight + " container and " : BelsaVia.Str.FirstCharToUpper(BelsaVia.Str.NumberToWords((int)containerQty)) + " " + sAgentWeight + " containers and ";
            // Written back to the plant table before any check, so it is updated even when an
            // error path returns.
            xDesignManagerData.table.plant.bAusrichtung = oneContainer;


            // Every error path below returns with the tip and both buttons still collapsed.
            lblTip.Visibility = Visibility.Collapsed;   // default
            btnPrev.Visibility = Visibility.Collapsed;
            btnSkip.Visibility = Visibility.Collapsed;
            // Checks run in this order and only the first failing one is shown: no valid volume,
            // no matching container row, 10-inch manifold, too many containers.
            if (xDesignManagerData.table.validVolume == false)
            {
                lblMsg1.Text = ZenbeRel.res.Str("You must define rooms (volume) before placing a container.");
                lblMsg2.Text = ZenbeRel.res.Str("You can create rooms in the room tab or select a room using the room pick wizard.");
                eventsOn();
                return;
            }

            if (xDesignManagerData.table.flask.dt.Rows.Count == 0)
            {
                lblMsg1.Text = ZenbeRel.res.Str("There is not a container that meets your configuration and volume.");
                lblMsg2.Text = ZenbeRel.res.Str("Make sure the volume is properly defined and the configuration is setup properly.\n");
                if (xDesignManagerData.table.systemConfig.isMX1230)
                {
                    // The MX1230 hints are appended in English without passing through Str.
                    lblMsg2.Text += "If you have specified 725psi, try 360psi" + Environment.NewLine + "If the agent quantity is less then 20 lbs, you can add extra agent to meet the minimum fill quantity.";
                }
                eventsOn();
                return;
            }

            if (invalidManifoldConfig)
            {
                lblMsg1.Text = ZenbeRel.res.Str("Clean Agent Assistant does not support manifolds for 10 inch containers.");
                lblMsg2.Text = ZenbeRel.res.Str("Please change to a 16 inch container.");
                eventsOn();
                return;
            }

            if (maxContainer > 0)
            {
                lblMsg1.Text = ZenbeRel.res.Str("The current configuration requires too many containers.");
                // The placeholders take the agent name, the container pressure in psi and the
                // maximum count from checkForMaxContainers.
                lblMsg2.Text = string.Format(ZenbeRel.res.Str("For {0} the maximum number of {1} psi containers on a single electrically actuated system is {2}"),
                        xDesignManagerData.table.systemConfig.currentAgentInfo.Name, xDesignManagerData.table.plant.Flaschendruck_us, maxContainer) + Environment.NewLine + Environment.NewLine +
                        "You can try a different agent or container PSI." + Environment.NewLine + Environment.NewLine +
                        "You could also create multiple volumes from the one large space and install multple systems.";
                eventsOn();
                return;
            }


            lblTip.Visibility = Visibility.Visible;
            btnPrev.Visibility = Visibility.Visible;
            btnSkip.Visibility = Visibility.Visible;
            lblMsg1.Text = string.Format(ZenbeRel.res.Str("With the volume of your room(s) using {0}, you will need:"), xDesignManagerData.table.systemConfig.currentAgentInfo.Name);
            // Total agent uses "###.## ", so 123.456 shows as "123.46 " before the pound unit and
            // the agent name.
            lblMsg2.Text = lblString + xDesignManagerData.table.room.TotalAgentQty.ToString("###.## ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " of " + xDesignManagerData.table.systemConfig.currentAgentInfo.Name + ".";
            lblMsg2.Text += Environment.NewLine + "Cylinder part number:" + xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();

            if (maxContainer == -1)        // -1 used as code between 7-102 max containers to space masters. Not a real error.
            {
                lblTip.Text = ZenbeRel.res.Str("You must implement master/slave triggering when you have between 7 and 102 cylinders");
            }
            else
            {
                lblTip.Text = ZenbeRel.res.Str("Tip: For securing cylinder(s) to structure, use clamp and strut families in the accessories menu of the Clean Agent Families");
            }
            // Overrides the earlier Visible: the tip, whichever text it holds, is shown only for
            // MX1230 designs.
            lblTip.Visibility = (xDesignManagerData.table.systemConfig.isMX1230) ? Visibility.Visible : Visibility.Collapsed;

            btnPrev.Text = ZenbeRel.res.Str("Prev");
            btnPrev.Visibility = (bSingle == false) ? Visibility.Visible : Visibility.Collapsed;
            // In single-panel mode the forward button reads Ok and closes the wizard.
            btnSkip.Text = (bSingle == true) ? ZenbeRel.res.Str("Ok") : ZenbeRel.res.Str("Next");

            // The success path reattaches the handlers detached at the top.
            eventsOn();
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page10_Config);
        }

        public void BtnSkip_Click(object sender, EventArgs e)
        {
            btnSkip.Selected = false;
            if (bSingle == true)
            {
                // Stand-alone use ends here; in the wizard the next step is the nozzle page.
                xWizardFrame.close();
                return;
            }
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page5_Nozzle);
        }

        #endregion



    }
}

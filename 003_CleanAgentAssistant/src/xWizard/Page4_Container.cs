/*
 * Runs the wizard's container step. Each call to localize reads the container volume and count
 * from the plant table and loads the flask record for the chosen part number. It then sizes and
 * titles the wizard window and fills two message labels with either the reason no container fits
 * or the container and agent quantity needed. While the page is loaded, localize is wired to
 * localization, container-fill validation and nozzle-change events. It detaches these handlers at
 * its start and attaches them again once the labels are filled, so they cannot fire again while it
 * writes to the shared tables. The Prev and Next/Ok buttons move to the config or nozzle pages, or
 * close the wizard when it was opened as a single panel.
 */
using BelsaVia;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography.X509Certificates;
using static BelsaVia.DalsaVia;
using CleanAgentAssistant.restAPIv2.requestHandling;
using vInert;

namespace xWizard {
  public partial class Page4_Container {

    #region Private Variables

    /// <summary>
    /// Agent fill converted to pounds and truncated by the cast to long, so 45.9 becomes 45.
    /// </summary>
    private long containerVolume;
    private long containerQty;
    private Boolean oneContainer = true;
    /// <summary>
    /// True when the page was opened on its own: Prev is hidden, the forward button reads Ok, and
    /// it closes the wizard instead of moving on.
    /// </summary>
    private Boolean bSingle;

    #endregion

    #region Public Variables

    /// <summary>
    /// Maps fraction text to its decimal value, e.g. "2 1/2" gives 2.5.
    /// </summary>
    public Dictionary<string, double> dSizes = new Dictionary<string, double> {
        { "2", 2.0 },
        { "2 1/2", 2.5 },
        { "3", 3 },
        { "4", 4 }
      };

    /// <summary>
    /// The key "2 " has a trailing space, so a lookup must include that space to match.
    /// </summary>
    public Dictionary<string, double> dStrutWidth = new Dictionary<string, double> {
        { "1 5/8", 1.625 },
        { "2 ", 2.0 },
        { "2 7/16", 2.4375 },
        { "0", 0.0 }
      };

    #endregion


    #region Page Details

    /// <summary>
    /// Button handlers are attached once here, not in eventsOn, so they stay attached across unload
    /// and reload.
    /// </summary>
    public Page4_Container(object extraData = null, Boolean singlePanel = false) {
      InitializeComponent();
      bSingle = singlePanel;
      btnPrev.Click += BtnPrev_Click;
      btnSkip.Click += BtnSkip_Click;
    }

    // When the page is loaded populate the form
    public void Page_Loaded(object sender, RoutedEventArgs e) {
      localize();
      eventsOn();
      bool logic = CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page4_Container);
    }

    /// <summary>
    /// Removing each handler before adding it keeps a single subscription, so repeated page loads
    /// do not make localize run several times per event.
    /// </summary>
    private void eventsOn() {
      // Clean old
      eventsOff();

      // Change Langauge
      ZenbeRel.res.localizationEvent += localize;
      xDesignManagerData.PlantData.containerQtyValidateFillEvent += localize;
      xDesignManagerData.table.nozzle.nozzleChangeEvent += localize;
    }

    private void eventsOff() {
      // Change Langauge
      ZenbeRel.res.localizationEvent -= localize;
      xDesignManagerData.PlantData.containerQtyValidateFillEvent -= localize;
      xDesignManagerData.table.nozzle.nozzleChangeEvent -= localize;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e) {
      eventsOff();
    }
    #endregion Page Details

    #region Bind Controls
    private void bindControls() { }
    #endregion Bind Controls

    #region Events
    /// <summary>
    /// Forwards with an empty name; the string overload never reads its argument.
    /// </summary>
    public void localize() { localize(""); }
    // Update Text to match localiztion
    public void localize(string name="") {
      eventsOff();

      if (DalsaVia.appInfo.CAAWizardWindow == null) return;

      // Recomputed on every call, so the label always matches the current plant values after a
      // fill-validation or nozzle-change event.
      containerVolume = (long)xDesignManagerData.table.literToLbs.getLbs(xDesignManagerData.table.plant.Flaschenvolumen);
      containerQty = xDesignManagerData.table.plant.FlaschenAnzahl;
      oneContainer = (containerQty == 1);

      xDesignManagerData.table.flask.readFlask(xDesignManagerData.table.plant.FlaschenArtikelnummer);

      // The height is 400 for one container and 475 for several, then any configuration that is
      // not MX1230 overrides it to 200.
      DalsaVia.appInfo.CAAWizardWindow.Height = oneContainer ? 400 : 475;
      if (!xDesignManagerData.table.systemConfig.isMX1230)
        DalsaVia.appInfo.CAAWizardWindow.Height = 200;


      // if we are using autosprinklers we have to have more than one flask, and the bottle size must be 16 inches
      // look for conditions and call function to return -1 if not met, > 0 if > max bottle count, else return 0
      bool bIsAutosprinkler = xDesignManagerData.table.systemConfig.isMX1230 && containerQty > 1 && xDesignManagerData.table.flask.Durchmesser_us == 10;

      // Only the value is used here: above zero it is the maximum count shown in the error, -1
      // selects the master/slave tip, and any other value gives the normal result.
      int iOver = xDesignManagerData.table.flask.checkForMaxContainers(containerQty);
      if (xDesignManagerData.table.systemConfig.isOXEO) {
        DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = oneContainer ? ZenbeRel.res.Str("Estimated container") : ZenbeRel.res.Str("Estimated containers");
      } else {
        DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = oneContainer ? ZenbeRel.res.Str("Place container") : ZenbeRel.res.Str("Place Manifold");
      }

      // For OXEO the weight is blanked, so the sentence names only the count.
      string strLbs = containerVolume.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb;
      if (xDesignManagerData.table.systemConfig.isOXEO) {
        strLbs = "";
      }
      string quantity = oneContainer ? "One " + strLbs + " container and " : Str.FirstCharToUpper(Str.NumberToWords((int)containerQty)) + " " + strLbs + " containers and ";

      xDesignManagerData.table.plant.bAusrichtung = oneContainer;

      // Tip and buttons start hidden, and only the success branch below shows them again, so an
      // error state offers no navigation.
      lblTip.Visibility = Visibility.Collapsed;
      btnPrev.Visibility = Visibility.Collapsed;
      btnSkip.Visibility = Visibility.Collapsed;
      // Checks run in order and the first match wins: no valid volume, then no matching flask row,
      // then the 10-inch manifold case, then too many containers.
      if ( !xDesignManagerData.table.validVolume ) {
        lblMsg1.Text = ZenbeRel.res.Str("You must define rooms (volume) before placing a container.");
        lblMsg2.Text = ZenbeRel.res.Str("You can create rooms in the room tab or select a room using the room pick wizard.");
      }
      else if ( xDesignManagerData.table.flask.dt.Rows.Count == 0 ) {
        lblMsg1.Text = ZenbeRel.res.Str("There is not a container that meets your configuration and volume.");
        lblMsg2.Text = ZenbeRel.res.Str("Make sure the volume is properly defined and the configuration is setup properly.\n");
        if (xDesignManagerData.table.systemConfig.isMX1230) {
            lblMsg2.Text += "If you have specified 725psi, try 360psi" + System.Environment.NewLine + "If the agent quantity is less then 20 lbs, you can add extra agent to meet the minimum fill quantity.";
        }
      }
      else if (bIsAutosprinkler) {
        lblMsg1.Text = ZenbeRel.res.Str("Clean Agent Assistant does not support manifolds for 10 inch containers.");
        lblMsg2.Text = ZenbeRel.res.Str("Please change to a 16 inch container.");
      }
      else if ( iOver > 0 ) {
        lblMsg1.Text = ZenbeRel.res.Str("The current configuration requires too many containers.");
        lblMsg2.Text = string.Format(ZenbeRel.res.Str("For {0} the maximum number of {1} psi containers on a single electrically actuated system is {2}")
          , xDesignManagerData.table.systemConfig.currentAgentInfo.Name
          , xDesignManagerData.table.plant.Flaschendruck_us
          , iOver
          ) + Environment.NewLine + Environment.NewLine+
          "You can try a different agent or container PSI."+ Environment.NewLine + Environment.NewLine +
         "You could also create multiple volumes from the one large space and install multple systems.";
        }
      else {
        lblTip.Visibility = Visibility.Visible;
        btnPrev.Visibility = Visibility.Visible;
        btnSkip.Visibility = Visibility.Visible;
        lblMsg1.Text = string.Format(ZenbeRel.res.Str("With the volume of your room(s) using {0}, you will need:"),
          xDesignManagerData.table.systemConfig.currentAgentInfo.Name);
        // The custom format "###.## " keeps at most two decimals and drops leading and trailing
        // zeros, so 123.456 becomes "123.46 " and 0.5 becomes ".5 ".
        lblMsg2.Text = quantity +
          xDesignManagerData.table.room.TotalAgentQty.ToString("###.## ") + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + " of " +
          xDesignManagerData.table.systemConfig.currentAgentInfo.Name + ".";

        lblMsg2.Text += Environment.NewLine + "Cylinder part number:" + xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();

        if ( iOver == -1 ) {
          lblTip.Text = ZenbeRel.res.Str("You must implement master/slave triggering when you have between 7 and 102 cylinders");
        } else {
          lblTip.Text = ZenbeRel.res.Str("Tip: For securing cylinder(s) to structure, use clamp and strut families in the accessories menu of the Clean Agent Families");
        }
        // Whatever text was chosen above, the tip is shown only for MX1230.
        lblTip.Visibility = (xDesignManagerData.table.systemConfig.isMX1230 == true) ? Visibility.Visible : Visibility.Collapsed;

        btnPrev.Text = ZenbeRel.res.Str("Prev");
        btnPrev.Visibility = (bSingle == false) ? Visibility.Visible : Visibility.Collapsed;
        btnSkip.Text = (bSingle == true) ? ZenbeRel.res.Str("Ok") : ZenbeRel.res.Str("Next");
      }

      eventsOn();

    }
    #endregion Events


    // Back button
    private void BtnPrev_Click(object sender, EventArgs e) {
      btnPrev.Selected = false;
      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page10_Config);
    }

    // Go to next step
    public void BtnSkip_Click(object sender, EventArgs e) {
      // In single-panel mode Ok closes the wizard, otherwise it continues to the nozzle page.
      btnSkip.Selected = false;
      if (bSingle == true) {
        xWizardFrame.close();
        return;
      }
      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page5_Nozzle);
    }


  }
}

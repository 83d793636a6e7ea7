/*
 * Runs the wizard's nozzle-estimation step. The constructor sizes the window from the room count,
 * loads the per-room nozzle table into two grids and the nozzle types into a combo box, then sets
 * the texts. localize sets labels, grid headers and the 180-degree coverage image, and picks which
 * grid and columns show from the MX1230 and pipeDetails settings. While loaded, agent changes
 * rerun localize and the reload, and volume changes reload the grid. Insert places the chosen
 * nozzle family in Revit, and Next goes to the trace page when in Revit and not single-panel,
 * otherwise it closes the wizard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RevitCmdNameSpace;
using BelsaVia;
using xDesignManagerData;
using static BelsaVia.DalsaVia;

namespace xWizard {
  /// <summary>
  /// Interaction logic for Page5_Nozzle.xaml
  /// </summary>
  public partial class Page5_Nozzle {

    Boolean bSingle;

    #region Page Details

    public Page5_Nozzle(object extraData = null, Boolean singlePanel = false) {

      // Window properties are set before InitializeComponent and without a null check, so the
      // wizard window must already exist.
      DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Nozzle estimation");
      DalsaVia.appInfo.CAAWizardWindow.Width = 600;
      // The height is 430 plus 20 per room row up to six, plus 30 in Revit: ten rooms in Revit
      // give 430+120+30=580, and a missing room table counts as 0.
      DalsaVia.appInfo.CAAWizardWindow.Height = 430+Math.Min(xDesignManagerData.table.room?.dt?.Rows?.Count ?? 0, 6) * 20 + (DalsaVia.appInfo.isRevit ? 30 : 0);

      InitializeComponent();
      reloadDataGrid();
      // Must be set before localize, which reads it for the button texts and Prev visibility.
      bSingle = singlePanel;
      localize();
      btnNext.Click += BtnNext_Click;
      btnPrev.Click += BtnPrev_Click;
      btnPlaceNozzle.Click += BtnPlaceNozzle_Click;
    }

    private void BtnPlaceNozzle_Click(object sender, EventArgs e) {
      btnPlaceNozzle.Selected = false;
      if (cmbNozzle.SelectedItem == null) return;
      // The cast requires the combo items to be KeyValuePair<long, string>, as bound in
      // reloadDataGrid; its Value becomes the inserted title.
      string title = ((KeyValuePair<long, string>)(cmbNozzle.SelectedItem)).Value;
      string type = SystemConfiguration.Nozzle.currentNozzleInfo.RevitFamilyName;
      // The family file comes from the current nozzle configuration plus ".rfa"; the selection
      // supplies only the title.
      xRevitDM.insertInToRevit("nozzle", type + ".rfa", title);
    }

    /// <summary>
    /// Both arguments are ignored; any volume change rebuilds the whole table.
    /// </summary>
    private void Room_volumeChangedEvent(long containerPartNumber = 0, long containerQty = 0) {
      reloadDataGrid();
    }

    private void SystemConfig_agentChangedEvent(long agent) {
      localize();
      reloadDataGrid();
    }

    public void Page_Loaded(object sender, RoutedEventArgs e) {

      eventsOn();

      bool logic = CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page5_Nozzle);

    }

    public void Page_Unloaded(object sender, RoutedEventArgs e) {
      eventsOff();
    }

    private void eventsOn() {
      // Clean old
      eventsOff();

      // Change Langauge
      ZenbeRel.res.localizationEvent += localize;
      xDesignManagerData.Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
      xDesignManagerData.RoomData.volumeChangedEvent += Room_volumeChangedEvent;
    }

    private void eventsOff() {
      // Change Langauge
      ZenbeRel.res.localizationEvent -= localize;
      xDesignManagerData.Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
      xDesignManagerData.RoomData.volumeChangedEvent -= Room_volumeChangedEvent;
    }
    #endregion Page Details

    #region Localization
    /// <summary>This method will update the text value shown in the wizard if it should change
    /// or usually setup for a new selection on the wizard</summary>
    public void localize(string name="") {
      lblMsg1.Text = ZenbeRel.res.Str("180 Degree nozzles should be placed approximately 1 foot from a wall.  All nozzles should be 3 feet from the nearest obstruction");

      lblNozzle.Text = ZenbeRel.res.Str("Select a nozzle to insert into Revit");
      imgSpacing.Source = ZenbeRel.res.imageSource(SystemConfiguration.Nozzle.currentNozzleInfo.Discharge180.CoverageMapImage);
      btnPlaceNozzle.Text = ZenbeRel.res.Str("Insert nozzle");

      btnNext.Text = (bSingle == true) ? ZenbeRel.res.Str("Ok") : ZenbeRel.res.Str("Next");
      btnPrev.Text = ZenbeRel.res.Str("Prev");
      btnPrev.Visibility = (bSingle == false) ? Visibility.Visible : Visibility.Collapsed;
      // Chained assignments give the OXEO and MX1230 grids the same room headers.
      hdrRaumOxeo.Header = hdrRaum.Header = xDesignManagerData.table.room.strRaum;
      hdrBezeichnungOxeo.Header = hdrBezeichnung.Header = xDesignManagerData.table.room.strBezeichnung;
      hdrQ.Header = string.Format(ZenbeRel.res.Str("Agent\n Quantity\n  [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
      hdramountPerNozzle.Header = ZenbeRel.res.Str("Amount per\n nozzle");
      hdrspaceQty.Header = ZenbeRel.res.Str("Required\n Quantity");
      hdrmaxPerNozzle.Header = ZenbeRel.res.Str("Max Agent\nper nozzle");
      hdrnozzlesNeedeOxeo.Header = hdrnozzlesNeeded.Header = ZenbeRel.res.Str("Estimated\nNozzles");
      hdrnozzleByArea.Header = ZenbeRel.res.Str("Nozzles\nBy Area");
      hdrnozzleByDischarge.Header = ZenbeRel.res.Str("Nozzles\nBy Discharge");
      hdrnozzleSize.Header = ZenbeRel.res.Str("Nozzle\nsize");
      grdInsert.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed;
      dgNozzleOxeo.Visibility = !xDesignManagerData.table.systemConfig.isMX1230 ? Visibility.Visible : Visibility.Collapsed;
      dgNozzle1230.Visibility = xDesignManagerData.table.systemConfig.isMX1230 ? Visibility.Visible : Visibility.Collapsed;

      // The area and discharge columns show only when pipeDetails is exactly "on".
      hdrnozzleByDischarge.Visibility = hdrnozzleByArea.Visibility = xDesignManagerData.table.config.pipeDetails == "on" ? Visibility.Visible : Visibility.Collapsed;

      // Copies the visibility just set at 402, so this line must stay after it.
      hdrmaxPerNozzle.Visibility = hdrspaceQty.Visibility = hdrnozzleByDischarge.Visibility;

    }
    #endregion Localization

    private void Room_roomChangedEvent(string action) {
      reloadDataGrid();
    }

    private void reloadDataGrid() {
      xDesignManagerData.table.room.readDTnozzle();
      dgNozzle1230.ItemsSource = xDesignManagerData.table.room.dtNozzle.DefaultView;
      dgNozzleOxeo.ItemsSource = xDesignManagerData.table.room.dtNozzle.DefaultView;
      cmbNozzle.ItemsSource = xDesignManagerData.table.nozzleType.getNozzles();
      // Item texts are localized on their Value, selection works on Key, and index 0 is selected
      // again on every reload, discarding the user's earlier choice.
      ZenbeRel.res.LocalizeItems(cmbNozzle, "Value");
      cmbNozzle.SelectedValuePath = "Key";
      cmbNozzle.SelectedIndex = 0;
    }

    /// <summary> Go back a step. </summary>
    private void BtnPrev_Click(object sender, EventArgs e) {
      btnPrev.Selected = false;
      xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page4_Container);
    }

    /// <summary> Go to next step. </summary>
    public void BtnNext_Click(object sender, EventArgs e) {

      btnNext.Selected = false;

      // Only inside Revit and in multi-page mode does the wizard continue to tracing; otherwise
      // Next ends it.
      if (DalsaVia.appInfo.isRevit && !bSingle) {
        xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace);
      } else {
        xWizardFrame.close();
      }
    }
  }
}

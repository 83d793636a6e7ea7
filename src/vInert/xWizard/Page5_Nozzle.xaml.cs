/*
 * Wizard page that shows per-room nozzle estimates in one of two grids and, in Revit, lets the
 * user insert a chosen nozzle family. The constructor sizes the window, loads the grids, localizes
 * and attaches the button handlers once. Page_Loaded subscribes to localization, agent and volume
 * events, which re-run localize and reloadDataGrid, and Page_Unloaded removes them again. Next
 * moves on to the pipe page only in Revit and when the page is not opened on its own; otherwise it
 * closes the wizard.
 */
using CAA2.Testing;
using ControlLib;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using MsgBox = BelsaVia.MsgBox;



namespace xWizard;

public partial class Page5_Nozzle : Page
{
	/// <summary>
	/// When true the page stands alone: Prev is hidden, Next reads "Ok" and always closes the
	/// wizard.
	/// </summary>
	private bool bSingle;

	public Page5_Nozzle(object extraData = null, bool singlePanel = false)
	{
		DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Nozzle estimation");
		DalsaVia.appInfo.CAAWizardWindow.Width = 600.0;
		var num = xDesignManagerData.table.room?.dt?.Rows?.Count ?? 0;
		// Height grows 20 per room row, capped at six rows; for example 4 rows in Revit give 430 +
		// 80 + 30 = 540, and 10 rows outside Revit give 430 + 120 = 550. A missing room table
		// counts as 0 rows.
		DalsaVia.appInfo.CAAWizardWindow.Height = 430 + Math.Min(num, 6) * 20 + (DalsaVia.appInfo.isRevit ? 30 : 0);
		InitializeComponent();
		// Must come after InitializeComponent, because it assigns sources to the grids and the
		// combo box it creates.
		reloadDataGrid();
		// Set before localize, which reads it for the Next caption and the Prev visibility.
		bSingle = singlePanel;
		localize();
		// The buttons are wired here rather than in eventsOn, so these handlers stay attached
		// across load and unload.
		btnNext.Click += BtnNext_Click;
		btnPrev.Click += BtnPrev_Click;
		btnPlaceNozzle.Click += BtnPlaceNozzle_Click;
	}

	private void BtnPlaceNozzle_Click(object sender, EventArgs e)
	{
		btnPlaceNozzle.Selected = false;
		// Casts the selected item, so this needs a selection; reloadDataGrid selects index 0, and
		// an empty nozzle list leaves nothing selected, so the click does nothing.
		if (cmbNozzle.SelectedItem == null) return;
		// The displayed text of the selected entry is passed along with a family file name made
		// from the current nozzle configuration's Revit family name plus ".rfa".
		var value = ((KeyValuePair<long, string>)cmbNozzle.SelectedItem).Value;
		var currentNozzleInfo = SystemConfiguration.Nozzle.currentNozzleInfo.RevitFamilyName;
		RevitCmdNameSpace.xRevitDM.insertInToRevit("nozzle", currentNozzleInfo + ".rfa", value);
	}

	/// <summary>
	/// Both arguments are ignored; any volume change just rebuilds the grids and the nozzle list.
	/// </summary>
	private void Room_volumeChangedEvent(long containerPartNumber = 0L, long containerQty = 0L)
	{
		reloadDataGrid();
	}

	private void SystemConfig_agentChangedEvent(long agent)
	{
		// Localizing first refreshes the coverage image and headers that depend on the current
		// configuration, then the data is reloaded.
		localize();
		reloadDataGrid();
	}

	public void Page_Loaded(object sender, RoutedEventArgs e)
	{
		eventsOn();
		Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page5_Nozzle);
	}

	public void Page_Unloaded(object sender, RoutedEventArgs e)
	{
		eventsOff();
	}

	private void eventsOn()
	{
		// Removing first keeps a repeated load from subscribing twice; removing a handler that was
		// never added does nothing.
		eventsOff();
		res.localizationEvent += localize;
		xDesignManagerData.Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
		xDesignManagerData.RoomData.volumeChangedEvent += Room_volumeChangedEvent;
	}

	private void eventsOff()
	{
		res.localizationEvent -= localize;
		xDesignManagerData.Configuration.agentChangedEvent -= SystemConfig_agentChangedEvent;
		xDesignManagerData.RoomData.volumeChangedEvent -= Room_volumeChangedEvent;
	}

	public void localize(string name = "")
	{
		lblMsg1.Text = res.Str("180 Degree nozzles should be placed approximately 1 foot from a wall.  All nozzles should be 3 feet from the nearest obstruction");
		lblNozzle.Text = res.Str("Select a nozzle to insert into Revit");
		imgSpacing.Source = res.imageSource(SystemConfiguration.Nozzle.currentNozzleInfo.Discharge180.CoverageMapImage);
		btnPlaceNozzle.Text = res.Str("Insert nozzle");
		btnNext.Text = ((!bSingle) ? res.Str("Next") : res.Str("Ok"));
		btnPrev.Text = res.Str("Prev");
		btnPrev.Visibility = (bSingle ? Visibility.Collapsed : Visibility.Visible);
		hdrRaumOxeo.Header = (hdrRaum.Header = xDesignManagerData.table.room.strRaum);
		hdrBezeichnungOxeo.Header = (hdrBezeichnung.Header = xDesignManagerData.table.room.strBezeichnung);
		hdrQ.Header = string.Format(res.Str("Agent\n Quantity\n  [ {0} ]"), ConvertMetricImperialCAA.convertMetricImperialCAA.strLb);
		hdramountPerNozzle.Header = res.Str("Amount per\n nozzle");
		hdrspaceQty.Header = res.Str("Required\n Quantity");
		hdrmaxPerNozzle.Header = res.Str("Max Agent\nper nozzle");
		hdrnozzlesNeedeOxeo.Header = (hdrnozzlesNeeded.Header = res.Str("Estimated\nNozzles"));
		hdrnozzleByArea.Header = res.Str("Nozzles\nBy Area");
		hdrnozzleByDischarge.Header = res.Str("Nozzles\nBy Discharge");
		hdrnozzleSize.Header = res.Str("Nozzle\nsize");
		grdInsert.Visibility = (DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed);
		// Exactly one of the two grids is visible, chosen by isMX1230.
		dgNozzleOxeo.Visibility = ((!xDesignManagerData.table.systemConfig.isMX1230) ? Visibility.Visible : Visibility.Collapsed);
		dgNozzle1230.Visibility = (xDesignManagerData.table.systemConfig.isMX1230 ? Visibility.Visible : Visibility.Collapsed);
		// The four detail columns show only when pipeDetails equals "on" exactly; any other value,
		// including null, hides them.
		hdrnozzleByDischarge.Visibility = (hdrnozzleByArea.Visibility = (hdrspaceQty.Visibility = (hdrmaxPerNozzle.Visibility = ((!(xDesignManagerData.table.config.pipeDetails == "on")) ? Visibility.Collapsed : Visibility.Visible))));
	}

	private void Room_roomChangedEvent(string action)
	{
		reloadDataGrid();
	}

	private void reloadDataGrid()
	{
		// Both grids bind to the same DefaultView of the nozzle table, so they always show the
		// same rows.
		xDesignManagerData.table.room.readDTnozzle();
		dgNozzle1230.ItemsSource = xDesignManagerData.table.room.dtNozzle.DefaultView;
		dgNozzleOxeo.ItemsSource = xDesignManagerData.table.room.dtNozzle.DefaultView;
		cmbNozzle.ItemsSource = xDesignManagerData.table.nozzleType.getNozzles();
		res.LocalizeItems(cmbNozzle, "Value");
		cmbNozzle.SelectedValuePath = "Key";
		// Selecting index 0 is what gives the insert button an item to work with.
		cmbNozzle.SelectedIndex = 0;
	}

	private void BtnPrev_Click(object sender, EventArgs e)
	{
		btnPrev.Selected = false;
		xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page4_Container);
	}

	public void BtnNext_Click(object sender, EventArgs e)
	{
		btnNext.Selected = false;
		// The trace page is reachable only inside Revit and in the full wizard flow.
		if (DalsaVia.appInfo.isRevit && !bSingle)
		{
			xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace);
		}
		else
		{
			xWizardFrame.close();
		}
	}
}

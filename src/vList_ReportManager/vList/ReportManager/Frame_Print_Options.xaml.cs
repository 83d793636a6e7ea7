/*
 * Edits the shared report options object, also the page's binding context, through a
 * company-header toggle, a fabrication-location list and a studs toggle. On Loaded, localize sets
 * the texts and copies the current toggle states, bindControls fills the location list and selects
 * the project's location, and eventsOn then attaches the handlers, which Unloaded detaches. The
 * handlers write each toggle back to the options and pass the chosen location to the report data.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vList.ReportManager;

public partial class Frame_Print_Options : Page
{
	public Frame_Print_Options()
	{
		InitializeComponent();
		DataContext = vListReports.reports.common.Options.opt;
	}

	private void eventsOn()
	{
		// Removing a handler that is not attached does nothing, so detaching first leaves exactly
		// one subscription even when Loaded fires again.
		eventsOff();

		btnCompanyInfo.Click += BtnCompanyInfo_Click;
		cbxLocation.SelectionChanged += CbxLocation_SelectionChanged;
		btnUseStuds.Click += BtnUseStuds_Click;
	}

	private void eventsOff()
	{
		btnCompanyInfo.Click -= BtnCompanyInfo_Click;
		cbxLocation.SelectionChanged -= CbxLocation_SelectionChanged;
		btnUseStuds.Click -= BtnUseStuds_Click;
	}

	private void CbxLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		// The cast turns an empty selection into null, which is passed on unchanged.
		vListReportManager.ReportData.setProjectLocation((string)cbxLocation.SelectedValue);
	}

	private void BtnCompanyInfo_Click(object sender, EventArgs e)
	{
		vListReports.reports.common.Options.opt.ShowCompanyInfo = btnCompanyInfo.Selected;
	}

	private void BtnUseStuds_Click(object sender, EventArgs e)
	{
		vListReports.reports.common.Options.opt.doStuds = btnUseStuds.Selected;
	}

	private void bindControls()
	{
		cbxLocation.ItemsSource = vListReportManager.ReportData.getLocationList();
		cbxLocation.SelectedValue = vListReportManager.ReportData.getProjectLocation();
	}

	private void Page_Loaded(object sender, RoutedEventArgs e)
	{
		localize();
		// Runs before eventsOn, so selecting the stored location here does not raise the selection
		// handler and write that location straight back.
		bindControls();
		eventsOn();
	}

	private void Page_Unloaded(object sender, RoutedEventArgs e)
	{
		eventsOff();
	}

	public void localize()
	{
		lblCompanyInfo.Text = ZenbeRel.res.Str("Include company header");
		
		var companyInfoText = ZenbeRel.res.Str("Include your logo and your company address and information of the first page of the stock report.");
		lblCompanyInfo.ToolTip = companyInfoText;
		btnCompanyInfo.ToolTip = companyInfoText;
		btnCompanyInfo.Selected = vListReports.reports.common.Options.opt.ShowCompanyInfo;
		
		lblLocation.Text = "Fab location";
		lblLocation.ToolTip = "Select the fabrication location part numbers to use on reports";
		lblOptType.Text = "Optimization Type";
		lblUseStuds.Text = "Use ATR Studs";
		lblUseStuds.ToolTip = "Utilize ATR Studs when available";
		btnUseStuds.Selected = vListReports.reports.common.Options.opt.doStuds;
	}

	private void cbxImage_Click(object sender, RoutedEventArgs e)
	{
	}
}

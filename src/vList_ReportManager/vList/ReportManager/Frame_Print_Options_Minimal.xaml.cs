/*
 * Shows only the company-header toggle of the shared report options, which are also the page's
 * binding context. Loaded runs localize, which sets the label and tooltip texts and copies the
 * stored toggle state, and then attaches the click handler that writes the toggle back. Unloaded
 * detaches that handler. The location and studs handlers and bindControls have empty bodies.
 */
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using static PDFCommon.ReportOptions;
using ZenbeRel;

namespace vList.ReportManager;

public partial class Frame_Print_Options_Minimal : Page
{
	public Frame_Print_Options_Minimal()
	{
		InitializeComponent();
		DataContext = vListReports.reports.common.Options.opt;
	}

	private void eventsOn()
	{
		// Detaching first leaves one subscription if Loaded fires again.
		eventsOff();

		btnCompanyInfo.Click += BtnCompanyInfo_Click;
	}

	private void eventsOff()
	{
		btnCompanyInfo.Click -= BtnCompanyInfo_Click;
	}

	private void CbxLocation_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
	}

	private void BtnCompanyInfo_Click(object sender, EventArgs e)
	{
		vListReports.reports.common.Options.opt.ShowCompanyInfo = btnCompanyInfo.Selected;
	}

	private void BtnUseStuds_Click(object sender, EventArgs e)
	{
	}

	private void bindControls()
	{
	}

	private void Page_Loaded(object sender, RoutedEventArgs e)
	{
		localize();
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
	}

	private void cbxImage_Click(object sender, RoutedEventArgs e)
	{
	}
}

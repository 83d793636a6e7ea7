/*
 * A window for the master-sheet report with frames for print options and company customization;
 * the constructor prepares the PDFCommon options for MASTER_SHEET. Handlers for Next, Close,
 * localization and FrameStyle's event exist only between Loaded and Unloaded. eventsOn removes
 * them first so they are not attached twice. Next runs the report and then closes the window,
 * whether the run succeeded or its failure was only logged.
 */
using ControlLib;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using BelsaVia;
using ZenbeRel;
using vListReports.reports.common;

namespace vList.ReportManager
{
	public class Report_MasterSheet : Window, IComponentConnector
	{

		internal Grid Tabs;

		internal Frame frameStyle;

		internal Grid stockListOptions;

		internal TabControl mainTabControl;

		internal TabItem tabOptions;

		internal TextBlock txtPrintOptions;

		internal Frame framePrintOptions;

		internal TabItem tabCustom;

		internal TextBlock txtCustom;

		internal Frame framePrintCustomization;

		internal StackPanel wNavigation;

		/// <summary>
		/// Public, unlike the other named elements, so code outside this class can reach both
		/// buttons.
		/// </summary>
		public ActionButton btnClose;

		public ActionButton btnNext;
		private bool _contentLoaded;

		public Report_MasterSheet()
		{
			this.InitializeComponent();
			// Frame sources are set after InitializeComponent because the frame fields are null
			// until Connect assigns them.
			this.frameStyle.Source = new Uri("../frames/FrameStyle.xaml?Master Sheets Print Options?done", UriKind.Relative);
			this.framePrintCustomization.Source = new Uri("./frames/Frame CompanyInfo.xaml", UriKind.Relative);
			this.framePrintOptions.Source = new Uri("./frames/Frame Print Options Master.xaml", UriKind.Relative);
			log.info(log.eApp.UI, "Initializing report options");
			PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.MASTER_SHEET);
        }

		public void Page_Loaded(object sender, RoutedEventArgs e)
		{
			this.localize("");
			this.eventsOn();
		}

		public void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			this.eventsOff();
		}

		private void eventsOn()
		{
			// Removing before adding keeps a second Loaded from wiring each handler twice.
			this.eventsOff();
			res.localizationEvent += new res.localizationEventDelegate(this.localize);
			this.btnNext.Click += new EventHandler(this.BtnNext_Click);
			this.btnClose.Click += new EventHandler(this.BtnClose_Click);
			FrameStyle.frameEvent += new FrameStyle.eventDeligate(this.FrameStyle_frameEvent);
		}

		private void BtnClose_Click(object sender, EventArgs e)
		{
			base.Close();
		}

		private void eventsOff()
		{
			res.localizationEvent -= new res.localizationEventDelegate(this.localize);
			this.btnNext.Click -= new EventHandler(this.BtnNext_Click);
			this.btnClose.Click -= new EventHandler(this.BtnClose_Click);
			FrameStyle.frameEvent -= new FrameStyle.eventDeligate(this.FrameStyle_frameEvent);
		}

		/// <summary>
		/// Only the Next button's label goes through res.Str, and it reads Print.
		/// </summary>
		public void localize(string name = "")
		{
			this.txtPrintOptions.Text = "Print options";
			this.txtCustom.Text = "Customize";
			this.btnNext.Text = res.Str("Print");
		}

		private void FrameStyle_frameEvent(string action)
		{
			base.Close();
		}

		/// <summary>
		/// Close runs after the catch, so the window shuts even when Report.run threw. In that case
		/// the exception is only logged through log.fatal.
		/// </summary>
		private void BtnNext_Click(object sender, EventArgs e)
		{
			this.btnNext.Selected = false;

            try
            {
                res.waitCursor();
                Report.run(vListReports.reports.common.Options.eReportType.MASTER_SHEET, true);
            }
            catch (Exception ex)
            {
                log.fatal(
                    log.eApp.UI,
                    "Master report unexpected error:" + ex.Message,
                    true
                    );
            }

            res.normalCursor(false);
			base.Close();
		}

		[DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri resourceLocator = new Uri("/vList_ReportManager;component/reportmanager/reportdialogs/mastersheet.xaml", UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}

		[DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.11.0"), EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			// btnClose and btnNext get no handlers here; eventsOn attaches them on Loaded.
			switch (connectionId)
			{
			case 1:
				((Report_MasterSheet)target).Loaded += new RoutedEventHandler(this.Page_Loaded);
				((Report_MasterSheet)target).Unloaded += new RoutedEventHandler(this.Page_Unloaded);
				return;
			case 2:
				this.Tabs = (Grid)target;
				return;
			case 3:
				this.frameStyle = (Frame)target;
				return;
			case 4:
				this.stockListOptions = (Grid)target;
				return;
			case 5:
				this.mainTabControl = (TabControl)target;
				return;
			case 6:
				this.tabOptions = (TabItem)target;
				return;
			case 7:
				this.txtPrintOptions = (TextBlock)target;
				return;
			case 8:
				this.framePrintOptions = (Frame)target;
				return;
			case 9:
				this.tabCustom = (TabItem)target;
				return;
			case 10:
				this.txtCustom = (TextBlock)target;
				return;
			case 11:
				this.framePrintCustomization = (Frame)target;
				return;
			case 12:
				this.wNavigation = (StackPanel)target;
				return;
			case 13:
				this.btnClose = (ActionButton)target;
				return;
			case 14:
				this.btnNext = (ActionButton)target;
				return;
			}
			this._contentLoaded = true;
		}
	}
}

/*
 * A window for the loose-only report whose frames host the print options, company customization
 * and e-mail options pages; the constructor prepares the PDFCommon options for LOOSE_ONLY.
 * Handlers for the Print button, localization and FrameStyle's event are attached on Loaded and
 * removed on Unloaded. Print runs the report and then closes the window. Submit checks the e-mail,
 * branch and phone settings, runs the report, closes the table and calls BuildForEmail.create with
 * the project's full path. Any FrameStyle event also closes the window.
 */
using ControlLib;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using BelsaVia;
using ZenbeRel;
using vListReports.reports.common;
using vReportsNamespace;

namespace vList.ReportManager
{
	public class Report_LooseOnly : Window, IComponentConnector
	{
		internal Grid Tabs;
		internal Frame frameStyle;
		internal Grid stockListOptions;
		internal TabItem tabOptions;
		internal TextBlock txtPrintOptions;
		internal Frame framePrintOptions;

		internal TabItem tabCustom;

		internal TextBlock txtCustom;

		internal Frame framePrintCustomization;

		internal StackPanel wNavigation;

		internal ActionButton btnPrint;

		internal Grid eMailOptions;

		internal Frame frameEmailOptions;

		internal ActionButton btnBack;

		internal ActionButton btnSubmit;
		private bool _contentLoaded;
		/// <summary>
		/// Frame sources are set only after InitializeComponent has assigned the frames, since the
		/// fields are null before then.
		/// </summary>
		public Report_LooseOnly()
		{
			this.InitializeComponent();
			this.frameStyle.Source = new Uri("../frames/FrameStyle.xaml?LooseOnly Print Options?done", UriKind.Relative);
			this.framePrintOptions.Source = new Uri("./frames/Frame Print Options LooseOnly.xaml", UriKind.Relative);
			this.framePrintCustomization.Source = new Uri("./frames/Frame CompanyInfo.xaml", UriKind.Relative);
			this.frameEmailOptions.Source = new Uri("./frames/Frame EmailOptions.xaml", UriKind.Relative);
			// The e-mail options grid starts collapsed, so the print options show first.
			this.eMailOptions.Visibility = Visibility.Collapsed;
			base.Icon = res.imageSourceIcon("viking1");
			log.info(log.eApp.UI, "Initializing report options");
			PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.LOOSE_ONLY);
		}

		/// <summary>
		/// Localize runs before eventsOn, so the texts are set even if the localization event never
		/// fires.
		/// </summary>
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
			// Unsubscribes first so a repeated Loaded does not attach each handler twice; removing
			// a handler that is not attached does nothing.
			this.eventsOff();
			res.localizationEvent += new res.localizationEventDelegate(this.localize);
            this.btnPrint.Click += new EventHandler(this.BtnPrint_Click);
			FrameStyle.frameEvent += new FrameStyle.eventDeligate(this.FrameStyle_frameEvent);
		}

		/// <summary>
		/// Runs on Unloaded so that res and FrameStyle stop calling this window once it is gone.
		/// </summary>
		private void eventsOff()
		{
			res.localizationEvent -= new res.localizationEventDelegate(this.localize);
            this.btnPrint.Click -= new EventHandler(this.BtnPrint_Click);
			FrameStyle.frameEvent -= new FrameStyle.eventDeligate(this.FrameStyle_frameEvent);
		}

		/// <summary>
		/// The action text is ignored; any event from FrameStyle closes this window.
		/// </summary>
		private void FrameStyle_frameEvent(string action)
		{
			base.Close();
		}

		/// <summary>
		/// Only the Print label goes through res.Str; the other labels are fixed English text.
		/// </summary>
		public void localize(string name = "")
		{
			this.txtPrintOptions.Text = "Print options";
			this.txtCustom.Text = "Customize";
            this.btnPrint.Text = res.Str("Print");
			this.btnSubmit.Text = "Submit";
			this.btnBack.Text = "Back";
		}

        /// <summary>
        /// The window closes only when Report.run returns normally; on an exception the error goes
        /// to log.fatal and the window stays open. The cursor is restored on both paths.
        /// </summary>
        private void BtnPrint_Click(object sender, EventArgs e)
		{
            this.btnPrint.Selected = false;

            try
            {
                res.waitCursor();
                Report.run(vListReports.reports.common.Options.eReportType.LOOSE_ONLY, true);
                base.Close();
            }
            catch (Exception ex)
            {
                log.fatal(
                    log.eApp.UI,
                    "run loose only button click unexpected error:" + ex.Message,
                    true
                    );
            }

            res.normalCursor(false);
		}

		private void btnCancel_MouseUp(object sender, MouseButtonEventArgs e)
		{
			base.Close();
		}

		private void btnSubmit_Click(object sender, EventArgs e)
		{
			this.btnSubmit.Selected = false;
			// Each check shows a message and returns before any report work starts.
			if (BelsaVia.VikingEmail.Options.Email.Trim().Length == 0)
			{
				MsgBox.Show(res.Str("Please enter an e-mail address"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}
			if (BelsaVia.CYNOTORBranch.BranchVFS.Trim().Length == 0)
			{
				MsgBox.Show(res.Str("Please select a branch"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}
			if (!BelsaVia.VikingEmail.IsValidPhone(BelsaVia.VikingEmail.Options.Phone))
			{
				MsgBox.Show(res.Str("Please a valid phone number"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}
			// Errors are logged; if any step throws, the wait cursor is restored and the window
			// stays open.
			try
			{
				res.waitCursor();
				Report.run(vListReports.reports.common.Options.eReportType.LOOSE_ONLY, false);
				// The table is closed after the report run and before BuildForEmail.create is
				// given the project path.
				vListReports.reports.common.table.close();
				BuildForEmail.create(vListReports.reports.common.Options.opt.projectFullPath, false);
				res.normalCursor(false);
				base.Close();
			}
			catch (Exception ex)
			{
				log.fatal(
					log.eApp.UI,
					"submit loose only button click unexpected error:" + ex.Message,
					true
					);
				res.normalCursor(false);
			}
		}

		/// <summary>
		/// Switches from the e-mail options back to the print options view by swapping the two
		/// grids' visibility.
		/// </summary>
		private void btnBack_Click(object sender, EventArgs e)
		{
			this.eMailOptions.Visibility = Visibility.Collapsed;
			this.stockListOptions.Visibility = Visibility.Visible;
		}

		[DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
		public void InitializeComponent()
		{
			if (this._contentLoaded)
			{
				return;
			}
			this._contentLoaded = true;
			Uri resourceLocator = new Uri("/vList_ReportManager;component/reportmanager/reportdialogs/looseonly.xaml", UriKind.Relative);
			System.Windows.Application.LoadComponent(this, resourceLocator);
		}

		[DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.11.0"), EditorBrowsable(EditorBrowsableState.Never)]
		void IComponentConnector.Connect(int connectionId, object target)
		{
			// Id 1 is the window itself, which gets the Loaded and Unloaded hooks. btnPrint gets
			// no handler here; eventsOn attaches it, so its click works only between Loaded and
			// Unloaded.
			switch (connectionId)
			{
			case 1:
				((Report_LooseOnly)target).Loaded += new RoutedEventHandler(this.Page_Loaded);
				((Report_LooseOnly)target).Unloaded += new RoutedEventHandler(this.Page_Unloaded);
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
				this.tabOptions = (TabItem)target;
				return;
			case 6:
				this.txtPrintOptions = (TextBlock)target;
				return;
			case 7:
				this.framePrintOptions = (Frame)target;
				return;
			case 8:
				this.tabCustom = (TabItem)target;
				return;
			case 9:
				this.txtCustom = (TextBlock)target;
				return;
			case 10:
				this.framePrintCustomization = (Frame)target;
				return;
			case 11:
				this.wNavigation = (StackPanel)target;
				return;
			case 12:
				this.btnPrint = (ActionButton)target;
				return;
			case 13:
				this.eMailOptions = (Grid)target;
				return;
			case 14:
				this.frameEmailOptions = (Frame)target;
				return;
			case 15:
				this.btnBack = (ActionButton)target;
				this.btnBack.Click += new EventHandler(this.btnBack_Click);
				return;
			case 16:
				this.btnSubmit = (ActionButton)target;
				this.btnSubmit.Click += new EventHandler(this.btnSubmit_Click);
				return;
			}
			this._contentLoaded = true;
		}
	}
}

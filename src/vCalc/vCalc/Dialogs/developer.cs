/*
 * Developer window whose buttons either trace a chosen json file into the open project or close
 * this window and send the shared wizard window to a given page. Button handlers and the
 * localization handler are attached on load through eventsOn and detached on unload through
 * eventsOff. Each wizard handler reuses appInfo.wizardWindow and creates it only when it is null,
 * so every jump goes to the same wizard instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using Rct = RevitCmdNameSpace;
using vCalc.helpers;
using System.CodeDom;
using DalsaVia;
using static ControlLib.AxisPosition;
using vCalcData;
using vRevitPipes.helpers;
using vRevitPipes;
using Microsoft.Win32;
using System.Windows.Threading;
using BelsaVia;
using System.Windows.Forms;

namespace vCalc.Dialogs
{
	/// <summary>
	/// Developer dialog with shortcuts to tracing and to wizard pages.
	/// </summary>
	public partial class Developer : Window
	{
		public Developer()
		{
			this.InitializeComponent();
			this.Icon = res.imageSourceIcon("viking1");
		}

		private void BtnTraceJson_Click(object sender, EventArgs e)
		{
			// Clears the button's selected state first, so it does not stay highlighted whether
			// the trace runs or is refused.
			btnTraceJson.Selected = false;
			// Tracing needs an open project; without one the user is told and nothing else
			// happens.
			if (!fileManager.projectIsOpen) 
			{ 
				MsgBox.Show("You must have a project open to trace into.", MessageBoxButtons.OK, MessageBoxIcon.Information); 
				return; 
			}
			/* 
			 * Trace file to json control test file
			 */
			var dlg = new Microsoft.Win32.OpenFileDialog()
			{
				FileName = "trace",
				DefaultExt = ".json",
				InitialDirectory = configNameSpace.configHA.vCalcWorkFolder(false),
				Filter = "Trace Json  (.json)|*.json"

			};
			bool? result = dlg.ShowDialog();
			if (result == false) { return; };
			// The window closes before the trace starts on the picked file.
			this.Close();
			Rct.HACommands.tracePipe(dlg.FileName);
		}

		public void eventsOn()
		{
			// Detaching first means a second call does not add the handlers twice; removing a
			// handler that is not attached does nothing.
			eventsOff();
			ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(this.localize);
			btnTraceJson.Click += BtnTraceJson_Click;
			btnPRV.Click += BtnPRV_Click;
			btnFixedFlow.Click += BtnFixedFlow_Click;
			btnSchedule.Click += BtnSchedule_Click;
			btnDesignArea.Click += BtnDesignArea_Click;
			btnSource.Click += BtnSource_Click;
		}
		private void eventsOff()
		{
			// A new delegate to the same method and target compares equal to the one added, so
			// this removes the subscription made in eventsOn.
			ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(this.localize);
			btnTraceJson.Click -= BtnTraceJson_Click;
			btnPRV.Click -= BtnPRV_Click;
			btnFixedFlow.Click -= BtnFixedFlow_Click;
			btnSchedule.Click -= BtnSchedule_Click;
			btnDesignArea.Click -= BtnDesignArea_Click;
			btnSource.Click -= BtnSource_Click;
		}

		private void BtnPRV_Click(object sender, EventArgs e)
		{
			/*
			 * Jump to the PRV wizard page
			 */
			btnPRV.Selected = false;
			this.Close();
			// Creates the shared wizard only on first use; later jumps reuse the same window.
			if (appInfo.wizardWindow == null) { appInfo.wizardWindow = new vWizard(); }
			appInfo.wizardWindow.goToPage(vWizard.PageId.p61_Prv);
			appInfo.wizardWindow.Show();
		}


		private void BtnFixedFlow_Click(object sender, EventArgs e)
		{
			/*
			 * Jump to the fixed flow wizard page
			 */
			btnFixedFlow.Selected = false;
			this.Close();
			if (appInfo.wizardWindow == null) { appInfo.wizardWindow = new vWizard(); }
			appInfo.wizardWindow.goToPage(vWizard.PageId.p60_FixedFlow);
			appInfo.wizardWindow.Show();
		}

		private void BtnSchedule_Click(object sender, EventArgs e)
		{
			/*
			 * Jump to the wizard page named by the button
			 */
			btnSchedule.Selected = false;
			this.Close();
			if (appInfo.wizardWindow == null) { appInfo.wizardWindow = new vWizard(); }
			// The page is chosen from the clicked element's Name rather than a fixed page id, so
			// the button's name decides which page goToPageB receives.
			string name = ((FrameworkElement)sender).Name;
			appInfo.wizardWindow.goToPageB(name);
		}

		private void BtnDesignArea_Click(object sender, EventArgs e)
		{
			/*
			 * Jump to the create design area wizard page
			 */
			btnDesignArea.Selected = false;
			this.Close();
			if (appInfo.wizardWindow == null) { appInfo.wizardWindow = new vWizard(); }
			appInfo.wizardWindow.goToPage(vWizard.PageId.p05_CreateDesignArea);
			appInfo.wizardWindow.Show();
		}
		private void BtnSource_Click(object sender, EventArgs e)
		{
			/*
			 * Jump to the source wizard page
			 */
			btnSource.Selected = false;
			this.Close();
			if (appInfo.wizardWindow == null) { appInfo.wizardWindow = new vWizard(); }
			appInfo.wizardWindow.goToPage(vWizard.PageId.p10_Source);
			appInfo.wizardWindow.Show();
		}

		/// <summary>
		/// The optional Name parameter matches the localization event signature, so this method can
		/// be attached in eventsOn.
		/// </summary>
		private void localize(string Name = "")
		{
			/*
			 * This sets all the controls text.
			 */
			btnTraceJson.Text = "Trace ";
			btnPRV.Text = "PRV";
			btnFixedFlow.Text = "Fixed Flow";
			btnSchedule.Text = "Schedule";
			btnDesignArea.Text = "Design Area";
			btnSource.Text = "Source";
		}


		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// Handlers are attached before the captions are set, and Page_Unloaded detaches them
			// again.
			eventsOn();
			localize();
			bindControls();
		}
		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}
		private void bindControls()
		{
		}

	}

}

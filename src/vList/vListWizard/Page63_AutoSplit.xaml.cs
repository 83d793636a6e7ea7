/*
 * Splits pipe lines in the weld and/or thread tabs, depending on two check boxes, and reports how
 * many lines were split. Apply requires at least one box to be ticked. It then runs AutoSplitWeld
 * and AutoSplitThread with one shared undo label, adds their counts into a summary message and
 * closes the wizard. Any exception is logged and shown, and the wizard stays open.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Windows.Controls;

using BelsaVia;
using vListData;

namespace vListWizard
{
	public partial class Page63_AutoSplit : Page
	{

		public Page63_AutoSplit()
		{

			//size the  window	
			DalsaVia.appInfo.wizardWindow.Width = 275;
			DalsaVia.appInfo.wizardWindow.Height = 180;

			this.InitializeComponent();
		}

		//----------------------------
		//window Loaded/UnLoaded
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.localize();
			// There is no list data on this page, so loading only sets the text and attaches the
			// handlers.
			this.eventsOn();
		}
		private void Window_UnLoaded(object sender, RoutedEventArgs e)
		{
			this.eventsOff();
		}

		//----------------------------
		//events
		private void eventsOn()
		{
			//events
			this.eventsOff(); //ensure single event

			this.btnApply.Click += this.BtnApply_Click;
			this.btnCancel.Click += this.BtnCancel_Click;
		}
		private void eventsOff()
		{
			this.btnApply.Click -= this.BtnApply_Click;
			this.btnCancel.Click -= this.BtnCancel_Click;
		}

		//----------------------------
		//events....
		private void BtnApply_Click(object sender, EventArgs e)
		{
			try {
				// IsChecked is a nullable bool; GetValueOrDefault treats an unset box as
				// unchecked.
				if (!this.chkWeld.IsChecked.GetValueOrDefault() && !this.chkThread.IsChecked.GetValueOrDefault()) {
					MsgBox.Show(ZenbeRel.res.Str("Please select at least one option (Weld or Thread)."), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}

				MoveMakeOn moveMakeOn = new MoveMakeOn();
				//call each process
				int weldLinesProcessed = 0;
				int threadLinesProcessed = 0;
				// group into single undo
				string undoLabel = Guid.NewGuid().ToString();


				if (this.chkWeld.IsChecked.GetValueOrDefault()) {
					// Both processes receive the same label made above, so weld and thread splits
					// share one undo entry. Each process returns how many lines it split.
					weldLinesProcessed = AutoSplitWeld.Process(undoLabel);
				}

				if (this.chkThread.IsChecked.GetValueOrDefault()) {
					threadLinesProcessed = AutoSplitThread.Process(undoLabel);
				}
				//
				int total = weldLinesProcessed + threadLinesProcessed;

				if (total > 0) {
					//show message
					string st = "";
					// A plural "s" is added unless the count is exactly 1. For example, weld 1 and
					// thread 3 give "1 split  line in weld.", "3 split  lines  in thread." and a
					// total of 4 lines.
					if (weldLinesProcessed > 0) { st = st + weldLinesProcessed + " split  line" + (weldLinesProcessed == 1 ? "" : "s") + " in weld.\n"; }
					if (threadLinesProcessed > 0) { st = st + threadLinesProcessed + " split  line" + (threadLinesProcessed == 1 ? "" : "s") + "  in thread.\n"; }

					st = st + "\nTotal: " + total + " line" + (total == 1 ? "" : "s") + " were split.";
					st = st + "\n\nYou can use undo to undo the split lines";

					MsgBox.Show(st, MessageBoxButtons.OK, MessageBoxIcon.Information);
				} else {
					// When both counts are zero, a single not-found notice replaces the summary.
					MsgBox.Show(ZenbeRel.res.Str("No lines were found to split."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				}

				//close wizard
				DalsaVia.appInfo.wizardWindow.close();
			} catch (Exception ex) {
				// The close call sits inside the try, so after an error the wizard stays on this
				// page and the user can try again or cancel.
				log.fatal(log.eApp.wizard, "Page63_AutoSplit BtnApply_Click error: " + ex.Message, true);
				MsgBox.Show(ZenbeRel.res.Str("An error occurred while splitting weld line:") + "\n" + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void BtnCancel_Click(object sender, EventArgs e)
		{
			//close wizard
			DalsaVia.appInfo.wizardWindow.close();
		}

		//----------------------------
		//localize
		private void localize()
		{
			this.btnApply.Text = ZenbeRel.res.Str("OK");
			this.btnCancel.Text = ZenbeRel.res.Str("Cancel");
			DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Auto Split pipes");
			this.lbl1.Text = ZenbeRel.res.Str("Select which types to split");
			this.chkWeld.Content = ZenbeRel.res.Str("Split pipes in Weld Tab");
			this.chkThread.Content = ZenbeRel.res.Str("Split pipes in Thread Tab");
		}
	}
}

/*
 * Moves make-on fittings from the weld and/or thread tabs into loose parts, depending on two check
 * boxes, and reports how many were moved. Apply requires at least one box to be ticked. It then
 * calls the matching MoveMakeOn copy-and-replace methods with one shared undo label, adds their
 * counts into a message and closes the wizard. Any exception is logged and shown, and the wizard
 * stays open.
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
	public partial class Page63_MoveFittings : Page
	{

		public Page63_MoveFittings()
		{

			//size the  window	
			DalsaVia.appInfo.wizardWindow.Width = 420;
			DalsaVia.appInfo.wizardWindow.Height = 240;

			this.InitializeComponent();
		}

		//----------------------------
		//window Loaded/UnLoaded
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.localize();
			// Handlers are attached only after the text is localized; this page binds no data.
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
				// An unset nullable check box counts as unchecked, so the page refuses to run
				// unless at least one box is truly ticked.
				if (!this.chkWeld.IsChecked.GetValueOrDefault() && !this.chkThread.IsChecked.GetValueOrDefault()) {
					MsgBox.Show(ZenbeRel.res.Str("Please select at least one option (Weld or Thread)."), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
					return;
				}

				MoveMakeOn moveMakeOn = new MoveMakeOn();
				//call each process
				int weldProcessed = 0;
				int threadProcessed = 0;

				// group into single undo
				string undoLabel = Guid.NewGuid().ToString();

				if (this.chkWeld.IsChecked.GetValueOrDefault()) {
					// The same MoveMakeOn instance and the same undo label serve both calls, so
					// weld and thread moves share one undo entry. Each call returns how many
					// fittings it moved.
					weldProcessed = moveMakeOn.CopyMakeOnToLooseAndReplace(undoLabel);
				}

				if (this.chkThread.IsChecked.GetValueOrDefault()) {
					threadProcessed = moveMakeOn.CopyThreadMakeOnToLooseAndReplace(undoLabel);
				}

				int total = weldProcessed + threadProcessed;

				if (total > 0) {
					//show message
					string st = "";
					// A plural "s" is added unless the count is 1. For example, weld 2 and thread
					// 0 give only "2 fittings moved from weld." and "Total: 2 fittings moved to
					// loose parts."
					if (weldProcessed > 0) { st = st + weldProcessed + " fitting" + (weldProcessed == 1 ? "" : "s") + " moved from weld.\n"; }
					if (threadProcessed > 0) { st = st + threadProcessed + " fitting" + (threadProcessed == 1 ? "" : "s") + " moved from thread.\n"; }

					st = st + "\nTotal: " + total + " fitting" + (total == 1 ? "" : "s") + " moved to loose parts.";
					st = st + "\nYou can use undo to undo the moved fittings";

					MsgBox.Show(st, MessageBoxButtons.OK, MessageBoxIcon.Information);
				} else {
					// When both counts are zero, this notice replaces the summary before the
					// wizard closes.
					MsgBox.Show(ZenbeRel.res.Str("No make-on fittings found to move."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				}

				//close wizard
				DalsaVia.appInfo.wizardWindow.close();
			} catch (Exception ex) {
				// The error path skips the close, leaving the page open with its check boxes
				// unchanged.
				log.fatal(log.eApp.wizard, "Page63_MoveFittings BtnApply_Click error: " + ex.Message, true);
				MsgBox.Show(ZenbeRel.res.Str("An error occurred while moving make-on fittings:") + "\n" + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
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
			this.btnApply.Text = ZenbeRel.res.Str("Apply");
			this.btnCancel.Text = ZenbeRel.res.Str("Cancel");
			DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Move Make-On Fittings");
			this.lbl1.Text = ZenbeRel.res.Str("Select which make-on fittings to move to loose parts:");
			this.chkWeld.Content = ZenbeRel.res.Str("Move threaded fittings from Weld Tab");
			this.chkThread.Content = ZenbeRel.res.Str("Move threaded fittings from Thread Tab");

		}
	}
}

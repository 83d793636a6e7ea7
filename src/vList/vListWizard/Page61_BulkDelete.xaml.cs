/*
 * Lets the user pick weld lines, thread lines, hangers, ISP drop items and loose items in
 * multi-select lists and delete them from the project in one step. On load it sets the localized
 * text, fills the lists from the project tables along with their count labels, and only then
 * attaches the button handlers. A change in selection refreshes a count label to show selected /
 * total. Delete first asks for confirmation, listing how many items are picked in each list. It
 * then passes the five selection collections to BulkDelete and closes the wizard; Cancel just
 * closes it.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Windows.Controls;
using ListBox = System.Windows.Controls.ListBox;

using BelsaVia;
using vListData;

namespace vListWizard
{
	public partial class Page61_BulkDelete : Page  
	{


		public Page61_BulkDelete()
		{

			//size the  window	
			DalsaVia.appInfo.wizardWindow.Width = 500;
			// The shared wizard window is resized before InitializeComponent builds this page's
			// controls, so the window already has this page's size when the page appears.
			DalsaVia.appInfo.wizardWindow.Height = 300;

			this.InitializeComponent();
		}

		//----------------------------
		//window Loaded/UnLoaded
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// The order is localize, bind, then attach handlers, so the buttons only respond once
			// the lists hold their data.
			this.localize();
			this.bindControls();
			this.eventsOn();
		}
		private void Window_UnLoaded(object sender, RoutedEventArgs e)
		{
			// Detaching on unload leaves no click handler tied to this page after it leaves the
			// wizard.
			this.eventsOff();
		}

		//----------------------------
		//events
		private void eventsOn()
		{
			//events
			this.eventsOff(); //ensure single event

			this.btnNext.Click += this.BtnNext_Click;
			this.btnCancel.Click += this.BtnCancel_Click;
		}
		/// <summary>
		/// Removing a handler that was never added does nothing in C#, so this is harmless when
		/// eventsOn calls it on the first load.
		/// </summary>
		private void eventsOff()
		{
			this.btnNext.Click -= this.BtnNext_Click;
			this.btnCancel.Click -= this.BtnCancel_Click;
		}

		//----------------------------
		//events....
		private void BtnNext_Click(object sender, EventArgs e)
		{

			// are you sure
			string msg = ZenbeRel.res.Str("Are you sure you want to delete:");
			// weld
			if (this.lstWeld.SelectedItems.Count > 0) {
				// Only lists with a selection add a line; for example, 2 welds and 5 hangers give
				// the heading plus two lines. With nothing selected the prompt is the heading
				// alone, but it still asks Yes/No.
				msg += "\n" + ZenbeRel.res.Str("Weld") + " " + this.lstWeld.SelectedItems.Count;
			}
			// thread
			if (this.lstThread.SelectedItems.Count > 0) {
				msg += "\n" + ZenbeRel.res.Str("Thread") + " " + this.lstThread.SelectedItems.Count;
			}
			// isp drop
			if (this.lstISPDrop.SelectedItems.Count > 0) {
				msg += "\n" + ZenbeRel.res.Str("ISP Drop") + " " + this.lstISPDrop.SelectedItems.Count;
			}
			// hanger
			if (this.lstHanger.SelectedItems.Count > 0) {
				msg += "\n" + ZenbeRel.res.Str("Hanger") + " " + this.lstHanger.SelectedItems.Count;
			}
			// Loose
			if (this.lstLoose.SelectedItems.Count > 0) {
				msg += "\n" + ZenbeRel.res.Str("Loose") + " " + this.lstLoose.SelectedItems.Count;
			}

			// Answering No returns with nothing deleted and the page still open. BulkDelete takes
			// the selections in the order weld, thread, hanger, loose, ISP drop, which is not the
			// order used in the prompt.
			if (MsgBox.Show(msg, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) { return; }

			// delete it...
			new BulkDelete(
				this.lstWeld.SelectedItems,
				this.lstThread.SelectedItems,
				this.lstHanger.SelectedItems,
				this.lstLoose.SelectedItems,
				this.lstISPDrop.SelectedItems
			);

			//close wizard
			DalsaVia.appInfo.wizardWindow.close();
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
			//buttons
			this.btnNext.Text = ZenbeRel.res.Str("Delete");
			this.btnCancel.Text = ZenbeRel.res.Str("Cancel");

			//group boxes
			this.grpWeld.Header = ZenbeRel.res.Str("Weld lines");
			this.grpThread.Header = ZenbeRel.res.Str("Thread Lines");
			this.grpHanger.Header = ZenbeRel.res.Str("Hanger Lines");
			this.grpLoose.Header = ZenbeRel.res.Str("Loose Items");
			this.grpISPDrop.Header = ZenbeRel.res.Str("ISP Drop Items");

			//title
			DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Bulk delete");

			//instructions
			this.lbl1.Text = ZenbeRel.res.Str("Multi select items then click 'Delete' to remove them from this project.") + "\n" + ZenbeRel.res.Str("Use mouse scroll wheel to scroll the list");


		}

		//---------------------------
		//data
		private void bindControls()
		{
			// Each list gets its items from its table's getAllLinesForList, and the matching count
			// label below reads that list's Items.Count.
			this.lstWeld.ItemsSource = table.weldLines.getAllLinesForList();
			this.lstThread.ItemsSource = table.threadLines.getAllLinesForList();
			this.lstHanger.ItemsSource = table.hangers.getAllLinesForList();
			this.lstISPDrop.ItemsSource = table.ispDropLines.getAllLinesForList();

			//counts
			this.lblWeld.Text = this.showCount(0, this.lstWeld.Items.Count);
			// Passing 0 as selected makes each label show the total alone until the user selects
			// something.
			this.lblThread.Text = this.showCount(0, this.lstThread.Items.Count);
			this.lblHanger.Text = this.showCount(0, this.lstHanger.Items.Count);
			this.lblISPDrop.Text = this.showCount(0, this.lstISPDrop.Items.Count);
		}

		//--------------
		//show count
		private string showCount(int selected, int total)
		{
			// Builds "selected / total" only when something is selected: (3, 10) gives "3 / 10",
			// while (0, 10) gives "10".
			string st = "";
			if (selected > 0) { st = st + selected + " / "; }

			st = st + total;

			return st;
		}

		//--------------
		//stats on select
		private void lbxWeld_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try {

				// The sender is cast to a WPF ListBox, so this handler only works when raised by a
				// ListBox. Any failure is logged as a warning instead of reaching the UI.
				IList items = ((ListBox)sender).SelectedItems;

				this.lblWeld.Text = this.showCount(items.Count, this.lstWeld.Items.Count);


			} catch (Exception ex) {
				log.warn(log.eApp.wizard, "lbxWeld_SelectionChanged " + ex.Message);
			}
		}
		private void lbxThread_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try {

				IList items = ((ListBox)sender).SelectedItems;

				// Same pattern as the weld handler, updating the thread label from the thread
				// list's total.
				this.lblThread.Text = this.showCount(items.Count, this.lstThread.Items.Count);


			} catch (Exception ex) {
				log.warn(log.eApp.wizard, "lbxThread_SelectionChanged " + ex.Message);
			}
		}
		private void lbxHanger_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try {

				IList items = ((ListBox)sender).SelectedItems;

				this.lblHanger.Text = this.showCount(items.Count, this.lstHanger.Items.Count);


			} catch (Exception ex) {
				log.warn(log.eApp.wizard, "lbxHanger_SelectionChanged " + ex.Message);
			}
		}
		private void lbxLoose_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try {

				IList items = ((ListBox)sender).SelectedItems;

				// Same pattern, updating the loose label against the loose list's total.
				this.lblLoose.Text = this.showCount(items.Count, this.lstLoose.Items.Count);


			} catch (Exception ex) {
				log.warn(log.eApp.wizard, "lbxLoose_SelectionChanged " + ex.Message);
			}
		}

		private void lstISPDrop_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try {

				IList items = ((ListBox)sender).SelectedItems;

				// Same pattern for the ISP drop list; its log text uses the lst prefix of this
				// handler's name.
				this.lblISPDrop.Text = this.showCount(items.Count, this.lstISPDrop.Items.Count);


			} catch (Exception ex) {
				log.warn(log.eApp.wizard, "lstISPDrop_SelectionChanged " + ex.Message);
			}
		}
	}
}

/*
 * Moves grooved items to the weld tab, either only the grooved pieces or every line that has a
 * groove, chosen by two radio buttons. A count query for the chosen mode fills a label showing
 * lines and pieces to move, and it enables OK only when there are pieces. OK runs MoveGG.move for
 * the chosen mode, reports the result and closes the wizard. On failure it reports the error and
 * reattaches the handlers so the user can retry.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Controls;

using BelsaVia;
using vListData;

namespace vListWizard
{
	public partial class Page65_MoveGG : Page
	{

		public Page65_MoveGG()
		{

			// size the window
			DalsaVia.appInfo.wizardWindow.Width = 380;
			DalsaVia.appInfo.wizardWindow.Height = 240;

			this.InitializeComponent();
		}

		//----------------------------
		//window Loaded/UnLoaded
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.localize();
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
			// Removing first keeps each handler attached only once, even when this runs again
			// after a failed OK.
			this.eventsOff(); //ensure single event

			this.btnOK.Click += this.BtnOK_Click;
			this.btnCancel.Click += this.BtnCancel_Click;

			this.rbPieces.Checked += this.Rb_Checked;
			this.rbLines.Checked += this.Rb_Checked;
		}
		private void eventsOff()
		{
			this.btnOK.Click -= this.BtnOK_Click;
			this.btnCancel.Click -= this.BtnCancel_Click;

			this.rbPieces.Checked -= this.Rb_Checked;
			this.rbLines.Checked -= this.Rb_Checked;
		}

		//----------------------------
		//selected move mode
		private MoveGG.eMoveGG selectedMode
		{
			get
			{
				// Anything other than a checked Lines button, including an unset one, falls back
				// to GroovedPieces.
				return this.rbLines.IsChecked == true ? MoveGG.eMoveGG.GroovedLines : MoveGG.eMoveGG.GroovedPieces;
			}
		}

		//----------------------------
		//update count display
		private void updateCount()
		{
			try {
				// count fills both totals for the chosen mode. OK is enabled only when at least
				// one piece would move, so a result with lines but zero pieces keeps it disabled.
				MoveGG.count(this.selectedMode, out int lines, out int pieces);
				this.lblCount.Text = ZenbeRel.res.Str("Lines to move") + ": " + lines + "\n" + ZenbeRel.res.Str("Pieces to move") + ": " + pieces;
				this.btnOK.IsEnabled = pieces > 0;
			} catch (Exception ex) {
				log.fatal(log.eApp.wizard, "Page65_MoveGG updateCount error: " + ex.Message, true);
				// On failure the count text is cleared, but the OK button keeps its previous
				// enabled state.
				this.lblCount.Text = "";
			}
		}

		//----------------------------
		//events
		private void Rb_Checked(object sender, RoutedEventArgs e)
		{
			// Only Checked is handled: switching modes checks the other button, which raises this
			// handler and recounts for the new mode.
			this.updateCount();
		}

		private void BtnOK_Click(object sender, EventArgs e)
		{
			// Handlers are detached while the move runs, so further clicks do nothing. They are
			// reattached only on error, because success closes the wizard.
			this.eventsOff();

			try {
				MoveGG.eMoveGG mode = this.selectedMode;
				MoveGG moveObj = new MoveGG();
				// The return value is shown as the moved count, and zero gives the not-found
				// message.
				int moved = moveObj.move(mode, null);

				if (moved == 0) {
					MsgBox.Show(ZenbeRel.res.Str("No grooved pieces found."), MessageBoxButtons.OK, MessageBoxIcon.Information);
				} else {
					MsgBox.Show(ZenbeRel.res.Str("Grooved pieces moved to weld") + ": " + moved, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}

				DalsaVia.appInfo.wizardWindow.close();
			} catch (Exception ex) {
				log.fatal(log.eApp.wizard, "Page65_MoveGG BtnOK_Click error: " + ex.Message, true);
				MsgBox.Show(ZenbeRel.res.Str("An error occurred while moving grooved pieces") + "\n" + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.eventsOn();
			}
		}

		private void BtnCancel_Click(object sender, EventArgs e)
		{
			DalsaVia.appInfo.wizardWindow.close();
		}
		//----------------------------
		//localize
		private void localize()
		{
			this.btnOK.Text = ZenbeRel.res.Str("OK");
			this.btnCancel.Text = ZenbeRel.res.Str("Cancel");
			DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Move Grooved to Weld");
			this.rbPieces.Content = ZenbeRel.res.Str("Move only grooved pieces to weld");
			this.rbLines.Content = ZenbeRel.res.Str("Move any line with a groove to weld");

			// This first count runs during load, before any radio handler is attached, so the
			// label and OK state already match the initial mode.
			this.updateCount();
		}
	}
}

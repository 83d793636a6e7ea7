/*
 * A wizard page that moves grooved items to the weld tab in one of two modes: only grooved pieces,
 * or any line with a groove. Toggling a radio button reruns MoveGG.count for the chosen mode, and
 * the lines and pieces counts are shown. The OK button is enabled only when there are pieces to
 * move. OK calls MoveGG.move with the chosen mode, reports the returned line count and closes the
 * wizard. During that call the handlers are detached, and they are reattached only if it fails.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using ZenbeRel;
using BelsaVia;
using vListData;
using WinForms = System.Windows.Forms;

namespace vListWizard
{
    public partial class Page65_MoveGG : Page
    {
        public Page65_MoveGG()
        {
            // Sizes the shared wizard window before building the controls.
            DalsaVia.appInfo.wizardWindow.Width = 380;
            DalsaVia.appInfo.wizardWindow.Height = 240;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
        }
        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void eventsOn()
        {
            eventsOff();
            btnOK.Click        += new EventHandler(BtnOK_Click);
            btnCancel.Click    += new EventHandler(BtnCancel_Click);
            // Both radio buttons share one handler, because any change of mode only needs a
            // recount.
            rbPieces.Checked   += new RoutedEventHandler(Rb_Checked);
            rbLines.Checked    += new RoutedEventHandler(Rb_Checked);
        }
        private void eventsOff()
        {
            btnOK.Click        -= new EventHandler(BtnOK_Click);
            btnCancel.Click    -= new EventHandler(BtnCancel_Click);
            rbPieces.Checked   -= new RoutedEventHandler(Rb_Checked);
            rbLines.Checked    -= new RoutedEventHandler(Rb_Checked);
        }
        private void Rb_Checked(object sender, RoutedEventArgs e)
        {
            updateCount();
        }
        private MoveGG.eMoveGG selectedMode
        {
            // GroovedLines is used only when rbLines is checked. In every other case, including
            // neither button checked, the mode falls back to GroovedPieces.
            get { return rbLines.IsChecked.GetValueOrDefault() ? MoveGG.eMoveGG.GroovedLines : MoveGG.eMoveGG.GroovedPieces; }
        }
        private void updateCount()
        {
            try
            {
                // Fills both counts through out parameters for the current mode.
                MoveGG.count(selectedMode, out int lines, out int pieces);
                lblCount.Text = res.Str("Lines to move") + ": " + lines.ToString() + "\n" +
                                res.Str("Pieces to move") + ": " + pieces.ToString();
                // Only the pieces count gates OK. A nonzero lines count with zero pieces still
                // leaves OK disabled.
                btnOK.IsEnabled = pieces > 0;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revit, "Page65_MoveGG updateCount error: " + ex.Message, true);
                // On error the counts text is cleared, but the OK button keeps whatever state it
                // had before.
                lblCount.Text = "";
            }
        }
        private void BtnOK_Click(object sender, EventArgs e)
        {
            // With the handlers detached, a second OK click during the move cannot start another
            // move. The handlers are restored only in the catch block, because success closes the
            // window.
            eventsOff();
            try
            {
                MoveGG.eMoveGG mode = selectedMode;
                MoveGG moveGG = new MoveGG();
                // The return value is a line count, and it decides between the "none found" and
                // the "moved" message.
                int lines = moveGG.move(mode, null);

                if (lines == 0)
                {
                    MsgBox.Show(res.Str("No grooved pieces found."), WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }
                else
                {
                    MsgBox.Show(res.Str("Grooved pieces moved to weld") + ": " + lines.ToString(),
                        WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Information);
                }
                DalsaVia.appInfo.wizardWindow.close();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revit, "Page65_MoveGG BtnOK_Click error: " + ex.Message, true);
                MsgBox.Show(res.Str("An error occurred while moving grooved pieces") + "\n" + ex.Message,
                    WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Error);
                // Reattaches the handlers so the user can retry or cancel after a failed move.
                eventsOn();
            }
        }
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }
        void localize()
        {
            btnOK.Text     = res.Str("OK");
            btnCancel.Text = res.Str("Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Move Grooved to Weld");

            rbPieces.Content = res.Str("Move only grooved pieces to weld");
            rbLines.Content  = res.Str("Move any line with a groove to weld");
            // Computes the initial counts as part of localizing, so they appear before the radio
            // handlers are attached in Window_Loaded.
            updateCount();
        }
    }
}

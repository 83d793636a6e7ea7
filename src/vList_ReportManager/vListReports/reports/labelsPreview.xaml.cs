/*
 * Previews generated label output for welded and threaded items, each in its own embedded browser,
 * and offers buttons to view the raw label files or send labels to a NICE printer. Every file name
 * is built from outputPathName plus project_name plus a fixed suffix, so outputPathName must end
 * with a path separator. A missing preview file shows a placeholder label and disables the
 * matching raw-file button.
 */
namespace vListReports.reports {
    using System;
    using System.Windows;
    using BelsaVia;
    using configNameSpace;
    using System.IO;
    using System.Diagnostics;
    using vListReports.optimizer;

    public partial class labelsPreview : Window {
        //---------------------------------------------------------------------------------------------
        public labelsPreview() {
            InitializeComponent();

            this.Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
            // Handlers are attached in the constructor, before the window is shown.
            eventsOn();


            //--- WELDED LABELS
            
            string fileName = common.Options.opt.outputPathName + common.Options.opt.project_name + "_wld_lbl_preview.html";
            if (File.Exists(fileName)) {
                wldPreview.Navigate(new Uri(string.Format("file:///{0}", fileName)));
                lblWld.Visibility = Visibility.Collapsed;
                wldPreview.Visibility = Visibility.Visible;
                btnZPL_W.IsEnabled = true;
            }
            else {
                lblWld.Visibility = Visibility.Visible;
                wldPreview.Visibility = Visibility.Collapsed;
                btnZPL_W.IsEnabled = false;
            }

            //--- THREADED LABELS

            fileName = common.Options.opt.outputPathName + common.Options.opt.project_name + "_thd_lbl_preview.html";
            // Toggles the same three controls as the welded branch, so the threaded preview,
            // placeholder and button stay consistent.
            if (File.Exists(fileName)) {
                thdPreview.Navigate(new Uri(string.Format("file:///{0}", fileName)));
                lblThd.Visibility = Visibility.Collapsed;
                thdPreview.Visibility = Visibility.Visible;
                btnZPL_T.IsEnabled = true;
            }
            else {
                lblThd.Visibility = Visibility.Visible;
                thdPreview.Visibility = Visibility.Collapsed;
                btnZPL_T.IsEnabled = false;
            }


 
            //--- NICE button

            if (configCommon.isJohnMachine || configCommon.isSarahMachine || configCommon.isScottMachine || configCommon.isBrendanMachine) {
                // Reached only when one of the four machine flags above is true. The button
                // appears only if this further flag is also set, and every other path collapses
                // it.
                if (configCommon.isZenvizoMachine) {
                    btnNICE.Visibility = Visibility.Visible;
                }
                else {
                    btnNICE.Visibility = Visibility.Collapsed;
                }
            }
            else {
                btnNICE.Visibility = Visibility.Collapsed;
            }
 
 
 
 
        }
        //---------------------------------------------------------------------------------------------
        private void eventsOn() {
            // Detaching first prevents duplicate handlers if eventsOn is ever called again.
            eventsOff();
            btnZPL_T.Click += BtnZPL_T_Click;
            btnZPL_W.Click += BtnZPL_W_Click;
            btnClose.Click += BtnClose_Click;
            btnNICE.Click += BtnNICE_Click;
        }
        //---------------------------------------------------------------------------------------------
        private void BtnNICE_Click(object? sender, EventArgs e) {
            // Confirmation comes first, and the button's selected state is cleared whichever way
            // the user answers.
            MessageBoxResult confirmResult = MessageBox.Show("Are you sure you want to send the labels to the NICE printer?",
                                          "Print to NICE Platform",
                                          MessageBoxButton.YesNo, MessageBoxImage.Question);

            btnNICE.Selected = false;

            if (confirmResult == MessageBoxResult.Yes) {
                // Any nonzero return from print_nice_labels is reported as a generic error; a zero
                // return shows no message.
                int result = NiceLabels.print_nice_labels();

                if (result != 0) {
                    MessageBox.Show("Error printing NICE labels", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else {
                btnNICE.Selected = false;
            }
        }
        //---------------------------------------------------------------------------------------------
        private void BtnClose_Click(object? sender, EventArgs e) {
            btnClose.Selected = false;
            this.Close();
        }
        //---------------------------------------------------------------------------------------------
        private void BtnZPL_W_Click(object? sender, EventArgs e) {
            btnZPL_W.Selected = false;
            // Opens the raw welded label file in Notepad, and the click does nothing if the file
            // is missing. The button is disabled when the welded preview is missing, but the two
            // files are checked separately.
            string fname = common.Options.opt.outputPathName + common.Options.opt.project_name + "_wld_labels.lbl";
            if (System.IO.File.Exists(fname)) {
                System.Diagnostics.Process.Start("notepad.exe", fname);
            }
        }
        //---------------------------------------------------------------------------------------------
        private void BtnZPL_T_Click(object? sender, EventArgs e) {
            btnZPL_T.Selected = false;
            // Threaded counterpart of the welded handler, using the _thd_labels.lbl file.
            string fname = common.Options.opt.outputPathName + common.Options.opt.project_name + "_thd_labels.lbl";
            if (System.IO.File.Exists(fname)) {
                System.Diagnostics.Process.Start("notepad.exe", fname);
            }
        }
        //---------------------------------------------------------------------------------------------
        private void eventsOff() {
            btnZPL_T.Click -= BtnZPL_T_Click;
            btnZPL_W.Click -= BtnZPL_W_Click;
            btnClose.Click -= BtnClose_Click;
            btnNICE.Click -= BtnNICE_Click;
        }
        //---------------------------------------------------------------------------------------------
        public void localize(string name = "") {
        }
        //---------------------------------------------------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Keeps the preview above other windows and restores it from a minimized or maximized
            // state when it loads.
            this.Topmost = true;
            this.WindowState = WindowState.Normal;
        }
    }
}

/*
 * Edits the company address and logo through WPF bindings whose DataContext is the shared
 * Company_Info.AddressInfo object, which the constructor initializes and reads before binding.
 * Each Loaded rebinds, relocalizes and subscribes the handlers. Each Unloaded unsubscribes them
 * and writes Company_Info back, and CommitSettings writes it on demand. Both logo buttons share
 * one handler that picks a file or, on cancel, offers to clear the logo, then writes, rebinds and
 * relocalizes. Localize also rebuilds the logo bitmap and shows either the image button or the
 * "add logo" button, never both.
 */
using ControlLib;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using WinForms = System.Windows.Forms;
using BelsaVia;
using ElvoLix;
using ZenbeRel;
using vCalc.helpers;

namespace vCalcReports.frames {
    /// <summary>
    /// Interaction logic for frameCompanyInfo.xaml
    /// </summary>
    public partial class frameCompanyInfo : UserControl {
        public frameCompanyInfo() {
            InitializeComponent();

            // init comes before read, and the DataContext is assigned only afterwards so the
            // bindings first see the values just read.
            Company_Info.init();
            Company_Info.read();

            this.DataContext = Company_Info.AddressInfo;

            Loaded += FrameCompanyInfo_Loaded;
            Unloaded += FrameCompanyInfo_Unloaded;
        }

        #region =============== Events
        private void FrameCompanyInfo_Loaded(object sender, RoutedEventArgs e) {
            BindControls();
            Localize();
            EventsOn();
        }
        private void FrameCompanyInfo_Unloaded(object sender, RoutedEventArgs e) {
            EventsOff();
            // Writing on Unloaded saves edits when the user leaves this page, even if
            // CommitSettings was never called.
            Company_Info.write();
        }
        #endregion

        #region =============== Commit
        public void CommitSettings() {
            Company_Info.write();
        }
        #endregion

        #region =============== Events
        private void EventsOn() {
            EventsOff();
            // Both buttons share one handler because Localize shows only one of them at a time,
            // depending on whether a logo exists.
            this.btnImg.Click += BtnImg_Click;
            this.btnNoImg.Click += BtnImg_Click;


            res.localizationEvent += Localize;
        }
        private void EventsOff() {
            this.btnImg.Click -= BtnImg_Click;
            this.btnNoImg.Click -= BtnImg_Click;


            res.localizationEvent -= Localize;
        }
        #endregion
        #region =============== Event Handlers
        private void BtnImg_Click(object sender, EventArgs e) {
            btnImg.Selected = false;
            using (WinForms.OpenFileDialog openFileDialog = new WinForms.OpenFileDialog()) {
                openFileDialog.InitialDirectory = "C:\\";
                // FilterIndex is 1-based, so the dialog opens on the png filter.
                openFileDialog.Filter = "Logo png (*.png)|*.png|All files (*.*)|*.*";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;
                if (openFileDialog.ShowDialog() == WinForms.DialogResult.OK) {
                    string imgPath = openFileDialog.FileName;
                    // Only the path is passed; SetLogoImageBytes loads the file's bytes into the
                    // address info.
                    Company_Info.AddressInfo.SetLogoImageBytes(imgPath);
                } else {
                    // Reached when the dialog is cancelled or closed; answering No keeps the
                    // current logo unchanged.
                    if (MsgBox.Show("Do you want to clear the existing image?", WinForms.MessageBoxButtons.YesNo, WinForms.MessageBoxIcon.Question) == WinForms.DialogResult.Yes) {
                        Company_Info.AddressInfo.LogoImage = null;
                    }
                }
            }
            // The write runs on every path, including a cancel with No, so the store is always
            // rewritten after a click.
            Company_Info.write();
            BindControls();
            Localize();
        }
        #endregion

        #region =============== Form Maintenance
        private void BindControls() {
            // Assigning the same object again would not refresh the bindings, so clearing it first
            // forces every binding to re-read AddressInfo.
            this.DataContext = null;
            this.DataContext = Company_Info.AddressInfo;
        }
        #endregion

        #region =============== Localization
        public void Localize(string name = "") {
            this.lblAddress1.Text = res.Str("Company");
            this.lblAddress2.Text = res.Str("Address");
            this.lblAddress3.Text = res.Str("Address");
            this.lblAddress4.Text = res.Str("City/State/Zip");
            this.lblAddress5.Text = res.Str("Phone");

            this.btnNoImg.Text = res.Str("Click to add logo");

            try {
                byte[] imgBytes = Company_Info.AddressInfo.GetLogoImageBytes();
                // Null or empty bytes throw on purpose so they reuse the catch path; undecodable
                // image data lands there too and shows the "add logo" button.
                if (imgBytes == null || imgBytes.Length == 0) throw new InvalidOperationException();

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(imgBytes);
                // OnLoad decodes the whole image during EndInit, so the MemoryStream is no longer
                // read afterwards. Freeze then makes the bitmap read-only and usable across
                // threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze(); 

                btnImg.ImageSource = bitmap;
                btnNoImg.Visibility = Visibility.Collapsed;
                btnImg.Visibility = Visibility.Visible;
            } catch {
                btnNoImg.Visibility = Visibility.Visible;
                btnImg.Visibility = Visibility.Collapsed;
            }

            // The suggested 180 by 40 size is a 4.5 to 1 width-to-height ratio.
            this.btnImg.ToolTip = res.Str("For best results, select a png that has a ratio 180 wide by 40 high.");
        }
        #endregion
    }
}

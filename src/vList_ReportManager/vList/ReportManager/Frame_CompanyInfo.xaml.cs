/*
 * Edits the company address details and logo used for report customization, storing them through
 * Company_Info. On load the stored data is read, the page's DataContext is set to the address
 * record and the image buttons are wired. On unload the handlers are removed and the data is
 * written back. The logo button and its placeholder share one handler, and localize decides which
 * of the two is visible by trying to decode the stored logo bytes.
 */
namespace vList.ReportManager {

    using vListReports.reports.common;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Media.Imaging;
    using System.IO;
    using BelsaVia;

    public partial class Frame_CompanyInfo: Page {

        public Frame_CompanyInfo() {
            InitializeComponent();
        }
        private void eventsOn() {
            eventsOff();
            btnImg.Click += BtnImg_Click;
            btnNoImg.Click += BtnImg_Click;
        }
        private void eventsOff() {
            btnImg.Click -= BtnImg_Click;
            btnNoImg.Click -= BtnImg_Click;
        }
        private void BtnImg_Click(object? sender, System.EventArgs e) {

            btnImg.Selected = false;
            string fileName = "";
            using (OpenFileDialog openFileDialog = new OpenFileDialog()) {
                openFileDialog.InitialDirectory = "C:\\";
                openFileDialog.Filter = "Logo png (*.png)|*.png|All files (*.*)|*.*";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;
                // A chosen file replaces the logo bytes. Cancelling the dialog instead offers to
                // clear the current logo, so the same button both sets and removes it.
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    fileName = openFileDialog.FileName;
                    Company_Info.AddressInfo.SetLogoImageBytes(fileName);
                }
                else {
                    if (MsgBox.Show("Do you want to clear the existing image ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                        Company_Info.AddressInfo.LogoImage = null;
                    }
                }
            }
            // Saved and refreshed after either outcome, so the stored data and the visible button
            // reflect what the dialog left.
            Company_Info.write();
            localize();
        }
        private void bindControls() {
            this.DataContext = Company_Info.AddressInfo;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // Reads before localize and binding, so both see the stored values.
            Company_Info.read();
            localize();
            bindControls();
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            eventsOff();
            // Writes again on leaving, so edits made in the bound fields are saved.
            Company_Info.write();
        }
        public void localize(string name = "") {

            lblAddress1.Text = "Company";
            lblAddress2.Text = "Address";
            lblAddress3.Text = "Address";
            lblAddress4.Text = "City/State/Zip";
            lblAddress5.Text = "Phone";
            btnNoImg.Text = "Click to add logo";

            // Any failure while building the stream or decoding the bytes, for example when no
            // logo is stored, falls into the catch and shows the placeholder button instead of the
            // image.
            try {
                BitmapImage b = new BitmapImage();
                b.BeginInit();
                b.StreamSource = new MemoryStream(Company_Info.AddressInfo.GetLogoImageBytes());
                b.EndInit();
                btnImg.ImageSource = b;
                btnNoImg.Visibility = Visibility.Collapsed;
                btnImg.Visibility = Visibility.Visible;
            }
            catch {
                btnNoImg.Visibility = Visibility.Visible;
                btnImg.Visibility = Visibility.Collapsed;
            }

            btnImg.ToolTip = " For best results, select a png that has a ratio 180 wide by 40 high.";
        }

    }
}

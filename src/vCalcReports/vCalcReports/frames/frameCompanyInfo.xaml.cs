/*
 * Edits the company address and logo held in Company_Info.AddressInfo, which the constructor loads
 * and binds as the DataContext. Each time the control is loaded it rebinds, fills the labels and
 * logo, and subscribes its handlers. Unloading unsubscribes them and writes the data back. Either
 * logo button opens a file picker. Cancelling the picker instead offers to clear the current logo,
 * and every outcome is saved and redrawn.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using vCalcDataReports;
using BelsaVia;

namespace vCalcReports.frames
{
    /// <summary>
    /// Interaction logic for frameCompanyInfo.xaml
    /// </summary>
    public partial class frameCompanyInfo : UserControl
    {
        public frameCompanyInfo()
        {
            InitializeComponent();
            // AddressInfo must be initialised and read before it becomes the DataContext below.
            Company_Info.init();
            Company_Info.read();
            DataContext = Company_Info.AddressInfo;

            // Loaded and Unloaded can fire many times as the control enters and leaves the visual
            // tree, but the constructor runs only once.
            this.Loaded += FrameCompanyInfo_Loaded;
            this.Unloaded += FrameCompanyInfo_Unloaded;
        }

        private void FrameCompanyInfo_Loaded(object sender, RoutedEventArgs e)
        {
            BindControls();
            // Localize runs after BindControls because it also reads the logo bytes and chooses
            // which logo button to show.
            Localize();
            EventsOn();
        }

        private void FrameCompanyInfo_Unloaded(object sender, RoutedEventArgs e)
        {
            EventsOff();
            // Saves edits made through the bindings when the control leaves the tree.
            Company_Info.write();
        }

        public void CommitSettings()
        {
            Company_Info.write();
        }

        void EventsOn()
        {
            // Removing the handlers first keeps a repeated Loaded from attaching them twice;
            // removing a handler that was never attached does nothing.
            EventsOff();
            btnImg.Click += BtnImg_Click;
            // The placeholder button and the image button share one handler, because only one of
            // them is visible at a time.
            btnNoImg.Click += BtnImg_Click;

            ZenbeRel.res.localizationEvent += Localize;
        }

        void EventsOff()
        {
            btnImg.Click -= BtnImg_Click;
            btnNoImg.Click -= BtnImg_Click;

            ZenbeRel.res.localizationEvent -= Localize;
        }

        private void BtnImg_Click(object sender, System.EventArgs e)
        {
            btnImg.Selected = false;
            string filePath = "";
            using (System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog.InitialDirectory = "C:\\";
                openFileDialog.Filter = "Logo png (*.png)|*.png|All files (*.*)|*.*";
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;

                // A cancelled picker does not keep the logo silently: the user is asked whether to
                // clear it.
                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    filePath = openFileDialog.FileName;
                    Company_Info.AddressInfo.SetLogoImageBytes(filePath);
                }
                else
                {
                    if (MsgBox.Show("Do you want to clear the existing image?",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        Company_Info.AddressInfo.LogoImage = null;
                    }
                }
            }

            // Saves whatever the outcome, then rebinds and calls Localize so the fields and the
            // logo reflect the new state.
            Company_Info.write();
            BindControls();
            Localize();
        }

        void BindControls()
        {
            // Clearing first forces WPF to re-evaluate the bindings; assigning the same instance
            // again would not.
            this.DataContext = null;
            this.DataContext = Company_Info.AddressInfo;
        }

        /// <summary>
        /// The name argument is unused; this signature lets the method subscribe to
        /// localizationEvent.
        /// </summary>
        public void Localize(string name = "")
        {
            lblAddress1.Text = ZenbeRel.res.Str("Company");
            lblAddress2.Text = ZenbeRel.res.Str("Address");
            lblAddress3.Text = ZenbeRel.res.Str("Address");
            lblAddress4.Text = ZenbeRel.res.Str("City/State/Zip");
            lblAddress5.Text = ZenbeRel.res.Str("Phone");

            btnNoImg.Text = ZenbeRel.res.Str("Click to add logo");

            try
            {
                byte[] img = Company_Info.AddressInfo.GetLogoImageBytes();
                // A missing or empty logo is sent to the catch block, the same path as bytes that
                // fail to decode, so either case shows the placeholder.
                if (img == null || img.Length == 0) throw new System.InvalidOperationException();
                
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = new MemoryStream(img);
                // OnLoad decodes the whole stream during EndInit, and Freeze makes the bitmap
                // read-only so it can be shared.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                btnImg.ImageSource = bitmap;

                btnNoImg.Visibility = Visibility.Collapsed;
                btnImg.Visibility = Visibility.Visible;
            }
            catch
            {
                btnNoImg.Visibility = Visibility.Visible;
                btnImg.Visibility = Visibility.Collapsed;
            }

            btnImg.ToolTip = ZenbeRel.res.Str("For best results, select a png that has a ratio 180 wide by 40 high.");
        }
    }
}

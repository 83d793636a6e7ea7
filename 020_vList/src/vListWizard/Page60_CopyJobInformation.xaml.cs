/*
 * Shows a wizard page that copies job header information from another project. The constructor
 * sizes the shared wizard window. Loaded sets the translated texts and attaches the button
 * handlers, and Unloaded detaches them. OK opens a file picker, passes the chosen file to
 * vListData.CopyHeader and closes the wizard, while Cancel only closes the wizard.
 */
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using vListData;

namespace vListWizard
{
    public partial class Page60_CopyJobInformation : Page
    {
        public Page60_CopyJobInformation()
        {
            // Each page sets the size of the wizard window it runs in before its own controls are
            // built.
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 175;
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
            // Removing first keeps a handler from being attached twice when Loaded runs more than
            // once; removing a delegate that was never attached does nothing.
            eventsOff();
            btnNext.Click += new System.EventHandler(BtnNext_Click);
            btnCancel.Click += new System.EventHandler(BtnCancel_Click);
        }

        private void eventsOff()
        {
            // A new delegate for the same method on the same instance compares equal, so these
            // lines detach the handlers added in eventsOn.
            btnNext.Click -= new System.EventHandler(BtnNext_Click);
            btnCancel.Click -= new System.EventHandler(BtnCancel_Click);
        }

        private void BtnNext_Click(object sender, System.EventArgs e)
        {
            using (var openFileDialog1 = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog1.InitialDirectory = configNameSpace.config_vList.vikingStocklistingWork();
                openFileDialog1.Filter = configNameSpace.config_vList.title + " files|*.vlist;*.pdf" +
                    "|vList pdf (*.pdf)|*.pdf" +
                    "|All files (*.*)|*.*";
                // FilterIndex counts from 1, so the combined .vlist/.pdf entry is preselected.
                openFileDialog1.FilterIndex = 1;
                openFileDialog1.RestoreDirectory = true;

                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    string fileName = openFileDialog1.FileName;
                    // Any nonzero result ends the handler here, without copying and with the
                    // wizard still open.
                    if (BelsaVia.networkDriveWarning.ignore(configNameSpace.config_vList.title, fileName) != 0) return;
                    // The object is not kept; the copy is whatever its constructor does with the
                    // chosen path.
                    new vListData.CopyHeader(fileName);
                    DalsaVia.appInfo.wizardWindow.close();
                }
            }
        }

        private void BtnCancel_Click(object sender, System.EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            btnCancel.Text = ZenbeRel.res.Str("Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Copy Job Information");
            lbl1.Text = ZenbeRel.res.Str("To copy job header information from another project, click OK, and select the project to copy from.");
        }
    }
}

/*
 * Shows a modal message box that loads a help video frame chosen by project and error id. The
 * window closes when the Ok button is released.
 */
using System.Windows.Input;

using ZenbeRel;

namespace BelsaVia
{
    /// <summary>
    /// Interaction logic for commonmessagebox.xaml
    /// </summary>
    public partial class MsgBox2
    {
        public MsgBox2()
        {
            InitializeComponent();

            Icon = res.imageSourceIcon("zenvizo1");
            Title = "Zenvizo";
            btnOk.MouseUp += BtnOk_MouseUp;
        }

        public System.Windows.Forms.DialogResult  Show(string message,string proj, long errId)
        {
            FrameUtils.setVideoFrame(frameHelpVideo, proj, errId);
            MessageBoxText.Text = message;

            this.ShowDialog();
            // The dialog's own outcome is not read: OK is returned whichever way the window was
            // closed.
            return System.Windows.Forms.DialogResult.OK;
        }

        private void BtnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}

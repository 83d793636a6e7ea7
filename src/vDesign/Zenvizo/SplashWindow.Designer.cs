using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ZenbeRel;

#nullable disable
namespace Zenvizo
{
    public class SplashWindow : System.Windows.Forms.Form
    {
        private DelegateCloseSplash m_delegateClose;
        private static SplashWindow m_instance;
        private static Thread InstanceCaller;
        private IContainer components;
        private Label version;

        public SplashWindow()
        {
            // This call is required by the Windows Form Designer.
            this.InitializeComponent();

            this.m_delegateClose = new DelegateCloseSplash(this.InternalCloseSplash);
        }

        //
        // Summary:
        //     Start Splash Screen
        public static void StartSplash(string version)
        {
            SplashWindow.m_instance = new SplashWindow();
            SplashWindow.m_instance.BackgroundImage = res.LoadBitmap("zenvizoSplash");
            SplashWindow.m_instance.version.Text = version;
            SplashWindow.m_instance.TopMost = true;
            SplashWindow.InstanceCaller = new Thread(new ThreadStart(SplashWindow.MySplashThreadFunc));
            SplashWindow.InstanceCaller.Start();
        }

        //
        // Summary:
        //     Stop SplashScreen
        public static void StopSplash()
        {
            if (SplashWindow.m_instance == null)
                return;
            // The splash thread may not have created the window handle yet; Invoke needs it.
            while (!SplashWindow.m_instance.IsHandleCreated && SplashWindow.InstanceCaller != null && SplashWindow.InstanceCaller.IsAlive)
                Thread.Sleep(10);
            if (SplashWindow.m_instance.IsHandleCreated)
                SplashWindow.m_instance.Invoke(SplashWindow.m_instance.m_delegateClose);
        }

        private void InternalCloseSplash()
        {
            this.Close();
            this.Dispose();
        }

        private static void MySplashThreadFunc()
        {
            if (SplashWindow.m_instance != null)
            {
                SplashWindow.m_instance.TopMost = true;
                SplashWindow.m_instance.ShowDialog();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            version = new Label();
            SuspendLayout();
            // 
            // version
            // 
            version.BackColor = Color.Transparent;
            version.ForeColor = Color.MidnightBlue;
            version.Location = new Point(74, 104);
            version.Name = "version";
            version.Size = new Size(126, 20);
            version.TabIndex = 0;
            version.TextAlign = ContentAlignment.TopCenter;
            version.UseWaitCursor = true;
            // 
            // SplashWindow
            // 
            AutoScaleDimensions = new SizeF(6.0f, 13.0f);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.ControlLight;
            BackgroundImageLayout = ImageLayout.Center;
            ClientSize = new Size(276, 143);
            ControlBox = false;
            this.Controls.Add(version);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            Name = "SplashWindow";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "SplashWindow";
            TopMost = true;
            UseWaitCursor = true;
            ResumeLayout(false);
        }
    }
}

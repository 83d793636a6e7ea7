/*
 * Shows a borderless splash form, with a background image and a version label, on its own thread.
 * StartSplash builds the single static instance on the calling thread, then starts a thread that
 * calls ShowDialog. That call creates the window handle and runs a message loop on the new thread.
 * StopSplash must come after StartSplash. It waits until the handle exists, then uses Invoke to
 * marshal InternalCloseSplash onto the splash thread, which closes and disposes the form.
 * StopSplash does nothing when no instance exists.
 */
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Forms;
using Zenvizo.Properties;
using ZenbeRel;


namespace Zenvizo
{
    public class SplashWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created in the constructor so StopSplash has a delegate ready to pass to Invoke.
        /// </summary>
        private DelegateCloseSplash m_delegateClose;  //请求关闭
        private static SplashWindow m_instance;  //静态实例
        private static Thread InstanceCaller;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label version;

        public SplashWindow()
        {
            InitializeComponent();
            m_delegateClose = new DelegateCloseSplash(InternalCloseSplash);
        }



        

        //调用，开启线程，启动封面窗体  
        public static void StartSplash(string version)
        {
            m_instance = new SplashWindow();
            m_instance.BackgroundImage = (System.Drawing.Image) res.Bmp("zenvizoSplash");
            m_instance.version.Text = version;
            m_instance.TopMost = true;
            // The thread reads the form from the static m_instance, so m_instance must be assigned
            // before Start is called.
            InstanceCaller = new Thread(new ThreadStart(MySplashThreadFunc));
            InstanceCaller.Start();

        }
        //调用关闭窗体  
        public static void StopSplash()
        {
            if (m_instance != null)
            {
                // Wait until the splash thread has created the window handle, then Invoke runs the
                // close on the thread that owns it. Calling Close directly from another thread would
                // touch the handle across threads.
                while (!m_instance.IsHandleCreated && InstanceCaller != null && InstanceCaller.IsAlive)
                {
                    Thread.Sleep(10);
                }
                if (m_instance.IsHandleCreated)
                {
                    m_instance.Invoke(m_instance.m_delegateClose); //调用在创建控件句柄的线程上
                }
            }
        }
        //关闭窗体  
        private void InternalCloseSplash()
        {
            this.Close();
            // A form shown with ShowDialog is not disposed by Close, so it is disposed explicitly
            // here.
            this.Dispose();
        }
        //线程执行函数  
        private static void MySplashThreadFunc()
        {
            if (m_instance != null)
            {
                m_instance.TopMost = true;
                // ShowDialog blocks this thread until InternalCloseSplash closes the form, so the
                // thread ends once the splash is closed.
                m_instance.ShowDialog();  //显示  //不可以只调用ShowDialog()和Show()开起进程在其它窗体，因为那不是在它所属的线程创建的
            }
        }

        //---------------------UI部分---------------  
        //释放资源  
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.version = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // version
            this.version.BackColor = System.Drawing.Color.Transparent;
            this.version.ForeColor = System.Drawing.Color.MidnightBlue;
            this.version.Location = new System.Drawing.Point(74, 104);
            this.version.Name = "version";
            this.version.Size = new System.Drawing.Size(126, 20);
            this.version.TabIndex = 0;
            this.version.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.version.UseWaitCursor = true;
            // SplashWindow
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLight;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.ClientSize = new System.Drawing.Size(276, 143);
            this.ControlBox = false;
            this.Controls.Add(this.version);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SplashWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "SplashWindow";
            this.TopMost = true;
            this.UseWaitCursor = true;
            this.ResumeLayout(false);

        }
    }







}

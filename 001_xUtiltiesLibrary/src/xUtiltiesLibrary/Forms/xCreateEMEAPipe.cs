/*
 * Shows a confirmation window for one of four pipe-creation commands, chosen by the cmd string
 * passed to the constructor. The constructor loads the XAML, stores cmd and fills the description
 * label. While the window is loaded, it also listens to res.localizationEvent so the label is
 * rebuilt whenever that event fires. Create closes the window and then hands the same cmd to
 * RevitUT.createPipeEMEA, while Cancel only closes it.
 */
namespace xUtiltiesLibrary.Forms
{
    using ControlLib;
    using RevitCmdNameSpace;
    using RevitNameSpaceUT;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using ZenbeRel;

    public class xCreateEMEAPipe : Window, IComponentConnector
    {
        internal TextBlock label1;
        internal ActionButton btnCancel;
        internal ActionButton btnCreate;
        private bool _contentLoaded;
        private string cmd = "";

        /// <summary>
        /// InitializeComponent has to run first, because label1 is only assigned when the XAML
        /// loader calls Connect, and RefreshTranslations writes to it. cmd is stored before the
        /// first refresh for the same reason.
        /// </summary>
        public xCreateEMEAPipe(RevitInfo rt, string cmd)
        {
            this.InitializeComponent();
            this.cmd = cmd;
            RevitUT.init(this, rt);
            this.Loaded += OnTranslationsLoaded;
            this.Unloaded += OnTranslationsUnloaded;
            RefreshTranslations("");
        }

        private void OnTranslationsLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once;
            // removing a handler that is not attached does nothing.
            res.localizationEvent -= new res.localizationEventDelegate(RefreshTranslations);
            res.localizationEvent += new res.localizationEventDelegate(RefreshTranslations);
            this.RefreshTranslations("");
        }

        private void OnTranslationsUnloaded(object sender, RoutedEventArgs e)
        {
            // The event is reached through the type res, not this window, so detaching here stops
            // it from updating this window after it is unloaded.
            res.localizationEvent -= new res.localizationEventDelegate(RefreshTranslations);
        }

        private void RefreshTranslations(string language)
        {
            // Invoke runs the update on the window's dispatcher thread and blocks the caller until
            // it finishes, so the event may be raised from another thread. A cmd that matches none
            // of the four strings leaves the label as the XAML set it.
            this.Dispatcher.Invoke(delegate
            {
                if (cmd == "cmdMVPipe")
                {
                    label1.Text = res.Str("This utility will create the MV Pipe.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
                }
                else if (cmd == "cmdMVPipeG")
                {
                    label1.Text = res.Str("This utility will create the MV Pipe - Galvanized.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
                }
                else if (cmd == "cmdMVPipeUK")
                {
                    label1.Text = res.Str("This utility will create the MV Pipe - UK.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
                }
                else if (cmd == "cmdMVPipeGUK")
                {
                    label1.Text = res.Str("This utility will create the MV Pipe - UK Galvanized.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
                }
            });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            base.Icon = res.imageSourceIcon("viking1");
            btnCreate.Click += new EventHandler(btnCreate_Click);
            btnCancel.Click += new EventHandler(btnCancel_Click);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private void btnCreate_Click(object sender, EventArgs e)
        {
            // cmd is a field, so it is still available after Close; the window is already gone
            // when the pipe is created.
            base.Close();
            RevitUT.createPipeEMEA(cmd);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!_contentLoaded)
            {
                _contentLoaded = true;
                Uri resourceLocator = new Uri("/vDesign;component/utilitieslibrary/xpipemanager/xcreateemeapipe.xaml", UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never), GeneratedCode("PresentationBuildTasks", "4.0.0.0"), DebuggerNonUserCode]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((xCreateEMEAPipe)target).Loaded += new RoutedEventHandler(this.Window_Loaded);
                    break;

                case 2:
                    label1 = (TextBlock)target;
                    break;

                case 3:
                    btnCancel = (ActionButton)target;
                    break;

                case 4:
                    btnCreate = (ActionButton)target;
                    break;

                default:
                    _contentLoaded = true;
                    break;
            }
        }
    }
}

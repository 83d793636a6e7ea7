/*
 * Presents a confirmation window for seven pipe-and-fitting creation commands, selected by the cmd
 * string given to the constructor, and runs RevitUT.createPipe with that string when Create is
 * pressed. Both the window title and the description label depend on cmd and are passed through
 * res.Str. RefreshTranslations rebuilds them at construction and again whenever
 * res.localizationEvent fires while the window is loaded. The subscription is added on Loaded and
 * removed on Unloaded, and Cancel just closes the window.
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

    public class xCreatePipe : Window, IComponentConnector
    {
        internal TextBlock label1;
        internal ActionButton btnCancel;
        internal ActionButton btnCreate;
        private bool _contentLoaded;
        /// <summary>
        /// Selects which texts are shown and which pipe is created; it is set once in the
        /// constructor and compared by exact, case-sensitive string equality.
        /// </summary>
        private string cmd = "";

        public xCreatePipe(RevitInfo rt, string cmd)
        {
            // The XAML must be loaded before RefreshTranslations runs, because label1 is assigned
            // only by Connect during that load. cmd is set first so the initial refresh already
            // picks the right texts.
            this.InitializeComponent();
            this.cmd = cmd;
            RevitUT.init(this, rt);
            this.Loaded += OnTranslationsLoaded;
            this.Unloaded += OnTranslationsUnloaded;
            RefreshTranslations("");
        }

        private void OnTranslationsLoaded(object sender, RoutedEventArgs e)
        {
            // Detach, then attach, so repeated Loaded events leave exactly one handler on the
            // event; detaching an absent handler is harmless.
            res.localizationEvent -= new res.localizationEventDelegate(RefreshTranslations);
            res.localizationEvent += new res.localizationEventDelegate(RefreshTranslations);
            this.RefreshTranslations("");
        }

        private void OnTranslationsUnloaded(object sender, RoutedEventArgs e)
        {
            // Dropping the handler on Unloaded keeps the event, which lives on the type res, from
            // reaching into this window afterwards.
            res.localizationEvent -= new res.localizationEventDelegate(RefreshTranslations);
        }

        private void RefreshTranslations(string language)
        {
            // The body is dispatched to the window's own thread so the event can be raised from
            // any thread; Invoke waits until Title and label1 are set. Each branch sets both
            // together, and an unknown cmd keeps the title and label from the XAML.
            this.Dispatcher.Invoke(delegate
            {
                if (cmd == "cmdPipeCleanAgent")
                {
                    this.Title = res.Str("Create Threaded Pipe - Class 300");
                    label1.Text = res.Str("This utility will create the Threaded Pipe - Class 300.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThis pipe type will contain the routing table that is specific to Threaded Pipe - Class 300.\n\n");
                }
                else if (cmd == "cmdPipeGrooved")
                {
                    this.Title = res.Str("Create Grooved Pipe and Fittings");
                    label1.Text = res.Str("This utility will create the Viking Grooved Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese Grooved fitting families replace the Revit generic fittings with the proper industry standard dimensions allowing greater pipe length accuracy. Options are included for standard and short radius grooved fittings. Both rigid and flexible couplings are included as options for scheduling purposes.\n\n");
                }
                else if (cmd == "cmdPipeThreaded")
                {
                    this.Title = res.Str("Create Threaded Pipe - Class 150");
                    label1.Text = res.Str("This utility will create the Viking Threaded Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic threaded fittings and include the pipe thread makeup for greater pipe length accuracy.\n\n");
                }
                else if (cmd == "cmdASC_GroovedFittings")
                {
                    this.Title = res.Str("Create grooved Pipe and Fittings");
                    label1.Text = res.Str("This utility will create the grooved Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic grooved fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
                }
                else if (cmd == "cmdASC_FlangeFittings")
                {
                    this.Title = res.Str("Create CI flanged Pipe and Fittings");
                    label1.Text = res.Str("This utility will create the CI flanged Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic flanged fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
                }
                else if (cmd == "cmdASC_ThreadedMIFittings")
                {
                    this.Title = res.Str("Create MI threaded Pipe and Fittings");
                    label1.Text = res.Str("This utility will create the MI threaded Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic threaded fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
                }
                else if (cmd == "cmdASC_ThreadedDIFittings")
                {
                    this.Title = res.Str("Create DI threaded Pipe and Fittings");
                    label1.Text = res.Str("This utility will create the DI threaded Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic threaded fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
                }
            });
        }

        /// <summary>
        /// Sets the window icon from res and wires the two buttons; Connect hooks this method to
        /// Loaded through connection id 1.
        /// </summary>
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
            // The dialog closes before createPipe runs, passing the same cmd that chose the texts,
            // so the created pipe matches what the label described.
            base.Close();
            RevitUT.createPipe(cmd);
        }

        /// <summary>
        /// _contentLoaded makes repeated calls a no-op. The XAML is loaded from a relative
        /// component URI, and that load calls back into Connect for each named element.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!_contentLoaded)
            {
                _contentLoaded = true;
                Uri resourceLocator = new Uri("/vDesign;component/utilitieslibrary/xcreatepipe/xcreatepipe.xaml", UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Connection ids follow the named elements and events in the XAML: 1 is the window's
            // Loaded event, and 2 to 4 are the label and the two buttons. Any other id only marks
            // the content as loaded.
            switch (connectionId)
            {
                case 1:
                    ((xCreatePipe)target).Loaded += new RoutedEventHandler(this.Window_Loaded);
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

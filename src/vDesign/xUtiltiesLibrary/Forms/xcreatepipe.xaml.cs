/*
 * Shows a confirmation window for one of seven pipe-and-fitting creation commands and, on Create,
 * hands the same command string to RevitUT.createPipe. The command decides both the window title
 * and the description text. These are set in the constructor and set again on each localization
 * event while the window is loaded. Subscription to that event is added on Loaded and removed on
 * Unloaded, so a closed window no longer receives language changes. The buttons are wired in
 * Window_Loaded rather than in the constructor.
 */
using Autodesk.Revit.DB;
using ControlLib;
using Microsoft.Win32;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary.Forms
{
    public partial class xCreatePipe : Window
    {
        /// <summary>
        /// Chooses the title and text shown, and is forwarded as-is to createPipe; it is empty only
        /// until the constructor assigns it.
        /// </summary>
        string cmd = "";

        public xCreatePipe(RevitInfo rt, string cmd)
        {
            InitializeComponent();
            this.cmd = cmd;
            RevitUT.init(this, rt);
            Loaded += OnTranslationsLoaded;
            Unloaded += OnTranslationsUnloaded;

            RefreshTranslations("");
        }

        private void OnTranslationsLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means a repeated Loaded never leaves two subscriptions that
            // would each refresh the labels.
            res.localizationEvent -= RefreshTranslations;
            res.localizationEvent += RefreshTranslations;
            RefreshTranslations("");
        }

        private void OnTranslationsUnloaded(object sender, RoutedEventArgs e)
        {
            res.localizationEvent -= RefreshTranslations;
        }

        private void RefreshTranslations(string language)
        {
            // Localization events can come from another thread, so the method marshals itself onto
            // the window's dispatcher and waits there before touching Title or label1.
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(() => RefreshTranslations(language));
                return;
            }

            // Each command has its own independent check; because the strings are distinct, one
            // call sets at most one title/text pair. For example, "cmdPipeThreaded" sets the title
            // "Create Threaded Pipe - Class 150". Any unlisted command leaves both Title and
            // label1 as they were.
            if (cmd == "cmdPipeCleanAgent")
            {
                Title = res.Str("Create Threaded Pipe - Class 300");
                label1.Text = res.Str("This utility will create the Threaded Pipe - Class 300.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThis pipe type will contain the routing table that is specific to Threaded Pipe - Class 300.\n\n");
            }

            if (cmd == "cmdPipeGrooved")
            {
                Title = res.Str("Create Grooved Pipe and Fittings");
                label1.Text = res.Str("This utility will create the Viking Grooved Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese Grooved fitting families replace the Revit generic fittings with the proper industry standard dimensions allowing greater pipe length accuracy. Options are included for standard and short radius grooved fittings. Both rigid and flexible couplings are included as options for scheduling purposes.\n\n");
            }

            if (cmd == "cmdPipeThreaded")
            {
                Title = res.Str("Create Threaded Pipe - Class 150");
                label1.Text = res.Str("This utility will create the Viking Threaded Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic threaded fittings and include the pipe thread makeup for greater pipe length accuracy.\n\n");
            }
            // The four commands starting with cmdASC_ follow the same pattern and differ only in
            // the fitting kind named in the title and text.
            if (cmd == "cmdASC_GroovedFittings")
            {
                Title = res.Str("Create grooved Pipe and Fittings");
                label1.Text = res.Str("This utility will create the grooved Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic grooved fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
            }
            if (cmd == "cmdASC_FlangeFittings")
            {
                Title = res.Str("Create CI flanged Pipe and Fittings");
                label1.Text = res.Str("This utility will create the CI flanged Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic flanged fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
            }
            if (cmd == "cmdASC_ThreadedMIFittings")
            {
                Title = res.Str("Create MI threaded Pipe and Fittings");
                label1.Text = res.Str("This utility will create the MI threaded Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic threaded fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
            }
            if (cmd == "cmdASC_ThreadedDIFittings")
            {
                Title = res.Str("Create DI threaded Pipe and Fittings");
                label1.Text = res.Str("This utility will create the DI threaded Pipe family.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\nThese threaded fitting families replace the Revit generic threaded fittings and include the pipe thread makeup for greater pipe length accuracy. Options are included for Class 150 and Class 300 fittings for scheduling purposes.\n\n");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The icon and both click handlers are set when the window loads, so they exist only
            // once the window has been shown.
            Icon = res.imageSourceIcon("viking1");

            btnCreate.Click += btnCreate_Click;
            btnCancel.Click += btnCancel_Click;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void btnCreate_Click(object sender, EventArgs e)
        {
            // Closing first removes the dialog before createPipe runs with the stored command.
            this.Close();
            RevitUT.createPipe(cmd);
        }
    }
}

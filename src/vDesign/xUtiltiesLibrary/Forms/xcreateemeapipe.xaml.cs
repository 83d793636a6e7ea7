/*
 * Shows a confirmation window describing one MV pipe type, picked by the command string, and on
 * Create asks RevitUT to build that pipe type. The description is set once in the constructor.
 * While the window is loaded it is set again on each localization event. The handler is attached
 * on Loaded and detached on Unloaded so a closed window stops listening.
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
    public partial class xCreateEMEAPipe : Window
    {
        /// <summary>
        /// Selects which description is shown and is passed unchanged to createPipeEMEA; a value
        /// matching none of the four checks leaves label1 untouched.
        /// </summary>
        string cmd = "";

        public xCreateEMEAPipe(RevitInfo rt, string cmd)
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
            // Removing before adding keeps exactly one subscription even if Loaded fires more than
            // once, so a language change refreshes the text only once.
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
            // The localization event may be raised off the UI thread; WPF controls may only be
            // touched from their dispatcher thread, so the call re-runs itself there synchronously
            // and the off-thread call returns.
            if (this.Dispatcher.CheckAccess() == false)
            {
                this.Dispatcher.Invoke(() => RefreshTranslations(language));
                return;
            }

            // These are separate ifs, but the four strings differ, so at most one branch sets the
            // text.
            if (cmd == "cmdMVPipe")
            {
                label1.Text = res.Str("This utility will create the MV Pipe.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
            }
            if (cmd == "cmdMVPipeG")
            {
                label1.Text = res.Str("This utility will create the MV Pipe - Galvanized.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
            }
            if (cmd == "cmdMVPipeUK")
            {
                label1.Text = res.Str("This utility will create the MV Pipe - UK.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
            }
            if (cmd == "cmdMVPipeGUK")
            {
                label1.Text = res.Str("This utility will create the MV Pipe - UK Galvanized.\n\nYou can find it at Project Browser->Families->Pipes->Pipe Types.\n\n");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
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
            // The dialog closes before the pipe type is built, so it is not left open during
            // creation.
            this.Close();
            RevitUT.createPipeEMEA(cmd);
        }
    }
}

/*
 * Shows the start-screen project panel: buttons to create or open a project, plus up to five
 * recent-project shortcuts. The recent list is read from the last-used store on load. It is read
 * again whenever the file manager raises its project-changed event. Each shortcut keeps its full
 * path in its tooltip, so one shared click handler can open whichever file was clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Wpf = System.Windows.Controls;
using System.Windows.Media;
using BelsaVia;
using ZenbeRel;
using configNameSpace;
using CleanAgentAssistant.helpers;
using ControlLib;
using System.IO;

namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for StartPage Project.xaml
    /// </summary>
    public partial class StartPage_Project : Wpf.Page
    {
        public StartPage_Project()
        {
            this.InitializeComponent();

            localize();
            eventsOn();
        }

        private void localize()
        {
            btnNewStart .ImageSource = res.imageSource("New_Icon");
            btnNewStart .Text        = res.Str("Create new project");

            btnOpenStart.ImageSource = res.imageSource("Open_Icon");
            btnOpenStart.Text        = res.Str("Open existing project");
        }

        private void setButton(ActionButton2 btn, string v)
        {
            // Only the file name becomes the button text, and the full path goes into the tooltip
            // for Btn_Click to read back. FileInfo throws on an empty or malformed path.
            FileInfo f = new FileInfo(v);

            btn.Text = f.Name;
            btn.ToolTip = v;
        }

        private void Btn_Click(object sender, EventArgs e)
        {
            // Depends on setButton having stored the path as a string tooltip; the cast fails for
            // any other tooltip type.
            string filePath = (string)((Wpf.Control)sender).ToolTip;

            fileManager.openProject(true, filePath);
        }

        private void eventsOn()
        {
            // The handler re-runs Page_Loaded, so the recent list refreshes after every project
            // change.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Passing nulls is fine because Page_Loaded never reads its arguments.
            Page_Loaded(null, null);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The store key is the application title followed by a LastUsed segment.
            List<string> recent = LastFilesUsed.get(configCAA.titleCAA + "\\LastUsed");

            List<ActionButton2> btns = new List<ActionButton2>() { btnR0, btnR1, btnR2, btnR3, btnR4 };

            foreach (ActionButton2 btn in btns)
            {
                btn.Visibility = Visibility.Collapsed;
            }

            // All five buttons are collapsed first so stale entries vanish, then the first
            // min(count, 5) are shown. For example, three recent files reveal btnR0 to btnR2 and
            // leave btnR3 and btnR4 hidden.
            for (int k = 0; k < Math.Min(recent.Count, 5); k++)
            {
                btns[k].Visibility = Visibility.Visible;
                setButton(btns[k], recent[k]);
            }
        }

        private void btnNewStart_Click(object sender, EventArgs e)
        {
            fileManager.newProject(false);
        }

        private void btnOpenStart_Click(object sender, EventArgs e)
        {
            fileManager.openProject(true);
        }
    }
}

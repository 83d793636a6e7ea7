/*
 * Start page offering to create a new project, open an existing one, or reopen one of up to five
 * recently used project files. The recent list is read each time the page loads, and again
 * whenever the file manager raises projectChangedEvent, whose handler calls Page_Loaded directly
 * with null arguments. A recent-file button shows only the file name and keeps the full path in
 * its ToolTip. Clicking that button opens the path read back from the ToolTip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BelsaVia.Network;
using BelsaVia;
using vListData;
using ControlLib;
using LorneBex;
using System.Windows.Media;
using ZenbeRel;

namespace vListProgramConfiguration.frames
{
    /// <summary>
    /// Interaction logic for StartPage_Project.xaml
    /// </summary>
    public partial class StartPage_Project : Page
    {
        public StartPage_Project()
        {
            InitializeComponent();
            this.localize();
            eventsOn();
        }
        void localize()
        {
            this.btnNewStart.ImageSource = ZenbeRel.res.imageSource("New_Icon");
            this.btnNewStart.Text = ZenbeRel.res.Str("Create new project");

            this.btnOpenStart.ImageSource = ZenbeRel.res.imageSource("Open_Icon");
            this.btnOpenStart.Text = ZenbeRel.res.Str("Open existing project");
        }
        private void setButton(ActionButton2 btn, string v)
        {
            // For example, a path ending in \Jobs\site.vlist shows as site.vlist, while the
            // ToolTip keeps the full path that Btn_Click needs.
            FileInfo fi = new FileInfo(v);
            btn.Text = fi.Name;
            btn.ToolTip = v;
        }
        private void Btn_Click(object sender, EventArgs e)
        {
            string fileName = (string) ((System.Windows.FrameworkElement) sender).ToolTip;
            vList.helpers.fileManager.openProject(true, fileName);

        }

        void eventsOn()
        {
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
                Page_Loaded(null, null);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            List<string> lastusedfiles = BelsaVia.LastFilesUsed.get(configNameSpace.config_vList.title + "\\LastUsed");
            List<ActionButton2> btns = new List<ActionButton2>() {btnR0, btnR1 , btnR2 , btnR3 , btnR4 };
            // All five buttons are hidden first so that entries left from a longer earlier list
            // disappear; with three recent files, btnR0 to btnR2 show and btnR3 and btnR4 stay
            // hidden.
            foreach (ActionButton2 btn in btns)
                btn.Visibility = Visibility.Hidden;

            for(int i=0; i< Math.Min(lastusedfiles.Count,5) ; i++)
            {
                btns[i].Visibility = Visibility.Visible;
                setButton(btns[i], lastusedfiles[i]);
            }
        }
   
        private void btnNewStart_Click(object sender, EventArgs e)
        {
            vList.helpers.fileManager.newProject();
        }

        private void btnOpenStart_Click(object sender, EventArgs e)
        {
            vList.helpers.fileManager.openProject(true, null);

        }

        private void btnTest_Click(object sender, EventArgs e)
        {
        }
    }
}

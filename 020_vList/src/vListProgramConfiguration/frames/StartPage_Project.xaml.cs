/*
 * Shows the project panel of the start page, with buttons to create or open a project and up to
 * five recently used project files. The recent list is read from LastFilesUsed under the program
 * title plus "\LastUsed". It is read again each time the file manager raises its project-changed
 * event, which the page subscribes to on Loaded and drops on Unloaded. Each recent button keeps
 * its full path in its ToolTip, and the click handler reads the path back from there to open that
 * project.
 */
using configNameSpace;
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelsaVia;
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
            localize();
            // The subscription is made on Loaded to pair with the removal on Unloaded, so a page
            // that has left the visual tree is no longer refreshed by the file manager.
            Loaded += (s, e) => eventsOn();
            Unloaded += (s, e) => vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }
        private void localize()
        {
            btnNewStart.ImageSource = res.imageSource("New_Icon");
            btnNewStart.Text = res.Str("Create new project");
            btnOpenStart.ImageSource = res.imageSource("Open_Icon");
            btnOpenStart.Text = res.Str("Open existing project");
        }
        private void setButton(ActionButton2 btn, string v)
        {
            // FileInfo only splits off the name for the button text, so a path ending in
            // \plant\job.xml shows as job.xml, while the full path goes into the ToolTip.
            System.IO.FileInfo fi = new System.IO.FileInfo(v);
            btn.Text = fi.Name;
            btn.ToolTip = v;
        }
        private void Btn_Click(object sender, EventArgs e)
        {
            // The cast expects the sender to be an ActionButton2 whose ToolTip was set by
            // setButton to a full path string.
            string path = (((ActionButton2)sender).ToolTip) as string;
            vList.helpers.fileManager.openProject(true, path);
        }
        private void eventsOn()
        {
            // Removing the handler before adding it keeps a single subscription when Loaded fires
            // more than once.
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Page_Loaded reads neither argument, so passing nulls is harmless.
            Page_Loaded(null, null);
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            var rus = LastFilesUsed.get(configNameSpace.config_vList.title + "\\LastUsed");
            var btns = new System.Collections.Generic.List<ControlLib.ActionButton2>()
            {
                btnR0,btnR1,btnR2,btnR3,btnR4
            };
            // All five buttons are hidden first so that a shorter list after a refresh leaves no
            // stale entries visible. Math.Min caps the loop at five, so with three entries btnR0
            // to btnR2 are shown and btnR3 and btnR4 stay collapsed.
            foreach (var btn in btns) btn.Visibility = Visibility.Collapsed;
            for (int i = 0; i < Math.Min(rus.Count, 5); i++)
            {
                btns[i].Visibility = System.Windows.Visibility.Visible;
                setButton(btns[i], rus[i]);
            }
            
        }

        private void btnNewStart_Click(object sender, EventArgs e)
        {
            vList.helpers.fileManager.newProject();
        }

        private void btnOpenStart_Click(object sender, EventArgs e)
        {
            // No path is passed here, unlike the recent-file buttons, which pass the path from
            // their ToolTip.
            vList.helpers.fileManager.openProject(true, null);
        }

        private void btnTest_Click(object sender, EventArgs e)
        {
        }
    }
}

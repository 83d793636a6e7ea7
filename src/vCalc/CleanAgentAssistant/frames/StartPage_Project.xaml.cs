/*
 * Start-page frame with new-project and open-project buttons, plus up to five recently used
 * project files. The constructor localizes the two main buttons and subscribes to
 * fileManager.projectChangedEvent. That handler reruns Page_Loaded, so the recent list is rebuilt
 * whenever the project changes. Each recent button keeps its full path in ToolTip, which Btn_Click
 * passes to fileManager.openProject.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;
using vCalcData;
using vCalc;
using ZenbeRel;
using vCalc.helpers;
using BelsaVia;
using configNameSpace;

namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage_Project : Page
    {
        public StartPage_Project()
        {
            this.InitializeComponent();
            localize();
            eventsOn();
        }
        private void localize()
        {
            btnNewStart.ImageSource = ZenbeRel.res.imageSource("New_Icon");
            btnNewStart.Text = ZenbeRel.res.Str("Create new project");
            btnOpenStart.ImageSource = ZenbeRel.res.imageSource("Open_Icon");
            btnOpenStart.Text = ZenbeRel.res.Str("Open existing project");
        }
        /// <summary>
        /// Shows only the file name on the button, while ToolTip keeps the full path that Btn_Click
        /// opens.
        /// </summary>
        private void setButton(ControlLib.ActionButton2 btn, string v)
        {
            FileInfo fInfo = new FileInfo(v);
            btn.Text = fInfo.Name;
            btn.ToolTip = v;
        }

        private void Btn_Click(object sender, EventArgs e)
        {
            fileManager.openProject(true, (string)((FrameworkElement)sender).ToolTip);
        }

        private void eventsOn() {
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            Page_Loaded(null, null);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            List<string> xs = LastFilesUsed.get(configHA.title + "\\LastUsed");

            List<ControlLib.ActionButton2> btns = new List<ControlLib.ActionButton2>() { btnR0, btnR1, btnR2, btnR3, btnR4 };
            // All five buttons are hidden first so that stale entries vanish; with 3 files, for
            // example, only btnR0 to btnR2 become visible.
            foreach (ControlLib.ActionButton2 btn in btns) btn.Visibility = Visibility.Collapsed;

            for (int rr = 0; rr<Math.Min(xs.Count, 5); rr++) {
                btns[rr].Visibility = Visibility.Visible;
                setButton(btns[rr], xs[rr]);
            }
        }
        
        private void btnNewStart_Click(object sender, EventArgs e)
        {
            int nf = fileManager.newProject("");
        }

        private void btnOpenStart_Click(object sender, EventArgs e)
        {
            // A null path leaves the choice of file to openProject.
            fileManager.openProject(true, null);
        }
    }
}

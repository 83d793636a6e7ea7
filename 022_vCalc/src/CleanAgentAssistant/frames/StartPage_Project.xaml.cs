/*
 * Start page panel that offers new-project and open-project buttons and up to five shortcut
 * buttons for recently used project files. The constructor loads localized icons and captions,
 * then subscribes to the file manager's project-changed event. The recent list is rebuilt when the
 * page loads and again after each project change, so it reflects files opened or created during
 * the session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ControlLib;
using VikingControls;
using System.Windows;
using System.Windows.Controls;
using vCalc;
using vCalc.helpers;


namespace CleanAgentAssistant.frames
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
        /// Shows only the file name on the button but keeps the full path in the ToolTip, which
        /// Btn_Click later reads back as the file to open.
        /// </summary>
        private void setButton(ActionButton2 btn, string v)
        {
            FileInfo f = new FileInfo(v);

            btn.Text = f.Name;
            btn.ToolTip = v;
        }

        private void Btn_Click(object sender, EventArgs e)
        {
            // The full path comes from the ToolTip that setButton stored, so clearing or
            // reformatting the tooltip would break opening recent files.
            string prjName = (string)((FrameworkElement)sender).ToolTip;
            fileManager.openProject(true, prjName);
        }

        private void eventsOn()
        {
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }


        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Passes nulls because Page_Loaded ignores its arguments and only rebuilds the
            // recent-file buttons.
            Page_Loaded(null, null);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The recent list is stored under a key built from the configured title plus
            // "LastUsed", so each title keeps its own history.
            List<string> recentFiles = BelsaVia.LastFilesUsed.get(configNameSpace.configHA.title + "\\" + "LastUsed");

            List<ActionButton2> actionButtons = new List<ActionButton2>() { btnR0, btnR1, btnR2, btnR3, btnR4 };

            // All five buttons are hidden first, so slots left over from a longer earlier list do
            // not stay visible.
            foreach (ActionButton2 btn in actionButtons)
                btn.Visibility = Visibility.Hidden;

            // Caps at five slots; for example, with 3 recent files buttons 0 to 2 show and 3 and 4
            // stay hidden.
            for (int ii = 0; ii < Math.Min(recentFiles.Count, 5); ii++)
            {
                actionButtons[ii].Visibility = Visibility.Visible;
                setButton(actionButtons[ii], recentFiles[ii]);
            }

        }

        private void btnNewStart_Click(object sender, EventArgs e)
        {
            fileManager.newProject("");
        }

        private void btnOpenStart_Click(object sender, EventArgs e)
        {
            // A null name asks the file manager to open without a preset file, unlike Btn_Click,
            // which passes a known path.
            fileManager.openProject(true, null);
        }

    }
}

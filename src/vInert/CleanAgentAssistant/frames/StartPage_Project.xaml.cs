/*
 * Home-page panel for starting work on a project. Its two fixed buttons start a new project or
 * open one through the shared file manager. Up to five recent-file buttons are filled on each load
 * from the last-used list. The page subscribes to the file manager's project-changed event and
 * rebuilds that list whenever it fires, so the recent entries follow each open or create.
 */
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;



namespace CleanAgentAssistant.frames
{
	public partial class StartPage_Project : Page
	{

		

		#region Constructors
			public StartPage_Project() {
				InitializeComponent();
				localize();
				eventsOn();
		}

        #endregion

        #region Methods

        void localize()
        {
            btnNewStart.ImageSource = res.imageSource("New_Icon");
            btnNewStart.Text= res.Str("Create new project");
            btnOpenStart.ImageSource = res.imageSource("Open_Icon");
            btnOpenStart.Text = res.Str("Open existing project");
        }


        /// <summary>
        /// The button shows only the file name, and the full path goes into the ToolTip, where
        /// Btn_Click reads it back; for "C:\p\a.caa" the text is "a.caa".
        /// </summary>
        void setButton(ControlLib.ActionButton2 btn, string v)
        {
            var f = new FileInfo(v);
            btn.Text = f.Name;
            btn.ToolTip = v;
        }

        /// <summary>
        /// Depends on setButton having stored the full path as the sender's ToolTip, which is then
        /// passed on to be opened.
        /// </summary>
        private void Btn_Click(object sender, EventArgs e)
        {
            var b = sender as FrameworkElement;
            var path = (string)b.ToolTip;
            helpers.fileManager.openProject(true, path);
        }

        void eventsOn()
        {
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        /// <summary>
        /// Both arguments are null because Page_Loaded does not read them; the call just refreshes
        /// the recent-file buttons.
        /// </summary>
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            Page_Loaded(null, null);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The last-used list is looked up under a key made of the configured title followed by
            // "\LastUsed".
            var u=LastFilesUsed.get(configNameSpace.configCAA.titleCAA + "\\LastUsed");

            // All five buttons are collapsed first, so entries from a longer earlier list
            // disappear when the list shrinks. Only min(count, 5) are shown: with three files,
            // btnR0 to btnR2 become visible and btnR3 and btnR4 stay collapsed.
            List<ControlLib.ActionButton2> bs = new List<ControlLib.ActionButton2> { btnR0, btnR1, btnR2, btnR3, btnR4 };
            foreach (var b in bs) { b.Visibility = Visibility.Collapsed; }
            for (int i = 0; i < Math.Min(u.Count,5); i++)
            {
                bs[i].Visibility = Visibility.Visible;
                setButton(bs[i], u[i]);
            }

        }
		#endregion

        private void btnNewStart_Click(object sender, EventArgs e)
        {
            helpers.fileManager.newProject();
        }

        private void btnOpenStart_Click(object sender, EventArgs e)
        {
            helpers.fileManager.openProject(true);
        }
    }
}

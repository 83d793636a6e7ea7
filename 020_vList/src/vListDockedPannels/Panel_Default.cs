/*
 * Drives a docked page's project toolbar. The new, open, save-as, close and export buttons pass
 * their mouse-up events to fileManager. The page listens for fileManager's project-changed event
 * and responds by showing or hiding buttons and loading the project tab. On load it sets
 * visibility first, then fills tooltips and icons, then attaches its handlers. Tooltips and icons
 * are filled again whenever res raises its localization event. Save-as, export and close are
 * visible only while fileManager reports that a project is opened.
 */
using ControlLib;
using LANVOZO;
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vList.helpers;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace vListDockedPannels
{
    public partial class Panel_Default : Page
    {
        public Panel_Default(){
            InitializeComponent();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e){
            
            // Visibility comes first, so a project that is already open at load time has its tab
            // loaded before any handler is attached.
            setVisibility();

            localize();
            bind();
            eventsOn();
        }

        private void bind()
        {
        }

        // ----------
        // sub-events
        private void eventsOn(){
            // Detaching first keeps a repeated Loaded from attaching each handler twice; removing
            // a handler that is not attached does nothing.
            eventsOff();

            btnOpen.MouseUp += BtnOpen_Click;
            btnSaveAs.MouseUp += BtnSaveAs_Click;
            btnNew.MouseUp += BtnNew_Click;
            btnClose.MouseUp += BtnClose_MouseUp;

            btnExport.MouseUp += BtnExport_MouseUp;

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void eventsOff(){
            btnOpen.MouseUp -= BtnOpen_Click;
            btnSaveAs.MouseUp -= BtnSaveAs_Click;
            btnNew.MouseUp -= BtnNew_Click;
            btnClose.MouseUp -= BtnClose_MouseUp; 

            btnExport.MouseUp -= BtnExport_MouseUp; 

            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Closing must clear the tab here, because setVisibility only assigns Source while a
            // project is opened and never clears it.
            if (action == "close")
            {
                tab01.Source = null;
            }

            setVisibility();
            bind();
        }

        // ----------
        // --- navigation bar ---
        private void setVisibility()
        {
            // The chained assignment gives all three buttons one value: collapsed while no project
            // is opened, visible otherwise.
            btnSaveAs.Visibility = 
                btnExport.Visibility = 
                btnClose.Visibility = 
                fileManager.isNotOpened ? Visibility.Collapsed : Visibility.Visible;
            
            if (!fileManager.isNotOpened){
                // Source is assigned again each time this runs with a project opened, so every
                // project-changed event other than a close reloads the tab.
                tab01.Source = new Uri("../../tabs/tab01 Project.xaml", UriKind.Relative);
            }
        }
        // ----------

        private void BtnSaveAs_Click(object sender, EventArgs e){
            // ask for name
            fileManager.saveAsProject(false, "");
        }

        private void BtnOpen_Click(object sender, EventArgs e){
            // ask for folder / file
            fileManager.openProject(true, null);
        }

        private void BtnNew_Click(object sender, EventArgs e){
            fileManager.newProject();
        }

        private void BtnClose_MouseUp(object sender, MouseButtonEventArgs e){
            fileManager.closeProject();
        }

        /// <summary>
        /// The only input is fileManager's project file name. Any exception from the export is
        /// caught and reported through log.fatal with its message, instead of escaping the mouse-up
        /// event.
        /// </summary>
        private static void BtnExport_MouseUp(object sender, MouseButtonEventArgs e){
            try{

                LANVOZO.ImportExport.export(fileManager.prjFileName, "");

            } catch (Exception error){
                log.fatal(log.eApp.Extensibility, "Export error :" + error.Message, true);
            }
        }

        /// <summary>
        /// The string parameter lets localize serve as the localizationEvent handler; the body
        /// ignores it, and its default allows a plain call on load.
        /// </summary>
        private void localize(string name = ""){

            // Each button gets a translated tooltip from res.Str, a normal image, and a hover
            // image whose key adds an _H suffix.
            btnNew.ToolTip = res.Str("Start a new project.");
            btnNew.ImageSource = res.imageSource("New_Icon");
            btnNew.ImageSourceHover = res.imageSource("New_Icon_H");

            btnOpen.ToolTip = res.Str("Open an existing project.");            
            btnOpen.ImageSource = res.imageSource("Open_Icon");
            btnOpen.ImageSourceHover = res.imageSource("Open_Icon_H");

            btnSaveAs.ToolTip = res.Str("Save project to a different name.");
            btnSaveAs.ImageSource = res.imageSource("SaveAs_Icon");
            btnSaveAs.ImageSourceHover = res.imageSource("SaveAs_Icon_H");

            btnClose.ToolTip = res.Str("Close project.");
            btnClose.ImageSource = res.imageSource("Close_Icon");
            btnClose.ImageSourceHover = res.imageSource("Close_Icon_H");

            btnExport.ToolTip = res.Str("Export lanvozo project.");
            btnExport.ImageSource = res.imageSource("Export_Icon");
            btnExport.ImageSourceHover = res.imageSource("Export_Icon_H");
        }
    }
}

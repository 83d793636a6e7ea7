/*
 * Hosts a hanger page whose two frames show a selection view and an options view while a project
 * is open. Handlers are attached on load and removed on unload. Loading also replays a load
 * project change so the frames are filled at once. Each resize recomputes a shared image width on
 * vListData.table.hangers and raises its event.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using vList.helpers;
using vListData.table;
using ZenbeRel;

namespace vListDockedPannels{
    public partial class Panel_Hanger : Page
    {
        public Panel_Hanger(){
            InitializeComponent();

            localize();
            bind();
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e){
            eventsOn();

            // Any action other than close loads both frames, so passing load fills them
            // immediately.
            FileManager_projectChangedEvent("load", false);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e){
            eventsOff();


        }

        private void bind(){
        }

        // ----------

        // SUB-EVENTS
        private void eventsOn(){
            eventsOff();

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            SizeChanged += Panel_Hanger_SizeChanged;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            SizeChanged -= Panel_Hanger_SizeChanged;
        }

        // ----------

        private void Panel_Hanger_SizeChanged(object sender, SizeChangedEventArgs e){
            // While the handlers are detached, a SizeChanged raised during the update is not
            // handled here. Any exception is swallowed, and the handlers are attached again
            // afterwards.
            eventsOff();

            try {
                determineImageSize();
                vListData.table.hangers.raiseEvent();

            } catch { }

            eventsOn();
        }

        private void determineImageSize(){

            // A 30-unit margin is taken off and the rest halved: an ActualWidth of 430 gives an
            // image width of 200.
            double dHalfWidth = (ActualWidth - 30) / 2;
            vListData.table.hangers.ImageWidth = dHalfWidth;
        }
        // ----------

        private void FileManager_projectChangedEvent(string action, bool bInitial){

            if (action == "close")
            {
                // Only the selection frame is cleared on close; the options frame keeps its page.
                frameSource.Source = null;

            } else {

                frameSource.Source = new Uri("../../tabs/frames/frame hangerSelect.xaml?Revit", UriKind.Relative);
                optionSource.Source = new Uri("../../frames/frame hangerOptions.xaml", UriKind.Relative);

                // Both arguments are null, since the handler never reads them; the call sizes the
                // images for the newly loaded frames.
                Panel_Hanger_SizeChanged(null, null);
            }

            bind();
        }
        // ----------

        private void localize(string name = ""){ }

        private void ProjectInformation_configChangedEvent(string configName){ }
    }
}

/*
 * Drives the ISP drop tab, following the same pattern as the weld tab but with two keypad buttons
 * and the ispDropLines table. The constructor preloads the frames once. eventsOn and eventsOff
 * attach and detach shared events and button handlers as a pair. Project changes, line changes,
 * page loads and the add-line click all refresh the toolbar through showHideKeypad, which depends
 * on whether ispDropLines is empty. Buttons and function keys reach
 * Managers.KeyPadManager.processKey with the same key names. Grid_PreviewKeyDown maps Enter to
 * Tab.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab11_ISPDrop.xaml
    /// </summary>
    public partial class Tab11_ISPDrop : Page
    {
        // create the pages in the constructor so that they 
        // do not get reloaded every time we switch tab
        public Tab11_ISPDrop()
        {
            // The XAML must be initialized before eventsOn, which subscribes to the button fields
            // it creates.
            InitializeComponent();
            eventsOn();
           
            // preload frames
            frameISPDropLines.Source = new Uri("./frames/frame ISPDropLines.xaml", UriKind.Relative);
            frameISPDropPieces.Source = new Uri("./frames/frame ISPDropPieces.xaml", UriKind.Relative);
            // The "?tabISPDrop" suffix tells the shared undo page which tab is loading it, as
            // "?tabWeld" does for the weld tab.
            frameUndo.Source = new Uri("./frames/frame undo.xaml?tabISPDrop", UriKind.Relative);
            frameKeypad.Source = new Uri("./frames/frame keypad.xaml", UriKind.Relative);
            frameISPDropDefaults.Source = new Uri("./frames/frame ISPDropDefaults.xaml", UriKind.Relative);
        }
        //========================================================================================== projectChangedEvent
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Any action other than "close" refreshes the tab for the current project, finishing
            // with the visibility check.
            if (action == "close") return;
            localize();
            bindControls();
            reloadDataGrid();
            showHideKeypad();
        }
        //========================================================================================== eventsOn
        private void eventsOn()
        {
            // Removing first keeps a single subscription per handler across the constructor call
            // and every Page_Loaded.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            // The handler ignores which table changed, so a change to any line table re-checks
            // ispDropLines.
            vListData.Lines.LineChanged += LinesWeld_LineChanged;

            // button events
            btnAddPipe.MouseUp += BtnAddPipe_Click;
            // F1 and F2 are wired here, and eventsOff removes both.
            btnAddPiece.MouseUp += BtnAddPiece_Click;
        }
        //========================================================================================== eventsOff
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            vListData.Lines.LineChanged -= LinesWeld_LineChanged;

            // button events
            btnAddPipe.MouseUp -= BtnAddPipe_Click;
            btnAddPiece.MouseUp -= BtnAddPiece_Click;
        }
        //====================================================================================== LinesWeld_LineChanged
        private void LinesWeld_LineChanged(string action, string tableName, string gid)
        {
            // Only visibility is refreshed on a line change. The action and gid are not used.
            showHideKeypad();
        }
        //===================================================================================== showHideKeypad
        private void showHideKeypad()
        {

            // btnAddPipe is outside this chain and stays visible even when the table is empty, so
            // a first line can always be added. The piece button, undo frame and keypad appear
            // only once ispDropLines has a row.
            btnAddPiece.Visibility = 
                frameUndo.Visibility =
                frameKeypad.Visibility = vListData.table.ispDropLines.isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }
        //====================================================================================== BtnAddPipe_Click
        private void BtnAddPipe_Click(object sender, EventArgs e)
        {
            // Visibility is re-checked straight after F1, so adding the first line reveals the
            // keypad even before any LineChanged notification.
            Managers.KeyPadManager.processKey("F1");
            showHideKeypad();
        }
        //====================================================================================== BtnAddPiece_Click
        private void BtnAddPiece_Click(object sender, EventArgs e)
        {
            // "F2" is the same name Grid_PreviewKeyDown passes when the F2 key is pressed.
            Managers.KeyPadManager.processKey("F2");
        }
        //============================================================ config_vList_configurationChangedEvent
        private void config_vList_configurationChangedEvent(string config)
        {
            // A configuration change only redoes the texts and images.
            localize();
        }
        //====================================================================================== Page_Loaded
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Each reload after Page_Unloaded re-attaches events, then refreshes texts and
            // visibility.
            eventsOn();
            localize();
            bindControls();
            showHideKeypad();
        }
        //====================================================================================== Page_Unloaded
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Handlers are detached while the page is off screen and re-added by Page_Loaded.
            eventsOff();
        }
        //================================================================================= localize
        public void localize(string name = "")
        {
            // Focus T 
            txtT.Focus();

            // Add a new line
            btnAddPipe.ToolTip = ZenbeRel.res.Str("F1 Add a new line");
            // The English phrase is the lookup key given to ZenbeRel.res.Str. The images use the
            // Thread_ resource names rather than the weld tab's Weld_ ones.
            btnAddPipe.ImageSource = ZenbeRel.res.imageSource("Thread_AddLine");
            btnAddPipe.ImageSourceHover= ZenbeRel.res.imageSource("Thread_AddLine_Hover");

            // Add a new piece 
            btnAddPiece.ToolTip = ZenbeRel.res.Str("F2 Add a new piece to the current line");
            btnAddPiece.ImageSource = ZenbeRel.res.imageSource("Thread_AddPiece");
            btnAddPiece.ImageSourceHover = ZenbeRel.res.imageSource("Thread_AddPiece_Hover");

        }
        //================================================================================= bindControls
        private void bindControls()
        {
        }
        //================================================================================ reloadDataGrid
        private void reloadDataGrid()
        {
        }
        //============================================================= Keyboard.KeyDown
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // if Enter key is pressed then treat it as tab key
            if (e.Key == Key.Return)
            {
                // because we are trapping the keyboard Enter key. Oherwise we would not be able to use it in the combobox
                if (e.KeyboardDevice.FocusedElement.GetType().Name == "ComboBoxItem") return;

                // Marking Enter handled keeps the original key from reaching the focused control.
                e.Handled = true;

                // A synthetic Tab KeyDown through InputManager advances focus as a real Tab would.
                KeyEventArgs eArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(eArgs);


                // Returning here keeps Enter away from KeyPadManager.
                return;
            }
            // if an F key is pressed than process it.
            bool removeFocus = false;
            // Handled follows processKey's result. Keys it does not consume keep routing as usual.
            e.Handled = Managers.KeyPadManager.processKey(e.Key.ToString(), "K", ref removeFocus);
            // Focus is only cleared when processKey both consumed the key and set removeFocus.
            if (e.Handled && removeFocus)
            {
                e.Handled = true;

                // Escape goes first and Tab second, so the focused control is left before focus
                // moves to the next one.
                KeyEventArgs eArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Escape) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(eArgs);

                eArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(eArgs);
            }
        }

    }

}

/*
 * Drives the weld tab: the constructor points its sub-frames at their XAML pages once, and the
 * page then keeps the toolbar in step with the weldLines table. eventsOn and eventsOff attach and
 * detach shared application events and button clicks as a pair. Project changes, line changes and
 * page loads all end in showHideKeypad. That method shows either the full keypad toolbar or a lone
 * add-line button, depending on whether any weld line exists. Clicks and function keys both reach
 * Managers.KeyPadManager.processKey through the same "F1"–"F3" strings. Grid_PreviewKeyDown turns
 * Enter into Tab so the user can step through fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab02_Weld.xaml
    /// </summary>
    public partial class Tab02_Weld : Page
    {
        // create the pages in the constructor so that they 
        // do not get reloaded every time we switch tab
        public Tab02_Weld()
        {
            // InitializeComponent has to run before eventsOn, because eventsOn subscribes to
            // button fields that only exist once the XAML has been loaded.
            InitializeComponent();
            eventsOn();
           
            // preload frames
            frameWeldLines.Source = new Uri("./frames/frame weldLines.xaml", UriKind.Relative);
            frameWeldPieces.Source = new Uri("./frames/frame weldPieces.xaml", UriKind.Relative);
            // The undo frame gets a query suffix that tells this tab apart from the ISP drop tab,
            // which loads the same page with "?tabISPDrop".
            frameUndo.Source = new Uri("./frames/frame undo.xaml?tabWeld", UriKind.Relative);
            frameKeypad.Source = new Uri("./frames/frame keypad.xaml", UriKind.Relative);
            framePipeImage.Source = new Uri("./frames/frame pipeImage.xaml", UriKind.Relative);
            frameWeldDefaults.Source = new Uri("./frames/frame weldDefaults.xaml", UriKind.Relative);
        }
        //========================================================================================== projectChangedEvent
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // On "close" the controls are left untouched. Every other action refreshes the tab
            // against the project that is now current.
            if (action == "close") return;
            // showHideKeypad runs last, so visibility reflects the weldLines contents of the
            // project just opened.
            localize();
            bindControls();
            reloadDataGrid();
            showHideKeypad();
        }
        //========================================================================================== eventsOn
        private void eventsOn()
        {
            // Detaching first makes eventsOn repeatable: the constructor and every Page_Loaded
            // both call it, and each handler still ends up subscribed exactly once.
            eventsOff();
            // The event supplies a string, which localize takes as its unused name parameter.
            ZenbeRel.res.localizationEvent += localize;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            vListData.Lines.LineChanged += LinesWeld_LineChanged;

            // The toolbar add-line button and the empty-state add-line button share one handler,
            // so both send "F1".
            btnAddPipe.MouseUp += BtnAddPipe_MouseUp;
            btnAddPipeEmpty.MouseUp += BtnAddPipe_MouseUp;

            // button events
            btnAddPiece.MouseUp += BtnAddPiece_MouseUp;
            btnAddOutlet.MouseUp += BtnAddOutlet_MouseUp;

        }
        //========================================================================================== eventsOff
        private void eventsOff()
        {
            // Removing a delegate that was never added has no effect, so the first call from
            // eventsOn needs no guard.
            ZenbeRel.res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            vListData.Lines.LineChanged -= LinesWeld_LineChanged;

            btnAddPipe.MouseUp -= BtnAddPipe_MouseUp;
            btnAddPipeEmpty.MouseUp -= BtnAddPipe_MouseUp;

            btnAddPiece.MouseUp -= BtnAddPiece_MouseUp;
            btnAddOutlet.MouseUp -= BtnAddOutlet_MouseUp;
        }
        //====================================================================================== LinesWeld_LineChanged
        private void LinesWeld_LineChanged(string action, string tableName, string gid)
        {
            // The action, table name and gid are ignored. Any line change re-evaluates visibility,
            // so adding the first line or deleting the last one switches the toolbar.
            showHideKeypad();
        }
        //===================================================================================== showHideKeypad
        private void showHideKeypad()
        {
            // The chained assignment gives all five controls one value: Collapsed while weldLines
            // is empty, otherwise Visible.
            btnAddOutlet.Visibility = 
                btnAddPiece.Visibility = 
                btnAddPipe.Visibility = 
                frameUndo.Visibility =
                frameKeypad.Visibility = vListData.table.weldLines.isEmpty ? Visibility.Collapsed : Visibility.Visible;
            // This is always the opposite of the line above, so exactly one way to add a line is
            // on screen. With no weld lines only btnAddPipeEmpty shows; after the first line is
            // added it hides and the full toolbar appears.
            btnAddPipeEmpty.Visibility = !vListData.table.weldLines.isEmpty ? Visibility.Collapsed : Visibility.Visible;


        }
        //====================================================================================== BtnAddPipe_MouseUp
        private void BtnAddPipe_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // "F1" matches what Key.F1.ToString() produces in Grid_PreviewKeyDown, so clicking the
            // button and pressing the key reach processKey with the same key name.
            Managers.KeyPadManager.processKey("F1");
        }
        //====================================================================================== BtnAddPiece_MouseUp
        private void BtnAddPiece_MouseUp(object sender, EventArgs e)
        {
            // The EventArgs parameter still binds to MouseUp because delegate parameter types are
            // contravariant.
            Managers.KeyPadManager.processKey("F2");
        }
        //====================================================================================== BtnAddOutlet_MouseUp
        private void BtnAddOutlet_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Managers.KeyPadManager.processKey("F3");
        }
        //============================================================ config_vList_configurationChangedEvent
        private void config_vList_configurationChangedEvent(string config)
        {
            // A configuration change only re-localizes; visibility is left as it is.
            localize();
        }
        //====================================================================================== Page_Loaded
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Page_Unloaded detached everything, so each return to the tab must re-attach before
            // refreshing. The frames set in the constructor are not reloaded.
            eventsOn();
            localize();
            bindControls();
            showHideKeypad();
        }
        //====================================================================================== Page_Unloaded
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching on unload stops the static events from updating this page while it is off
            // screen.
            eventsOff();
        }
        //================================================================================= localize
        public void localize(string name = "")
        {
            // Add a new line
            btnAddPipeEmpty.ToolTip = ZenbeRel.res.Str("F1 Add a new line");
            // The English phrase itself is the key passed to ZenbeRel.res.Str, so changing the
            // text here changes the lookup.
            btnAddPipeEmpty.ImageSource = ZenbeRel.res.imageSource("Weld_AddLine");
            btnAddPipeEmpty.ImageSourceHover = ZenbeRel.res.imageSource("Weld_AddLine_Hover");

            // Add a new line
            btnAddPipe.ToolTip = ZenbeRel.res.Str("F1 Add a new line");
            // This button receives the same tooltip and images as btnAddPipeEmpty, because the two
            // only alternate visibility.
            btnAddPipe.ImageSource = ZenbeRel.res.imageSource("Weld_AddLine");
            btnAddPipe.ImageSourceHover = ZenbeRel.res.imageSource("Weld_AddLine_Hover");

            // Add a new piece to the current line
            btnAddPiece.ToolTip = ZenbeRel.res.Str("F2 Add a new piece to the current line");
            btnAddPiece.ImageSource = ZenbeRel.res.imageSource("Weld_AddPiece");
            btnAddPiece.ImageSourceHover = ZenbeRel.res.imageSource("Weld_AddPiece_Hover");
      
            // Add a new outlet to the current piece
            btnAddOutlet.ToolTip = ZenbeRel.res.Str("F3 Add a new outlet or fitting to the current piece");
            btnAddOutlet.ImageSource = ZenbeRel.res.imageSource("Weld_AddOutlet");
            btnAddOutlet.ImageSourceHover = ZenbeRel.res.imageSource("Weld_AddOutlet_Hover");
            
            // Focus T 
            txtT.Focus();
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

                // Marking the Enter handled stops it from reaching the focused control, so only
                // the synthetic Tab takes effect.
                e.Handled = true;

                // Sending a Tab KeyDown through InputManager moves focus the way a real Tab press
                // would.
                KeyEventArgs eArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(eArgs);


                // The return keeps Enter from also being offered to KeyPadManager below.
                return;
            }
            // if an F key is pressed than process it.
            bool removeFocus = false;
            // processKey reports whether it consumed the key, which decides Handled. For example,
            // pressing F2 sends "F2", the same string btnAddPiece sends. Any key it does not
            // consume stays unhandled and continues normally.
            e.Handled = Managers.KeyPadManager.processKey(e.Key.ToString(), "K", ref removeFocus);
            // removeFocus is only acted on when the key was also consumed.
            if (e.Handled && removeFocus)
            {
                e.Handled = true;

                // Escape is sent before Tab, so the control gets a chance to leave its current
                // edit before focus moves on.
                KeyEventArgs eArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Escape) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(eArgs);

                eArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(eArgs);
            }
        }
    }

}

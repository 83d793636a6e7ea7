/*
 * Hosts the ISP drop tab. The page loads its lines, pieces, undo, keypad and defaults frames and
 * keeps the add buttons' tooltips and images in the current language. It shows the undo frame, the
 * keypad and the piece button only when table.ispDropLines is not empty. The line button stays
 * visible in both states, so there is no separate empty-state button. Button clicks and most keys
 * in the grid go to KeyPadManager.processKey, Enter is turned into a Tab, and eventsOn and
 * eventsOff attach and detach every handler in matching pairs.
 */
using System;
using System.Windows;
using ZenbeRel;
using vListData;
using System.Windows.Controls;
using System.Windows.Input;
using configNameSpace;
using vList.helpers;
using vList.Managers;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab11_ISPDrop.xaml
    /// </summary>
    public partial class Tab11_ISPDrop : Page
    {
        public Tab11_ISPDrop()
        {
            InitializeComponent();
            // Attaching here as well as on load does no harm, because eventsOn detaches each
            // handler before reattaching it.
            eventsOn();
            frameISPDropLines.Source = new Uri("./frames/frame ISPDropLines.xaml", UriKind.Relative);
            frameISPDropPieces.Source = new Uri("./frames/frame ISPDropPieces.xaml", UriKind.Relative);
            // This is the same undo page the weld tab uses, told apart only by the query suffix.
            frameUndo.Source = new Uri("./frames/frame undo.xaml?tabISPDrop", UriKind.Relative);
            frameKeypad.Source = new Uri("./frames/frame keypad.xaml", UriKind.Relative);
            frameISPDropDefaults.Source = new Uri("./frames/frame ISPDropDefaults.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Any action other than "close" refreshes the labels, the bindings, the grid and the
        /// keypad state.
        /// </summary>
        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;

            localize();
            bindControls();
            reloadDataGrid();
            showHideKeypad();
        }
        private void eventsOn()
        {
            // Removing first keeps each handler attached at most once, since removing an
            // unattached delegate does nothing.
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;

            // Any line change re-evaluates which controls are visible; the handler's arguments are
            // ignored.
            Lines.LineChanged += LinesWeld_LineChanged;
            btnAddPipe.MouseUp += btnAddPipe_Click;
            btnAddPiece.MouseUp += btnAddPiece_Click;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;

            Lines.LineChanged -= LinesWeld_LineChanged;
            btnAddPipe.MouseUp -= btnAddPipe_Click;
            btnAddPiece.MouseUp -= btnAddPiece_Click;
        }
        private void LinesWeld_LineChanged(string action, string tableName, string gid) => showHideKeypad();
        /// <summary>
        /// Example: with no ISP drop lines the undo frame, the keypad and the piece button are
        /// Collapsed, leaving only btnAddPipe; after a line is added all three become Visible.
        /// </summary>
        private void showHideKeypad() => frameUndo.Visibility =
                frameKeypad.Visibility =
                btnAddPiece.Visibility = table.ispDropLines.isEmpty ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Visibility is recomputed right after F1 is processed, in addition to the LineChanged
        /// handler.
        /// </summary>
        private void btnAddPipe_Click(object sender, EventArgs e)
        {
            KeyPadManager.processKey("F1");
            showHideKeypad();
        }
        private void btnAddPiece_Click(object sender, EventArgs e) => KeyPadManager.processKey("F2");
        private void config_vList_configurationChangedEvent(string config) => localize();
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            localize();
            bindControls();
            showHideKeypad();
        }

        /// <summary>
        /// Detaching on unload stops a page that is not displayed from reacting to project,
        /// configuration, localization and line events.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e) => eventsOff();
        /// <summary>
        /// Focuses txtT before relabelling; the unused name parameter lets the method be attached
        /// directly to localizationEvent.
        /// </summary>
        public void localize(string name = "")
        {
            txtT.Focus();

            btnAddPipe.ToolTip = res.Str("F1 Add a new line");
            btnAddPipe.ImageSource = res.imageSource("Thread_AddLine");
            btnAddPipe.ImageSourceHover = res.imageSource("Thread_AddLine_Hover");

            btnAddPiece.ToolTip = res.Str("F2 Add a new piece to the current line");
            btnAddPiece.ImageSource = res.imageSource("Thread_AddPiece");
            btnAddPiece.ImageSourceHover = res.imageSource("Thread_AddPiece_Hover");
        }

        private void bindControls()
        {

        }
        private void reloadDataGrid() { }

        /// <summary>
        /// Enter moves focus as Tab does, except on a combo box item. Other keys go to
        /// KeyPadManager.processKey. If it handles the key and sets newLineInE, Escape and then Tab
        /// are injected through InputManager in that order, the same sequence the weld tab uses.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Keyboard.FocusedElement.GetType().Name == "ComboBoxItem") return;
                e.Handled = true;
                KeyEventArgs key = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(key);
            }
            else
            {
                bool newLineInE = false;
                e.Handled = KeyPadManager.processKey(e.Key.ToString(), "K", ref newLineInE);
                if (e.Handled && newLineInE)
                {
                    e.Handled = true;
                    KeyEventArgs key = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Escape)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };
                    InputManager.Current.ProcessInput(key);
                    key = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };
                    InputManager.Current.ProcessInput(key);
                }
            }
        }
    }
}

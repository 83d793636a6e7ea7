/*
 * Hosts the weld tab. The page loads six child frames (lines, pieces, undo, keypad, pipe image and
 * defaults) and keeps the tooltips and images of its add buttons in the current language. It shows
 * or hides the keypad, the undo frame and the add buttons depending on whether table.weldLines is
 * empty. Clicks on the add buttons and most keys pressed inside the grid go to
 * KeyPadManager.processKey, while Enter is turned into a Tab. Handlers are attached by eventsOn
 * and removed by eventsOff, so between Page_Unloaded and the next Page_Loaded the page ignores
 * project, configuration, localization and line changes.
 */
using System;
using System.Windows;
using ZenbeRel;
using vListData;
using System.Windows.Controls;
using System.Windows.Input;
using configNameSpace;
using vList.Managers;
using vList.helpers;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab02_Weld.xaml
    /// </summary>
    public partial class Tab02_Weld : Page
    {
        public Tab02_Weld()
        {
            InitializeComponent();
            // Attaching here as well as in Page_Loaded does no harm, because eventsOn detaches
            // every handler before attaching it again.
            eventsOn();
            frameWeldLines.Source = new Uri("./frames/frame weldLines.xaml", UriKind.Relative);
            frameWeldPieces.Source = new Uri("./frames/frame weldPieces.xaml", UriKind.Relative);
            // The undo frame loads the same page the ISP drop tab uses; only the query suffix of
            // the URI differs.
            frameUndo.Source = new Uri("./frames/frame undo.xaml?tabWeld", UriKind.Relative);
            frameKeypad.Source = new Uri("./frames/frame keypad.xaml", UriKind.Relative);
            framePipeImage.Source = new Uri("./frames/frame pipeImage.xaml", UriKind.Relative);
            frameWeldDefaults.Source = new Uri("./frames/frame weldDefaults.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Any action other than "close" refreshes the labels, the bindings, the grid and the
        /// keypad state; bInitial is ignored.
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
            // Removing first keeps each handler attached at most once, since removing a delegate
            // that is not attached does nothing in C#.
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            Lines.LineChanged += LinesWeld_LineChanged;
            btnAddPipe.MouseUp += btnAddPipe_Click;
            // Both pipe buttons share one handler, so the empty-state button and the normal one
            // both send F1.
            btnAddPipeEmpty.MouseUp += btnAddPipe_Click;
            btnAddPiece.MouseUp += btnAddPiece_Click;
            btnAddOutlet.MouseUp += btnAddOutlet_Click;
        }
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            Lines.LineChanged -= LinesWeld_LineChanged;
            btnAddPipe.MouseUp -= btnAddPipe_Click;
            btnAddPipeEmpty.MouseUp -= btnAddPipe_Click;
            btnAddPiece.MouseUp -= btnAddPiece_Click;
            btnAddOutlet.MouseUp -= btnAddOutlet_Click;
        }
        /// <summary>
        /// Any line change re-evaluates which controls are visible; the handler's arguments are
        /// ignored.
        /// </summary>
        private void LinesWeld_LineChanged(string action, string tableName, string gid) => showHideKeypad();
        /// <summary>
        /// The two assignments are complementary: with no weld lines only btnAddPipeEmpty shows,
        /// and once a line exists it collapses while the undo frame, the keypad and the three add
        /// buttons become Visible.
        /// </summary>
        private void showHideKeypad()
        {
            frameUndo.Visibility =
                frameKeypad.Visibility =
                    btnAddOutlet.Visibility =
                        btnAddPiece.Visibility =
                            btnAddPipe.Visibility =
                                table.weldLines.isEmpty ? Visibility.Collapsed : Visibility.Visible;
            btnAddPipeEmpty.Visibility = !table.weldLines.isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Clicks take the same path as the function keys, so a button and its F key behave alike.
        /// </summary>
        private void btnAddPipe_Click(object sender, MouseButtonEventArgs e) => KeyPadManager.processKey("F1");
        /// <summary>
        /// Declared with EventArgs rather than MouseButtonEventArgs; delegate contravariance still
        /// lets it be attached to MouseUp.
        /// </summary>
        private void btnAddPiece_Click(object sender, EventArgs e) => KeyPadManager.processKey("F2");
        private void btnAddOutlet_Click(object sender, MouseButtonEventArgs e) => KeyPadManager.processKey("F3");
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
        /// The unused name parameter lets the method be attached directly to localizationEvent;
        /// ending with txtT.Focus returns keyboard input to that box after every relabel.
        /// </summary>
        public void localize(string name = "")
        {
            btnAddPipeEmpty.ToolTip = res.Str("F1 Add a new line");
            btnAddPipeEmpty.ImageSource = res.imageSource("Weld_AddLine");
            btnAddPipeEmpty.ImageSourceHover = res.imageSource("Weld_AddLine_Hover");

            btnAddPipe.ToolTip = res.Str("F1 Add a new line");
            btnAddPipe.ImageSource = res.imageSource("Weld_AddLine");
            btnAddPipe.ImageSourceHover = res.imageSource("Weld_AddLine_Hover");

            btnAddPiece.ToolTip = res.Str("F2 Add a new piece to the current line");
            btnAddPiece.ImageSource = res.imageSource("Weld_AddPiece");
            btnAddPiece.ImageSourceHover = res.imageSource("Weld_AddPiece_Hover");

            btnAddOutlet.ToolTip = res.Str("F3 Add a new outlet or fitting to the current piece");
            btnAddOutlet.ImageSource = res.imageSource("Weld_AddOutlet");
            btnAddOutlet.ImageSourceHover = res.imageSource("Weld_AddOutlet_Hover");

            txtT.Focus();
        }

        private void bindControls()
        {

        }
        private void reloadDataGrid() { }
        /// <summary>
        /// Enter moves focus as Tab does, unless a combo box item has focus, where Enter is left to
        /// the list. Other keys go to KeyPadManager.processKey. When it handles a key and sets
        /// newLineInE, an Escape and then a Tab key press are injected through InputManager, in
        /// that order.
        /// </summary>
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (Keyboard.FocusedElement.GetType().Name == "ComboBoxItem") return;
                e.Handled = true;
                KeyEventArgs tab = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(tab);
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

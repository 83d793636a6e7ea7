/*
 * Code-behind for the thread tab page: it loads five child frames, then keeps its buttons,
 * tooltips and keypad visibility in step with project, language, configuration and line changes.
 * eventsOn attaches the handlers when the page is constructed and loaded, and eventsOff removes
 * them on unload. Keyboard input on the grid goes through KeyPadManager. Enter, and any key that
 * KeyPadManager uses for an action, is turned into a synthesized Tab press that moves focus on.
 */
using configNameSpace;
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents.Serialization;
using System.Windows.Input;
using vList.helpers;
using vList.Managers;
using vListData;
using ZenbeRel;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab03_Thread.xaml
    /// </summary>

    public partial class Tab03_Thread : Page
    {
        #region constructor and startup

        public Tab03_Thread()
        {
            // InitializeComponent must run first, because eventsOn and the frame assignments use
            // the named controls it creates.
            InitializeComponent();
            eventsOn();
            frameThreadLines.Source = new Uri("./frames/frame threadLines.xaml", UriKind.Relative);
            frameThreadPieces.Source = new Uri("./frames/frame threadPieces.xaml", UriKind.Relative);
            frameUndo.Source = new Uri("./frames/frame undo.xaml?tabThread", UriKind.Relative);
            frameKeypad.Source = new Uri("./frames/frame keypad.xaml", UriKind.Relative);
            frameThreadDefaults.Source = new Uri("./frames/frame threadDefaults.xaml", UriKind.Relative);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closing project needs no refresh, so the page is left as it is.
            if (action == "close") return;

            localize();
            bindControls();
            reloadDataGrid();
            showHideKeypad();
        }

        private void eventsOn()
        {
            // Removing first means repeated calls, from the constructor and then Page_Loaded,
            // leave one subscription per event; removing a handler that is not attached does
            // nothing.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            Lines.LineChanged += LinesWeld_LineChanged;
            btnAddPipe.MouseUp += BtnAddPipe_Click;
            btnAddPiece.MouseUp += BtnAddPiece_Click;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            Lines.LineChanged -= LinesWeld_LineChanged;
            btnAddPipe.MouseUp -= BtnAddPipe_Click;
            btnAddPiece.MouseUp -= BtnAddPiece_Click;
        }

        private void LinesWeld_LineChanged(string action, string tableName, string gid)
        {
            showHideKeypad();
        }

        private void showHideKeypad()
        {
            // All three controls take one value: collapsed while the thread line table is empty,
            // visible otherwise. btnAddPipe is not in the chain, so it stays visible and the first
            // line can still be added.
            frameUndo.Visibility =
                frameKeypad.Visibility =
                btnAddPiece.Visibility = (table.threadLines.isEmpty ? Visibility.Collapsed : Visibility.Visible);
        }

        private void BtnAddPipe_Click(object sender, EventArgs e)
        {
            // Sends the key name F1, the same text Key.F1.ToString() gives, then rechecks
            // visibility at once, since a new line can make the table non-empty.
            KeyPadManager.processKey("F1");
            showHideKeypad();
        }

        private void BtnAddPiece_Click(object sender, EventArgs e)
        {
            KeyPadManager.processKey("F2");
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOn();
            localize();
            bindControls();
            showHideKeypad();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Detaching keeps project, language, configuration and line events from reaching this
            // page while it is unloaded; Page_Loaded attaches them again.
            eventsOff();
        }

        public void localize(string name = "")
        {
            // Focus moves to txtT on every call, including language and configuration changes, not
            // only on load.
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

        private void reloadDataGrid()
        {
        }

        #endregion

        #region keypad events

        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter acts like Tab: the original key is marked handled and a Tab key-down is
            // synthesized, so WPF keyboard navigation moves focus to the next control.
            if (e.Key == Key.Enter)
            {
                // This check is not robust and may generate a false positive if a comboBox item is changed either by keyboard or mouse

                // Allow normal enter action if a comboBox item is in focus
                var focusedElementType = Keyboard.FocusedElement.GetType();
                if (focusedElementType.Name == "ComboBoxItem")
                {
                    return;
                }
                e.Handled = true;
                var releaseTab = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(releaseTab);
            }
            else
            {
                bool bKeyUsedForAction = false;
                // The key's enum name, such as "F2" or "NumPad5", goes to KeyPadManager with "K".
                // Its return value sets Handled, and the ref flag reports whether the key ran an
                // action.
                e.Handled = KeyPadManager.processKey(e.Key.ToString(), "K", ref bKeyUsedForAction);
                if (e.Handled && bKeyUsedForAction)
                {
                    e.Handled = true;
                    // After an action, Escape is sent before Tab, so the Escape reaches the
                    // control that still has focus before focus moves on.
                    var releaseEscape = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Escape)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };
                    InputManager.Current.ProcessInput(releaseEscape);

                    var releaseTab = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                    {
                        RoutedEvent = Keyboard.KeyDownEvent
                    };
                    InputManager.Current.ProcessInput(releaseTab);
                }
            }
        }

        #endregion
    }
}

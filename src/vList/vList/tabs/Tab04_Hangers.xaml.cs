/*
 * Code-behind for the hanger tab page: it loads four child frames, subscribes to language changes,
 * project changes and the add-hanger button, and handles keyboard input on the grid. eventsOn runs
 * from the constructor, on load and on every project change other than close, and eventsOff runs
 * on unload. Enter is turned into a Tab press. A key that KeyPadManager uses for an action is
 * followed by synthesized Escape and Tab presses.
 */
using ControlLib;
using System;
using System.Windows.Controls;
using System.Windows.Input;
using vList.helpers;
using vList.Managers;
using ZenbeRel;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for Tab04_Hangers.xaml
    /// </summary>

    public partial class Tab04_Hangers : Page
    {
        //*****************************************************
        #region constructor and startup

        public Tab04_Hangers()
        {
            InitializeComponent();

            eventsOn();

            frameHangerSelect.Source = new Uri("./frames/frame HangerSelect.xaml?Desktop&M=1", UriKind.Relative);
            frameUndo.Source = new Uri("./frames/frame undo.xaml?tabHanger", UriKind.Relative);
            frameHangerLines.Source = new Uri("./frames/frame HangerLines.xaml", UriKind.Relative);
            frameHangerParts.Source = new Uri("./frames/frame HangerParts.xaml", UriKind.Relative);
        }

        private void eventsOn()
        {
            // Removing before adding keeps each handler attached once, even though eventsOn runs
            // again on every load and project change.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;

            btnAddHanger.Click += BtnAddHanger_Click;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            btnAddHanger.Click -= BtnAddHanger_Click;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close") return;
            eventsOn();
            localize();
            bindControls();
        }
        private void BtnAddHanger_Click(object sender, EventArgs e)
        {

        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            // The button text is a fixed string, not looked up through res, so it stays the same
            // whatever the language.
            btnAddHanger.Text = "Add Hanger";
        }

        private void bindControls()
        {
        }


        #endregion
        //*****************************************************
        #region keypad events
        private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Unless a ComboBoxItem has focus, Enter is swallowed and replaced by a synthesized
            // Tab key-down, so it moves focus the way Tab does.
            if (e.Key == Key.Enter)
            {
                // This check is not robust and may generate a false positive if a comboBox item is changed either by keyboard or mouse

                // Allow normal enter action if a comboBox item is in focus
                var focusedElementType = Keyboard.FocusedElement.GetType();
                // Returning without setting Handled lets the combo box use Enter itself.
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
                // KeyPadManager receives the key's enum name with "K". Its result sets Handled,
                // and bKeyUsedForAction tells whether the key triggered an action.
                e.Handled = KeyPadManager.processKey(e.Key.ToString(), "K", ref bKeyUsedForAction);
                if (e.Handled && bKeyUsedForAction)
                {
                    e.Handled = true;
                    // Escape goes to the focused control before Tab moves focus away from it.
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

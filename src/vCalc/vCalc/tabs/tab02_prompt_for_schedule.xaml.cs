/*
 * Popup that lists pipe schedules and returns the one clicked. It opens at the mouse position
 * relative to its parent, corrected for caption height and screen scaling. On activation it
 * captures the mouse, so clicks and moves outside its bounds still reach it. A mouse-up on a grid
 * row stores that row's Name and GID in newName and componentgId and closes. Escape, any other
 * mouse-up, or moving well outside after having been inside close it with both left empty.
 */
using Autodesk.Revit.UI;
using ControlLib;
using RevitCmdNameSpace;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vCalcData;
using WinForms = System.Windows.Forms;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for PromptForScheule.xaml
    /// </summary>
    public partial class PromptForScheule : Window
    {
        /// <summary>
        /// Empty unless a schedule row was clicked; Escape clears it again.
        /// </summary>
        public string newName { get; set; } = "";

        public string componentgId { get; set; } = "";

        private double posX;
        private double posY;

        private string currentName = "";

        /// <summary>
        /// Counts mouse moves inside the bounds, so the dialog only closes on leaving after the
        /// pointer has been inside.
        /// </summary>
        private int mouseEnter = 0;


        public PromptForScheule(Window parent, string CurrentName, string schedulegId)
        {
            Point mousePointInPopupSpace = System.Windows.Input.Mouse.GetPosition(parent);
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.Manual;
            WinForms.Screen[] screens = WinForms.Screen.AllScreens;
            // The screen that holds the parent window.
            WinForms.Screen secondaryScreen = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle);

            double caption = WinForms.SystemInformation.ToolWindowCaptionHeight;
            // WorkingArea is in device pixels and PrimaryScreenWidth is in device-independent
            // units. For example, a 3840-pixel-wide working area over a 1920 primary width gives
            // factor 2, and a 24-pixel caption becomes 12.
            double factor = Math.Max(secondaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, secondaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            double captionHeight = caption / factor;

            if (Application.Current != null && Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                bool present = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle).Primary;

                if (present)
                {
                    Left = mousePointInPopupSpace.X;
                    // With the main window maximized on the primary screen, the point relative to
                    // the parent is used directly as the screen position.
                    Top = mousePointInPopupSpace.Y + captionHeight;
                }
                else
                {
                    // Offsetting by the parent screen's working area is only done for exactly two
                    // screens; with more, the dialog centres on its owner.
                    if (screens.Length == 2)
                    {
                        // The working-area origin is scaled by factor into the mouse point's
                        // units. For example, Left 3840 with factor 2 shifts the popup by 1920.
                        Left = mousePointInPopupSpace.X + (secondaryScreen.WorkingArea.Left / factor);
                        Top = mousePointInPopupSpace.Y + captionHeight + (secondaryScreen.WorkingArea.Top / factor);
                    }
                    else
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
            }
            else
            {
                // Window relative to its parent.
                Top = mousePointInPopupSpace.Y + parent.Top + captionHeight;
                Left = mousePointInPopupSpace.X + parent.Left;
            }

            currentName = CurrentName;
            localize();
            eventsOn();
            bindControls();
        }

        #region Events

        private void eventsOn()
        {
            this.PreviewKeyDown += DgvPipe_PreviewKeyDown;
            this.MouseUp += PromptForScheule_MouseUp;
            this.Activated += PromptForScheule_Activated;
            this.MouseMove += PromptForScheule_MouseMove;
            res.localizationEvent += new res.localizationEventDelegate(localize);
            this.Closed += (s, e) => res.localizationEvent -= localize;
        }

        #endregion

        #region Localize and Bind Controls

        private void localize(string name = "")
        {

        }

        private void bindControls()
        {
            // Rows are DataRowViews over the schedules table, so a click's CurrentCell.Item casts
            // to DataRowView.
            dgvScheduleNames.ItemsSource = vCalcData.table.components.LoadPipeSchedules().DefaultView;
            dgvScheduleNames.SelectedItem = currentName;
            return;
        }
        #endregion


        #region User keys and mouse entries

        private void DgvPipe_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Both results are cleared so the caller sees Escape as no choice.
                newName = "";
                componentgId = "";
                this.Close();
            }
            base.OnKeyDown(e);
        }
      
        #endregion

        private void PromptForScheule_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Succeeds only when the click came from the grid and a cell is current. With the
                // mouse captured, a click anywhere else lands in the catch, which still closes.
                DataRow currRow = ((DataRowView)((DataGrid)e.Source).CurrentCell.Item).Row;
                vCalcData.table.components.setRow(currRow);

                newName = vCalcData.table.components.Name;
                componentgId = vCalcData.table.components.GID;

                this.Close();
            }
            catch
            {
                this.Close();
            }
        }

        private void PromptForScheule_MouseMove(object sender, MouseEventArgs e)
        {
            Point mPoint = e.GetPosition(this);
            posX = mPoint.X;
            posY = mPoint.Y;

            // Close the Window when the mouse moves away.
            if (posX < -5.0 || posX > (this.Width + 5.0)
                ||
                posY < -5.0 || posY > (this.Height + 5.0)
                )
            {
                // Moves more than 5 units past any edge close the dialog only after more than two
                // moves inside it.
                if (mouseEnter > 2)
                {
                    this.Close();
                }
            }
            else
            {
                mouseEnter++;
            }
     
        }

        /// <summary>
        /// Subtree capture routes mouse moves and clicks from outside the window to it, which the
        /// close-on-leave and close-on-click handlers rely on.
        /// </summary>
        private void PromptForScheule_Activated(object sender, EventArgs e)
        {
            // This forces the mouse to be captured.
            Mouse.Capture(this, CaptureMode.SubTree);
        }
    }
}

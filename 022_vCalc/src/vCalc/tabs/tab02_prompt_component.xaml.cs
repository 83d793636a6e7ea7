/*
 * Shows a small pop-up at the mouse pointer where the user picks a component for the DataRow
 * passed in, which is either a mapping row or a pipe row. The constructor places the window, then
 * localizes it and attaches its handlers. A mouse-up on a cell of the dgvSelect grid writes the
 * chosen component into the mapping record or applies it to the pipe row, then closes the pop-up.
 * Activation captures the mouse so that moves outside the window still arrive, and moving clearly
 * away closes the pop-up. Escape closes it with componentgId emptied.
 */
using Autodesk.Revit.DB;
using System;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using vCalcRevit;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab02_prompt_component.xaml
    /// </summary>
    public partial class PromptForComponent : Window
    {
        private Window parent_;
        private bool bShowClearButton;
        /// <summary>
        /// Gid of the chosen component when the row is not a mapping; emptied on Escape, and left
        /// unchanged when the choice goes into a mapping.
        /// </summary>
        public string componentgId { get; set; } = "";
        public string name { get; internal set; }
        /// <summary>
        /// Row the choice applies to; its table name decides between the mapping path and the pipe
        /// path in the mouse-up handler.
        /// </summary>
        DataRow currPipeDr { get; set; } = null;
        /// <summary>
        /// Last pointer position relative to this window, in device-independent units, written by
        /// the mouse-move handler.
        /// </summary>
        private double posX;
        private double posY;
        /// <summary>
        /// Counts mouse moves seen inside the window plus a 5-unit margin; leaving only closes the
        /// pop-up once this exceeds 2.
        /// </summary>
        private int mouseEnter = 0;

        public PromptForComponent(Window parent, DataRow dr, bool bShowClearButton = true)
        {
            // The pointer position is read relative to the parent before anything else, so
            // placement uses where the pointer was when the pop-up was opened.
            System.Windows.Point p = System.Windows.Input.Mouse.GetPosition(parent);

            InitializeComponent();
            parent_ = parent;
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.bShowClearButton = bShowClearButton;

            var screens = System.Windows.Forms.Screen.AllScreens;
            // The screen that holds the parent is used for its scale factor and, with exactly two
            // screens, for the offset of its working area.
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(parent).Handle);
            double titleBarHeight = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;
            // Ratio of this screen's working area in pixels to the primary screen size in
            // device-independent units, taking the larger of the width and height ratios; e.g. a
            // 1920-pixel-wide working area over a 1536-unit primary width gives 1.25.
            double scaleSec = Math.Max((screen.WorkingArea.Width) / SystemParameters.PrimaryScreenWidth, (screen.WorkingArea.Height) / SystemParameters.PrimaryScreenHeight);
            // Caption height converted from pixels to device-independent units, e.g. 20 / 1.25 =
            // 16, added to the top so the pop-up sits that far below the pointer.
            double titleBarHeightSec = titleBarHeight / scaleSec;
            
            // With a maximized main window the pointer offset is used as the position on the
            // screen, with no parent position added; otherwise the parent's Left and Top are
            // added.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                if (screen.Primary)
                {
                    this.Left = p.X;
                    this.Top = p.Y + titleBarHeightSec;
                }
                else if (screens.Length == 2)
                {
                    // On a secondary screen the working area origin, converted to
                    // device-independent units, is added so that the pop-up lands on that screen.
                    this.Left = p.X + screen.WorkingArea.Left / scaleSec;
                    this.Top = p.Y + titleBarHeightSec + screen.WorkingArea.Top / scaleSec;
                }
                else
                {
                    // With any other screen count and a non-primary screen no offset is computed,
                    // and placement falls back to centring on the owner.
                    this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
            else
            {
                this.Top = p.Y + parent.Top + titleBarHeightSec;
                this.Left = p.X + parent.Left;
            }
            currPipeDr = dr;
            localize();
            bindControls();
            eventsOn();
        }

        private void BtnCMgr_Click(object sender, EventArgs e)
        {
            if(MainWindow.componentManagerWindow == null) // no CMgr so far...
            {
                // One component manager is kept in a static field on MainWindow; the first click
                // creates it for this row, and later clicks point the existing one at this row.
                MainWindow.componentManagerWindow = new vCalc.Managers.ComponentMgr(currPipeDr);
            }
            else
            {
                ((vCalc.Managers.ComponentMgr) MainWindow.componentManagerWindow).SetCurrentDataRow(currPipeDr);
            }
            MainWindow.componentManagerWindow.Show();
            // Collapsing and then showing again forces a visibility change even when the manager
            // was already open.
            MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Collapsed;
            MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Visible;
        }

        private void BtnClear_Click(object sender, EventArgs e)
        {
            btnClear.Selected = false;
            vCalcData.table.pipes.clearComponents(true);
        }


        private void eventsOn()
        {
            ZenbeRel.res.localizationEvent += localize;
            // The localization event is static, so it is detached on close; otherwise it would
            // keep calling localize on a closed window.
            this.Closed += (s, args) => ZenbeRel.res.localizationEvent -= localize;
            this.PreviewKeyDown += PromptForComponent_PreviewKeyDown;
            this.MouseUp += PromptForComponent_MouseUP;
            this.Activated += PromptForComponent_Activated;
            this.MouseMove += PromptForComponent_MouseMove;
            btnClear.Click += BtnClear_Click;
            btnCMgr.Click += BtnCMgr_Click;
            btnHelp.Click += BtnHelp_Click;
            this.Loaded += PromptForComponent_Loaded;
        }

        private void BtnHelp_Click(object sender, EventArgs e)
        {
            new vCalc.Dialogs.HelpInsertComponent().Show();
        }

        private void PromptForComponent_Loaded(object sender, RoutedEventArgs e)
        {
            // Without the clear option, the add and delete columns are hidden and the name column
            // grows by 32 units to take their space.
            if (!bShowClearButton)
            {
                colAdd.Visibility = colDel.Visibility = System.Windows.Visibility.Collapsed;
                colName.Width = colName.Width.DisplayValue + 32;
            }
        }

        private void localize(string name = "")
        {
            // The two words are only split onto two lines when the clear button is shown.
            btnCMgr.Text = ZenbeRel.res.Str("Component") + (bShowClearButton ? Environment.NewLine : "") + ZenbeRel.res.Str("  Manager");
            btnClear.Text = ZenbeRel.res.Str("Clear");
            btnHelp.Text = ZenbeRel.res.Str("Help");
            // Hidden rather than Collapsed keeps the clear button's layout space.
            @btnClear.Visibility = bShowClearButton ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
        }

        private void bindControls()
        {
        }

        private void PromptForComponent_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) // nothing happens then
            {
                // The id is emptied so that no component is reported back after closing.
                componentgId = "";
                this.Close();
            }
            // The key is still passed on to the window's normal key handling.
            this.OnKeyDown(e);
        }

        private void PromptForComponent_MouseUP(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Only releases whose source is the dgvSelect grid act; releases elsewhere leave
                // the pop-up open.
                if ((e.Source as FrameworkElement).Name == "dgvSelect")
                {
                    // A release that leaves no valid current cell, or a cell with no column, is
                    // ignored and the pop-up stays open.
                    if (!dgvSelect.CurrentCell.IsValid)
                    {
                        return;
                    }
                    if (dgvSelect.CurrentCell.Column == null)
                        return;
                    DataRow dr = (dgvSelect.CurrentItem as DataRowView).Row;
                    // Positions the components table on the chosen row, so GID and Name below are
                    // read from it.
                    vCalcData.table.components.setRow(dr);

                    // A row from the mappings table stores the component in the mapping and saves
                    // it, without touching a pipe.
                    if(currPipeDr.Table.TableName == vCalcData.table.mappings.TableName)
                    {
                        vCalcData.table.mappings.ComponentGid = vCalcData.table.components.GID;
                        vCalcData.table.mappings.ComponentName = vCalcData.table.components.Name;
                        vCalcData.table.mappings.save();
                    }
                    else
                    { 
                        componentgId = vCalcData.table.components.GID;

                        // The clicked column sets the sign: a cell in display column 1 gives -1
                        // and any other column gives 1, e.g. a click in display column 2 applies
                        // with +1.
                        long featureSgd = dgvSelect.CurrentCell.Column.DisplayIndex == 1 ? -1 : 1;

                        vCalcData.table.components.TryApplyCurrentComponentToPipe(currPipeDr, featureSgd, false);
                    }
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                // An error while applying the choice is shown, then the pop-up closes.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "PromptForComponent failed: " + ex.Message, true);
                this.Close();
            }
        }

        private void PromptForComponent_MouseMove(object sender, MouseEventArgs e)
        {
            // Because of the capture taken on activation, moves outside the window arrive here
            // too, with positions relative to the window.
            var currentPosition = e.GetPosition(this);
            posX = currentPosition.X;
            posY = currentPosition.Y;
            // Outside means more than 5 units past any edge, e.g. posX = -6 or posY = Height + 6.
            if (posX < -5 || posX > this.Width + 5 || posY < -5 || posY > this.Height + 5)
            {
                if (mouseEnter > 2) // postpone the first event
                    this.Close();
            }
            else
                mouseEnter++; // postpone the first event, and subsequent when re-entering
        }

        private void PromptForComponent_Activated(object sender, EventArgs e)
        {
            // SubTree capture routes mouse input to this window and its children, which the
            // close-on-leave logic in the mouse-move handler relies on.
            Mouse.Capture(this, CaptureMode.SubTree);
        }
    }
}

/*
 * Shows a small borderless picker window at the mouse pointer that lets the user choose a
 * component for one data row, either a pipe row or a mapping row. The constructor places the
 * window next to the pointer, adjusting for the screen and its scaling, then sets the localized
 * texts and wires the handlers. A click on the grid makes the chosen row current in
 * table.components and either saves it on the mapping or applies it to the pipe, then closes the
 * window. The window also closes on Escape, or when the pointer leaves it after having been
 * inside. It captures the mouse so that it still receives pointer moves outside its own bounds.
 */
using ControlLib;
using vCalc.Managers;
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Data;
using BelsaVia;
using ZenbeRel;
using System.Windows.Media.Effects;
using System.Windows.Input;

namespace vCalc.tabs
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using vCalcData;
    using vCalc.Dialogs;

    public partial class PromptForComponent : Window
    {
        private Window parent_;
        /// <summary>
        /// Last pointer position relative to this window, updated on every mouse move.
        /// </summary>
        private double posX;
        private double posY;
        /// <summary>
        /// Counts mouse moves that fell inside the window bounds; it is never reset, so once it
        /// passes 2 any move outside closes the window.
        /// </summary>
        private int mouseEnter;

        public string name { get; internal set; }
        /// <summary>
        /// Holds the chosen component's GID after a pipe row is updated, and is set to "" when the
        /// user presses Escape.
        /// </summary>
        public string componentgId { get; set; } = "";
        private DataRow currPipeDr { get; set; }
        private bool bShowClearButton = true;

        public PromptForComponent(Window parent, DataRow dr, bool bShowClearButton = true)
        {
            // The pointer position is read relative to the parent before this window's own layout
            // is built; all of the placement below starts from this point.
            System.Windows.Point point = System.Windows.Input.Mouse.GetPosition(parent);
            InitializeComponent();
            parent_ = parent;
            WindowStartupLocation = WindowStartupLocation.Manual;
            this.bShowClearButton = bShowClearButton;

            var allScreens = System.Windows.Forms.Screen.AllScreens;
            // The screen that holds the parent is used for scaling.
            var secondScreen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle);

            double titleBarHeightPixels = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;
            // The larger of the two ratios between the parent screen's working area in pixels and
            // the primary screen size in device-independent units; for example, a 2880-pixel-wide
            // area over 1920 gives 1.5, so a 24-pixel caption becomes 16 units.
            double scaleFactor = Math.Max(secondScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, secondScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            double titleBarHeightScaled = titleBarHeightPixels / scaleFactor;

            // When the main window is maximized, the parent's Left and Top are not added, so the
            // point is used as a screen position.
            if (Application.Current != null && Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                bool isPrimary = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle).Primary;
                if (isPrimary)
                {
                    Left = point.X;
                    Top = point.Y + titleBarHeightScaled;
                }
                else
                {
                    if (allScreens.Length == 2)
                    {
                        // With exactly two screens the point is shifted by the parent screen's
                        // origin. With more than two, the window falls back to centring on its
                        // owner.
                        Left = point.X + secondScreen.WorkingArea.Left / scaleFactor;
                        Top = point.Y + titleBarHeightScaled + secondScreen.WorkingArea.Top / scaleFactor;
                    }
                    else
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
            }
            else
            {
                // In the normal state the point is relative to the parent, so the parent's Left
                // and Top turn it into a screen position.
                Top = point.Y + parent.Top + titleBarHeightScaled;
                Left = point.X + parent.Left;
            }

            currPipeDr = dr;
            localize();
            bindControls();
            eventsOn();
        }
        
        
        /// <summary>
        /// Quick access button to open Component Manager
        /// </summary>
        private void BtnCMgr_Click(object sender, EventArgs e)
        {
            // A single ComponentMgr instance is kept on MainWindow and reused. An existing
            // instance is pointed at this row instead of a new one being created.
            if (MainWindow.componentManagerWindow == null)
            {
                MainWindow.componentManagerWindow = new ComponentMgr(currPipeDr);
            }
            else
            {
                ((ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(currPipeDr);
            }
            MainWindow.componentManagerWindow.Show();
            // The window is set to Hidden and then to Visible right after Show.
            MainWindow.componentManagerWindow.Visibility = Visibility.Hidden;
            MainWindow.componentManagerWindow.Visibility = System.Windows.Visibility.Visible;

        }
        /// <summary>
        /// Clear button to remove components from section
        /// </summary>
        private void BtnClear_Click(object sender, EventArgs e)
        {
            // Resets the button's Selected state, then clears components through table.pipes
            // rather than through currPipeDr.
            btnClear.Selected = false;
            table.pipes.clearComponents();
        }

        private void eventsOn()
        {
            // Unsubscribing when the window closes stops the shared localization event from
            // calling localize on a closed window.
            res.localizationEvent += localize;
            this.Closed += (s, args) => res.localizationEvent -= localize;
            this.PreviewKeyDown += new KeyEventHandler(PromptForComponent_PreviewKeyDown);
            this.MouseUp += new MouseButtonEventHandler(PromptForComponent_MouseUP);
            Activated += new EventHandler(PromptForComponent_Activated);
            this.MouseMove += new System.Windows.Input.MouseEventHandler(PromptForComponent_MouseMove);
            btnClear.Click += new EventHandler(BtnClear_Click);
            btnCMgr.Click += new EventHandler(BtnCMgr_Click);
            btnHelp.Click += new EventHandler(BtnHelp_Click);
            this.Loaded += new RoutedEventHandler(PromptForComponent_Loaded);
        }
        private void BtnHelp_Click(object sender, EventArgs e)
        {
            HelpInsertComponent helpInsertComponent = new HelpInsertComponent();
            helpInsertComponent.Show();
        }
        private void PromptForComponent_Loaded(object sender, RoutedEventArgs e)
        {
            if (!bShowClearButton)
            {
                // With the clear button off, the two side columns are hidden and the name column
                // takes 32 more units of width.
                colAdd.Visibility = colDel.Visibility = Visibility.Hidden;
                colName.Width = colName.Width.DisplayValue + 32;
            }
        }
        private void localize(string name = "")
        {
            // The label is split over two lines only when the clear button is shown.
            btnCMgr.Text = res.Str("Component") + (bShowClearButton ? Environment.NewLine : "") + res.Str("  Manager");
            btnClear.Text = res.Str("Clear");
            btnHelp.Text = res.Str("Help");
            btnClear.Visibility = (bShowClearButton ? Visibility.Visible : Visibility.Hidden);
        }
        private void bindControls()
        {
        }
        private void PromptForComponent_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // An empty componentgId after Escape tells the caller that nothing was chosen.
                componentgId = "";
                Close();
            }
            base.OnKeyDown(e);
        }
        private void PromptForComponent_MouseUP(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Only mouse-ups whose source is the selection grid act; a click anywhere else in
                // the window does nothing.
                if (((System.Windows.FrameworkElement)e.Source).Name == dgvSelect.Name)
                {
                    // An invalid current cell or one without a column means no row was hit, so the
                    // window stays open.
                    if (!dgvSelect.CurrentCell.IsValid)
                        return;

                    if (dgvSelect.CurrentCell.Column == null)
                    {
                        return;
                    }

                    // The clicked row becomes the current row of table.components, which supplies
                    // the GID and Name used below.
                    DataRow selectedItemDr = ((DataRowView)(dgvSelect.CurrentItem)).Row;
                    table.components.setRow(selectedItemDr);

                    // A row from the mappings table stores the component's GID and name and is
                    // saved at once; any other row is treated as a pipe.
                    if (currPipeDr.Table.TableName == table.mappings.TableName)
                    {
                        table.mappings.ComponentGid = table.components.GID;
                        table.mappings.ComponentName = table.components.Name;
                        table.mappings.save();
                    }
                    else
                    {
                        componentgId = table.components.GID;

                        // A click in the column shown at display index 1 passes -1, and a click in
                        // any other column passes 1.
                        long newCompId = dgvSelect.CurrentCell.Column.DisplayIndex == 1 ? -1 : 1;
                        //apply component to pipe selected single
                        table.components.TryApplyCurrentComponentToPipe(currPipeDr, newCompId);
                    }


                    Close();
                }

            }
            catch (Exception ex)
            {
                // On any failure the error is logged and the window still closes.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "PromptForComponent failed: " + ex.Message, true);
                Close();
            }
        }

        private void PromptForComponent_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var MousePos = e.GetPosition(this);
            posX = MousePos.X;
            posY = MousePos.Y;
            // With a width of 300, a posX of 310 is more than 5 units outside, so the window
            // closes once at least three moves have been counted inside.
            if (posX < -5 || posX > this.Width + 5 || posY < -5 || posY > this.Height + 5)
            {
                if (mouseEnter > 2)
                {
                    Close();
                }
            }
            else
            {
                mouseEnter += 1;
            }
        }
        private void PromptForComponent_Activated(object sender, EventArgs e)
        {
            // Subtree capture keeps MouseMove firing while the pointer is outside the window,
            // which the closing check above relies on.
            Mouse.Capture(this, CaptureMode.SubTree);
        } 
    }
}

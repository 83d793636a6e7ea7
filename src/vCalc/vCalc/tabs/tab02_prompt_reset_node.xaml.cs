/*
 * Popup asking two yes/no questions about a node: whether to set it to the next available node,
 * and whether to swap its start and end node. Yes on the first sets resetNode and Yes on the
 * second sets swapNode. Either No, Escape or moving away closes with both false, and each button
 * closes the window, so at most one flag is set. Placement at the mouse, mouse capture and
 * close-on-leave work as in the schedule prompt.
 */
using Autodesk.Revit.UI;
using ControlLib;
using RevitCmdNameSpace;
using System;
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
    /// Interaction logic for PromptResetNode.xaml
    /// </summary>
    public partial class PromptResetNode : Window
    {
        private string currDiameterName = "";

        /// <summary>
        /// Results read by the caller once the window has closed.
        /// </summary>
        public bool resetNode = false;
        public bool swapNode = false;

        private double posX;
        private double posY;
        /// <summary>
        /// Moves counted inside the bounds; see the MouseMove summary.
        /// </summary>
        private int mouseEnter = 0;

        public PromptResetNode(Window parent, string CurrDiameterName = "")
        {
            Point mousePointInPopupSpace = System.Windows.Input.Mouse.GetPosition(parent);
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.Manual;
            WinForms.Screen[] screens = WinForms.Screen.AllScreens;
            // Same placement logic as the schedule prompt: the screen that holds the parent, whose
            // size relative to the primary scales the caption height.
            WinForms.Screen secondaryScreen = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle);

            double caption = WinForms.SystemInformation.ToolWindowCaptionHeight;
            // factor scales pixel measures into the parent's units. For example, a 2560-wide
            // working area over a 1280 primary width gives 2, halving a 20-pixel caption to 10.
            double factor = Math.Max(secondaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, secondaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            double captionHeight = caption / factor;

            if (Application.Current != null && Application.Current.MainWindow.WindowState == WindowState.Maximized)
            {
                bool present = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle).Primary;

                if (present)
                {
                    Left = mousePointInPopupSpace.X;
                    Top = mousePointInPopupSpace.Y + captionHeight;
                }
                else
                {
                    // The parent screen's working-area offset is applied only with exactly two
                    // screens; with three or more, the dialog centres on its owner instead.
                    if (screens.Length == 2)
                    {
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
                // When not maximized, the parent's own Left and Top turn the relative mouse point
                // into a screen position.
                Left = mousePointInPopupSpace.X + parent.Left;
            }

            currDiameterName = CurrDiameterName;
            localize();
            eventsOn();
            bindControls();
        }

        #region Events

        private void eventsOn()
        {
            res.localizationEvent += new res.localizationEventDelegate(localize);
            // The localization handler is dropped on close so a closed dialog is not kept alive.
            this.Closed += (s, e) => res.localizationEvent -= localize;
            // new event for keyboard
            this.PreviewKeyDown += PromptResetNode_PreviewKeyDown;
            this.MouseUp += PromptResetNode_MouseUp;
            this.Activated += PromptResetNode_Activated;
            this.MouseMove += PromptResetNode_MouseMove;
            // Both No buttons share one handler that only closes, so either leaves both flags
            // false.
            btnNo.Click += BtnNo_Click;
            btnYes.Click += BtnYes_Click;

            btnSwapNo.Click += BtnNo_Click;
            btnSwap.Click += BtnSwap_Click;


        }

        private void BtnSwap_Click(object sender, EventArgs e)
        {
            // Closing right away means swapNode and resetNode are never both true.
            swapNode = true;
            Close();
        }

        private void BtnYes_Click(object sender, EventArgs e)
        {
            resetNode = true;
            Close();
        }

        private void BtnNo_Click(object sender, EventArgs e)
        {
            Close();
        }
        #endregion

        #region Localize and Bind Controls

        /// <summary>
        /// Each question has its own Yes/No pair, so both pairs get the same captions.
        /// </summary>
        private void localize(string name = "")
        {
            lbl1.Text = res.Str("Do you want to set the node to the next available node?");
            lbl2.Text = res.Str("Do you want to swap the start and end node?");

            btnYes.Text = res.Str("Yes");
            btnNo.Text = res.Str("No");

            btnSwap.Text = res.Str("Yes");
            btnSwapNo.Text = res.Str("No");
        }

        private void bindControls()
        {

            return;
        }
        #endregion


        #region User keys and mouse entries

        private void PromptResetNode_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes with neither flag set, the same as No.
            if (e.Key == Key.Escape)
            {
                this.Close();
            }

            base.OnKeyDown(e);
        }
        #endregion

        private void PromptResetNode_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// As in the schedule prompt, the dialog closes on a move more than 5 units outside only
        /// after the mouse has been inside it, so a cursor that starts outside does not close it.
        /// </summary>
        private void PromptResetNode_MouseMove(object sender, MouseEventArgs e)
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
        /// Subtree capture lets MouseMove keep firing once the pointer is outside the window.
        /// </summary>
        private void PromptResetNode_Activated(object sender, EventArgs e)
        {
            // This forces the mouse to be captured.
            Mouse.Capture(this, CaptureMode.SubTree);
        }
    }
}

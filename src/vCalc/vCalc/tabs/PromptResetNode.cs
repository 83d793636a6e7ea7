/*
 * Asks two yes/no questions: whether to move the node to the next available node, and whether to
 * swap the start and end nodes. Yes on the first sets `resetNode` and Yes on the second sets
 * `swapNode`. Every button closes the dialog, so at most one flag is set per showing. No, Escape,
 * or leaving the window with the pointer closes it with both flags left false. The window opens
 * near the pointer on the parent's screen and captures the mouse so it can see the pointer leave.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using ZenbeRel;
using FenmeRia;

namespace vCalc.tabs;

/// <summary>
///     Interaction logic for tab02 prompt reset node.xaml
/// </summary>
public partial class PromptResetNode : Window
{
    private readonly string currDiameterName;
    /// <summary>
    /// Read by the caller after the dialog closes; only `BtnYes_Click` sets it.
    /// </summary>
    public bool resetNode;
    /// <summary>
    /// Read by the caller after closing; only `BtnSwap_Click` sets it.
    /// </summary>
    public bool swapNode;
    private double posX;
    private double posY;
    /// <summary>
    /// Counts pointer moves inside the window; more than two are needed before leaving closes it.
    /// </summary>
    private int mouseEnter = 0;

    public PromptResetNode(Window parent, string CurrDiameterName)
    {
        currDiameterName = "";
        var screenPos = Mouse.GetPosition(parent);

        InitializeComponent();

        // `Manual` lets the `Left` and `Top` values below take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Calculate the new top and left position
        var screens = System.Windows.Forms.Screen.AllScreens;
        // Positioning matches PromptForScheule: the screen that holds the parent, scaled by the
        // larger working-area ratio.
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(parent).Handle);

        var toolbarHeight2 = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;

        // A secondary working area of 3840x2120 against a 1920x1080 primary gives max(2.0, 1.963)
        // = 2.0, and a 1920x1040 area on that primary gives 1.0.
        var screenScale = Math.Max(screen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth,
            screen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);

        // A 20-pixel caption height at scale 2.0 becomes 10, so the dialog sits one caption height
        // below the pointer.
        var toolbarHeight = toolbarHeight2 / screenScale;

        // With the main window maximized, the pointer position relative to the parent is used as a
        // screen position without adding the parent's `Left` or `Top`.
        if (Application.Current != null && Application.Current.MainWindow.WindowState == WindowState.Maximized)
        {
            if (screen.Primary)
            {
                Left = screenPos.X;
                Top = screenPos.Y + toolbarHeight;

            }
            else
            {
                if (screens.Length == 2)
                {
                    // With a working area starting at x = 1920 and scale 1.0, the dialog's `Left`
                    // is the pointer X plus 1920.
                    Left = screenPos.X + screen.WorkingArea.Left / screenScale;
                    Top = screenPos.Y + toolbarHeight + screen.WorkingArea.Top / screenScale;
                }
                else
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner;
                }
            }
        }
        else
        {
            // Adding the parent's `Top` and `Left` turns the parent-relative pointer position into
            // a screen position.
            Top = screenPos.Y + parent.Top + toolbarHeight;
            Left = screenPos.X + parent.Left;
        }

        currDiameterName = CurrDiameterName;

        localize();
        eventsOn();
        bindControls();
    }

    private void eventsOn()
    {
        res.localizationEvent += localize;
        Closed += (s, e) => res.localizationEvent -= localize;
        PreviewKeyDown += PromptResetNode_PreviewKeyDown;
        MouseUp += PromptResetNode_MouseUp;
        Activated += PromptResetNode_Activated;
        MouseMove += PromptResetNode_MouseMove;
        btnNo.Click += BtnNo_Click;
        btnYes.Click += BtnYes_Click;
        // The second No shares the first No's handler, so it only closes.
        btnSwapNo.Click += BtnNo_Click;
        btnSwap.Click += BtnSwap_Click;
    }
    private void BtnSwap_Click(object sender, EventArgs e)
    {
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
    }


    /// <summary>
    /// Escape closes without setting either flag.
    /// </summary>
    private void PromptResetNode_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }

        // Pass on to base for other behaviors.
        base.OnKeyDown(e);
    }

    private void PromptResetNode_MouseUp(object sender, MouseButtonEventArgs e)
    {
    }

    private void PromptResetNode_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        posX = p.X;
        posY = p.Y;
        // As in the schedule prompt, a move more than 5 units outside closes the dialog only after
        // the pointer has been inside it.
        if (posX < -5 || posX > Width + 5 || posY < -5 || posY > Height + 5) { if (mouseEnter > 2) Close(); }
        else mouseEnter++;
    }

    /// <summary>
    /// `SubTree` capture keeps `MouseMove` firing when the pointer is outside the window, which the
    /// leave check relies on, while the buttons inside still get clicks.
    /// </summary>
    private void PromptResetNode_Activated(object sender, EventArgs e)
    {
        Mouse.Capture(this, CaptureMode.SubTree);
    }
}

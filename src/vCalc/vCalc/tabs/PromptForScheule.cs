using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ZenbeRel;
using FenmeRia;
using vCalcData;

namespace vCalc.tabs;

/// <summary>
///     Interaction logic for tab02 prompt for schedule.xaml
/// </summary>
public partial class PromptForScheule : Window
{
    private readonly string currentName;
    private double posX;
    private double posY;
    private int mouseEnter;


    public PromptForScheule(Window parent, string CurrentName, string schedulegId)
    {
        var screenPos = Mouse.GetPosition(parent);

        InitializeComponent();

        WindowStartupLocation = WindowStartupLocation.Manual;
        // Calculate the new top and left position
        var screens = System.Windows.Forms.Screen.AllScreens;
        // The screen that holds the parent window.
        var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(parent).Handle);

        var toolbarHeight2 = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;

        // Ratio of the parent screen's working area to the primary screen's size, taking the larger
        // of width and height. It converts pixel offsets into WPF units for that screen.
        var screenScale = Math.Max(screen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth,
            screen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);

        var toolbarHeight = toolbarHeight2 / screenScale;

        // When the main window is maximized, the mouse position relative to the parent is used as
        // is. Otherwise the parent's own Left and Top are added to it.
        if (Application.Current != null && Application.Current.MainWindow.WindowState == WindowState.Maximized)
        {
            if (screen.Primary)
            {
                Left = screenPos.X;
                Top = screenPos.Y + toolbarHeight;

            }
            else
            {
                // Only with exactly two screens is the offset of the parent screen's working area
                // added; with three or more the dialog is centred on its owner instead.
                if (screens.Length == 2)
                {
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
            Top = screenPos.Y + parent.Top + toolbarHeight;
            Left = screenPos.X + parent.Left;
        }

        currentName = CurrentName;

        localize();
        eventsOn();
        bindControls();
    }

    private void eventsOn()
    {
        PreviewKeyDown += DgvPipe_PreviewKeyDown;
        MouseUp += PromptForScheule_MouseUp;
        Activated += PromptForScheule_Activated;
        MouseMove += PromptForScheule_MouseMove;
        res.localizationEvent += localize;
        Closed += (s, e) => res.localizationEvent -= localize;
    }

    private void localize(string name = "")
    {
    }

    private void bindControls()
    {
        dgvScheduleNames.ItemsSource = table.components.LoadPipeSchedules().DefaultView;
        // Sets SelectedItem to a string, while the items are DataRowViews.
        dgvScheduleNames.SelectedItem = currentName;
    }


    private void DgvPipe_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape clears both results so the caller sees an empty name and id.
            newName = "";
            componentgId = "";
            Close();
        }

        // Pass on to base for other behaviors.
        base.OnKeyDown(e);
    }

    private void PromptForScheule_MouseUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Any failure here, such as a click that is not on a grid cell, still closes the
            // dialog without setting a result.
            var dr = ((DataRowView)((DataGrid)e.Source).CurrentCell.Item).Row;

            table.components.setRow(dr);
            newName = table.components.Name;
            componentgId = table.components.GID;

            Close();
        }
        catch
        {
            Close();
        }
    }

    private void PromptForScheule_MouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        posX = p.X;
        posY = p.Y;
        // Closes once the pointer is more than 5 units outside the window, but only after more
        // than two moves were seen inside it. This keeps the dialog open if it first appears away
        // from the pointer.
        if (posX < -5 || posX > Width + 5 || posY < -5 || posY > Height + 5)
        {
            if (mouseEnter > 2) Close();
            return;
        }
        mouseEnter++;
    }

    private void PromptForScheule_Activated(object sender, EventArgs e)
    {
        // Capturing the mouse to the subtree sends it moves from outside the window, which the
        // leave check needs.
        Mouse.Capture(this, CaptureMode.SubTree);
    }
    public string newName { get; set; } = "";
    public string componentgId { get; set; } = "";
}

/*
 * Pops up a fitting list at the mouse pointer and returns the picked fitting through newName and
 * componentgId. The constructor places the window using the pointer, the parent's screen and a DPI
 * scale, then binds the grid. Once activated, the window captures the mouse. A click then resolves
 * the pick, and moving out after entering cancels it, which sets both results to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using vCalcData;
using ZenbeRel;

namespace vCalc.Dialogs
{
  /// <summary>
  /// Interaction logic for PromptForFitting.xaml
  /// </summary>
  public partial class PromptForFitting : Window
  {
    double posX;
    double posY;
    /// <summary>
    /// Counts pointer moves inside the window. Leaving cancels only after more than two, so a
    /// pointer that starts outside does not close the dialog at once.
    /// </summary>
    int mouseEnter;
    string currentName = "";
    public string newName { set; get; } = "";
    public string componentgId { set; get; } = "";
    public PromptForFitting(Window parent, string CurrentName, string schedulegId)
    {
      // get the mouse position relative to the parent window 
      Point parentMousePosition = Mouse.GetPosition(parent);
      InitializeComponent();
      WindowStartupLocation = WindowStartupLocation.Manual;
      var screens = System.Windows.Forms.Screen.AllScreens;
      // The screen that holds the parent window.
      var lastScreen = System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle);
      double CaptionHeight = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;
      // Ratio of the parent screen's working area to the primary screen size, used to turn pixel
      // values into WPF units; e.g. 3840 over 1920 gives 2, halving the caption height.
      var scale = Math.Max(lastScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, lastScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
      double scaledCaptionheight = CaptionHeight / scale;
      // Tests the application's main window, not the parent. When it is maximized, the pointer
      // offset is used directly as window coordinates.
      if (Application.Current != null && Application.Current.MainWindow.WindowState == WindowState.Maximized)
      {
        if (System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(parent).Handle).Primary)
        {
          Left = parentMousePosition.X;
          Top = parentMousePosition.Y + scaledCaptionheight;
        }
        else // maximized on secondary screen
        {
          // With exactly two screens the parent screen's working-area origin
          // is added; with more screens the window is centred on its owner instead.
          if (screens.Length == 2)
          {
            Left = parentMousePosition.X + lastScreen.WorkingArea.Left / scale;
            Top = parentMousePosition.Y + scaledCaptionheight + lastScreen.WorkingArea.Top/scale;
          }
          else  // maximized on secondary screen, but not snapped to primary screen
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
      }
      else
      {
        // Here the pointer offset is relative to the parent, so the parent's Left and Top are
        // added to it.
        Top = parentMousePosition.Y + parent.Top + scaledCaptionheight;
        Left = parentMousePosition.X + parent.Left;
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
      res.localizationEvent += new res.localizationEventDelegate(localize);
      // Unsubscribing on close stops the shared localization event from calling into the closed
      // window.
      Closed += (s, e) => res.localizationEvent -= localize;
    }
    private void localize(string name = "")
    {
    }
    private void bindControls()
    {
      dgvFittings.ItemsSource = Fittings.dSystemComponentToPick;
    }
    private void DgvPipe_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        newName = null;
        componentgId = null;
        Close();
      }
      base.OnKeyDown(e);
    }
    private void PromptForScheule_MouseUp(object sender, MouseButtonEventArgs e)
    {
      try
      {
        // Expects the click's source to be the grid, with a key/name pair in its current cell.
        // Otherwise a cast throws, and the catch only closes the window.
        long fKey = ((KeyValuePair<long, string>)((DataGrid)e.Source).CurrentCell.Item).Key;
        string fNewKey = "";
        string fComponentgId = "";
        // Key 0 skips the lookup, so both results stay empty strings.
        if (fKey != 0)
        {
          vCalcData.table.components.getComponentForFitting(fKey, vCalcData.table.projectInformation.FittingStandard, ref fNewKey, ref fComponentgId);
          newName = fNewKey;
          componentgId = fComponentgId;
        }
        Close();
      }
      catch
      {
        Close();
      }
    }
    private void PromptForScheule_MouseMove(object sender, MouseEventArgs e)
    {
      Point point = e.GetPosition(this);
      posX = point.X;
      posY = point.Y;
      // Because of the capture, moves outside the window still arrive here. Up to 5 units beyond
      // Width or Height still count as inside.
      if (posX < -5 || posX > Width+5 || posY < -5 || posY > Height+5)
      {
        if (mouseEnter > 2)
        {
          newName = null;
          componentgId = null;
          Close();
        }
      }
      else
        mouseEnter++;
    }
    private void PromptForScheule_Activated(object sender, EventArgs e)
    {
      // SubTree capture routes all mouse input to this window and its children, even when the
      // pointer is outside.
      Mouse.Capture(this, CaptureMode.SubTree);
    }
  }
}

/*
 * Opens a borderless-style picker window just below the current cell of a DataGrid, lists the
 * int/string pairs it is given, and records the key of the clicked row in selectedKey before
 * closing. The constructor converts the cell's screen position from physical pixels to WPF units
 * and sizes the grid from the height of the source grid's first row. Loaded moves the window above
 * the cell when it would overrun the main window. Escape closes it with a null selection, and once
 * activated it captures the mouse so that leaving the window after entering it also closes it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using winForms = System.Windows.Forms;

namespace vList.tabs {

  /// <summary>
  /// Interaction logic for PopUp.xaml
  /// </summary>
  public partial class PopUp : Window
  {
    private double scaleRatio;
  public object selectedKey { get; set; }
  double rowHeight;
  private Point screenCoordinates;

  double posX, posY;
  bool onPopup;

  public PopUp(object source, Dictionary<int, string> itemsSource) {

    // Physical pixels per WPF unit, taken as the larger of the width and height ratios; for
    // example, a 1920-pixel working area over a 1536-unit screen width gives 1.25.
    scaleRatio = Math.Max(winForms.Screen.PrimaryScreen.WorkingArea.Width  / SystemParameters.PrimaryScreenWidth 
                        , winForms.Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);

    InitializeComponent();

    var cell = ((DataGrid)source).CurrentCell.Column.GetCellContent(((System.Windows.Controls.DataGrid)source).CurrentCell.Item).Parent as System.Windows.Controls.DataGridCell;
    screenCoordinates = cell.PointToScreen(new Point(0, 0));
    // PointToScreen returns physical pixels, so dividing by the ratio brings the position back
    // into the units that Top and Left use.
    screenCoordinates.Y = screenCoordinates.Y / scaleRatio;
    screenCoordinates.X = screenCoordinates.X / scaleRatio;

    screenCoordinates.X += 2 / scaleRatio;
    screenCoordinates.Y += 2 / scaleRatio;;

    DataGridRow dataGridRow = GetFirstVisualChild<DataGridRow>((DataGrid)source);
    if (dataGridRow != null) { 
      rowHeight = dataGridRow.ActualHeight;
      // With more than eight items, the list is capped at six rows high and scrolls.
      if (itemsSource.Count > 8) {
        dgvPopUp.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
        dgvPopUp.Height = rowHeight * 6;
      }
    }

    
    // Places the popup one row below the cell's top edge; rowHeight stays 0 when the source grid
    // has no row.
    Top = screenCoordinates.Y + rowHeight;

    Left = screenCoordinates.X;
    dgvPopUp.ItemsSource = itemsSource;
    eventsOn();
  }

  /// <summary>
  /// Depth-first search that checks each child before descending into it, returning the first match
  /// or null when nothing matches or depObj is null.
  /// </summary>
  public static T GetFirstVisualChild<T>(DependencyObject depObj) where T : DependencyObject {
    if (depObj != null) {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) { 
        var child = VisualTreeHelper.GetChild(depObj, i);
        if (child != null && child is T) {
          return (T)child;
        }
        T childItem = GetFirstVisualChild<T>(child);
        if (childItem != null) { return childItem; }
      }
    }
    return null;
  }
  private void eventsOn() {
    PreviewKeyDown  += PopUp_PreviewKeyDown;
    MouseUp         += PopUp_MouseUp;
    Activated       += PopUp_Activated;
    MouseMove       += PopUp_MouseMove;
    Loaded          += PopUp_Loaded;
  }
  private void PopUp_Loaded(object sender, RoutedEventArgs e) {
    var screenHeight = Application.Current.MainWindow.Top + Application.Current.MainWindow.ActualHeight -5;
    // Flips the popup so its bottom sits at the cell's top when it would extend past five units
    // above the main window's bottom edge.
    if (Top + Height > screenHeight) {
      Top = screenCoordinates.Y - Height;
    }
  }
  private void PopUp_PreviewKeyDown(object sender, KeyEventArgs e) {
    if (e.Key == Key.Escape) {
      selectedKey = null;
      Close();
    }
    base.OnKeyDown(e);
  }
  private void PopUp_MouseUp(object sender, MouseButtonEventArgs e) {
    try {
      // Any click whose source is not a grid row with a pair throws on the cast and is ignored,
      // leaving the popup open.
      selectedKey = ((KeyValuePair<int, string>)((DataGrid)e.Source).CurrentCell.Item).Key;
      Close();
    } catch {}
  }

  private void PopUp_MouseMove(object sender, MouseEventArgs e) {
    Point p = e.GetPosition(this);
    posX = p.X;
    posY = p.Y;

        // Because the mouse is captured, moves outside the window still arrive here; onPopup keeps
        // the popup open until the pointer has been inside at least once.
        if (posX < 0 || posX > Width || posY < 0 || posY > Height)
    {
      if (onPopup)
      {
        Close();
      }
    }
    else
    {
      onPopup = true;
    }
  }

  private void PopUp_Activated(object sender, EventArgs e) {
    Mouse.Capture(this, CaptureMode.SubTree);
  }
}//CLASS ENDS
}//NAMESPACE ENDS

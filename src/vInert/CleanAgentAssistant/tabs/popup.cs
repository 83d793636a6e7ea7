/*
 * Shows integer keys with their text in a small pick list placed over the current cell of a
 * calling DataGrid, and reports the choice in selectedKey. The constructor converts the cell's
 * screen position by the display scale, places the window one row below the cell and limits its
 * height for long lists; Loaded then moves it above the cell if it would overrun the main window.
 * Escape clears selectedKey and closes, a mouse-up on a row stores that row's key and closes, and
 * leaving the window after being inside closes without changing the selection.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;

namespace CleanAgentAssistant.tabs {
    /// <summary>
    /// Interaction logic for popup.xaml
    /// </summary>
    public partial class PopUp : Window {

        public object selectedKey { get; set; }

        double scaleRatio;
        double rowHeight;
        Point screenCoordinates;
        double posX;
        double posY;
        /// <summary>
        /// Set once the pointer has been inside the window, so moves made while the pointer is
        /// still over the originating cell don't close the popup.
        /// </summary>
        bool onPopup = false;
        public PopUp(object source, Dictionary<int, string> itemsSource) {
            InitializeComponent();
            // Ratio of Windows Forms working-area pixels to WPF screen units: a 1920x1040 working
            // area over a 1280x720 screen gives 1.5 and 1.44, and the larger value, 1.5, is used.
            scaleRatio = Math.Max(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            // source must be a DataGrid with a current cell whose content is realized; otherwise a
            // cast or the Parent lookup throws.
            var cell = ((DataGrid)source).CurrentCell.Column.GetCellContent(((DataGrid)source).CurrentCell.Item).Parent as DataGridCell;
            screenCoordinates = cell.PointToScreen(new Point(0, 0));
            screenCoordinates.Y = screenCoordinates.Y / scaleRatio;
            screenCoordinates.X = screenCoordinates.X / scaleRatio;
            // Adds 2 / scaleRatio, matching a two-unit inset before the division above.
            screenCoordinates.X = screenCoordinates.X + 2 / scaleRatio;
            screenCoordinates.Y = screenCoordinates.Y + 2 / scaleRatio;

            var row = GetFirstVisualChild<DataGridRow>((DataGrid)source);
            if (row != null) {
                rowHeight = row.ActualHeight;
                // Lists of more than eight items get a scroll bar and a height of six rows; if no
                // row is found, rowHeight stays 0 and the popup opens at the cell's top edge.
                if (itemsSource.Count > 8) {
                    dgvPopUp.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                    dgvPopUp.Height = rowHeight * 6.0;
                }
            }
            
            Top = screenCoordinates.Y + rowHeight;
            Left = screenCoordinates.X;
            dgvPopUp.ItemsSource = itemsSource;
            eventsOn();
        }

        /// <summary>
        /// A depth-first search that checks each child before its descendants and returns the first
        /// match, or null when depObj is null or nothing matches.
        /// </summary>
        public static T GetFirstVisualChild<T>(DependencyObject depObj) where T : DependencyObject {

#pragma warning disable CS8603 // Possible null reference return.
            if (depObj != null) {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++) {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                        return (T)child;
                    T grandChild = GetFirstVisualChild<T>(child);
                    if (grandChild != null)
                        return grandChild;
                }
            }
#pragma warning restore CS8603 // Possible null reference return.
            return null;
        }

        private void eventsOn() {
            PreviewKeyDown += PopUp_PreviewKeyDown;
            MouseUp += PopUp_MouseUp;
            Activated += PopUp_Activated;
            MouseMove += PopUp_MouseMove;
            Loaded += PopUp_Loaded;
        }

        private void PopUp_Loaded(object sender, RoutedEventArgs e) {
            // Runs after layout so ActualHeight is known; if the popup would run past the main
            // window's bottom (less 5 units), it flips to open above the cell.
            var contentBottom = Application.Current.MainWindow.Top + Application.Current.MainWindow.ActualHeight - 5.0;
            if (Top + ActualHeight > contentBottom) {
                Top = screenCoordinates.Y - ActualHeight;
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
                var keyValuePair = (KeyValuePair<int, string>)((DataGrid)e.Source).CurrentCell.Item;  // Error when clicking a row to fast.
                selectedKey = keyValuePair.Key;
                Close();
            } catch { }
        }

        private void PopUp_MouseMove(object sender, MouseEventArgs e) {
            var mp = e.GetPosition(this);
            posX = mp.X;
            posY = mp.Y;
            if (posX < 0 || posX > ActualWidth || posY < 0 || posY > ActualHeight) {
                if (onPopup) Close();
            } else {
                onPopup = true;
            }
        }

        private void PopUp_Activated(object sender, EventArgs e) {
            // Capturing the subtree keeps mouse events arriving while the pointer is outside the
            // window, which MouseMove needs in order to notice the exit.
            Mouse.Capture(this, CaptureMode.SubTree);
        }
    }
}

/*
 * Shows a small borderless list of int/string pairs as a drop-down positioned under the current
 * cell of a DataGrid and records the key the user clicks. The constructor converts the cell's
 * screen position into window units, sizes the list from the grid's row height and wires handlers;
 * Loaded then flips the popup above the cell if it would run past the main window. After Activated
 * captures the mouse for the window's subtree, MouseMove closes the popup once the pointer has
 * been inside and then leaves. Escape closes it with selectedKey null, and a click closes it with
 * the clicked key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using vListData;
using BelsaVia;

namespace vList.tabs
{
    /// <summary>
    /// Interaction logic for PopUp.xaml
    /// </summary>
    public partial class PopUp : Window
    {
        /// <summary>
        /// Ratio of the WinForms working area to the WPF primary screen size, taking the larger of
        /// the width and height ratios; PointToScreen results are divided by it to get window
        /// coordinates.
        /// </summary>
        double scaleRatio;
        double rowHeight;
        Point screenCoordinates;
        /// <summary>
        /// Becomes true the first time the pointer is seen inside the popup; until then, moving
        /// outside does not close it.
        /// </summary>
        double posX, posY;
        bool onPopup;
        /// <summary>
        /// Key of the selected item
        /// </summary>
        public object selectedKey { get; set; }
        public PopUp(object source, Dictionary<int, string> itemsSource)
        {
            scaleRatio = Math.Max(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            InitializeComponent();

            // The source must be a DataGrid with a current cell; the cell content's parent is the
            // DataGridCell whose top-left corner anchors the popup.
            DataGridCell cell = (source as DataGrid).CurrentCell.Column.GetCellContent((source as DataGrid).CurrentCell.Item).Parent as DataGridCell;
            screenCoordinates = cell.PointToScreen(new Point(0, 0));
            screenCoordinates.Y /= scaleRatio;
            screenCoordinates.X /= scaleRatio;
            // Moves the anchor 2 units right and down, with the offset also divided by the ratio.
            screenCoordinates.X += 2 / scaleRatio;
            screenCoordinates.Y += 2 / scaleRatio;
            DataGridRow row = GetFirstVisualChild<DataGridRow>((source as DataGrid));
            if (row != null)
            {
                rowHeight = row.ActualHeight;
                // Above 8 items the list is capped at 6 rows and scrolls, e.g. a row height of 22
                // gives a height of 132. Without a row, rowHeight stays 0 and the popup opens at
                // the cell's top edge.
                if (itemsSource.Count > 8)
                {
                    dgvPopUp.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible;
                    dgvPopUp.Height = rowHeight * 6;
                }
            }

            Top = screenCoordinates.Y + rowHeight;
            Left = screenCoordinates.X;

            dgvPopUp.ItemsSource = itemsSource;
            eventsOn();
        }
        /// <summary>
        /// Searches the visual tree depth first, in child order, and returns the first match, so a
        /// match nested under an earlier child wins over a later sibling. It returns null for a
        /// null root or when nothing matches.
        /// </summary>
        public static T GetFirstVisualChild<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    var child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }

                    var childItem = GetFirstVisualChild<T>(child);
                    if (childItem != null) return childItem;
                }
            }

            return null;
        }
        private void eventsOn()
        {
            this.PreviewKeyDown += PopUp_PreviewKeyDown;
            this.MouseUp += PopUp_MouseUp;
            this.Activated += PopUp_Activated;
            this.MouseMove += PopUp_MouseMove;
            this.Loaded += PopUp_Loaded;
        }

        private void PopUp_Loaded(object sender, RoutedEventArgs e)
        {
            // Bottom limit is 5 units above the main window's bottom edge; a popup past it opens
            // above the cell instead, with its bottom at the cell's top.
            double dasHeight = Application.Current.MainWindow.Top + Application.Current.MainWindow.ActualHeight - 5;
            if (this.Top + this.Height > dasHeight)
            {
                this.Top = screenCoordinates.Y - this.Height;
            }
        }

        private void PopUp_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                selectedKey = null;
                Close();
            }
            base.OnKeyDown(e);
        }

        private void PopUp_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Reads the popup grid's current item as a pair. If the source is not a grid or
                // the item is not a pair, the exception is swallowed and the popup stays open.
                selectedKey = ((KeyValuePair<int, string>)(e.Source as DataGrid).CurrentCell.Item).Key;
                Close();
            }
            catch { }
        }
        private void PopUp_MouseMove(object sender, MouseEventArgs e)
        {
            Point pos = e.GetPosition(this);
            posX = pos.X;
            posY = pos.Y;
            // Bounds are the window's own Width and Height measured from its top-left corner;
            // these moves still arrive while outside because of the capture taken in Activated.
            if (posX < 0 || posX > Width || posY < 0 || posY > Height)
            {
                if (onPopup)
                    Close();
            }
            else
                onPopup = true;
        }
        private void PopUp_Activated(object sender, EventArgs e)
        {
            // SubTree capture sends mouse input to this window even when the pointer is outside
            // it, which the move and click handlers rely on.
            Mouse.Capture(this, CaptureMode.SubTree);
        }
    }
}

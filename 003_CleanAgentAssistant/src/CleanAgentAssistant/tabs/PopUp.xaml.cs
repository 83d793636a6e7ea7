/*
 * Shows a small window listing integer-keyed text entries in a grid, placed just under the current
 * cell of a caller's DataGrid, and reports the clicked entry's key through selectedKey. The
 * constructor converts the cell's screen position into WPF units and measures a row height from
 * the source grid. It also caps the list at six rows when more than eight entries are given. Once
 * shown, the window captures the mouse. Escape clears selectedKey and closes, a mouse-up on an
 * entry stores its key and closes, and moving the pointer out after it has been inside closes with
 * no choice.
 */
namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaction logic for PopUp.xaml
    /// </summary>
    public partial class PopUp : System.Windows.Window
    {
        private double scaleRatio;
        private double rowHeight;
        private System.Windows.Point screenCoordinates;
        private double posX;
        private double posY;
        private bool onPopup;

        public object selectedKey { get; set; }

        public PopUp(object source, System.Collections.Generic.Dictionary<int, string> itemsSource)
        {
            // Takes the larger of the ratios between the Forms working area, in device pixels, and
            // the WPF primary screen size, in device-independent units. For example, 1920x1040
            // against 1280x720 gives 1.5 and about 1.44, so the ratio is 1.5.
            this.scaleRatio = System.Math.Max(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width / System.Windows.SystemParameters.PrimaryScreenWidth, System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height / System.Windows.SystemParameters.PrimaryScreenHeight);

            this.InitializeComponent();

            System.Windows.Controls.DataGrid dg = (System.Windows.Controls.DataGrid)source;
            // The caller's grid must have a current cell whose content has been generated, because
            // the cell is reached through that content's parent.
            System.Windows.Controls.DataGridCell cell = dg.CurrentCell.Column.GetCellContent(dg.CurrentCell.Item).Parent as System.Windows.Controls.DataGridCell;
            this.screenCoordinates = cell.PointToScreen(new System.Windows.Point(0, 0));

            // PointToScreen returns device pixels, so dividing by the ratio gives the units Top
            // and Left expect.
            screenCoordinates.Y = screenCoordinates.Y / scaleRatio;
            screenCoordinates.X = screenCoordinates.X / scaleRatio;
            // The 2-pixel nudge is scaled the same way, so at a ratio of 1.5 it moves the window
            // about 1.33 units.
            this.screenCoordinates.Y += 2 / this.scaleRatio;
            this.screenCoordinates.X += 2 / this.scaleRatio;

            // The first row found in the source grid gives the row height, which is used as the
            // drop offset below the cell and as the unit for capping the list. If no row is found,
            // rowHeight stays 0 and the popup opens level with the cell with no height cap.
            System.Windows.Controls.DataGridRow test = GetFirstVisualChild<System.Windows.Controls.DataGridRow>(dg);
            if (test != null)
            {
                this.rowHeight = test.ActualHeight;
                // Nine or more entries get a six-row list with a visible scrollbar, while eight or
                // fewer keep the list's own height.
                if (itemsSource.Count > 8)
                {
                    this.dgvPopUp.VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Visible;
                    this.dgvPopUp.Height = this.rowHeight * 6;
                }
            }

            this.Top = this.screenCoordinates.Y + this.rowHeight;
            this.Left = this.screenCoordinates.X;
            this.dgvPopUp.ItemsSource = itemsSource;
            this.eventsOn();
        }

        /// <summary>
        /// Searches depth-first, testing each child before descending into it, and returns the
        /// first match at any depth. It returns null when depObj is null or nothing matches.
        /// </summary>
        public static T GetFirstVisualChild<T>(System.Windows.DependencyObject depObj) where T : System.Windows.DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    System.Windows.DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        return (T)child;
                    }
                    else
                    {
                        T childOfChild = GetFirstVisualChild<T>(child);

                        if (childOfChild != null)
                        {
                            return childOfChild;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Called once from the constructor, so each popup instance attaches its handlers exactly
        /// once.
        /// </summary>
        private void eventsOn()
        {
            this.PreviewKeyDown += this.PopUp_PreviewKeyDown;
            this.MouseUp += this.PopUp_MouseUp;
            this.Activated += this.PopUp_Activated;
            this.MouseMove += this.PopUp_MouseMove;
            this.Loaded += this.PopUp_Loaded;
        }

        private void PopUp_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // If the popup would extend past the main window's bottom edge (less a 5-unit margin),
            // it is flipped to open above the cell. ActualHeight holds the measured height even
            // under SizeToContent.
            double ptHeight = System.Windows.Application.Current.MainWindow.Top + System.Windows.Application.Current.MainWindow.ActualHeight - 5;
            if ((this.Top + this.ActualHeight) > ptHeight)
            {
                this.Top = this.screenCoordinates.Y - this.ActualHeight;
            }
        }

        private void PopUp_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                // Null tells the caller the popup was dismissed without a choice.
                this.selectedKey = null;
                this.Close();
            }
            base.OnKeyDown(e);
        }

        private void PopUp_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Any mouse-up whose source is not the grid, or whose current item is not an
                // int/string pair, throws and is swallowed, so the popup stays open until an entry
                // is hit.
                System.Collections.Generic.KeyValuePair<int, string> pair = (System.Collections.Generic.KeyValuePair<int, string>)((System.Windows.Controls.DataGrid)e.Source).CurrentCell.Item;
                this.selectedKey = pair.Key;
                this.Close();
            }
            catch { }
        }

        private void PopUp_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            System.Windows.Point Position = e.GetPosition(this);
            this.posX = Position.X;
            this.posY = Position.Y;
            // ActualWidth and ActualHeight hold the measured size even under SizeToContent, so
            // leaving through any edge counts as outside.
            if (this.posX < 0 || this.posX > this.ActualWidth || this.posY < 0 || this.posY > this.ActualHeight)
            {
                // onPopup becomes true only after the pointer has been inside, so a popup that
                // opens away from the pointer is not closed by the first move.
                if (this.onPopup)
                {
                    this.Close();
                }
            }
            else
            {
                this.onPopup = true;
            }
        }
        private void PopUp_Activated(object sender, System.EventArgs e)
        {
            // SubTree capture lets the grid inside the window still get its own mouse events,
            // while moves and releases outside the window are still routed here.
            System.Windows.Input.Mouse.Capture(this, System.Windows.Input.CaptureMode.SubTree);
        }
    }
}

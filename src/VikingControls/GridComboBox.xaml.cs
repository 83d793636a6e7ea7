using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for GridComboBox.xaml: a drop-down for a data grid cell. A click raises
    /// popupOpen, where the host fills the popup grid with key/value pairs, and opens the popup;
    /// a click on a row stores that pair in selection, closes the popup and raises valueChanged.
    /// The cell shows the column of its data row that has the control's Name, unless
    /// selectedValue is set.
    /// </summary>
    public partial class GridComboBox : UserControl
    {
        public delegate void popupOpenDelegate(object sender, DataGrid dataGrid);
        public delegate void valueChangedDelegate(object sender);
        public delegate void buttonClickDelegate(object sender, object button);

        public event popupOpenDelegate popupOpen;
        public event valueChangedDelegate valueChanged;
        public event buttonClickDelegate buttonClick;

        public dynamic selection;
        public DataRowView callingDataRow = null;

        public GridComboBox()
        {
            InitializeComponent();
        }

        public string selectionType { get; set; }

        public string selectedValue
        {
            get { return this.text.Text; }
            set { this.text.Text = value; }
        }

        public string btnComponentText
        {
            get { return this.btnCMgr.Text; }
            set { showButton(this.btnCMgr, value); }
        }

        public string btnHelpText
        {
            get { return this.btnHelp.Text; }
            set { showButton(this.btnHelp, value); }
        }

        private static void showButton(ActionButton button, string text)
        {
            button.Text = text;
            button.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        public void closePopup()
        {
            this.popup.IsOpen = false;
        }

        private void GridComboBox_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(this.Name) && BindingOperations.GetBinding(this.text, TextBlock.TextProperty) == null && this.text.Text == "")
            {
                this.text.SetBinding(TextBlock.TextProperty, new Binding(this.Name) { Mode = BindingMode.OneWay });
            }
        }

        private void GridComboBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks inside the open popup bubble up to here as well; they are left to the grid.
            if (this.popup.IsOpen)
            {
                return;
            }
            this.dataGrid.SelectedItem = null;
            this.popupOpen?.Invoke(this, this.dataGrid);
            this.popup.IsOpen = true;
        }

        private void DataGrid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DataGridRow row = ItemsControl.ContainerFromElement(this.dataGrid, (DependencyObject)e.OriginalSource) as DataGridRow;
            if (row == null)
            {
                return;
            }
            e.Handled = true;
            this.selection = row.Item;
            closePopup();
            this.valueChanged?.Invoke(this);
        }

        private void Button_Click(object sender, EventArgs e)
        {
            ((ActionButton)sender).Selected = false;
            this.buttonClick?.Invoke(this, sender);
        }
    }
}

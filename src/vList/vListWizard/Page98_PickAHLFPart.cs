/*
 * Picks an external class, fitting and size for part export naming, in one of three modes chosen
 * by the constructor argument. A string argument only builds names into the static size,
 * class_name and size_class_name. A null argument adds a new mapping through mapParts.add. A
 * DataRow argument updates that row's export name. Choosing a class fills the fitting list, and
 * choosing a fitting fills the size list.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using vListData;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for page98_PickAHLFPart.xaml
    /// </summary>
    public partial class Page98_PickAHLFPart : Page
    {
        /// <summary>
        /// These statics are reset by each constructor and read by the caller after the page
        /// closes.
        /// </summary>
        public static string size_class_name = null;
        public static string size = null;
        public static string class_name = null;

        public static bool isCanceled = true;

        private readonly DataRow dataRow;
        private readonly bool isComponentsPartsAddAPart;
        /// <summary>
        /// True whenever no DataRow was given, which includes the string mode, so the string mode
        /// also shows the free-entry size grid.
        /// </summary>
        private bool isAddAPart => (dataRow == null);
        private readonly vWizard parent;
        public Page98_PickAHLFPart(vWizard parent, object obj)
        {
            this.parent = parent;
            if (obj != null)
            {
                // Only the type matters; the text of the string is never read.
                if (obj.GetType() == typeof(String)) isComponentsPartsAddAPart = true;
                else
                {
                    dataRow = (DataRow)obj;
                }
            }

            parent.Height = 155;
            parent.Width = 350;
            InitializeComponent();
            btnNext.Click += BtnNext_Click;

            size_class_name = null;
            size = null;
            class_name = null;

            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {

            if (isComponentsPartsAddAPart)
            {
                // The four size parts are joined with " x " and empty parts are skipped; for
                // example "2", "1", "" and "" give "2 x 1".
                var newSize = d1.Text;
                if (d2.Text != "") newSize += " x " + d2.Text;
                if (d3.Text != "") newSize += " x " + d3.Text;
                if (d4.Text != "") newSize += " x " + d4.Text;
                size = newSize.Trim();

                // Class and fitting text are joined with no separator before trimming.
                class_name = cbxClass.Text + cbxFitting.Text;
                class_name = class_name.Trim();

                size_class_name = size + " " + class_name;
            }
            else
            {
                if (isAddAPart)
                {
                    // Nothing is added unless a fitting is selected; the page still closes.
                    if (cbxFitting.SelectedValue != null)
                        table.mapParts.add(cbxClass.Text, cbxFitting.Text, d1.Text, d2.Text, d3.Text, d4.Text);
                }
                else
                {
                    // The row is updated only when a size is both selected and non-empty.
                    if (cbxSize.SelectedValue != null && cbxSize.Text != "")
                        table.mapParts.updateExport(dataRow, cbxClass.Text, cbxFitting.Text, cbxSize.Text);
                }
            }
            parent.close();
            // Reached on every OK path, so the result is not canceled even when nothing was saved.
            isCanceled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            if (isAddAPart)
                parent.wTitle.Text = "Create export name";

            cbxClass.ItemsSource = table.mapParts.getExternalClassNames();

            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();
            cbxFitting.SelectionChanged += cbxFitting_SelectionChanged;
            cbxClass.SelectionChanged += cbxClass_SelectionChanged;
        }

        private void eventsOff()
        {
            cbxFitting.SelectionChanged -= cbxFitting_SelectionChanged;
            cbxClass.SelectionChanged -= cbxClass_SelectionChanged;
        }

        private void cbxClass_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxClass.SelectedValue == null) return;
            cbxFitting.ItemsSource = table.mapParts.getExternalFittingNames(cbxClass.SelectedValue.ToString());
        }

        private void cbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxFitting.SelectedValue == null) return;
            // The size list depends on both the current class and the current fitting.
            cbxSize.ItemsSource = table.mapParts.getExternalFittingSize(cbxClass.SelectedValue.ToString(), cbxFitting.SelectedValue.ToString());
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            parent.wTitle.Text = "Select external part name";
            lblClass.Text = "Class";
            lblFitting.Text = "Fitting";
            lblSize.Text = "Size";
            // Add mode shows the free-entry size grid; edit mode shows the size combo instead.
            grdSize.Visibility = isAddAPart ? Visibility.Visible : Visibility.Collapsed;
            cbxSize.Visibility = !isAddAPart ? Visibility.Visible : Visibility.Collapsed;
        }

        private void bindControls()
        {
            // Each size box gets its own readForPopup call rather than one shared result.
            d1.ItemsSource = table.sizes.readForPopup();
            d2.ItemsSource = table.sizes.readForPopup();
            d3.ItemsSource = table.sizes.readForPopup();
            d4.ItemsSource = table.sizes.readForPopup();
        }
    }
}

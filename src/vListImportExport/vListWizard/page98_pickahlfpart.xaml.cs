/*
 * A dialog page for picking an external part name by class, fitting and size, working in one of
 * three modes set by the constructor argument. A string asks only for a composed name, which is
 * left in the static fields. A DataRow updates that row's export mapping through
 * mapParts.updateExport. Null adds a new part mapping through mapParts.add. Choosing a class fills
 * the fitting list, and choosing a fitting fills the size list. The constructor resets the static
 * results and isCanceled, so the caller reads them after the host dialog closes.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

using ZenbeRel;
using vListData;

namespace vListWizard
{
    public partial class Page98_PickAHLFPart : Page
    {
        /// <summary>
        /// These static results are set only in string mode, and they stay null in the other modes.
        /// </summary>
        public static string size_class_name = null;
        public static string size = null;
        public static string class_name = null;
        public static bool isCanceled = true;
        readonly DataRow dataRow;
        readonly bool isComponentsPartsAddAPart;
        readonly vWizard parent;
        /// <summary>
        /// A null row also holds in string mode, so both adding modes show the free-entry size
        /// boxes and the add title.
        /// </summary>
        bool isAddAPart => dataRow == null;

        public Page98_PickAHLFPart(vWizard parent, object obj)
        {
            this.parent = parent;
            if (obj != null)
            {
                // The check is for the exact type. Any other non-null object is cast to DataRow,
                // and the cast throws if it is not one.
                if (obj.GetType() == typeof(string))
                {
                    isComponentsPartsAddAPart = true;
                }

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
                // Later texts are added only when they are not empty. For example, "4", "2", "",
                // "" gives "4 x 2".
                string sz1 = d1.Text;
                if (d2.Text != "") sz1 = sz1 + " x " + d2.Text;
                if (d3.Text != "") sz1 = sz1 + " x " + d3.Text;
                if (d4.Text != "") sz1 = sz1 + " x " + d4.Text;
                size = sz1.Trim();
                // Class and fitting texts are joined with no separator. The full name is the size,
                // a space, then that class text.
                class_name = cbxClass.Text + cbxFitting.Text;
                class_name = class_name.Trim();
                size_class_name = size + " " + class_name;
            }
            else if (isAddAPart)
            {
                // With no fitting chosen nothing is added, yet the dialog still closes as not
                // cancelled.
                if (cbxFitting.SelectedValue != null)
                {
                    vListData.table.mapParts.add(cbxClass.Text, cbxFitting.Text, d1.Text, d2.Text, d3.Text, d4.Text);
                }
            }
            else
            {
                // An update needs a size that is both selected and non-empty.
                if (cbxSize.SelectedValue != null)
                {
                    if (cbxSize.Text != "")
                    {
                        vListData.table.mapParts.updateExport(dataRow, cbxClass.Text, cbxFitting.Text, cbxSize.Text);
                    }
                }
            }

            // Every path reaches this point, so isCanceled becomes false even when nothing was
            // saved.
            parent.close();
            isCanceled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            // This runs after localize, which sets the general title, so the add-mode title takes
            // its place.
            if (isAddAPart) parent.wTitle.Text = "Create export name";

            cbxClass.ItemsSource = vListData.table.mapParts.getExternalClassNames();

            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }


        #region events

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
            // Changing the class replaces the fitting list. The size list keeps its old items
            // until a fitting is chosen.
            cbxFitting.ItemsSource = vListData.table.mapParts.getExternalFittingNames(cbxClass.SelectedValue.ToString());
        }

        private void cbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxFitting.SelectedValue == null) return;
            cbxSize.ItemsSource = vListData.table.mapParts.getExternalFittingSize(cbxClass.SelectedValue.ToString(), cbxFitting.SelectedValue.ToString());
        }

        #endregion
        #region utils

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = "Select external part name";
            lblClass.Text = "Class";
            lblFitting.Text = "Fitting";
            lblSize.Text = "Size";
            // Update mode shows only the size drop-down, and both adding modes show only the grid
            // of size boxes.
            grdSize.Visibility = isAddAPart ? Visibility.Visible : Visibility.Collapsed;
            cbxSize.Visibility = !isAddAPart ? Visibility.Visible : Visibility.Collapsed;
        }


        private void bindControls()
        {
            // Each box gets its list from its own call rather than sharing one result.
            d1.ItemsSource = vListData.table.sizes.readForPopup();
            d2.ItemsSource = vListData.table.sizes.readForPopup();
            d3.ItemsSource = vListData.table.sizes.readForPopup();
            d4.ItemsSource = vListData.table.sizes.readForPopup();
        }
        #endregion

    }


}

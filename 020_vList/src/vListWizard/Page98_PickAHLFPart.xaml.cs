/*
 * Page for choosing or composing an external part name from a class, a fitting and a size. It has
 * three modes, chosen by the constructor argument. A string composes a size and class name for the
 * caller through static fields. Null adds a new mapping through mapParts.add. A DataRow updates
 * that row's export through mapParts.updateExport. Selecting a class fills the fitting list, and
 * selecting a fitting fills the size list. The static results are reset in each constructor, and
 * isCanceled is cleared only when OK is pressed.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;
using vListReports;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page98_PickAHLFPart.xaml
    /// </summary>
    public partial class Page98_PickAHLFPart : Page
    {
        public static string size_class_name = null;
        public static string size = null;
        public static string class_name = null;
        public static bool isCanceled = true;

        /// <summary>
        /// isAddAPart is also true in string mode, where dataRow stays null. BtnNext_Click checks
        /// the string mode first, but localize and Window_Loaded use this property. So string mode
        /// also shows the four size boxes and the "Create export name" title.
        /// </summary>
        private bool isAddAPart => dataRow == null;

        private readonly DataRow dataRow;
        private readonly vWizard parent;
        private readonly bool isComponentsPartsAddAPart = false;

        public Page98_PickAHLFPart(vWizard parent, object obj)
        {
            this.parent = parent;
            if (obj != null)
            {
                // The check needs the exact type string. Any other non-null argument that is not a
                // DataRow throws InvalidCastException at the cast.
                if (obj.GetType() == typeof(string))
                    isComponentsPartsAddAPart = true;
                else
                    dataRow = (DataRow)obj;
            }
            parent.Height = 155;
            parent.Width = 350;
            this.InitializeComponent();
            btnNext.Click += BtnNext_Click;

            // Resetting the statics keeps a caller from reading results left by an earlier page.
            size_class_name = null;
            size = null;
            class_name = null;
            isCanceled = true;
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (isComponentsPartsAddAPart)
            {
                // Worked example: d1 "2", d2 "1" and d3, d4 empty give size "2 x 1". Class "A"
                // with fitting "B" gives "AB", with no separator, so size_class_name becomes "2 x
                // 1 AB".
                string s = d1.Text;
                if (d2.Text != "")
                {
                    s += $" x {d2.Text}";
                }
                if (d3.Text != "")
                {
                    s += $" x {d3.Text}";
                }
                if (d4.Text != "")
                {
                    s += $" x {d4.Text}";
                }
                size = s.Trim();
                class_name = cbxClass.Text + cbxFitting.Text;
                class_name = class_name.Trim();
                size_class_name = size + " " + class_name;

            }
            else if (isAddAPart)
            {
                // Without a selected fitting, nothing is added, yet the window still closes with
                // isCanceled false.
                if (cbxFitting.SelectedValue != null)
                    vListData.table.mapParts.add(cbxClass.Text, cbxFitting.Text, d1.Text, d2.Text, d3.Text, d4.Text);
            }
            else
            {
                // The update needs a selected size whose text is also non-empty.
                if (cbxSize.SelectedValue != null)
                    if (cbxSize.Text != "")
                        vListData.table.mapParts.updateExport(dataRow, cbxClass.Text, cbxFitting.Text, cbxSize.Text);
            }
            parent.close();
            isCanceled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            if (isAddAPart)
                parent.wTitle.Text = "Create export name";

            cbxClass.ItemsSource = vListData.table.mapParts.getExternalClassNames();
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
            if (cbxClass.SelectedValue == null)
                return;
            // A new class replaces the fitting list, but the current size list is left as it was.
            cbxFitting.ItemsSource = vListData.table.mapParts.getExternalFittingNames(cbxClass.SelectedValue.ToString());
        }

        private void cbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxFitting.SelectedValue == null)
                return;
            // The class value is read without a null check. This works because fittings are only
            // listed after a class was selected.
            cbxSize.ItemsSource = vListData.table.mapParts.getExternalFittingSize(cbxClass.SelectedValue.ToString(), cbxFitting.SelectedValue.ToString());
        }

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = "Select external part name";
            lblClass.Text = "Class";
            lblFitting.Text = "Fitting";
            lblSize.Text = "Size";
            // Add mode shows the four free size boxes. Edit mode shows the size combo instead.
            grdSize.Visibility = isAddAPart ? Visibility.Visible : Visibility.Hidden;
            cbxSize.Visibility = !isAddAPart ? Visibility.Visible : Visibility.Hidden;
        }

        private void bindControls()
        {
            // Each of the four dimension boxes is filled by its own readForPopup call.
            d1.ItemsSource = table.sizes.readForPopup();
            d2.ItemsSource = table.sizes.readForPopup();
            d3.ItemsSource = table.sizes.readForPopup();
            d4.ItemsSource = table.sizes.readForPopup();
        }
    }
}

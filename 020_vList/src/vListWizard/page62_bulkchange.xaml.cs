/*
 * A WPF wizard page that collects a replacement value for one field of a bulk-change request and
 * applies it. The constructor takes the request object and sizes the shared wizard window by field
 * name. On load, localize fills the labels, bindControls shows one input and fills its list, and
 * eventsOn attaches the handlers. The input is a dropdown, a category and component dropdown pair,
 * a free-text box, or a preset toggled value, chosen by field, table name and
 * componentKeyPad.CurrentType. Choosing in cbx fills cbx2, and Apply copies the inputs into the
 * request, asks for confirmation, hands it to BulkChange and closes the window.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using vListData;
using vListUtils;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page62_BulkChange.xaml
    /// </summary>
    public partial class Page62_BulkChange : System.Windows.Controls.Page
    {

        /// <summary>
        /// The request being edited: bindControls reads it and, for fabricate fields, rewrites
        /// currentValue and newValue; BtnNext_Click fills newGid, newComponentGid, newValue and
        /// sometimes length or currentValue before passing it to BulkChange.
        /// </summary>
        private readonly vListData.BulkChange.BulkChangeInfo bulkChangeInfo;
        public string ComboSelection { get; set; }
        public Dictionary<string, string> ComboItems { get; set; } = new Dictionary<string, string>() { };
        /// <summary>
        /// Single "None" entry that is unioned in front of the fitting lists. Cbx_SelectionChanged
        /// treats the "None" key as no category and leaves cbx2 hidden.
        /// </summary>
        private readonly Dictionary<string, string> dNone = new Dictionary<string, string>() { { "None", "None" } };
        /// <summary>
        /// The argument must be a BulkChangeInfo, because the direct cast throws on any other type.
        /// Fitting fields get a 275 by 175 window, pipe_name gets 375 by 150, and every other field
        /// gets 250 by 150.
        /// </summary>
        public Page62_BulkChange(object obj)
        {
            bulkChangeInfo = (vListData.BulkChange.BulkChangeInfo)obj;

            if (bulkChangeInfo.field == "fitting"
                || bulkChangeInfo.field == "start_fitting_name"
                || bulkChangeInfo.field == "second_fitting_name")
            {
                DalsaVia.appInfo.wizardWindow.Width = 275;
                DalsaVia.appInfo.wizardWindow.Height = 175;
            }
            else
                if (bulkChangeInfo.field == "pipe_name")
            {
                DalsaVia.appInfo.wizardWindow.Width = 375;
                DalsaVia.appInfo.wizardWindow.Height = 150;
            }
            else
            {
                DalsaVia.appInfo.wizardWindow.Width = 250;
                DalsaVia.appInfo.wizardWindow.Height = 150;

            }
            // The controls exist only after this call, so all control setup waits for
            // Window_Loaded.
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // localize runs first because bindControls may overwrite the label texts it sets.
            // Handlers are attached last, so filling the combo sources cannot run
            // Cbx_SelectionChanged.
            this.localize();
            this.bindControls();

            this.eventsOn();
        }

        /// <summary>
        /// Key of the item last selected in cbx, kept as text and passed to the lookups that fill
        /// cbx2.
        /// </summary>
        private string categoryGid = "";

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            this.eventsOff();
        }


        private void eventsOn()
        {
            // Detaching first keeps each handler attached at most once, however often this runs.
            // Removing a handler that is not attached does nothing.
            this.eventsOff();
            btnNext.Click += BtnNext_Click;
            btnCancel.Click += BtnCancel_Click;
            valText.LostFocus += ValText_LostFocus;
            cbx.SelectionChanged += Cbx_SelectionChanged;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            btnCancel.Click -= BtnCancel_Click;
            valText.LostFocus -= ValText_LostFocus;
            cbx.SelectionChanged -= Cbx_SelectionChanged;
        }

        private void ValText_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the text box runs the full Apply path, including the confirmation prompt.
            // The null event args are never read there.
            this.BtnNext_Click(sender, null);
        }

        /// <summary>
        /// the user Apply click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Handlers stay off while Apply runs so that it cannot be re-entered. Every early
            // return below re-attaches them, and only a completed change closes the window
            // instead.
            this.eventsOff();
            // ISP drop pieces use a single list of components, so cbx holds the component gid and
            // there is no category gid to store.
            if (bulkChangeInfo.field == "fitting" && bulkChangeInfo.tableName == vListData.table.ispDropPieces.TableName)
            {
                bulkChangeInfo.newGid = "";
                bulkChangeInfo.newComponentGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newValue = vListData.table.components.getFittingName(bulkChangeInfo.newComponentGid);
            }
            else
            if (bulkChangeInfo.field == "fitting")
                {
                    // Two-level pick: cbx holds the category gid and cbx2 the component gid. The
                    // stored display value is the fitting name looked up from that component.
                    bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                    bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                    bulkChangeInfo.newValue = vListData.table.components.getFittingName(bulkChangeInfo.newComponentGid);
                }
                else
                 if (bulkChangeInfo.field == "start_fitting_name")
                {
                    bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                    bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                    bulkChangeInfo.newValue = vListData.table.components.getFittingName(bulkChangeInfo.newComponentGid);
                }
                else
                 if (bulkChangeInfo.field == "second_fitting_name")
                {
                    bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                    bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                    bulkChangeInfo.newValue = vListData.table.components.getFittingName(bulkChangeInfo.newComponentGid);
                }
                else
                 if (bulkChangeInfo.field == "pipe_name")
                {
                    bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                    bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                    // Same two-level pick, but the display name comes from the pipe lookup.
                    bulkChangeInfo.newValue = vListData.table.components.getPipeName(bulkChangeInfo.newComponentGid);
                }
                else
                 if (bulkChangeInfo.field == "hanger_kit_name")
                {
                    bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                    bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                    bulkChangeInfo.newValue = cbx2.Text;
                    // An empty cbx2 text means no kit was chosen, so nothing changes and the page
                    // stays open.
                    if (cbx2.Text == "")
                    {
                        this.eventsOn();
                        return;
                    }
                }
                else
                if (cbx.Visibility == Visibility.Visible)
            {
                if (cbx.SelectedValue == null)
                {
                    this.eventsOn();
                    return;
                }
                bulkChangeInfo.newValue = cbx.Text;
                bulkChangeInfo.newGid = cbx.SelectedValue.ToString();
            }
            else
                    if (vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.Length ||
                    vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.RunLength ||
                    vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.CenterLength)
            {
                // Length-type text is parsed by convert.checkString. Any result other than valid
                // shows the matching message text and keeps the page open.
                Messages.eNumber msgIdx = convert.checkString(valText.Text, out double value, false);
                if (msgIdx != Messages.eNumber.valid)
                {
                    BelsaVia.MsgBox.Show(Messages.MessageText[msgIdx].Msg, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    this.eventsOn();
                    return;
                }
                // A valid number is kept three ways: raw in length, as feet text for display, and
                // as its ToString form in newGid.
                bulkChangeInfo.length = value;
                bulkChangeInfo.newValue = convert.DoubleToFeetString(value, false);
                bulkChangeInfo.newGid = value.ToString();
            }
            else
        if (bulkChangeInfo.field == "line_name")
            {
                // For line names the old prefix comes from the editable valFrom2 box, so the user
                // can also change the value being matched.
                bulkChangeInfo.currentValue = this.valFrom2.Text;
                bulkChangeInfo.newGid = this.valText.Text;
                bulkChangeInfo.newValue = this.valText.Text;
            }
            else
            {
                // Free-text fallback. For fabricate fields it picks up the toggled text that
                // bindControls put in valText, unless CurrentType is a length type.
                bulkChangeInfo.newGid = this.valText.Text;
                bulkChangeInfo.newValue = this.valText.Text;
            }

            // Answering No keeps the page open with handlers re-attached. Yes goes on to apply the
            // change.
            if (BelsaVia.MsgBox.Show(string.Format(ZenbeRel.res.Str("Are you sure you want to change {0} to {1}?"),
                bulkChangeInfo.currentValue,
                bulkChangeInfo.newValue), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
            {
                this.eventsOn();
                return;
            }
            // The filled request goes to the BulkChange constructor, and the new instance is not
            // stored.
            new vListData.BulkChange(bulkChangeInfo);
            DalsaVia.appInfo.wizardWindow.close();
        }

        /// <summary>
        /// the user clicked Cancel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Closes without writing anything into the request.
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("Apply");
            btnCancel.Text = ZenbeRel.res.Str("Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Bulk Change");
            this.lblmsg.Text = ZenbeRel.res.Str("Enter the label prefix to change"); ;
            this.lblFrom1.Text = ZenbeRel.res.Str("Current value:");
            // Shows the raw stored current value. bindControls replaces it for fabricate and
            // fittingAndSize fields.
            this.lblFrom2.Text = bulkChangeInfo.currentValue;
            this.lblTo.Text = ZenbeRel.res.Str("Change to:");
        }

        /// <summary>
        /// Everything starts hidden, and the chain of checks below makes exactly one input visible.
        /// The first matching branch wins, so order matters. For example, field2 "fittingAndSize"
        /// is tested before any field check, and a weld-outlet fitting takes its branch even when
        /// its table is ISP drop pieces.
        /// </summary>
        private void bindControls()
        {
            valTo.Visibility = Visibility.Collapsed;
            cbx.Visibility = Visibility.Collapsed;
            valText.Visibility = Visibility.Collapsed;
            lblFrom2.Visibility = Visibility.Visible;
            valFrom2.Visibility = Visibility.Collapsed;
            this.lblmsg.Visibility = Visibility.Collapsed;
            // cbx2 and its label stay hidden until Cbx_SelectionChanged shows them for the fields
            // that need a second pick.
            lblTo2.Visibility = cbx2.Visibility = Visibility.Collapsed;
            if (bulkChangeInfo.field == "fabricate" || bulkChangeInfo.field == "fabricate_hanger")
            {
                valTo.Visibility = Visibility.Visible;
                // The stored value "1" means true and anything else false. The new value is always
                // the opposite. For "1": lblFrom2 shows "True", while valTo, valText and newValue
                // become "False".
                var newTrue = (bulkChangeInfo.currentValue == "1");
                this.valTo.Text = !newTrue ? "True" : "False";
                bulkChangeInfo.currentValue = newTrue ? "True" : "False"; ;
                this.lblFrom2.Text = newTrue ? "True" : "False";
                this.valText.Text = bulkChangeInfo.newValue = this.valTo.Text;
            }
            else
        if (bulkChangeInfo.field == "line_name")
            {
                this.lblmsg.Visibility = Visibility.Visible;
                this.lblFrom2.Visibility = Visibility.Collapsed;
                this.valFrom2.Visibility = Visibility.Visible;
                this.valFrom2.Text = bulkChangeInfo.currentValue;
                this.valText.Visibility = Visibility.Visible;
            }
            else
            if (bulkChangeInfo.field2 == "fittingAndSize")
            {
                cbx.Visibility = Visibility.Visible;
                Dictionary<string, string> components = new Dictionary<string, string>();
                // Unioning with an empty dictionary leaves just the weld-outlet subcategories,
                // with no "None" entry.
                this.cbx.ItemsSource = components.Union(vListData.BulkChange.getWeldOutletSubCategorys());
                vListData.table.componentParts.getFittingSizes(bulkChangeInfo.row, out string mats, out string size);
                this.lblFrom1.Text = ZenbeRel.res.Str("Current:");
                // The current label combines the row's fitting size with the current value. A size
                // of "2" and a value of "Tee" would show "2 Tee".
                this.lblFrom2.Text = size + " " + bulkChangeInfo.currentValue;
                this.lblTo.Text = ZenbeRel.res.Str("Change to");
            }
            else
            if (bulkChangeInfo.field == "fitting" && bulkChangeInfo.isWeldOutlet)
            {
                cbx.Visibility = Visibility.Visible;
                this.cbx.ItemsSource = dNone.Union(vListData.BulkChange.getWeldOutletSubCategorys());
                this.lblTo.Text = ZenbeRel.res.Str("New Subcategory");
                this.lblTo2.Text = ZenbeRel.res.Str("New Component");
            }
            else
            if (bulkChangeInfo.field == "fitting" && bulkChangeInfo.tableName == vListData.table.ispDropPieces.TableName)
            {
                // ISP drop fittings are listed as components directly. Cbx_SelectionChanged skips
                // this table, so cbx2 stays hidden.
                this.cbx.ItemsSource = dNone.Union(vListData.table.components.getComponentsISPDropFittings());
                cbx.Visibility = Visibility.Visible;
                this.lblTo.Text = ZenbeRel.res.Str("New Component");
            }
                else
            if (bulkChangeInfo.field == "fitting")
            {
                cbx.Visibility = Visibility.Visible;
                this.cbx.ItemsSource = dNone.Union(vListData.BulkChange.getMatchingFittingCategory(bulkChangeInfo.row));
                this.lblTo.Text = ZenbeRel.res.Str("New Category");
                this.lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else
            if (bulkChangeInfo.field == "pipe_name")
            {
                cbx.Visibility = Visibility.Visible;
                // Pipe categories have no "None" entry, and Cbx_SelectionChanged fills cbx2 for
                // pipes without checking for one.
                this.cbx.ItemsSource = vListData.table.category.getCategoryPipes();
                this.lblTo.Text = ZenbeRel.res.Str("New Category");
                this.lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else
                if (bulkChangeInfo.field == "start_fitting_name")
            {
                cbx.Visibility = Visibility.Visible;
                this.cbx.ItemsSource = dNone.Union(vListData.BulkChange.getMatchingFittingCategory(bulkChangeInfo.row));
                this.lblTo.Text = ZenbeRel.res.Str("New Category");
                this.lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else
                if (bulkChangeInfo.field == "second_fitting_name")
            {
                cbx.Visibility = Visibility.Visible;
                this.cbx.ItemsSource = dNone.Union(vListData.BulkChange.getMatchingFittingCategory(bulkChangeInfo.row));
                this.lblTo.Text = ZenbeRel.res.Str("New Category");
                this.lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else
                if (bulkChangeInfo.tableName == "HangerLines" && bulkChangeInfo.field == "color_name")
            {
                // Sets the shared keypad type to Color before the lookup that needs it. Apply
                // still takes the dropdown branch because cbx is visible.
                vListData.table.componentKeyPad.CurrentType = vListData.SubCategory.eSubCategoryType.Color;
                cbx.Visibility = Visibility.Visible;
                // Takes the "dropdown" entry stored for the Color type. Its items bind by Key for
                // the selected value and by Value for display.
                this.cbx.ItemsSource = vListData.table.componentKeyPad.dAll[vListData.SubCategory.eSubCategoryType.Color]["dropdown"].dropDown;
                this.cbx.SelectedValuePath = "Key";
                this.cbx.DisplayMemberPath = "Value";
            }
            else
                if (bulkChangeInfo.tableName == "HangerParts" && bulkChangeInfo.field == "common_name")
            {
                cbx.Visibility = Visibility.Visible;
                this.cbx.ItemsSource = vListData.BulkChange.getMatchingHanger(bulkChangeInfo.row);
                this.cbx.SelectedValuePath = "Key";
                this.cbx.DisplayMemberPath = "Value";
                this.lblTo.Text = ZenbeRel.res.Str("Change to");
            }
            else
                if (bulkChangeInfo.field == "hanger_kit_name")
            {
                cbx.Visibility = Visibility.Visible;
                this.cbx.ItemsSource = vListData.table.subCategory.getHangerSubCat();
                this.cbx.SelectedValuePath = "Key";
                this.cbx.DisplayMemberPath = "Value";
                this.lblTo.Text = ZenbeRel.res.Str("Change to");
            }
            else
            if (vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.Length ||
                vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.RunLength ||
                vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.CenterLength ||
                vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.NotesThread ||
                vListData.table.componentKeyPad.CurrentType == vListData.SubCategory.eSubCategoryType.Qty ||
                (bulkChangeInfo.tableName == "HangerLines" && bulkChangeInfo.field == "qty") ||
                (bulkChangeInfo.tableName == "HangerLines" && bulkChangeInfo.field == "notes") ||
                (bulkChangeInfo.tableName == "HangerParts" && bulkChangeInfo.field == "notes"))
            {
                valText.Visibility = Visibility.Visible;
            }
            else
            {
                cbx.Visibility = Visibility.Visible;
                // Fallback dropdown for the current keypad type. The lookup requires dAll to hold
                // a "dropdown" entry for that type.
                this.cbx.ItemsSource = vListData.table.componentKeyPad.dAll[vListData.table.componentKeyPad.CurrentType]["dropdown"].dropDown;
                this.cbx.SelectedValuePath = "Key";
                this.cbx.DisplayMemberPath = "Value";
            }
        }

        private void Cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Stores the newly selected key. A "None" key skips the fitting branches, so cbx2
            // stays as it was.
            this.categoryGid = cbx.SelectedValue.ToString();
            if (this.categoryGid != "None" && bulkChangeInfo.field == "fitting")
            {
                if (bulkChangeInfo.tableName != vListData.table.ispDropPieces.TableName)
                {
                    if (bulkChangeInfo.isWeldOutlet)
                    {
                        lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                        // Weld outlets list components for the chosen subcategory. Other fittings
                        // list subcategories matched against the row's component_gid.
                        this.cbx2.ItemsSource = vListData.BulkChange.getWeldOutletComponents(this.categoryGid);
                    }
                    else
                    {
                        lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                        this.cbx2.ItemsSource = vListData.BulkChange.getPartSubCategories(this.categoryGid, (string)bulkChangeInfo.row["component_gid"]);
                    }
                }
            }
            else
            if (this.categoryGid != "None" && bulkChangeInfo.field == "start_fitting_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                // Start and second fittings match against the row's start or second part gid
                // respectively.
                this.cbx2.ItemsSource = vListData.BulkChange.getPartSubCategoriesFromPart(this.categoryGid, (string)bulkChangeInfo.row["component_part_gid_start"]);
            }
            else
            if (this.categoryGid != "None" && bulkChangeInfo.field == "second_fitting_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                this.cbx2.ItemsSource = vListData.BulkChange.getPartSubCategoriesFromPart(this.categoryGid, (string)bulkChangeInfo.row["component_part_gid_second"]);
            }
            else
                if (bulkChangeInfo.field == "pipe_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                this.cbx2.ItemsSource = vListData.BulkChange.getPipeComponents(this.categoryGid, this.bulkChangeInfo.row);
            }
            else
                if (bulkChangeInfo.field == "hanger_kit_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                // Hanger kits are looked up by the chosen subcategory key. Apply later requires a
                // non-empty cbx2 text for this field.
                this.cbx2.ItemsSource = vListData.table.components.getHangerKits(this.categoryGid);
            }
        }
    }
}

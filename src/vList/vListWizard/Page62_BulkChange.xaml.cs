/*
 * Drives a wizard page that changes one field across many records. The constructor takes a
 * BulkChangeInfo and sizes the wizard window by field. On load the page sets its label texts and
 * shows the input that field needs: a toggle value, a free text box, or one or two combo boxes.
 * Picking a category in the first combo box fills the second with dependent subcategories or
 * components. Apply reads the visible input into the shared BulkChangeInfo, asks for Yes/No
 * confirmation, hands it to BulkChange and closes the window, while Cancel just closes it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using vListData;
using vListUtils;
using BelsaVia;

namespace vListWizard
{
    public partial class Page62_BulkChange : Page
    {
        public string ComboSelection { get; set; }
        public Dictionary<string, string> ComboItems { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Placeholder entry put at the head of the fitting combo lists; choosing it gives the key
        /// "None", which Cbx_SelectionChanged treats as no category, so no second list is loaded.
        /// </summary>
        private readonly Dictionary<string, string> dNone = new Dictionary<string, string>() { { "None", "None" } };

        /// <summary>
        /// Shared with BulkChange: this page writes newGid, newComponentGid, newValue, length and,
        /// for line_name, currentValue into it before handing it on.
        /// </summary>
        private readonly BulkChange.BulkChangeInfo bulkChangeInfo;
        /// <summary>
        /// Key of the latest first combo box selection, refreshed on each selection change and used
        /// to query the second list.
        /// </summary>
        private string categoryGid = "";

        public Page62_BulkChange(object obj)
        {
            // The cast throws if the wizard passes anything but a BulkChangeInfo. The window is
            // sized before InitializeComponent, and the three fitting fields get the tallest
            // window to fit the second combo box row.
            bulkChangeInfo = (BulkChange.BulkChangeInfo)obj;

            if (bulkChangeInfo.field == "fitting" || bulkChangeInfo.field == "start_fitting_name" || bulkChangeInfo.field == "second_fitting_name")
            {
                DalsaVia.appInfo.wizardWindow.Width = 275;
                DalsaVia.appInfo.wizardWindow.Height = 175;
            }
            else if (bulkChangeInfo.field == "pipe_name")
            {
                DalsaVia.appInfo.wizardWindow.Width = 375;
                DalsaVia.appInfo.wizardWindow.Height = 150;
            }
            else
            {
                DalsaVia.appInfo.wizardWindow.Width = 250;
                DalsaVia.appInfo.wizardWindow.Height = 150;
            }

            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: localize sets default label texts that some bindControls branches
            // overwrite, and handlers attach only after the controls are configured.
            localize();
            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            // Detaching on unload stops a page that has left the wizard from reacting to its
            // controls.
            eventsOff();
        }

        private void eventsOn()
        {
            // Detaching first means repeated calls, such as those after each early return in
            // BtnNext_Click, never attach a handler twice.
            eventsOff();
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
            // Leaving the text box applies the change at once, with the same checks and
            // confirmation as Apply; the null event args are never read.
            BtnNext_Click(sender, null);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Handlers are off while dialogs may be open, so a LostFocus from valText cannot run
            // this method again; every early return below calls eventsOn to restore them.
            eventsOff();

            // The ISP drop test must come before the generic fitting branch: that table uses one
            // combo box of components, so its selection is the component and newGid stays empty.
            if (bulkChangeInfo.field == "fitting" && bulkChangeInfo.tableName == table.ispDropPieces.TableName)
            {
                bulkChangeInfo.newGid = "";
                bulkChangeInfo.newComponentGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newValue = table.components.getFittingName(bulkChangeInfo.newComponentGid);
            }
            else if (bulkChangeInfo.field == "fitting")
            {
                // For fitting fields cbx holds the category and cbx2 the component; the display
                // name is looked up from the component key instead of being read from cbx2.
                bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                bulkChangeInfo.newValue = table.components.getFittingName(bulkChangeInfo.newComponentGid);
            }
            else if (bulkChangeInfo.field == "start_fitting_name")
            {
                bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                bulkChangeInfo.newValue = table.components.getFittingName(bulkChangeInfo.newComponentGid);
            }
            else if (bulkChangeInfo.field == "second_fitting_name")
            {
                bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                bulkChangeInfo.newValue = table.components.getFittingName(bulkChangeInfo.newComponentGid);
            }
            else if (bulkChangeInfo.field == "pipe_name")
            {
                // Same pattern for pipes, with the name taken from getPipeName.
                bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                bulkChangeInfo.newValue = table.components.getPipeName(bulkChangeInfo.newComponentGid);
            }
            else if (bulkChangeInfo.field == "hanger_kit_name")
            {
                bulkChangeInfo.newGid = (string)cbx.SelectedValue;
                bulkChangeInfo.newComponentGid = (string)cbx2.SelectedValue;
                // Hanger kits use the text shown in cbx2 as the new value; empty text means no kit
                // was chosen, so the page stays open.
                bulkChangeInfo.newValue = cbx2.Text;
                if (cbx2.Text == "")
                {
                    eventsOn();
                    return;
                }
            }
            else if (cbx.Visibility == Visibility.Visible)
            {
                // Generic dropdown fields need a selection; with none the page stays open and
                // nothing is applied.
                if (cbx.SelectedValue == null)
                {
                    eventsOn();
                    return;
                }
                bulkChangeInfo.newValue = cbx.Text;
                bulkChangeInfo.newGid = cbx.SelectedValue.ToString();
            }
            else if (table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.Length || table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.RunLength || table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.CenterLength)
            {
                // Length types are parsed from the text box, and any message other than eNone is
                // shown while the page stays open. On success the number is kept raw in length and
                // newGid, and as a feet string in newValue for the confirmation text.
                Messages.eNumber messageEnum = convert.checkString(valText.Text, out double length, false);
                if (messageEnum != Messages.eNumber.eNone)
                {
                    MsgBox.Show(Messages.MessageText[messageEnum].Msg, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                    eventsOn();
                    return;
                }
                bulkChangeInfo.length = length;
                bulkChangeInfo.newValue = convert.DoubleToFeetString(length, false);
                bulkChangeInfo.newGid = length.ToString();
            }
            else if (bulkChangeInfo.field == "line_name")
            {
                // For line_name the current value is editable too (valFrom2), so what the user
                // typed there replaces currentValue before the confirmation shows it.
                bulkChangeInfo.currentValue = valFrom2.Text;
                bulkChangeInfo.newGid = valText.Text;
                bulkChangeInfo.newValue = valText.Text;
            }
            else
            {
                // Free text fields end here; for the fabricate toggles valText holds the value
                // bindControls copied into it, even though the box is hidden.
                bulkChangeInfo.newGid = valText.Text;
                bulkChangeInfo.newValue = valText.Text;
            }

            // Confirm change by showing old/new values
            if (MsgBox.Show(string.Format(ZenbeRel.res.Str("Are you sure you want to change {0} to {1}?"), bulkChangeInfo.currentValue, bulkChangeInfo.newValue)
                , System.Windows.Forms.MessageBoxButtons.YesNo
                , System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.No)
            {
                // Answering No keeps the page open with handlers restored so the user can choose
                // again.
                eventsOn();
                return;
            }
            else
            {
                // BulkChange is constructed only for the work it does; the instance is not kept.
                new BulkChange(bulkChangeInfo);
            }

            // The window closes only after a confirmed change; every path that failed or was
            // declined has already returned.
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void localize()
        {
            // Defaults for every field; lblFrom2 shows the current value unless the fabricate or
            // fittingAndSize branch of bindControls replaces it.
            btnNext.Text = ZenbeRel.res.Str("Apply");
            btnCancel.Text = ZenbeRel.res.Str("Cancel");

            DalsaVia.appInfo.wizardWindow.wTitle.Text = ZenbeRel.res.Str("Bulk Change");
            lblmsg.Text = ZenbeRel.res.Str("Enter the label prefix to change");
            lblFrom1.Text = ZenbeRel.res.Str("Current value:");
            lblFrom2.Text = bulkChangeInfo.currentValue;
            lblTo.Text = ZenbeRel.res.Str("Change to:");

        }

        private void bindControls()
        {
            // Initial Settings
            valTo.Visibility = Visibility.Hidden;
            // Everything starts hidden except lblFrom2, and each branch below shows only what its
            // field needs; BtnNext_Click relies on cbx.Visibility to pick its generic combo
            // branch.
            cbx.Visibility = Visibility.Hidden;
            valText.Visibility = Visibility.Hidden;
            lblFrom2.Visibility = Visibility.Visible;
            valFrom2.Visibility = Visibility.Hidden;
            lblmsg.Visibility = Visibility.Hidden;
            lblTo2.Visibility = cbx2.Visibility = Visibility.Hidden;

            // Control behavoir conditions

            if (bulkChangeInfo.field == "fabricate" || bulkChangeInfo.field == "fabricate_hanger")
            {
                valTo.Visibility = Visibility.Visible;
                // The stored flag "1" means true. With currentValue "0" the current value shows
                // False and the proposed value is True; with "1" it is the reverse, so the toggle
                // always offers the opposite value.
                bool isCurrentFindesired = (bulkChangeInfo.currentValue == "1");
                valTo.Text = !isCurrentFindesired ? "True" : "False";
                bulkChangeInfo.currentValue = isCurrentFindesired ? "True" : "False";
                lblFrom2.Text = isCurrentFindesired ? "True" : "False";
                valText.Text = bulkChangeInfo.newValue = valTo.Text;
            }
            else if (bulkChangeInfo.field == "line_name")
            {
                // line_name shows the prefix message and swaps the read-only current label for an
                // editable box holding the same value.
                lblmsg.Visibility = Visibility.Visible;
                lblFrom2.Visibility = Visibility.Hidden;
                valFrom2.Visibility = Visibility.Visible;
                valFrom2.Text = bulkChangeInfo.currentValue;
                valText.Visibility = Visibility.Visible;
            }
            else if (bulkChangeInfo.field2 == "fittingAndSize") // fitting and size values from single page combo box
            {
                cbx.Visibility = Visibility.Visible;
                // The empty dictionary as first operand makes the list just the weld outlet
                // subcategories, with duplicate pairs dropped by Union and no None entry.
                Dictionary<string, string> list = new Dictionary<string, string>();
                cbx.ItemsSource = list.Union(BulkChange.getWeldOutletSubCategorys());

                // Only the size text is used, placed before the current value, so size "2" with
                // value "Elbow" shows as "2 Elbow"; sizeGid is not read.
                table.componentParts.getFittingSizes(bulkChangeInfo.row, out string sizeGid, out string currentSizeValue1);
                lblFrom1.Text = ZenbeRel.res.Str("Current:");
                lblFrom2.Text = currentSizeValue1 + " " + bulkChangeInfo.currentValue;
                lblTo.Text = ZenbeRel.res.Str("Change to");
            }
            else if (bulkChangeInfo.field == "fitting" && bulkChangeInfo.isWeldOutlet)
            {
                // Weld Outlet
                cbx.Visibility = Visibility.Visible;
                // Weld outlets list subcategories first; choosing one loads its components into
                // cbx2.
                cbx.ItemsSource = dNone.Union(BulkChange.getWeldOutletSubCategorys());
                lblTo.Text = ZenbeRel.res.Str("New Subcategory");
                lblTo2.Text = ZenbeRel.res.Str("New Component");
            }
            else if (bulkChangeInfo.field == "fitting" && bulkChangeInfo.tableName == table.ispDropPieces.TableName)
            {
                // The ISP drop list is already components, so no second combo box is needed and
                // Cbx_SelectionChanged leaves it hidden.
                cbx.ItemsSource = dNone.Union(table.components.getComponentsISPDropFittings());
                cbx.Visibility = Visibility.Visible;
                lblTo.Text = ZenbeRel.res.Str("New Component");
            }
            else if (bulkChangeInfo.field == "fitting") // Fitting 
            {
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = dNone.Union(BulkChange.getMatchingFittingCategory(bulkChangeInfo.row));
                lblTo.Text = ZenbeRel.res.Str("New Category");
                lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else if (bulkChangeInfo.field == "pipe_name") // Pipe
            {
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = table.category.getCategoryPipes();
                lblTo.Text = ZenbeRel.res.Str("New Category");
                lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else if (bulkChangeInfo.field == "start_fitting_name") // Fitting 
            {
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = dNone.Union(BulkChange.getMatchingFittingCategory(bulkChangeInfo.row));
                lblTo.Text = ZenbeRel.res.Str("New Category");
                lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else if (bulkChangeInfo.field == "second_fitting_name") // Fitting 
            {
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = dNone.Union(BulkChange.getMatchingFittingCategory(bulkChangeInfo.row));
                lblTo.Text = ZenbeRel.res.Str("New Category");
                lblTo2.Text = ZenbeRel.res.Str("New Subcategory");
            }
            else if (bulkChangeInfo.tableName == "HangerLines" && bulkChangeInfo.field == "color_name")
            {
                // Setting CurrentType here also steers the key pad type test in BtnNext_Click;
                // Color is not a length type, so Apply takes the generic combo branch.
                table.componentKeyPad.CurrentType = SubCategory.eSubCategoryType.Color;
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = table.componentKeyPad.dAll[SubCategory.eSubCategoryType.Color]["dropdown"].dropDown;
                cbx.SelectedValuePath = "Key";
                cbx.DisplayMemberPath = "Value";
            }
            else if (bulkChangeInfo.tableName == "HangerParts" && bulkChangeInfo.field == "common_name")
            {
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = BulkChange.getMatchingHanger(bulkChangeInfo.row);
                cbx.SelectedValuePath = "Key";
                cbx.DisplayMemberPath = "Value";
                lblTo.Text = ZenbeRel.res.Str("Change to");
            }
            else if (bulkChangeInfo.field == "hanger_kit_name")
            {
                cbx.Visibility = Visibility.Visible;
                cbx.ItemsSource = table.subCategory.getHangerSubCat();
                cbx.SelectedValuePath = "Key";
                cbx.DisplayMemberPath = "Value";
                lblTo.Text = ZenbeRel.res.Str("Change to");
            }
            else if (table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.Length
                    || table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.RunLength
                    || table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.CenterLength
                    || table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.NotesThread
                    || table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.Qty
                    || (bulkChangeInfo.tableName == "HangerLines" && bulkChangeInfo.field == "qty")
                    || (bulkChangeInfo.tableName == "HangerLines" && bulkChangeInfo.field == "notes")
                    || (bulkChangeInfo.tableName == "HangerParts" && bulkChangeInfo.field == "notes"))
            {
                valText.Visibility = Visibility.Visible;
            }
            else
            {
                cbx.Visibility = Visibility.Visible;
                // Fallback for other key pad types: the dropdown list stored for the current type,
                // with pairs shown by Value and selected by Key.
                cbx.ItemsSource = table.componentKeyPad.dAll[table.componentKeyPad.CurrentType]["dropdown"].dropDown;
                cbx.SelectedValuePath = "Key";
                cbx.DisplayMemberPath = "Value";
            }
        }

        private void Cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The selected key decides what fills cbx2: fitting fields load subcategories, or
            // components for weld outlets. Start and second fitting fields also use the part gid
            // stored on the row. Pipes and hanger kits load components. With "None", none of the
            // fitting branches runs.
            categoryGid = cbx.SelectedValue.ToString();

            if (categoryGid != "None" && bulkChangeInfo.field == "fitting")
            {
                // ISP drops already chose the component in cbx, so no second list is needed.
                if (bulkChangeInfo.tableName == table.ispDropPieces.TableName)
                { /* Do nothing for and ISP drop*/ }
                else if (bulkChangeInfo.isWeldOutlet)
                {
                    lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                    cbx2.ItemsSource = BulkChange.getWeldOutletComponents(categoryGid);
                }
                else
                {
                    lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                    // The row's current component gid is passed along with the category to look up
                    // subcategories.
                    cbx2.ItemsSource = BulkChange.getPartSubCategories(categoryGid, (string)bulkChangeInfo.row["component_gid"]);
                }
            }
            else if (categoryGid != "None" && bulkChangeInfo.field == "start_fitting_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                cbx2.ItemsSource = BulkChange.getPartSubCategoriesFromPart(categoryGid, (string)bulkChangeInfo.row["component_part_gid_start"]);
            }
            else if (categoryGid != "None" && bulkChangeInfo.field == "second_fitting_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                cbx2.ItemsSource = BulkChange.getPartSubCategoriesFromPart(categoryGid, (string)bulkChangeInfo.row["component_part_gid_second"]);
            }
            else if (bulkChangeInfo.field == "pipe_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                // Pipes have no None entry in their list, so every selection loads components
                // here.
                cbx2.ItemsSource = BulkChange.getPipeComponents(categoryGid, bulkChangeInfo.row);
            }
            else if (bulkChangeInfo.field == "hanger_kit_name")
            {
                lblTo2.Visibility = cbx2.Visibility = Visibility.Visible;
                cbx2.ItemsSource = table.components.getHangerKits(categoryGid);
            }
        }
    }
}

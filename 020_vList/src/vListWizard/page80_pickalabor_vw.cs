/*
 * Lets the user pick a labor charge by narrowing category, subcategory, schedule and finish, then
 * a size; each list is loaded from table.componentHangerKits with a WHERE clause built from the
 * selections above it. Each handler fills the next combo and selects its first item, so one
 * category selection cascades down to the size list. On OK the static pickedGid and pickedDCode
 * hold the result for the caller, and isCanceled reports whether anything was picked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;

namespace vListWizard
{
    /// <summary>
    /// Picker for rows in the componentHangerKits-based labor catalog.
    /// </summary>
    public partial class Page80_PickALabor : Page
    {
        public static bool isCanceled;
        public static string pickedGid = "";
        public static string pickedDCode = "";

        /// <summary>
        /// Key of the extra size entry that stands for pipe diameter 1 instead of a fixed size.
        /// </summary>
        private const string pipeDiameter1Key = "D1";
        private readonly vWizard parent;

        public Page80_PickALabor (vWizard parent)
        {
            this.parent = parent;
            parent.Width = 400;
            parent.Height = 260;
            InitializeComponent();
            isCanceled = true;
            // The static results are reset on construction so a previous pick is not read as this
            // one.
            pickedGid = "";
            pickedDCode = "";
        }

        /// <summary>對 labor 目錄做單引號轉義後，把一個字串包成 SQL 字面量。</summary>
        private static string q(string s)
        {
            return "'" + SqlUtils.fixText(s) + "'";
        }

        /// <summary>依目前下拉選到的內容，組裝對 componentHangerKits 的 WHERE，供動態拉下一層選項用。</summary>
        private string catWhere()
        {
            return "category=" + q(cbxCat.SelectedValue as string ?? "");
        }

        private string subWhere()
        {
            return catWhere() + " and subcategory=" + q(cbxSub.SelectedValue as string ?? "");
        }

        private string schWhere()
        {
            var sch = cbxSchedule.SelectedValue?.ToString() ?? "";
            // An empty or "0" schedule adds no schedule term; schedule "0" with finish F yields
            // the category and subcategory terms followed directly by the finish term.
            if (sch == "" || sch == "0") return subWhere();
            return subWhere() + " and schedule=" + q(sch);
        }

        private string finWhere()
        {
            var fin = cbxFinish.SelectedValue?.ToString() ?? "";
            if (fin == "") return schWhere();
            return schWhere() + " and finish=" + q(fin);
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            var sel = cbxSize.SelectedValue as string ?? "";
            if (sel == "") return;

            // Picking D1 stores the filter clause itself in pickedGid and sets pickedDCode to
            // "=D1.D1" instead of looking up a row; any other key must parse as a long, or
            // long.Parse throws.
            if (sel == pipeDiameter1Key)
            {
                pickedGid = finWhere();
                pickedDCode = "=D1.D1";
            }
            else
            {
                pickedGid = table.componentHangerKits.findLaborGid(finWhere() + $" and d1={long.Parse(sel)}");
                pickedDCode = "";
            }
            // An empty lookup result counts as a cancel.
            isCanceled = pickedGid == "";
            parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            cbxCat.ItemsSource = table.componentHangerKits.getLaborValues("category", "1=1");
            btnNext.Click -= BtnNext_Click;
            btnNext.Click += BtnNext_Click;
            cbxCat.SelectionChanged += CbxCat_SelectionChanged;
            cbxSub.SelectionChanged += CbxSub_SelectionChanged;
            cbxSchedule.SelectionChanged += CbxSchedule_SelectionChanged;
            cbxFinish.SelectionChanged += CbxFinish_SelectionChanged;
            // Selecting the first category starts the cascade that fills every lower combo.
            cbxCat.SelectedIndex = 0;
        }

        private void CbxCat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbxSub.ItemsSource = table.componentHangerKits.getLaborValues("subcategory", catWhere());
            cbxSub.SelectedIndex = 0;
        }

        private void CbxSub_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbxSchedule.ItemsSource = table.componentHangerKits.getLaborValues("schedule", subWhere());
            cbxSchedule.SelectedIndex = 0;
        }

        private void CbxSchedule_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            cbxFinish.ItemsSource = table.componentHangerKits.getLaborValues("finish", schWhere());
            cbxFinish.SelectedIndex = 0;
        }

        private void CbxFinish_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The D1 entry goes in first; a labor size with the same key overwrites its label,
            // since the indexer replaces instead of throwing.
            var sizes = new Dictionary<string, string> { { pipeDiameter1Key, res.Str("Pipe Diameter 1") } };
            foreach (var kv in table.componentHangerKits.getLaborSizes(finWhere())) sizes[kv.Key] = kv.Value;
            cbxSize.ItemsSource = sizes;
            cbxSize.SelectedIndex = 0;
        }

        private void localize()
        {
            btnNext.Text = res.Str("OK");
            parent.wTitle.Text = res.Str("Select A Labor Charge");
            lblCat.Text = res.Str("Category");
            lblSub.Text = res.Str("Subcategory");
            lblSchedule.Text = res.Str("Schedule");
            lblFinish.Text = res.Str("Finish");
            lblSize.Text = res.Str("Size");
        }
    }
}

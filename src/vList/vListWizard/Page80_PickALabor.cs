/*
 * Chooses a labor charge through five cascading combo boxes: category, subcategory, schedule,
 * finish and size. Each box is filled by a getLaborValues or getLaborSizes query whose where text
 * extends the one built for the box above it. Selecting index 0 in each box raises the next
 * SelectionChanged, so one selection at load fills the whole chain. On OK, the result goes into
 * the static pickedGid, pickedDCode and isCanceled, which the caller reads after the wizard
 * closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using vListData;

namespace vListWizard
{
    public partial class Page80_PickALabor : Page
    {
        public static bool isCanceled;
        /// <summary>
        /// For the pipe-diameter choice this holds the filter text itself rather than a looked-up
        /// gid.
        /// </summary>
        public static string pickedGid = "";
        public static string pickedDCode = "";

        /// <summary>
        /// Key of a size entry added ahead of the queried sizes, so it is always the first option.
        /// </summary>
        private const string pipeDiameter1Key = "D1";

        private readonly vWizard parent;

        public Page80_PickALabor(vWizard parent)
        {
            this.parent = parent;
            parent.Width = 400d;
            parent.Height = 260d;
            InitializeComponent();
            isCanceled = true;

            pickedGid = "";
            pickedDCode = "";
        }

        /// <summary>
        /// Passes the text through SqlUtils.fixText and wraps the result in single quotes, to use
        /// as a literal in the where text.
        /// </summary>
        private static string q(string s) => "'" + SqlUtils.fixText(s) + "'";

        private string catWhere() => "category=" + q(cbxCat.SelectedValue as string ?? "");
        private string subWhere() => catWhere() + " and subcategory=" + q(cbxSub.SelectedValue as string ?? "");

        private string schWhere()
        {
            var sch = cbxSchedule.SelectedValue?.ToString() ?? "";
            // A schedule of "" or "0" adds no schedule condition. Any other value gives, for
            // example, category='A' and subcategory='B' and schedule='40', if fixText leaves those
            // values unchanged.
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
            var size = cbxSize.SelectedValue as string ?? "";
            // With no size selected, OK does nothing and the page stays open.
            if (size == "") return;

            if (size == pipeDiameter1Key)
            {
                // Pipe Diameter 1 chosen: keep the filter and set the D1 assignment.
                pickedGid = finWhere();
                // Here pickedGid is the where text, and it always starts with "category=", so this
                // branch never counts as canceled.
                pickedDCode = "=D1.D1";
            }
            else
            {
                // Every size key other than the pipe-diameter key must parse as a long, or this
                // throws FormatException.
                var d1 = long.Parse(size);
                pickedGid = table.componentHangerKits.findLaborGid(finWhere() + $" and d1={d1}");
                pickedDCode = "";
            }

            // A canceled result here means only that findLaborGid returned an empty string.
            isCanceled = pickedGid == "";
            parent.close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // "1=1" is a where condition that matches every row, so all categories are listed.
            cbxCat.ItemsSource = table.componentHangerKits.getLaborValues("category", "1=1");

            btnNext.Click -= BtnNext_Click;
            // Removing before adding keeps one Click subscription even if the page loads more than
            // once.
            btnNext.Click += BtnNext_Click;

            cbxCat.SelectionChanged += CbxCat_SelectionChanged;
            cbxSub.SelectionChanged += CbxSub_SelectionChanged;
            cbxSchedule.SelectionChanged += CbxSchedule_SelectionChanged;
            cbxFinish.SelectionChanged += CbxFinish_SelectionChanged;

            // This raises the category SelectionChanged, which fills subcategory, schedule, finish
            // and size in turn.
            cbxCat.SelectedIndex = 0; // cascade triggers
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
            var sizes = new System.Collections.Generic.Dictionary<string, string>
            {
                { pipeDiameter1Key, ZenbeRel.res.Str("Pipe Diameter 1") }
            };

            // The indexer overwrites instead of throwing, so a queried size with the same key
            // replaces the added entry's text.
            foreach (var kvp in table.componentHangerKits.getLaborSizes(finWhere()))
                sizes[kvp.Key] = kvp.Value;

            cbxSize.ItemsSource = sizes;
            cbxSize.SelectedIndex = 0;
        }

        private void localize()
        {
            btnNext.Text = ZenbeRel.res.Str("OK");
            parent.wTitle.Text = ZenbeRel.res.Str("Select A Labor Charge");
            lblCat.Text = ZenbeRel.res.Str("Category");
            lblSub.Text = ZenbeRel.res.Str("Subcategory");
            lblSchedule.Text = ZenbeRel.res.Str("Schedule");
            lblFinish.Text = ZenbeRel.res.Str("Finish");
            lblSize.Text = ZenbeRel.res.Str("Size");
        }
    }
}

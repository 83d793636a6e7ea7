/*
 * A wizard page asking the user to choose a hanger kit for a Revit family and type that has none.
 * It lists the kits from the FamilyType's hangerKitGids table and reports the result through the
 * static fields selectedHangerKitGid and isCanceled, which callers read after the wizard window
 * closes. isCanceled is set to true when the page is built and becomes false only after a row is
 * selected and OK is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using ControlLib;
using BelsaVia;
using ZenbeRel;
using vListData;

namespace vListWizard {
    /// <summary>
    /// Handles selecting items from a list.  Used for hanger association
    /// </summary>
    public partial class Page40_ManyHangerFamily : Page {
        private readonly string familyName;
        private readonly string typeName;
        private System.Data.DataTable hangerKitGids;

        /// <summary>
        /// Static, so it holds the last choice across instances. The constructor does not clear it,
        /// so isCanceled shows whether the value belongs to the current run.
        /// </summary>
        public static string selectedHangerKitGid = "";

        public static bool isCanceled;

        /// <summary>
        /// Initializes a new instance of the <see cref="Page40_ManyHangerFamily"/> class.
        /// </summary>
        /// <param name="obj">The object, is a FamilyType</param>
        public Page40_ManyHangerFamily(object obj) {
            // The argument must be a FamilyType; anything else becomes null and the next line
            // throws.
            FamilyType fam = obj as FamilyType;
            this.familyName = fam.familyName;
            this.typeName = fam.typeName;
            this.hangerKitGids = fam.hangerKitGids;
            isCanceled = true;
            // Resizes the shared wizard window that hosts this page.
            DalsaVia.appInfo.wizardWindow.Width = 350;
            DalsaVia.appInfo.wizardWindow.Height = 375;

            InitializeComponent();
        }

        #region form events

        private void BtnNext_Click(object sender, System.EventArgs e) {
            // Clicking OK with no row selected keeps the page open and leaves isCanceled true.
            if (dgvHangerKits.CurrentItem == null) {
                _ = MsgBox.Show("Please click on a hanger kit to use.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Column 0 of the selected row is taken as the kit id and must hold a string, or the
            // cast throws.
            selectedHangerKitGid = (string)((System.Data.DataRowView)dgvHangerKits.CurrentItem)[0];
            DalsaVia.appInfo.wizardWindow.close();
            isCanceled = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            localize();
            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e) {
            eventsOff();
        }

        #endregion

        #region general methods
        private void eventsOn() {
            // Detaching first keeps exactly one Click handler even if Loaded fires more than once.
            eventsOff();
            btnNext.Click += new EventHandler(BtnNext_Click);
        }
        private void eventsOff() {
            btnNext.Click -= new EventHandler(BtnNext_Click);
        }

        private void localize() {
            btnNext.Text = res.Str("OK");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = "Map hanger ";

            hdrFamilyName.Header = "Subcategory";
            hdrTypeName.Header = "Hanger Kit";
            lbl1.Text = "A hanger kit was not found for ";
            lbl2.Text = "Revit family name ";
            lbl2a.Text = familyName;
            lbl3.Text = "Revit type name ";
            lbl3a.Text = typeName;
            lbl4.Text = "Please select a hanger kit ";
            lbl8.Text = "This mapping will only be applied to this project";
        }

        private void bindControls() {
            // Binds the kit table's default view, so the grid rows are the rows BtnNext_Click
            // reads from.
            dgvHangerKits.ItemsSource = hangerKitGids.DefaultView;

        }

        #endregion
    }
}

/*
 * Asks whether changes from the local parts database should be applied to the project and reports
 * the answer through the static bApply flag. Apply sets the flag and closes the window. Ignore
 * closes without touching the flag. Details opens MergeDetails as a modal dialog over the same
 * MergeTable.
 */
using System;
using System.Windows;
using System.Windows.Controls;


using ZenbeRel;
using vMergeCommon;

namespace vList.Managers
{
    /// <summary>
    /// Interaction logic for MergeManager.xaml
    /// </summary>
    public partial class MergeManager : Window
    {
        /// <summary>
        /// Static so the caller can read the choice after the window has closed; nothing in this
        /// class sets it back to false, so its value carries over from one dialog to the next.
        /// </summary>
        public static bool bApply = false;


        MergeTable mergeTable;
        public MergeManager(MergeTable mergeTable)
        {
            InitializeComponent();

            this.mergeTable = mergeTable;
            this.Icon = res.imageSourceIcon("viking1");
            res.normalCursor(false);
            localize();

            eventsOn();
        }

        void eventsOn()
        {
            btnApply.Click += BtnApply_Click;
            btnIgnore.Click += BtnIgnore_Click;
            btnDetails.Click += BtnDetails_Click;
        }

        private void BtnDetails_Click(object sender, EventArgs e)
        {
            MergeDetails mergeDetails = new MergeDetails(mergeTable);
            // ShowDialog blocks until the details window closes, and the user then returns to this
            // prompt.
            mergeDetails.ShowDialog();
        }

        private void BtnIgnore_Click(object sender, EventArgs e)
        {


            this.Close();
        }
        public void BtnApply_Click(object sender, EventArgs e)
        {




            bApply = true;
                this.Close();
         
        }



        public void localize()
        {
            //0.4 15 new dialog style
            this.Title = "Merge Manager";
            lblMsg.Text = res.Str("Your local parts database contains additions/changes to the parts in your project database");
            lblApply.Text = res.Str("If you want to just apply these changes, click the Apply button.");
            lblIgnore.Text = res.Str("If you want to ignore the changes, click the Ignore button.");

            btnDetails.Text=res.Str("Details");
            btnApply.Text = res.Str("Apply");
            btnIgnore.Text = res.Str("Ignore");
        }




    }
}

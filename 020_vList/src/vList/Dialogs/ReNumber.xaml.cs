/*
 * Lists weld, thread and ISP drop line issues in three groups and renumbers lines through
 * vListData.ReNumber. Each group box is hidden when its list is empty. OK renumbers only issues
 * whose Selected flag is set, Do All renumbers every listed issue, and Cancel renumbers nothing.
 * DialogResult is true after OK or Do All and false after Cancel, and OK with nothing selected
 * still returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using ZenbeRel;
using BelsaVia;
using System.Windows.Controls;
using vListData;

namespace vList.Dialogs
{
    public partial class ReNumberDialog : Window
    {
        private readonly List<vListData.ReNumber.LineIssue> weldIssues;
        private readonly List<vListData.ReNumber.LineIssue> threadIssues;
        private readonly List<vListData.ReNumber.LineIssue> ispDropIssues;

        public ReNumberDialog(
            List<vListData.ReNumber.LineIssue> weldIssues,
            List<vListData.ReNumber.LineIssue> threadIssues,
            List<vListData.ReNumber.LineIssue> ispDropIssues)
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");

            // Null lists become empty ones, so the Count checks below and AllIssues never meet
            // null.
            this.weldIssues = weldIssues ?? new List<vListData.ReNumber.LineIssue>();
            this.threadIssues = threadIssues ?? new List<vListData.ReNumber.LineIssue>();
            this.ispDropIssues = ispDropIssues ?? new List<vListData.ReNumber.LineIssue>();

            itemsWeld.ItemsSource = this.weldIssues;
            itemsThread.ItemsSource = this.threadIssues;
            itemsISPDrop.ItemsSource = this.ispDropIssues;

            grpWeld.Visibility = this.weldIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            grpThread.Visibility = this.threadIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            grpISPDrop.Visibility = this.ispDropIssues.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            btnOk.MouseUp += BtnOk_MouseUp;
            btnCancel.MouseUp += BtnCancel_MouseUp;
            btnDoAll.MouseUp += BtnDoAll_MouseUp;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Built again on each use, in the order weld, thread, then ISP drop.
        /// </summary>
        private IEnumerable<vListData.ReNumber.LineIssue> AllIssues =>
            weldIssues.Concat(threadIssues).Concat(ispDropIssues);

        /// <summary>
        /// The clicked element carries its LineIssue as DataContext, so one handler serves every
        /// row and passes that issue to showMe.
        /// </summary>
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // DataContext is LineIssue
            if (sender is FrameworkElement fe && fe.DataContext is vListData.ReNumber.LineIssue line)
            {
                vListData.ReNumber.showMe(line);
            }
        }

        private void BtnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The Selected flag is read from each LineIssue across all three lists.
            var selected = AllIssues.Where(i => i.Selected).ToList();

            // Only the selected rows are renumbered
            if (selected.Count > 0)
                vListData.ReNumber.RenumberLines(selected);

            DialogResult = true;
            Close();
        }

        private void BtnDoAll_MouseUp(object sender, MouseButtonEventArgs e)
        {
			// Ignores Selected and passes every issue from all three lists.
			vListData.ReNumber.RenumberLines(AllIssues.ToList());
            DialogResult = true;
            Close();
        }

        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}

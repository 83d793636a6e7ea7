/*
 * Lists renumbering issues for weld, thread and ISP drop lines in three groups, hides any group
 * that has none, and passes the chosen issues to ReNumber.RenumberLines. OK renumbers only issues
 * marked Selected, Do All renumbers every listed issue, and Cancel renumbers nothing. OK and Do
 * All set DialogResult true even when nothing was renumbered; Cancel sets it false.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using vListData;

namespace vList.Dialogs
{
    public partial class ReNumberDialog : Window
    {
        private readonly List<vListData.ReNumber.LineIssue> weldIssues;
        private readonly List<vListData.ReNumber.LineIssue> threadIssues;
        private readonly List<vListData.ReNumber.LineIssue> ispDropIssues;

        public ReNumberDialog(List<vListData.ReNumber.LineIssue> weldIssues, List<vListData.ReNumber.LineIssue> threadIssues, List<vListData.ReNumber.LineIssue> ispDropIssues)
        {
            InitializeComponent();
            Icon=ZenbeRel.res.imageSourceIcon("viking1");
            // Null lists become empty ones, so the Count checks and AllIssues below never meet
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
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Evaluated on each use, in weld, thread, ISP drop order, so it reflects the Selected
        /// flags at the moment of the click.
        /// </summary>
        private IEnumerable<vListData.ReNumber.LineIssue> AllIssues => weldIssues.Concat(threadIssues).Concat(ispDropIssues);

        /// <summary>
        /// Takes the issue from the clicked element's DataContext and passes it to showMe; clicks
        /// on elements bound to anything else are ignored.
        /// </summary>
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is vListData.ReNumber.LineIssue issue)
            {
                vListData.ReNumber.showMe(issue);
            }
        }

        private void BtnOk_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // With no selected issues RenumberLines is not called, but the dialog still closes
            // with a true result.
            var selectedFixes = AllIssues.Where(i => i.Selected).ToList();
            if (selectedFixes.Count > 0)
            {
                vListData.ReNumber.RenumberLines(selectedFixes);
            }
            DialogResult = true;
            Close();
        }

        private void BtnDoAll_MouseUp(object sender, MouseButtonEventArgs e)
        {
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

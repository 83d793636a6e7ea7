/*
 * A wizard page that takes a MoveToInfo object, shows its source and target line, and collects a
 * target value. When the user confirms, it writes the entered text back into that object, hands it
 * to vListData.MoveTo and closes the wizard window. Loading fills the labels and wires the
 * buttons; unloading unwires them.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
//Viking
using ZenbeRel;

namespace vListWizard
{
    /// <summary>
    ///     Interaction logic for Page63_MoveTo.xaml
    /// </summary>
    public partial class Page63_MoveTo : System.Windows.Controls.Page
    {
        /// <summary>
        /// Cast from the constructor argument. localize reads it to fill the page, and
        /// BtnNext_Click writes the entered text into it before passing it on.
        /// </summary>
        private readonly vListData.MoveTo.MoveToInfo moveToInfo;

        public Page63_MoveTo(object obj)
        {
            // The cast throws InvalidCastException if obj is not a MoveToInfo, so callers must
            // pass that type.
            moveToInfo = (vListData.MoveTo.MoveToInfo)obj;
            // Resizes the shared wizard window for this page before its controls are built.
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 150;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Removing the handlers first stops a second Loaded event from attaching each handler
            // twice, which would make one click run it twice.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            btnCancel.Click -= BtnCancel_Click;
        }


        void ValText_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            // Losing focus acts like pressing Next, so the same empty-value check applies; the
            // null event arguments are never read.
            BtnNext_Click(sender, null);
        }

        void BtnNext_Click(object sender, EventArgs e)
        {
            // Blank or whitespace-only input is ignored only while the box is shown. When it is
            // collapsed, the step goes ahead with whatever text the box holds.
            if (valTo.Visibility == Visibility.Visible && valTo.Text.Trim().Length == 0)
                return;
            // The handlers are detached before the work, so a further click during closing cannot
            // run the move again.
            eventsOff();
            moveToInfo.lineTo = valTo.Text;
            // The constructor receives the updated info, and the created object is not kept.
            new vListData.MoveTo(moveToInfo);
            DalsaVia.appInfo.wizardWindow.close();
        }

        void BtnCancel_Click(object sender, EventArgs e)
        {
            eventsOff();
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void localize()
        {
            btnNext.Text = res.Str("Copy");
            btnCancel.Text = res.Str("Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Copy line");
            lblmsg.Text = "";

            lblFrom1.Text = moveToInfo.lineFrom;
            lblTo.Text = moveToInfo.lineTo;
            valTo.Text = moveToInfo.valTo;
            // The value box is hidden when the source is the hangers parts table, which also turns
            // off the empty check in BtnNext_Click.
            valTo.Visibility = moveToInfo.sourceTableName == vListData.table.hangers.TableNameParts ? Visibility.Collapsed : Visibility.Visible;
            
        }

        private void bindControls()
        {
        }
    }
}

/*
 * Shows a small wizard page that takes a target value for a line and passes the MoveTo.MoveToInfo
 * it was given to a new MoveTo. The constructor sizes the shared wizard window and keeps the info
 * object. On Loaded the labels and text box are filled from that object and the button handlers
 * are attached. Unloaded, Next and Cancel detach the handlers again.
 */
using System;
using System.Windows;
using vListData;
using ZenbeRel;

namespace vListWizard
{
	public partial class Page63_MoveTo
    {
        private readonly MoveTo.MoveToInfo moveToInfo;
        public Page63_MoveTo(object obj)
        {
           // The argument must be a MoveTo.MoveToInfo, or the cast throws.
           moveToInfo = (MoveTo.MoveToInfo)obj;
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 150;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            localize();
            bindControls();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void eventsOn()
        {
            // Detaching first means a repeated Loaded event leaves each handler attached once, not
            // twice.
            eventsOff();
            btnNext.Click += BtnNext_Click;
            btnCancel.Click += BtnCancel_Click;
        }

        private void eventsOff()
        {
            btnNext.Click -= BtnNext_Click;
            btnCancel.Click -= BtnCancel_Click;
        }
        private void ValText_LostFocus(object sender, RoutedEventArgs e)
        {
            moveToInfo.lineTo = valTo.Text;
        }
        private void BtnNext_Click(object sender, EventArgs e) {
            // A visible text box that is empty or only whitespace blocks Next. When the box is
            // collapsed, any text passes.
            if (valTo.Visibility == Visibility.Visible && valTo.Text.Trim().Length == 0) {
                return;
            }
            eventsOff();
            moveToInfo.lineTo = valTo.Text;
            new MoveTo(moveToInfo);
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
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
            // The value box is hidden only when the source table is the hangers parts table.
            valTo.Visibility = moveToInfo.sourceTableName == table.hangers.TableNameParts ? Visibility.Collapsed : Visibility.Visible;
        }

        private void bindControls()
        {
        }
    }
}

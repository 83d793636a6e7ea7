/*
 * Tells the user that a node name is already taken and offers to locate the node that has it. Show
 * Me passes the stored node id to the Revit show command, raises the node-zoom event and closes
 * the wizard's main window; OK only closes it. Button handlers are attached on Loaded and detached
 * on Unloaded.
 */
using RevitCmdNameSpace;
using System;
using System.Windows;
using System.Windows.Controls;
using vCalcData;
using DalsaVia;
using ZenbeRel;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page80_DuplicateNodeName.xaml
    /// </summary>
    public partial class Page80_DuplicateNodeName : Page
    {
        private readonly long nodeId;
        public Page80_DuplicateNodeName(object n)
        {
            // The argument must be a boxed long; any other type throws InvalidCastException here,
            // before the page is built.
            nodeId = (long)n;
            InitializeComponent();
            appInfo.wizardWindow.Height = 200;
            appInfo.wizardWindow.Width = 200;
            appInfo.wizardWindow.wTitle.Text = res.Str("Duplicate node name");
        }
        private void eventsOn()
        {
            // Detaching first keeps a repeated Loaded from attaching each click handler twice.
            eventsOff();
            this.btnShowMe.Click += new System.EventHandler(this.BtnShowMe_Click);
            this.btnOk.Click += new System.EventHandler(this.BtnOk_Click);
        }
        private void eventsOff()
        {
            // Removing a newly created delegate works because delegates compare equal when target
            // and method match.
            this.btnShowMe.Click -= new System.EventHandler(this.BtnShowMe_Click);
            this.btnOk.Click -= new System.EventHandler(this.BtnOk_Click);
        }
        private void BtnOk_Click(object sender, EventArgs e) { vWizard.mainWindow.Close(); }
        private void BtnShowMe_Click(object sender, EventArgs e)
        {
            HACommands.showMe(nodeId, 2);
            // Runs after showMe and before the window closes, so the zoom request uses the same id
            // as the highlight.
            vCalcData.table.nodeNames.CallNodeZoomEvent(nodeId);
            vWizard.mainWindow.Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        void localize()
        {
            // Unlike the window title, these texts are set directly and are not passed through
            // res.Str.
            btnOk.Text = "OK";
            btnShowMe.Text = "Show Me";
            lbl1.Text = "A node with that name already exists.\n\nTo locate the duplicated node, open Design3D or a Revit view and click 'Show Me'";
        }
    }
}

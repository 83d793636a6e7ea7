/*
 * Tells the user that a node name already exists and offers to locate that node. The constructor
 * takes the node id and sizes the wizard window. Show Me passes the id to HACommands.showMe and to
 * the node-zoom event, then closes the window. Button handlers are wired on Loaded and removed on
 * Unloaded.
 */
using RevitCmdNameSpace;
using System.Windows;
using System.Windows.Controls;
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
            // n must be a boxed long. Any other boxed type throws InvalidCastException when
            // unboxed.
            nodeId = (long)n;

            InitializeComponent();

            DalsaVia.appInfo.wizardWindow.Height = 200;
            DalsaVia.appInfo.wizardWindow.Width = 200;
            DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Duplicate node name");
        }

        private void eventsOn()
        {
            // Detaching first leaves one handler per button if the page loads more than once.
            eventsOff();

            this.btnShowMe.Click += BtnShowMe_Click;
            this.btnOk.Click += BtnOk_Click;
        }

        private void eventsOff()
        {
            this.btnShowMe.Click -= BtnShowMe_Click;
            this.btnOk.Click -= BtnOk_Click;
        }

        private void BtnOk_Click(object sender, System.EventArgs e)
        {
            vWizard.mainWindow.Close();
        }

        private void BtnShowMe_Click(object sender, System.EventArgs e)
        {
            HACommands.showMe(nodeId);

            // After the element is shown, the same id is passed to the node-zoom event before the
            // window closes.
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

        private void localize()
        {
            btnOk.Text = "OK";
            btnShowMe.Text = "Show Me";
            // These texts are fixed and not passed through res.Str.
            lbl1.Text = "A node with that name already exists.\n\nTo locate the duplicated node, open Design3D or a Revit view and click 'Show Me'";
        }
    }
}

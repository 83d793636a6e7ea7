/*
 * Code-behind for a WPF page that shows the current pipes table through its DataContext, with
 * localized captions. It listens to localization, project and pipe change events, relabelling or
 * rebinding when they fire, and drops those subscriptions on unload. Loaded first unsubscribes and
 * then subscribes again, so a page loaded after its constructor ran doesn't receive each event
 * twice.
 */
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Managers
{
    public partial class page01 : Page
    {
        public page01()
        {
            InitializeComponent();
            eventsOn();
            localize();
            bindControls();
        }

        /// <summary>
        /// A close action is ignored; any other project change refreshes captions and the binding.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if(action == "close")
            {
                return;
            }
            localize();
            bindControls();
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vCalcData.Pipes.pipeChangedEvent -= Pipes_pipeChangedEvent;
        }

        private void eventsOn()
        {
            res.localizationEvent += localize;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vCalcData.Pipes.pipeChangedEvent += Pipes_pipeChangedEvent;
        }

        void Pipes_pipeChangedEvent(string actionName, long id)
        {
            // Reordering pipes doesn't rebind the page.
            if(actionName == "reorder")
            {
                return;
            }
            bindControls();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
            eventsOn();
            localize();
            bindControls();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// The parameter lets the method serve as a localizationEvent handler; it is not read.
        /// </summary>
        public void localize(string name = "")
        {
            lblId.Text = res.Str("Id");
            lblLength.Text = res.Str("Length");
            unitsLength.Text = ConvertMetricImperial.strFeet;
        }

        private void bindControls()
        {
            if ((vCalcData.table.pipes == null) || (vCalcData.table.pipes.dt.Rows.Count == 0)) return;
            // Clearing first forces the WPF bindings to refresh, since assigning the same object
            // again would not count as a change. With no table or no rows, the early return leaves
            // the old DataContext in place.
            this.DataContext = null;
            this.DataContext = vCalcData.table.pipes;
        }

    }
}

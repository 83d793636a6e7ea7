/*
 * Shows an editable grid of pipe sizes for the current component, plus a location sub-frame. The
 * grid is refilled on load, on a configuration change, after each committed cell edit, and when
 * the active choice becomes a component whose category is one of four pipe types. A committed edit
 * is written through componentPipe.setLineFieldValue before the grid is rebound. Handlers are
 * attached on load and detached on unload, with eventsOff run first so they never double up.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for frame_pipe.xaml
    /// </summary>
    public partial class frame_pipe : Page
    {
        public frame_pipe()
        {
            InitializeComponent();
            frameLocation.Source = new Uri("../../../frames/frame location.xaml", UriKind.Relative);
        }

        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            dgvPipe.CellEditEnding -= DgvPipe_CellEditEnding;
        }

        private void eventsOn()
        {
            eventsOff();

            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            dgvPipe.CellEditEnding += DgvPipe_CellEditEnding;
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            bindControls();
        }

        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit writes nothing and skips the rebind.
            if (e.EditAction == DataGridEditAction.Cancel) { return; }
            var row = ((System.Data.DataRowView)e.Row.Item).Row;
            // The cast requires the editing element to be a TextBox; the text typed into the cell
            // is what gets passed on.
            var columnHeader = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
            vListData.table.componentPipe.setLineFieldValue(row, columnHeader);
            // The rebind is queued at Background priority so ItemsSource isn't replaced while the
            // grid is still in edit mode, where replacing it directly could throw.
            Dispatcher.BeginInvoke(new Action(bindControls), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            lblPipeTitle.Text = ZenbeRel.res.Str("Pipe ");

            // The translated format's {0} receives the inch unit string, so the unit shows inside
            // the brackets.
            hdrPipeSize.Header = string.Format(ZenbeRel.res.Str("Diameter [{0}]"), BelsaVia.ConvertMetricImperial.strInch);
            // This header stays the same in every language.
            hdrPartNumber.Header = "Part Number";
        }

        private void bindControls()
        {
            // Rows are read for the component currently identified by components.GID.
            dgvPipe.ItemsSource = vListData.table.componentPipe.readAllSizesForPipe(vListData.table.components.GID);
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Component:
                    {
                        // Only the categories PDB, PDG, PIB and PIG refresh the grid; other
                        // categories and other choices leave it as it is.
                        var eCategory = vListData.table.category.ECategoryType;
                        if (eCategory == vListData.Category.eCategoryType.PDB || eCategory == vListData.Category.eCategoryType.PDG || eCategory == vListData.Category.eCategoryType.PIB || eCategory == vListData.Category.eCategoryType.PIG)
                        {
                            bindControls();
                        }
                        break;
                    }
            }
            return;
        }


    }
}

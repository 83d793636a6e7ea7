/*
 * Lists part mappings, filtered by three text boxes and a show-all toggle. It re-queries
 * mapParts.readAllParts on each filter keystroke, on a toggle click, and when the map, the
 * configuration or the component parts raise their change events. Subscriptions are attached in
 * the constructor and in Page_Loaded and detached on unload. Edits to the tyl_desc column are
 * saved straight back. A click on an import-name cell opens a part-picking wizard, and a click in
 * a DEL-headed column deletes or duplicates a row depending on its action value.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using configNameSpace;
using BelsaVia;
using ZenbeRel;
using vListData;
using static vListData.table;
using vListWizard;
using static BelsaVia.MsgBox;
using static vListData.table.mapParts;

namespace vListMapManager.tabs;

/// <summary>
///     Interaction logic for page1.xaml
/// </summary>
public partial class Page1_MapParts : Page
{
    public Page1_MapParts()
    {
        InitializeComponent();
        bindControls();
        eventsOn();
    }

    #region Events

    private void eventsOn()
    {
        // The constructor and Page_Loaded both call this, so detaching first prevents double
        // subscriptions and repeated reloads.
        eventsOff();
        // The optional string parameter lets localize be attached directly as the
        // localizationEvent handler.
        res.localizationEvent += localize;
        MapParts.mapChangedEvent += MapParts_mapChangedEvent;
        dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
        config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
        ComponentParts.changedEvent += ComponentParts_changedEvent;
        btnShowAll.Click += BtnShowAll_Click;
    }


    private void eventsOff()
    {
        res.localizationEvent -= localize;
        MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
        dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
        config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
        ComponentParts.changedEvent -= ComponentParts_changedEvent;
        btnShowAll.Click -= BtnShowAll_Click;
    }

    private void BtnShowAll_Click(object sender, EventArgs e)
    {
        reloadDataGrid();
    }

    private void ComponentParts_changedEvent(string actionName)
    {
        reloadDataGrid();
    }

    private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        try
        {
            var row = ((DataRowView)e.Row.Item).Row;
            if (row == null) return;

            // Only text columns are handled. Because the type name is compared exactly, columns of
            // a type derived from DataGridTextColumn are skipped as well.
            if (e.Column.GetType().Name != nameof(DataGridTextColumn)) return;
            // The bound field comes from the binding path; for example, a column bound to tyl_desc
            // yields "tyl_desc".
            var fieldname = ((Binding)((DataGridTextColumn)e.Column).Binding).Path.Path;
            var newValue = ((TextBox)e.EditingElement).Text;
            var oldValue = ((DataRowView)e.Row.Item).Row[fieldname];
            // Only tyl_desc is written through setLineFieldValue; edits to any other text column
            // are not saved by this handler.
            switch (fieldname)
            {
                case "tyl_desc":
                    table.mapParts.setLineFieldValue(row, fieldname, (string)newValue);
                    break;
            }
        }
        catch
        {
            // Any exception from the casts or the save cancels the commit, which leaves the cell
            // in edit mode.
            e.Cancel = true;
        }
    }

    private void MapParts_mapChangedEvent(string actionName)
    {
        reloadDataGrid();
    }

    private void config_vList_configurationChangedEvent(string config)
    {
        reloadDataGrid();
    }

    private void valTylDesc_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // Page_Unloaded detaches everything, so a page that is navigated back to must subscribe
        // again here.
        eventsOn();
        localize();
        reloadDataGrid();
    }


    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        eventsOff();
    }

    #endregion

    #region Methods

    private void reloadDataGrid()
    {
        dgvMappings.ItemsSource = null;
        // Filters are read from the text boxes at call time. When this runs from a KeyDown
        // handler, the key just pressed has not yet reached the text.
        var dt = table.mapParts.readAllParts(btnShowAll.Selected, valImport.Text, valvListName.Text, valTylDesc.Text);
        // Shows the number of rows returned after the show-all flag and all three filters are
        // applied.
        lblCount.Text = dt.Rows.Count.ToString();
        dgvMappings.ItemsSource = dt.DefaultView;
    }


    public void localize(string name = "")
    {
        hdrVListName.Header = res.Str("vList Name");
        hdrImportName.Header = res.Str("Import/Export Name");
        hdrId.Header = res.Str("Id");
        hdrPartNumber.Header = res.Str("Tyl Desc");
        hdrOwner.Header = res.Str("Owner");

        lblImport.Text = "Import/Export name filter";
        lblvListName.Text = "vList part name filter";
        lblTylDesc.Text = "Tyl Desc filter";

        hdrComponentPartGid.Header = "Component Part Gid";
        hdrPartNumberGid.Header = "Map Part Gid";
        // Both gid columns appear only while MapManager.bShowAll is set, which the map manager
        // window toggles on Shift+F12.
        hdrPartNumberGid.Visibility = hdrComponentPartGid.Visibility =
            MapManager.bShowAll ? Visibility.Visible : Visibility.Collapsed;


        lblShowAll.Text = res.Str("Show all mappings");
    }


    private void bindControls()
    {
        btnShowAll.Selected = true;
    }

    #endregion

    #region controlEvents

    private void valPartNumber_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void valImport_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void valvListName_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Acts on the grid's current row. An action of "DEL" deletes after a check and a
        // confirmation, "ADD" duplicates the row, and any other value does nothing.
        var row = ((DataRowView)dgvMappings.CurrentItem).Row;

        string action = (string)row["action"];
        if (action == "DEL")
        {
            // Returns without prompting when VikingCorporateCheck rejects this table and the row's
            // owner.
            if (!VikingCorporateCheck(table.mapParts.TableName, (string)row["owner"], false)) return;
            if (Show("Are you sure you want to delete this item?", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                mapParts.delete((string)row["map_gid"]);
        }

        if (action == "ADD") mapParts.duplicate(row);
    }


    private void cmCopy_Click(object sender, RoutedEventArgs e)
    {
        if (dgvMappings.CurrentColumn == null) return;
        // SortMemberPath is used as the row's column name; for a column sorted on import_name,
        // that field's value is copied.
        var bindingString = dgvMappings.CurrentColumn.SortMemberPath;
        Clipboard.SetText(((DataRowView)dgvMappings.CurrentCell.Item).Row[bindingString].ToString());
    }


    private void btnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element; clicks outside any cell are ignored.
        var cell = FindVisualParent.Find<DataGridCell>(e.OriginalSource as UIElement);
        if (cell == null) return;

        // Selecting and focusing the cell first makes it current, so CurrentItem, read here and in
        // BtnDelete_MouseDown, refers to the clicked row.
        cell.IsSelected = true;
        cell.Focus();

        var dataGridRow = FindVisualParent.Find<DataGridRow>(cell);

        if (dataGridRow == null) return;

        var column = cell.Column;

        var fieldname = column.SortMemberPath;
        var header = column.Header.ToString();


        // Opens a modal wizard on Page98_PickAHLFPart. Unless it was canceled, the static size and
        // class_name it holds are stored against the row's map_gid.
        if (fieldname == "import_name")
        {
            var tmpWiz = new vWizard
            {
                Visibility = Visibility.Visible
            };
            tmpWiz._mainFrame.Navigate(new Page98_PickAHLFPart(tmpWiz, ""));
            tmpWiz.ShowDialog();
            if (!Page98_PickAHLFPart.isCanceled)
            {
                var row = ((DataRowView)dgvMappings.CurrentItem).Row;
                table.mapParts.setSizeClassName((string)row["map_gid"], Page98_PickAHLFPart.size,
                    Page98_PickAHLFPart.class_name);
            }

            return;
        }

        // Routing is by header text, and the delete handler then branches on the row's action
        // value.
        if (header == "DEL")
        {
            BtnDelete_MouseDown(sender, e);
            return;
        }

        // Leaves the event unhandled so it keeps routing.
        e.Handled = false;
    }

    #endregion
}

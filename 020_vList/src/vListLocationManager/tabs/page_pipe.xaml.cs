/*
 * A pipe version of the parts page: the same grid, filters and edit write-back, but it reads with
 * readAllParts(..., true), fills categories from getPipeCategories and activates on "tabPipes". It
 * does not subscribe to part-number changes. Page_Loaded and Page_Unloaded are empty, so tab
 * activation alone decides which handlers are attached. Edits are written through
 * setLineFieldValue, and its result is not used.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using configNameSpace;
using ZenbeRel;
using vListData;
using vListData.table;

namespace vListLocationManager.tabs;

public partial class Page_Pipe
{
    /// <summary>
    /// Starts false, so the Part Gid and Part Number Gid columns begin collapsed.
    /// </summary>
    private bool bShowAll;

    public Page_Pipe()
    {
        InitializeComponent();

        frameLocation.Source = new Uri(@"../../../frames/frame location.xaml", UriKind.Relative);

        // This is the only handler added outside eventsOn and never removed, so every tab switch
        // reaches this page.
        LocationManager.activeChoiceChangedEvent += LocationManager_activeChoiceChangedEvent;
    }

    private void eventsOn()
    {
        // Removing first keeps each handler attached at most once, however often eventsOn runs.
        eventsOff();

        // Shift+F12 flips bShowAll, then localize shows or hides the Gid columns to match.
        KeyDown += Page_Parts_KeyDown;
        dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
        config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
        ComponentParts.changedEvent += ComponentParts_changedEvent;
        ConfigData.configChangedEvent += ConfigData_configChangedEvent;
    }

    private void eventsOff()
    {
        KeyDown -= Page_Parts_KeyDown;
        dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
        config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
        ComponentParts.changedEvent -= ComponentParts_changedEvent;
        ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
    }

    private void Page_Parts_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F12)
            if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
            {
                bShowAll = !bShowAll;
                localize();
            }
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
            if (row == null)
                return;

            if (e.Column.GetType().Name != "DataGridTextColumn")
                return;

            // The binding path of the bound column is the DataTable column name used to index the
            // row.
            var columnName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

            var valNew = ((TextBox)e.EditingElement).Text;
            var valOld = ((DataRowView)e.Row.Item).Row[columnName];

            // The new text is written only for a committed edit; any exception cancels the edit
            // instead of reaching the grid.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            partNumbers.setLineFieldValue(row, columnName, (string)valNew);
        }
        catch
        {
            e.Cancel = true;
        }
    }

    private void config_vList_configurationChangedEvent(string config)
    {
        reloadDataGrid();
    }

    private void valTylDesc_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void LocationManager_activeChoiceChangedEvent(string tabName)
    {
        // Leaving the pipes tab detaches every handler, so this page stops reloading while hidden.
        if (tabName != "tabPipes")
        {
            eventsOff();
            return;
        }

        localize();
        // The filters are reset with handlers off; the direct "Cat" call below refills the
        // category list and reloads before the final rebind and subscribe.
        eventsOff();

        table.config.FitCat = "All";
        table.config.FitSub = "All";
        table.config.FitCom = "All";
        ConfigData_configChangedEvent("Cat", "");

        bindControls();
        eventsOn();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    private void reloadDataGrid()
    {
        dgvMappings.ItemsSource = null;

        // Passing true is what separates this page's rows from the parts page, which reads the
        // same call with false.
        var dt = partNumbers.readAllParts(valvListName.Text, valPartNumber.Text, true);
        lblCount.Text = dt.Rows.Count.ToString();
        lblOwner.Text = locations.getCurrentOwner();

        dgvMappings.ItemsSource = dt.DefaultView;
    }

    public void localize()
    {
        hdrVListName.Header = res.Str("vList Name");
        hdrPartNumber.Header = res.Str("Part Number");

        lblvListName.Text = "vList pipe name filter";
        lblpartNumber.Text = "Part number filter";

        hdrComponentPartGid.Header = "Part Gid";
        hdrPartNumberGid.Header = "Part Number Gid";

        // The chained assignment gives both Gid columns the same visibility from a single test of
        // bShowAll.
        hdrPartNumberGid.Visibility = hdrComponentPartGid.Visibility = bShowAll ? Visibility.Visible : Visibility.Collapsed;

        lblCat.Text = "Category";
        lblSub.Text = "Subcategory";
        lblCom.Text = "Component";
    }

    /// <summary>
    /// The filter cascade differs from the parts page in one place: picking a category ("FitCat")
    /// resets both the subcategory and the component to "All". Example: choosing a new category
    /// refills SubFits for it, and the subcategory and component filters both return to "All". Then
    /// the grid reloads.
    /// </summary>
    private void ConfigData_configChangedEvent(string actionName, string id)
    {
        eventsOff();
        if (actionName == "Cat")
        {
            table.config.CatFits = partNumbers.getPipeCategories();
            table.config.FitSub = table.config.FitCom = "All";
        }

        if (actionName == "FitCat")
        {
            table.config.SubFits = partNumbers.getPartSubCategories(table.config.FitCat);
            table.config.FitSub = table.config.FitCom = "All";
        }

        if (actionName == "FitSub")
        {
            table.config.ComFits = partNumbers.getPartsForSubCategory(table.config.FitSub);
            table.config.FitCom = "All";
        }

        if (actionName == "FitCom") table.config.PartFits = partNumbers.getPartsForComponent(table.config.FitCom);

        reloadDataGrid();
        // Here the page rebinds before reattaching handlers, the reverse of the parts page.
        bindControls();
        eventsOn();
    }

    private void bindControls()
    {
        // Clearing the DataContext first makes WPF re-read every table.config property; assigning
        // the same object again would not raise a change.
        DataContext = null;
        DataContext = table.config;
    }

    private void valPartNumber_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    /// <summary>
    /// Each key press in a filter box reloads the grid with the box's current text.
    /// </summary>
    private void valImport_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void valvListName_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }

    private void cmCopy_Click(object sender, RoutedEventArgs e)
    {
        // SortMemberPath holds the bound column name. With no current cell nothing is copied.
        if (dgvMappings.CurrentColumn == null)
            return;
        var colName = dgvMappings.CurrentColumn.SortMemberPath;
        Clipboard.SetText(((DataRowView)dgvMappings.CurrentCell.Item).Row[colName].ToString());
    }

    private void valvPartNumber_KeyDown(object sender, KeyEventArgs e)
    {
        reloadDataGrid();
    }
}

/*
 * A WPF page that shows a tree and a searchable grid of parts, and lets the user add the selected
 * part to the fabrication table from context menus. Handlers are attached on Loaded and detached
 * on Unloaded. Clicking a row stores the name of the row's source table in TreeTableName, and each
 * add command acts only when that name matches the table it expects. Typing in the search box
 * replaces the tree with the filtered grid, and the reset button brings the tree back.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;

namespace vList.tabs
{
  /// <summary>
  /// Interaction logic for the fabrication tree page
  /// </summary>
  public partial class frameFabricationTree : Page
  {
    /// <summary>
    /// Holds the name of the DataTable behind the last row clicked in the tree or the grid. It
    /// stays null until a row is clicked, so neither add command acts before then.
    /// </summary>
    public string TreeTableName { get; private set; }

    public frameFabricationTree()
    {
      InitializeComponent();

      localize();
    }

    #region events

    private void FileManager_projectChangedEvent( string action, bool bInitial )
    {
    }

    private void eventsOn()
    {
      // C# events accept the same handler twice, and Loaded can fire more than once. Detaching
      // first means each handler runs once per event.
      eventsOff();

      ZenbeRel.res.localizationEvent += localize;
      vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;

      cmAdd.Click += CmAdd_Click;
      cmfAdd.Click += CmfAdd_Click;

      txtFilter.TextChanged += TxtFilter_TextChanged;

      dgvFilter.CurrentCellChanged += DgvFilter_CurrentCellChanged;

      btnFilterReset.Click += BtnFilterReset_Click;

    }

    private void eventsOff()
    {
      ZenbeRel.res.localizationEvent -= localize;
      vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

      cmAdd.Click -= CmAdd_Click;
      cmfAdd.Click -= CmfAdd_Click;

      txtFilter.TextChanged -= TxtFilter_TextChanged;

      dgvFilter.CurrentCellChanged -= DgvFilter_CurrentCellChanged;

      btnFilterReset.Click -= BtnFilterReset_Click;

    }

    private void tree_MouseUp( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      // A click that leaves nothing selected returns here and keeps the previous table name.
      if( ((TreeView)sender).SelectedValue == null )
        return;

      // The tree's items are DataRowViews, so the owning table of the row tells which tree level
      // was clicked.
      TreeTableName = ((DataRowView)((TreeView)sender).SelectedValue).Row.Table.TableName;

      setTable( TreeTableName );
    }
    private void dgv_MouseUp( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      if( ((DataGrid)sender).SelectedValue == null )
        return;

      // This only records the table name; the context menu visibility stays as it was.
      TreeTableName = ((DataRowView)((DataGrid)sender).SelectedValue).Row.Table.TableName;
    }

    private void setTable( string treeTableName )
    {
      // The menu shows only for fabrication rows. For example, setTable("") from Page_Loaded hides
      // it until such a row is clicked.
      if( treeTableName == table.fabrication.TableName )
      {
        TreeContextMenu.Visibility = Visibility.Visible;
      }
      else
      {
        TreeContextMenu.Visibility = Visibility.Collapsed;
      }
    }

    private void CmAdd_Click( object sender, RoutedEventArgs e )
    {
      if( TreeTableName != table.fabrication.TableName )
        return;

      // The selected row's "gid" column is cast to string and passed to insertPart.
      string gid = (string)((DataRowView)tree.SelectedItem).Row["gid"];

      table.fabrication.insertPart( gid );

    }
    private void CmfAdd_Click( object sender, RoutedEventArgs e )
    {
      // The grid's add command acts only after a click on a row of the filtered list table.
      if( TreeTableName != vListData.table.componentParts.dtFilteredList.TableName )
        return;

      string gid = (string)((DataRowView)dgvFilter.SelectedItem).Row["gid"];

      table.fabrication.insertPart( gid );
    }

    #endregion events

    #region Loading, binding and unloading

    private void Page_Loaded( object sender, RoutedEventArgs e )
    {
      eventsOn();

      localize();
      // An empty name matches no table, so the context menu starts collapsed on every load.
      setTable( "" );
    }

    private void Page_Unloaded( object sender, RoutedEventArgs e )
    {
      eventsOff();
    }

    #endregion

    #region localization

    public void localize( string name = "" )
    {
      lblFilter.Text = res.Str( "Search:" );
      lblNoItemsfound.Text = res.Str( "No items found" );
      cmAdd.Header = res.Str("Add");
      cmfAdd.Header = res.Str("Add");
    }

    #endregion localization


    private void bindControls()
    {
    }

    #region Filter data context

    private void DgvFilter_CurrentCellChanged( object sender, EventArgs e )
    {
    }

    private void setUpFilter()
    {
      // setup dgv

      // the binding persists so need to clear it (this is a one way source!)
      dgvFilter.DataContext = null;

      // This runs only on the first keystroke while the tree is showing; later keystrokes skip it
      // and only refilter.
      dgvFilter.Visibility = Visibility.Visible;
      tree.Visibility = Visibility.Collapsed;
      lblNoItemsfound.Visibility = Visibility.Collapsed;

      // set up the filter list of all fab and loose components
      vListData.table.components.createList();

    }

    private void TxtFilter_TextChanged( object sender, TextChangedEventArgs e )
    {
      // Marking the event handled stops it from bubbling to parent elements.
      e.Handled = true;

      if( dgvFilter.Visibility != Visibility.Visible )
      {
        setUpFilter();
      }

      vListData.table.componentParts.filter( txtFilter.Text );

      // With one or more matches, the first row becomes current and the grid shows. With zero
      // matches, the grid hides and the "No items found" label shows instead, while the tree stays
      // hidden.
      if( vListData.table.componentParts.dtFilteredList.Rows.Count > 0 )
      {
        // because DataGrid allows changing cell data, then we need to do this to set master/child

        vListData.table.componentParts.setRow( vListData.table.componentParts.dtFilteredList.Rows[0] );

        // ItemsSource is reassigned with the refreshed view on each keystroke.
        dgvFilter.ItemsSource = vListData.table.componentParts.dtFilteredList.DefaultView;

        dgvFilter.Visibility = Visibility.Visible;
        lblNoItemsfound.Visibility = Visibility.Collapsed;
      }
      else
      {
        dgvFilter.Visibility = Visibility.Collapsed;
        lblNoItemsfound.Visibility = Visibility.Visible;
      }
    }

    private void BtnFilterReset_Click( object sender, RoutedEventArgs e )
    {
      // prevent reentry

      txtFilter.TextChanged -= TxtFilter_TextChanged;

      dgvFilter.Visibility = Visibility.Collapsed;
      tree.Visibility = Visibility.Visible;
      lblNoItemsfound.Visibility = Visibility.Collapsed;

      // Without the unsubscribe above, clearing the text would fire TxtFilter_TextChanged. Because
      // the grid is now collapsed, that handler would call setUpFilter and hide the tree again.
      txtFilter.Text = "";

      txtFilter.TextChanged += TxtFilter_TextChanged;

    }

    #endregion Filter data context
  }
}

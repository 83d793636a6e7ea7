/*
 * A WPF page that shows a tree of parts and a searchable grid, and adds the selected component
 * part to the loose-parts table from context menus. On load the tree is bound to a freshly built
 * DataSet, and it is rebuilt whenever the configuration changes. Handlers are attached on Loaded
 * and detached on Unloaded. Both add commands act only when the last clicked row came from the
 * componentParts table. The search box swaps the tree for a filtered grid, and reset swaps it
 * back.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListData;
using configNameSpace;

namespace vList.tabs
{
  /// <summary>
  /// Interaction logic for the loose parts tree page
  /// </summary>
  public partial class frameLooseTree : Page
  {
    /// <summary>
    /// This is null until a row is clicked, so both add commands do nothing until then.
    /// </summary>
    public string TreeTableName { get; private set; }

    public frameLooseTree()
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
      // Detaching first keeps each handler subscribed once, even when Loaded fires again.
      eventsOff();

      ZenbeRel.res.localizationEvent += localize;
      vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
      config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

      cmAdd.Click += CmAdd_Click;
      cmfAdd.Click += CmfAdd_Click;

      txtFilter.TextChanged += TxtFilter_TextChanged;

      btnFilterReset.Click += BtnFilterReset_Click;

    }

    private void eventsOff()
    {
      ZenbeRel.res.localizationEvent -= localize;
      vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
      config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;

      cmAdd.Click -= CmAdd_Click;
      cmfAdd.Click -= CmfAdd_Click;

      txtFilter.TextChanged -= TxtFilter_TextChanged;

      btnFilterReset.Click -= BtnFilterReset_Click;

    }
    private void Config_vList_configurationChangedEvent( string config )
    {
      // A configuration change rebuilds the whole tree DataSet.
      refreshTree();
    }

    private void tree_MouseUp( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      if( ((TreeView)sender).SelectedValue == null )
        return;

      // Tree items are DataRowViews, so the row's owning table identifies which tree level was
      // clicked.
      TreeTableName = ((DataRowView)((TreeView)sender).SelectedValue).Row.Table.TableName;

      setTable( TreeTableName );
    }
    private void dgv_MouseUp( object sender, System.Windows.Input.MouseButtonEventArgs e )
    {
      if( ((DataGrid)sender).SelectedValue == null )
        return;

      // This records the table name without changing the context menu visibility.
      TreeTableName = ((DataRowView)((DataGrid)sender).SelectedValue).Row.Table.TableName;
    }

    private void setTable( string treeTableName )
    {
      // The menu appears only for componentParts rows; setTable("") hides it.
      if( treeTableName == table.componentParts.TableName)
      {
        TreeContextMenu.Visibility = Visibility.Visible;
      }
      else
      {
        TreeContextMenu.Visibility = Visibility.Collapsed;
      }
    }

    private void refreshTree()
    {
      // Setting DataContext to null first drops the old binding, so the tree rebinds to the new
      // DataSet.
      tree.DataContext = null;
      tree.DataContext = DataSetCreator.CreateDataSetParts();

    }
    private void CmAdd_Click( object sender, RoutedEventArgs e )
    {
      if( TreeTableName != table.componentParts.TableName )
        return;

      // The "gid" string of the selected tree row is passed to looseParts.insertPart.
      string gid = (string)((DataRowView)tree.SelectedItem).Row["gid"];

      table.looseParts.insertPart( gid );

    }
    private void CmfAdd_Click( object sender, RoutedEventArgs e )
    {
      if( TreeTableName != table.componentParts.TableName )
        return;

      // This takes the gid from the grid's selected row instead of the tree's.
      string gid = (string)((DataRowView)dgvFilter.SelectedItem).Row["gid"];

      table.looseParts.insertPart( gid );
    }

    #endregion events

    #region Loading, binding and unloading

    private void Page_Loaded( object sender, RoutedEventArgs e )
    {
      // The tree is bound before the handlers are attached, and the context menu then starts
      // collapsed.
      refreshTree();

      eventsOn();

      localize();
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


    #region Filter data context

    private void setUpFilter()
    {
      // setup dgv

      // the binding persists so need to clear it (this is a one way source!)
      dgvFilter.DataContext = null;

      // The grid shows and the tree hides only on the first keystroke after the tree was visible.
      dgvFilter.Visibility = Visibility.Visible;
      tree.Visibility = Visibility.Collapsed;
      lblNoItemsfound.Visibility = Visibility.Collapsed;

      // set up the filter list of all fab and loose components
      vListData.table.components.createList();

    }


    private void TxtFilter_TextChanged( object sender, TextChangedEventArgs e )
    {
      // Marking the event handled keeps it from bubbling to parent elements.
      e.Handled = true;

      if( dgvFilter.Visibility != Visibility.Visible )
      {
        setUpFilter();
      }

      vListData.table.componentParts.filter( txtFilter.Text );

      // With one or more matches, the first row is made current and the grid shows. With zero
      // matches, the grid hides and the label appears, while the tree stays hidden.
      if( vListData.table.componentParts.dtFilteredList.Rows.Count > 0 )
      {
        // because DataGrid allows changing cell data, then we need to do this to set master/child

        vListData.table.componentParts.setRow( vListData.table.componentParts.dtFilteredList.Rows[0] );

        // The view is rebound on each keystroke so the grid reflects the latest filter.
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

      // Without the unsubscribe, clearing the text would rerun the filter. Because the grid is
      // collapsed, that would call setUpFilter and hide the tree again.
      txtFilter.Text = "";

      txtFilter.TextChanged += TxtFilter_TextChanged;

    }

    #endregion Filter data context
  }
}

/*
 * Code-behind for a WPF page that shows a tree of parts and a quick-filter grid, and inserts a
 * loose part for the selected component part row through a context menu. The tree's DataContext is
 * rebuilt from vListData.DataSetCreator.CreateDataSetParts on load and whenever the configuration
 * changed event fires. Page_Loaded attaches the handlers through eventsOn, which detaches them
 * first, and Page_Unloaded detaches them. Clicks record the table name of the clicked row in
 * TreeTableName, and the Add handlers check that name before inserting. Typing in the filter box
 * replaces the tree with a grid of filtered componentParts rows until the reset button restores
 * the tree.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Labels = ZenbeRel.res.Label;
using Microsoft.Win32;
using BelsaVia;
using VikingControls;
using static vList.computedValues;
using static vList.events;
using static vList.functions;
using static vListData.table;
using FrameType = vList.VListHelper.Step.FrameType;
using Languages = ZenbeRel.res.Translation.Tabs.Frames.TreeFrame;
using Brushes = System.Windows.Media.Brushes;
using static ZenbeRel.res;
using ZenbeRel;
using LorneBex;
using FenmeRia;
using Autodesk.Revit.DB.Architecture;
using VikingRevit.StructuralFraming;
using System.Runtime.CompilerServices;
using System.Data.SqlTypes;
using Microsoft.Win32.SafeHandles;
using vList.helpers;
using vListQuoteManager.quote.header;

namespace vList.tabs
{
	/// <summary>
	/// Interaction logic for frame loosetree.xaml
	/// </summary>
	public partial class frameLooseTree : Page
	{
		/// <summary>
		/// Table name of the last clicked row; it starts null, so Add does nothing until a row from
		/// the componentParts table has been clicked.
		/// </summary>
		public string TreeTableName { get; private set; }
		#region Constructor

		public frameLooseTree()
		{
			InitializeComponent();

			localize();
		}
		#endregion

		#region Events
		private void FileManager_projectChangedEvent(string action, bool bInitial)
		{
		}
		#endregion

		#region Form
		private void eventsOn()
		{
			// Detaching first means calling this again never leaves two copies of a handler,
			// including the configuration change handler.
			eventsOff();

			res.localizationEvent += localize;

			helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;

			configNameSpace.config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;
			{
				cmAdd.Click += CmAdd_Click;
				cmfAdd.Click += CmfAdd_Click;

				txtFilter.TextChanged += TxtFilter_TextChanged;

				btnFilterReset.Click += BtnFilterReset_Click;
			}

		}

		private void eventsOff()
		{
			res.localizationEvent -= localize;

			helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			configNameSpace.config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;
			{
				cmAdd.Click -= CmAdd_Click;
				cmfAdd.Click -= CmfAdd_Click;

				txtFilter.TextChanged -= TxtFilter_TextChanged;

				btnFilterReset.Click -= BtnFilterReset_Click;
			}
		}
		private void Config_vList_configurationChangedEvent(string config)
		{
			// The config argument is not read, so any configuration change rebuilds the whole
			// tree.
			refreshTree();
		}
		private void tree_MouseUp(object sender, MouseButtonEventArgs e)
		{
			{
				DataRowView values = (DataRowView)tree.SelectedValue;
				if (values == null) return;

				TreeTableName = values.Row.Table.TableName;
				// Only tree clicks update the context menu; dgv_MouseUp records the table name but
				// leaves the menu as it is.
				setTable(TreeTableName);
			}
		}
		private void dgv_MouseUp(object sender, MouseButtonEventArgs e)
		{
			{
				DataRowView values = (DataRowView)((DataGrid)sender).SelectedValue;
				if (values == null) return;

				TreeTableName = values.Row.Table.TableName;
			}
		}

		private void setTable(string treeTableName)
		{
			// The context menu is visible only for rows from the componentParts table.
			TreeContextMenu.Visibility = treeTableName != componentParts.TableName ? Visibility.Collapsed : Visibility.Visible;
		}
		#endregion

		#region Methods
		private void refreshTree()
		{
			// Clearing DataContext first makes the tree's bindings drop the old data set before
			// the new one is assigned.
			tree.DataContext = null;

			tree.DataContext = vListData.DataSetCreator.CreateDataSetParts();
		}

		#endregion


		#region Context Menu
		private void CmAdd_Click(object sender, RoutedEventArgs e)
		{
			// Checked again since a grid click can change TreeTableName without changing the
			// menu's visibility.
			if (TreeTableName != componentParts.TableName) return;
			
			string componentPartGid = (string)((DataRowView)(tree.SelectedItem)).Row["gid"];
			// Unlike on the fabrication page, insertPart here takes only the gid of the selected
			// row.
			looseParts.insertPart(componentPartGid);
		}

		private void CmfAdd_Click(object sender, RoutedEventArgs e)
		{
			if (TreeTableName != componentParts.TableName) return;

			// Takes the gid from the filter grid's selected row instead of the tree.
			string componentPartGid = (string)((DataRowView)dgvFilter.SelectedItem).Row["gid"];
			looseParts.insertPart(componentPartGid);
		}
		#endregion

		#region Methods

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// The tree is built before eventsOn, so a load always shows fresh data even if no
			// configuration event arrives.
			refreshTree();

			eventsOn();
			localize();

			setTable("");
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		public void localize(string name = "")
		{
			// Str is called again for each text whenever localizationEvent fires while the page is
			// loaded.
			lblFilter.Text = Str("Search:");
			lblNoItemsfound.Text = Str("No items found");
			cmAdd.Header = Str("Add");
			cmfAdd.Header = Str("Add");
		}

		#endregion

		#region Quick Filter			

		private void setUpFilter()
		{

			// Runs only on the first keystroke while the grid is hidden: it clears the grid's
			// DataContext, swaps the tree for the grid, hides the empty label, then calls
			// components.createList.
			dgvFilter.DataContext = null;

			dgvFilter.Visibility = Visibility.Visible;
			tree.Visibility = Visibility.Collapsed;

			lblNoItemsfound.Visibility = Visibility.Collapsed;

			components.createList();
		}


		private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
		{
			
			// Marking the event handled stops it from bubbling past this page.
			e.Handled = true;
			if (dgvFilter.Visibility != Visibility.Visible)
			{
				setUpFilter();
            }



            // Each keystroke filters componentParts by the whole current text; for example, a text
            // matching two rows gives a grid of two rows, while a text matching none hides the
            // grid and shows the no-items label, and the tree stays hidden.
            componentParts.filter(txtFilter.Text);

			if (componentParts.dtFilteredList.Rows.Count > 0)
			{
				// Makes the first match the current row before the grid
				// binds to the filtered view.
				componentParts.setRow(componentParts.dtFilteredList.Rows[0]);
                dgvFilter.ItemsSource = componentParts.dtFilteredList.DefaultView;
				dgvFilter.Visibility = Visibility.Visible;

				lblNoItemsfound.Visibility = Visibility.Collapsed;
			}
			else
			{
				dgvFilter.Visibility = Visibility.Collapsed;

				lblNoItemsfound.Visibility = Visibility.Visible;
			}
		}

		private void BtnFilterReset_Click(object sender, RoutedEventArgs e)
		{
			// Detached so that clearing the text does not run the filter handler, which would show
			// the grid again; it is reattached once the text is empty.
			txtFilter.TextChanged -= TxtFilter_TextChanged;

			dgvFilter.Visibility = Visibility.Collapsed;
			tree.Visibility = Visibility.Visible;

			lblNoItemsfound.Visibility = Visibility.Collapsed;			

			txtFilter.Text = "";
			txtFilter.TextChanged += TxtFilter_TextChanged;
		}

		#endregion

	}
}

/*
 * Code-behind for a WPF page that shows a tree of rows and a quick-filter grid, and lets the user
 * add a part to the selected fabrication row from a context menu. Page_Loaded attaches the
 * handlers through eventsOn, and Page_Unloaded detaches them. A mouse-up on the tree or the grid
 * records the table name of the clicked row in TreeTableName. Both Add handlers check that name
 * before calling fabrication.insertPart. Typing in the filter box swaps the tree for the grid, and
 * the reset button swaps them back.
 */
using System;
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
	/// Interaction logic for frame fabricationtree.xaml
	/// </summary>
	public partial class frameFabricationTree : Page
	{
		/// <summary>
		/// Table name of the row last clicked in the tree or grid; it starts null, so both Add
		/// handlers return early until a row has been clicked.
		/// </summary>
		public string TreeTableName { get; private set; }
		#region Constructor

		public frameFabricationTree()
		{
			InitializeComponent();

			// Runs after InitializeComponent because it writes to labels and menu items that the
			// XAML creates.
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
			// Detaching first means a page loaded again does not end up with each handler attached
			// twice.
			eventsOff();

			res.localizationEvent += localize;

			helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			{
				cmAdd.Click += CmAdd_Click;
				cmfAdd.Click += CmfAdd_Click;

				txtFilter.TextChanged += TxtFilter_TextChanged;
				dgvFilter.CurrentCellChanged += DgvFilter_CurrentCellChanged;

				btnFilterReset.Click += BtnFilterReset_Click;
			}

		}

		private void eventsOff()
		{
			res.localizationEvent -= localize;

			helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			{
				cmAdd.Click -= CmAdd_Click;
				cmfAdd.Click -= CmfAdd_Click;

				txtFilter.TextChanged -= TxtFilter_TextChanged;
				dgvFilter.CurrentCellChanged -= DgvFilter_CurrentCellChanged;

				btnFilterReset.Click -= BtnFilterReset_Click;
			}
		}

		private void tree_MouseUp(object sender, MouseButtonEventArgs e)
		{
			{
				// An empty selection returns here before TreeTableName or the menu visibility
				// changes.
				DataRowView values = (DataRowView)tree.SelectedValue;
				if (values == null) return;

				TreeTableName = values.Row.Table.TableName;
				setTable(TreeTableName);
			}
		}
		private void dgv_MouseUp(object sender, MouseButtonEventArgs e)
		{
			{
				DataRowView values = (DataRowView)((DataGrid)sender).SelectedValue;
				if (values == null) return;

				// Unlike tree_MouseUp this does not call setTable, so the context menu keeps the
				// visibility the last tree click gave it.
				TreeTableName = values.Row.Table.TableName;
			}
		}

		private void setTable(string treeTableName)
		{
			// The context menu is visible only when the clicked row belongs to the fabrication
			// table and collapsed for rows of any other table.
			TreeContextMenu.Visibility = treeTableName != fabrication.TableName ? Visibility.Collapsed : Visibility.Visible;
		}
		#endregion

		#region Context Menu
		private void CmAdd_Click(object sender, RoutedEventArgs e)
		{
			// Checked again here rather than relying on menu visibility, since dgv_MouseUp can
			// change TreeTableName without touching the menu.
			if (TreeTableName != fabrication.TableName) return;
			
			// The gid column of the selected tree row is passed to insertPart along with an empty
			// string and zero.
			string fabricationGid = (string)((DataRowView)(tree.SelectedItem)).Row["gid"];
			fabrication.insertPart(fabricationGid, "", 0);
		}

		private void CmfAdd_Click(object sender, RoutedEventArgs e)
		{
			if (TreeTableName != fabrication.TableName) return;

			// Same insert as CmAdd_Click, but the gid comes from the filter grid's selected row
			// instead of the tree.
			string fabricationGid = (string)((DataRowView)dgvFilter.SelectedItem).Row["gid"];
			fabrication.insertPart(fabricationGid, "", 0);
		}
		#endregion

		#region Methods

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			eventsOn();
			localize();

			// Sets the context menu state before any row has been clicked.
			setTable("");
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		public void localize(string name = "")
		{
			// Every label and header is fetched again through Str, so a localizationEvent while
			// the page is loaded refreshes all visible text.
			lblFilter.Text = Str("Search:");
			lblNoItemsfound.Text = Str("No items found");
			cmAdd.Header = Str("Add");
			cmfAdd.Header = Str("Add");
		}

		private void bindControls()
		{
		}
		#endregion

		#region Local methods

		#endregion


		#region Quick Filter

		private void DgvFilter_CurrentCellChanged(object sender, EventArgs e)
		{
			if (((DataGrid)sender).CurrentItem == null) return;
		}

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
			// Marking the event handled stops it from bubbling further; later keystrokes skip
			// setUpFilter and only refilter.
			e.Handled = true;
			if (dgvFilter.Visibility != Visibility.Visible)
			{
				setUpFilter();
			}

			// Each keystroke filters by the whole current text; for example, three matches fill
			// the grid with three rows, while no match hides the grid and shows the no-items
			// label.
			componentParts.filter(txtFilter.Text);

			if (componentParts.dtFilteredList.Rows.Count > 0)
			{
				// The first filtered row is taken from componentParts, the list just filtered.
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
			// Detached while the text is cleared so that emptying it does not re-enter
			// TxtFilter_TextChanged and show the grid again; it is reattached at the end.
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

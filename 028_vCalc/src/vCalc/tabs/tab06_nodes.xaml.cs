/*
 * Grid page for the node-names table: it lists each node's id, name, sprinkler flag, elevation and
 * forced-significant flag, and writes cell edits back through the shared nodeNames table object.
 * The grid is re-read from that table when the project changes, when node names change, or when
 * sprinklers are inserted, deleted, reset or shown as results. Handlers are attached in the
 * constructor and on Loaded, and all are removed on Unloaded, so a page out of view stops
 * reacting. Row actions first point the table object at a grid row with setRow and then act on
 * that row.
 */
using ControlLib;
using RevitCmdNameSpace;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vCalc.factory;
using vCalcData;
using configNameSpace;

namespace vCalc.tabs {

	/// <summary>
	/// Interaction logic for tab06 nodes.xaml
	/// </summary>
	public partial class tab06_Nodes {
		public tab06_Nodes() {
			this.InitializeComponent();
			eventsOn();
			Unloaded += tab06_Nodes_Unloaded;
			Loaded += tab06_Nodes_Loaded;
			this.localize();
		}

		private void DgvArea_BeginningEdit(object sender, DataGridBeginningEditEventArgs e) {}

		private void dgvArea_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
			// A cancelled edit writes nothing back.
			if (e.EditAction == DataGridEditAction.Cancel) {
				return;
			}
			try {
				DataRow currRow = ((DataRowView) e.Row.Item).Row;
				var column = (DataGridBoundColumn) e.Column;
				var text = ((Binding) column.Binding).Path.Path;

				// EndEdit commits the row's pending values before the row is handed to setRow and
				// a single field is written.
				currRow.EndEdit();
				vCalcData.table.nodeNames.setRow(currRow);

				// Checkbox columns pass IsChecked, a nullable bool; every other column passes the
				// TextBox text.
				if (text == "is_sprinkler") {
					vCalcData.table.nodeNames.setFieldValue(text, ((ToggleButton) e.EditingElement).IsChecked);
				} else if (text == "is_significant") {
					vCalcData.table.nodeNames.setFieldValue(text, ((ToggleButton) e.EditingElement).IsChecked);
				} else {
					// When setFieldValue rejects the text, the cell is set back from the row's
					// own value; any cast or lookup failure cancels the edit.
					if (!vCalcData.table.nodeNames.setFieldValue(text, ((TextBox) e.EditingElement).Text)) {
						((TextBox) e.EditingElement).Text = Convert.ToString(currRow[text]);
					}
				}
			} catch {
				// Cancelling in CellEditEnding keeps the cell in edit mode.
				e.Cancel = true;
			}
		}

		#region Events

		private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
			// Only "close" is ignored. Every other action, including "reloadeverything" from
			// Loaded, refreshes labels and reloads the grid.
			if (action == "close") {
				return;
			}

			localize();
			bindControls();
			reloadDataGrid();
		}

		private void eventsOn() {
			// Removing first makes repeated calls, from the constructor and then from each Loaded,
			// attach each handler once; removing an absent handler does nothing.
			eventsOff();
			vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			vCalcData.Sprinklers.sprinklersChanged += Sprinklers_sprinklersChanged;
			vCalcData.NodeNames.nodenameChanged += NodeNames_nodenameChanged;
			res.localizationEvent += localize;
			btnAdd.MouseUp += BtnAdd_MouseUp;
			dgvNodeNames.BeginningEdit += DgvArea_BeginningEdit;
			dgvNodeNames.CellEditEnding += dgvArea_CellEditEnding;
			dgvNodeNames.PreviewKeyDown += dgvArea_PreviewKeyDown;
		}

		private void NodeNames_nodenameChanged(string action, long id) {
			reloadDataGrid();
		}

		private void eventsOff() {
			vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			vCalcData.Sprinklers.sprinklersChanged -= Sprinklers_sprinklersChanged;
			vCalcData.NodeNames.nodenameChanged -= NodeNames_nodenameChanged;
			res.localizationEvent -= localize;
			btnAdd.MouseUp -= BtnAdd_MouseUp;
			dgvNodeNames.BeginningEdit -= DgvArea_BeginningEdit;
			dgvNodeNames.CellEditEnding -= dgvArea_CellEditEnding;
			dgvNodeNames.PreviewKeyDown -= dgvArea_PreviewKeyDown;
		}

		private void tab06_Nodes_Loaded(object sender, RoutedEventArgs e) {
			// Unloaded removed every handler, so a reloaded page refreshes its data and then
			// re-subscribes.
			FileManager_projectChangedEvent(false, false, "reloadeverything");
			eventsOn();
		}

		private void tab06_Nodes_Unloaded(object sender, RoutedEventArgs e) {
			eventsOff();
		}

		private void Sprinklers_sprinklersChanged(string actionName) {
			res.waitCursor();
			try {
				// "update" does nothing and unknown names are ignored. The finally block restores
				// the cursor even if a reload throws.
				if (actionName == "insert") {
					reloadDataGrid();
				} else if (actionName == "delete") {
					reloadDataGrid();
				} else if (actionName == "update") {} else if (actionName == "reset") {
					reloadDataGrid();
				} else if (actionName == "showResults") {
					reloadDataGrid();
				}
			} finally {
				res.normalCursor();
			}
		}

		private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e) {
			btnAdd.Selected = false;

			// The new row copies the current row's kind: a current sprinkler row (Sprinkler == 1)
			// adds the next free sprinkler name with flag 1, and anything else adds a plain node
			// with flag 0. reloadDataGrid shows this button only when the table is missing or has
			// no rows.
			if (dgvNodeNames.CurrentItem != null) {
				DataRow currRow = ((DataRowView) dgvNodeNames.CurrentItem).Row;
				vCalcData.table.nodeNames.setRow(currRow);

				if (vCalcData.table.nodeNames.Sprinkler == 1) {
					vCalcData.table.nodeNames.insert(vCalcData.table.nodeNames.nextFreeId(),
						vCalcData.table.nodeNames.findNextFreeSprinklerName(), 1);
				} else {
					vCalcData.table.nodeNames.insert(vCalcData.table.nodeNames.nextFreeId(), vCalcData.table.nodeNames.findNextFreeNodeName(),
						0);
				}
			} else {
				vCalcData.table.nodeNames.insert(vCalcData.table.nodeNames.nextFreeId(), vCalcData.table.nodeNames.findNextFreeNodeName(), 0);
			}
		}

		private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e) {
			// Needs a current grid row. The node is shown through HACommands, and then the zoom
			// event is raised for the same node.
			DataRow currRow = ((DataRowView) dgvNodeNames.CurrentItem).Row;
			vCalcData.table.nodeNames.setRow(currRow);
			HACommands.showMe(vCalcData.table.nodeNames.Node, 2);

			vCalcData.table.nodeNames.CallNodeZoomEvent(vCalcData.table.nodeNames.Node);
		}

		private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e) {
			DataRow currRow = ((DataRowView) dgvNodeNames.CurrentItem).Row;
			vCalcData.table.nodeNames.setRow(currRow);

			// The prompt names the row's Id, but the delete is keyed on its Node value. A failed
			// delete is logged, not rethrown.
			string deleteMessage = "Are you sure you want to delete row #" + vCalcData.table.nodeNames.Id.ToString() + "?";
			if (BelsaVia.MsgBox.Show(deleteMessage, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) ==
			    System.Windows.Forms.DialogResult.Yes) {
				try {
					vCalcData.table.nodeNames.delete(vCalcData.table.nodeNames.Node);
				}
				catch (Exception ex) {
					BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "delComponent() unable to delete? " + ex.Message);
				}
			}
		}

		#endregion

		#region Localize and Bind Controls

		/// <summary>
		/// Language localization.
		/// </summary>
		public void localize(string name = "") {
			// The padding spaces widen the narrow Id column.
			this.hdrId.Header = "   " + res.Str("Id") + "   ";
			this.hdrNode.Header = res.Str("Node ID");
			this.hdrNodeName.Header = res.Str("Node name");
			this.hdrSprinkler.Header = res.Str("Sprinkler ?");
			// Two-line header with the length unit in brackets, e.g. "Elevation" over "[ft]" when
			// strFeet is "ft".
			this.hdrElevation.Header = res.Str("Elevation") + Environment.NewLine + "[" + ConvertMetricImperial.strFeet + "]";
			hdrSignificant.Header = res.Str("Force Significant ?");

			this.btnResetSignificant.Text = res.Str("Reset Significant Nodes");
			this.btnAdd.Text = res.Str("Add sprinkler");

			this.dgvNodeNames.Columns[2].Visibility = Visibility.Visible;
			// The Node ID header is shown only for the Viking display style. Otherwise it is
			// Hidden, which keeps its layout space, unlike Collapsed.
			this.hdrNode.Visibility = configHA.displayStyle == (int) RevitCmdNameSpace.RevitCmdNameSpace.Style.Viking
				? Visibility.Visible
				: Visibility.Hidden;
		}

		private void bindControls() {
			return;
		}

		private void reloadDataGrid() {
			// The table is re-read only when it exists and already has rows. Otherwise the grid is
			// hidden and the add button offered.
			if ((vCalcData.table.nodeNames.dt != null) && (vCalcData.table.nodeNames.dt.Rows.Count > 0)) {
				vCalcData.table.nodeNames.read();
				try {
					dgvNodeNames.ItemsSource = vCalcData.table.nodeNames.dt.DefaultView;
				}
				catch {}

				// The counts are checked again after read(), so a table that read() emptied shows
				// the add button instead of an empty grid.
				btnAdd.Visibility = vCalcData.table.nodeNames.dt.Rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
				dgvNodeNames.Visibility = vCalcData.table.nodeNames.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
			} else {
				dgvNodeNames.Visibility = Visibility.Collapsed;
				dgvNodeNames.ItemsSource = null;
				btnAdd.Visibility = Visibility.Visible;
			}
		}

		#endregion

		#region User keys and mouse entries

		private void dgvArea_PreviewKeyDown(object sender, KeyEventArgs e) {
			// Turn the Enter key into a Tab key.
			if (e.Key == Key.Return) {
				// Handling the Enter press stops the grid's own Enter behaviour. The synthetic Tab
				// needs its RoutedEvent set before ProcessInput, and it moves focus to the next
				// cell.
				e.Handled = true;
				var nextKey = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab);
				nextKey.RoutedEvent = Keyboard.KeyDownEvent;
				InputManager.Current.ProcessInput(nextKey);
			}
		}

		#endregion

		private void btnResetSignificant_Click(object sender, EventArgs e) {
			res.waitCursor();
			// Deselects the button so it does not stay highlighted after the reset.
			btnResetSignificant.Selected = false;
			vCalcData.table.nodeNames.ResetSignificant();
			res.normalCursor();
		}
	}
}

/*
 * Drives the room-volume page: a DataGrid bound to the room table's view, with an Add button shown
 * only while the table has no rows, and per-row duplicate, delete and concentration actions. Each
 * row action first makes the grid's current row the room table's current row through setrow_mouse,
 * then calls a table.room method that works on that row. Table, configuration, agent and import
 * events all lead to localize and reloadDataGrid. eventsOn and eventsOff attach and detach those
 * handlers, driven by Page_Loaded, Page_Unloaded and project changes. Cell edits are written one
 * field at a time through setFieldValue.
 */
using ConvertMetricImperialCAA;
using DesignManager.Dialogs;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using xWizard;
using static ZenbeRel.res;

namespace CleanAgentAssistant.frames
{

    public partial class Frame02_RoomVolume
    {
        /// <summary>
        /// Main window reference taken from DalsaVia.appInfo at construction; InitializeComponent
        /// runs after it is set.
        /// </summary>
        private MainWindow mw;
        //----------------------------------------------------------
        public Frame02_RoomVolume()
        {
            this.mw = DalsaVia.appInfo.CAAMainWindow;
            this.InitializeComponent();
            // The project-change and localization subscriptions are made once here and are not
            // part of eventsOff, so they stay attached while the page is unloaded.
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;
        }

        /// <summary>
        /// Closing a project does nothing here; any other action rehooks the page events and
        /// rebuilds the headers and grid for the loaded data.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
            {
                return;
            }
            eventsOn();
            this.localize("");

            this.reloadDataGrid();
        }

        //---------------------------------------------------------------------
        private void eventsOn()
        {
            // Detaching first keeps each handler attached at most once, because removing a handler
            // that was never added has no effect; eventsOn can therefore be called from both
            // project change and Page_Loaded.
            eventsOff();
            xDesignManagerData.table.room.roomViewChangedEvent += Room_roomViewChangedEvent;

            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent += Configuration_agentChangedEvent;

            dgRoom.CellEditEnding += this.DgvPipe_CellEditEnding;
            dgRoom.PreviewKeyDown += PreviewKeyDownHandler;
            btnAdd.Click += BtnAdd_Click;

            xDesignManagerData.importFromJson.importEventdEvent += ImportFromJson_importEventdEvent;
        }

        private void eventsOff()
        {
            xDesignManagerData.table.room.roomViewChangedEvent -= Room_roomViewChangedEvent;

            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            Configuration.agentChangedEvent -= Configuration_agentChangedEvent;

            dgRoom.CellEditEnding -= this.DgvPipe_CellEditEnding;
            dgRoom.PreviewKeyDown -= PreviewKeyDownHandler;
            btnAdd.Click -= BtnAdd_Click;

            xDesignManagerData.importFromJson.importEventdEvent -= ImportFromJson_importEventdEvent;
        }

        private void ImportFromJson_importEventdEvent(string action)
        {
            localize();
            reloadDataGrid();


        }

        private void Configuration_agentChangedEvent(long agent)
        {
            localize();
            reloadDataGrid();
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize();
            reloadDataGrid();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            reloadDataGrid();

            // Called directly so the Add button and grid visibility match the freshly loaded table
            // before any change event arrives.
            Room_roomViewChangedEvent();

            eventsOn();
        }


        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Commits an edit still pending on the current row so it is not lost when the page
            // goes away.
            var row_ = (DataRowView)dgRoom.CurrentItem;
            if (row_ != null)
            {
                row_.EndEdit();
            }

            eventsOff();
        }

        //------------------------------------------------------------------------
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // The Add button is visible only while the room table is empty, so this creates the
            // first row.
            xDesignManagerData.table.room.createFirstRoom();
        }
        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.btnAdd.Selected = false;

            // Duplicating needs a current row; without a valid current cell nothing happens.
            if (!setrow_mouse(e))
            {
                return;
            }

            try
            {
                xDesignManagerData.table.room.duplicateCurrentRoom();
            }
            catch
            {
                // Any failure while duplicating falls back to creating a first room.
                xDesignManagerData.table.room.createFirstRoom();
            }
        }

        //-----------------------------
        private bool setrow_mouse(MouseButtonEventArgs e)
        {
            // Returns true only after the grid's current row has become the room table's current
            // row; duplicate, delete and concentration rely on this so that table.room fields
            // refer to that row.
            if (!dgRoom.CurrentCell.IsValid)
            {
                return false;
            }
            if (dgRoom.CurrentCell.Column == null)
            {
                return false;
            }

            var rw = (DataRowView)dgRoom.CurrentItem;
            var row_ = rw.Row;
            try
            {
                // Reading the first field throws for a row that can no longer be accessed, such as
                // a deleted DataRow; that case counts as no row.
                var test = row_.ItemArray[0];
            }
            catch
            {
                return false;
            }
            xDesignManagerData.table.room.setRow(row_);
            return true;
        }


        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!this.setrow_mouse(e))
            {
                return;
            }

            try
            {
                // The prompt shows the room as Raum and Bezeichnung joined by "|", the character
                // that cell edits refuse in these two columns.
                var label = xDesignManagerData.table.room.Raum
                    + "|" + xDesignManagerData.table.room.Bezeichnung;

                if (MsgBox.Show(string.Format(res.Str("Are you sure you want to delete {0} ?"), label), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
                {
                    xDesignManagerData.table.room.deleteRoom(xDesignManagerData.table.room.Raum, xDesignManagerData.table.room.Bezeichnung);
                }
            }
            catch (Exception ee)
            {
                // Failures are logged, not rethrown, so a failed delete leaves the page running.
                BelsaVia.log.fatal(BelsaVia.log.eApp.CAA, "Frame02 BtnDelete_MouseUp " + ee.Message, true);
                return;
            }
        }
        //----------------------------------------------------------------------------
        public void localize(string name = "")
        {
            // Without an open project the headers keep their previous text.
            if (helpers.fileManager.isNotOpened)
            {
                return;
            }

            hdrZone.Header = table.selneRix.strZone;
            hdrRaum.Header = table.room.strRaum;
            hdrBezeichnung.Header = table.room.strBezeichnung;
            // Each dimension header puts the unit name on a second line in brackets, after the
            // column label.
            hdrLaenge.Header = string.Concat(table.room.strLaenge, Environment.NewLine + "  [ ", convertMetricImperialCAA.strFeet, " ]");
            hdrBreite.Header = string.Concat(table.room.strBreite, Environment.NewLine + "  [ ", convertMetricImperialCAA.strFeet, " ]");
            hdrHoehe.Header = string.Concat(table.room.strHoehe, Environment.NewLine + "  [ ", convertMetricImperialCAA.strFeet, " ]");
            hdrVol.Header = string.Concat(table.room.strVol, Environment.NewLine + "  [ ", convertMetricImperialCAA.strFeet3, " ]");
            hdrVg.Header = string.Concat(table.room.strVg, Environment.NewLine + "    [ ", convertMetricImperialCAA.strFeet3, " ]");
            hdrVeff.Header = string.Format(res.Str(" Total\nVolume\n   [ {0} ]"), convertMetricImperialCAA.strFeet3);
            hdrKonzentration.Header = Str("Concentration");
            hdrQ.Header = string.Format(res.Str("Required\n Quantity\n    [ {0} ]"), convertMetricImperialCAA.strLb);
            hdrZusatzmenge.Header = string.Concat(table.room.strZusatzmenge, Environment.NewLine + " [ ", convertMetricImperialCAA.strLb, " ]");

            this.btnAdd.Text = Str("Add Room");
            // The zone column only appears for OXEO systems.
            this.hdrZone.Visibility = xDesignManagerData.table.systemConfig.isOXEO ? Visibility.Visible : Visibility.Collapsed;

        }

        private void reloadDataGrid()
        {
            // Rereads the room table and rebinds, so the grid shows the new view object.
            table.room.read(false);
            dgRoom.ItemsSource = table.room.dv;
        }


        private void Room_roomViewChangedEvent()
        {
            dgRoom.ItemsSource = table.room.dv;
            // Button and grid are shown alternately: with no table or zero rows only the Add
            // button shows, with one or more rows only the grid.
            btnAdd.Visibility = table.room.dt != null && table.room.dt.Rows.Count > 0
                ? Visibility.Collapsed : Visibility.Visible;

            dgRoom.Visibility = table.room.dt == null || table.room.dt.Rows.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;

        }

        private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter as handled stops the grid's own Enter handling; a synthetic Tab
                // press is processed instead, so Enter moves to the next cell rather than the next
                // row.
                e.Handled = true;

                KeyEventArgs forwardedKeyEvent = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab);
                forwardedKeyEvent.RoutedEvent = Keyboard.KeyDownEvent;
                InputManager.Current.ProcessInput(forwardedKeyEvent);
            }
        }

        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits are not written to the table.
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }
            try
            {
                // Only TextBox editors with a plain Binding are handled; for anything else the
                // casts below fail and the outer catch lets the edit end.
                var editingElement = e.EditingElement as TextBox;

                var row = ((DataRowView)e.Row.Item).Row;

                var columnHeader = ((DataGridBoundColumn)e.Column).Binding;

                // The binding path is the column name that setFieldValue receives.
                var property = ((System.Windows.Data.Binding)columnHeader).Path.Path;
                var newValue = editingElement.Text;

                if (property == "Raum" || property == "Bezeichnung")
                {
                    // A "|" in a room name is replaced by a space, e.g. "A|B" becomes "A B", and
                    // the edit is cancelled so the corrected text stays in the cell for the user
                    // to confirm.
                    if (newValue.Contains("|"))
                    {
                        newValue = newValue.Replace("|", " ");
                        MessageEvent.Send(Str(@"Room names may not contain ""|"""));
                        editingElement.Text = newValue;
                        e.Cancel = true;
                        return;
                    }
                }

                var row_ = (DataRowView)dgRoom.CurrentItem;
                if (row_ != null)
                {
                    // Ends the pending DataRowView edit before the value is stored through the
                    // table object.
                    row_.EndEdit();
                }


                // setRow makes this row the table's current row, so setFieldValue writes to it.
                xDesignManagerData.table.room.setRow(row);
                // A failure to store the value is reported and the edit stays open.
                try
                {
                    xDesignManagerData.table.room.setFieldValue(property, newValue);
                }
                catch (Exception ex)
                {
                    e.Cancel = true;
                    MessageEvent.Send(ex.Message);
                }

            }
            catch
            {
                // Unexpected failures end the edit rather than keeping the cell in edit mode.
                e.Cancel = false;
                return;
            }
        }

        private void BtnEditConcentration(object sender, MouseButtonEventArgs e)
        {
            if (!setrow_mouse(e))
            {
                return;
            }

            // After the concentration page opens, the concentration from table.qty is copied onto
            // the room row chosen by setrow_mouse.
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration, true);
            xDesignManagerData.table.room.Konzentration = xDesignManagerData.table.qty.Konzentration;
        }


    }
}

/*
 * Displays the open project's rooms in a DataGrid bound to table.room.dv, with localized headers
 * that carry unit labels, and writes each edited cell's text back through
 * table.room.setFieldValue. The constructor subscribes to project changes and localization for the
 * page's lifetime. The grid, button, table, configuration, agent and import handlers are attached
 * by eventsOn on load and on each project change, and detached on unload. Configuration, agent and
 * import events all re-localize the headers and reread the room table. Row actions (duplicate,
 * delete, edit concentration) first make the grid's current row the current row of table.room
 * through setrow_mouse. A validation rule warns about room heights above nozzle limits.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using xDesignManagerData;
using System.Globalization;
using CleanAgentAssistant.helpers;
using ZenbeRel;
using BelsaVia;
using ControlLib;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using DialogResult = System.Windows.Forms.DialogResult;
using ConvertMetricImperialCAA;

namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for Frame02_RoomVolume.xaml
    /// </summary>
    public partial class Frame02_RoomVolume : Page
    {
        private MainWindow mw;
        public Frame02_RoomVolume()
        {
            mw = DalsaVia.appInfo.CAAMainWindow;
            InitializeComponent();
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A closed project has no room data to read, so handlers are not re-attached and the
            // grid is not reloaded.
            if( action == "close" ) return;
            eventsOn();
            localize();
            reloadDataGrid();
        }

        private void eventsOn()
        {
            // Load and project change both call this, so detaching first keeps any handler from
            // being attached twice; removing a handler that is not attached does nothing.
            eventsOff();
            table.room.roomViewChangedEvent += Room_roomViewChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent += Configuration_agentChangedEvent;
            dgRoom.CellEditEnding += DgvPipe_CellEditEnding;
            dgRoom.PreviewKeyDown += new KeyEventHandler(PreviewKeyDownHandler);
            btnAdd.Click += BtnAdd_Click;
            importFromJson.importEventdEvent += ImportFromJson_importEventdEvent;
        }

        private void eventsOff()
        {
            table.room.roomViewChangedEvent -= Room_roomViewChangedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            xDesignManagerData.Configuration.agentChangedEvent -= Configuration_agentChangedEvent;
            dgRoom.CellEditEnding -= DgvPipe_CellEditEnding;
            // Removal with a new delegate instance still works, because delegates compare equal
            // when their target and method match.
            dgRoom.PreviewKeyDown -= new KeyEventHandler(PreviewKeyDownHandler);
            btnAdd.Click -= BtnAdd_Click;
            importFromJson.importEventdEvent -= ImportFromJson_importEventdEvent;
        }

        private void ImportFromJson_importEventdEvent(string action)
        {
            localize();
            reloadDataGrid();
        }

        private void Configuration_agentChangedEvent(System.Int64 agent)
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
            // reloadDataGrid only rebinds the grid, so this call also sets which of the Add button
            // and the grid is visible.
            Room_roomViewChangedEvent();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Commits any pending edit on the current row so it is not left open after the page
            // goes away.
            var ro = (DataRowView)dgRoom.CurrentItem;
            if (ro != null) ro.EndEdit();
            eventsOff();
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            // The Add button is visible only while there are no rooms, so it creates the first
            // one.
            table.room.createFirstRoom();
        }

        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnAdd.Selected = false;
            // Duplicates the selected row; if duplication throws, a first room is created instead.
            if( !setrow_mouse(e) ) return;
            try
            {
                table.room.duplicateCurrentRoom();
            }
            catch { table.room.createFirstRoom(); }
        }

        //******************************************
        private bool setrow_mouse(MouseButtonEventArgs e)
        {
            // Uses the grid's current cell rather than the mouse position; returns false when no
            // valid cell and column are selected.
            if( !dgRoom.CurrentCell.IsValid ) return false;
            if( dgRoom.CurrentCell.Column==null ) return false;
            var dr = ((System.Data.DataRowView)dgRoom.CurrentItem).Row;
            try
            {
                // Reading ItemArray throws for a deleted DataRow, so such a row is never made
                // current.
                object osa = dr.ItemArray[0];
            }
            catch { return false; }
            // Later reads such as Raum and Bezeichnung, and calls such as deleteRoom, act on this
            // row.
            table.room.setRow(dr);
            return true;
        }

        //******************************************
        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if( !setrow_mouse(e) ) return;
            try
            {
                // The prompt joins both names with "|", a character the name cells refuse during
                // editing.
                string item = table.room.Raum + "|" + table.room.Bezeichnung;
                if( MsgBox.Show(string.Format(res.Str("Are you sure you want to delete {0} ?"), item), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes ) table.room.deleteRoom(table.room.Raum, table.room.Bezeichnung);
            }
            catch (Exception ex)
            {
                // Failures are logged here and not rethrown.
                log.fatal(log.eApp.NORLATRA, "Frame02 BtnDelete_MouseUp " + ex.Message, true);
            }
        }

        //****************************************
        public void localize(string name = "")
        {
            // With no open project the headers are left as they are.
            if( fileManager.isNotOpened ) return;
            hdrZone.Header = table.selneRix.strZone;
            hdrRaum.Header = table.room.strRaum;
            hdrBezeichnung.Header = table.room.strBezeichnung;
            // Each header is its label, a line break, and the unit in brackets: length units for
            // dimensions, cubic units for volumes, weight units for quantities.
            hdrLaenge.Header = table.room.strLaenge + Environment.NewLine + "  [ " + convertMetricImperialCAA.strFeet + " ]";
            hdrBreite.Header = table.room.strBreite + Environment.NewLine + "  [ " + convertMetricImperialCAA.strFeet + " ]";
            hdrHoehe.Header = table.room.strHoehe + Environment.NewLine + "  [ " + convertMetricImperialCAA.strFeet + " ]";
            hdrVol.Header = table.room.strVol + Environment.NewLine + "  [ " + convertMetricImperialCAA.strFeet3 + " ]";
            hdrVg.Header = table.room.strVg + Environment.NewLine + "    [ " + convertMetricImperialCAA.strFeet3 + " ]";
            // The whole format string goes through localization, so a translation can keep its own
            // line breaks around the unit placeholder.
            hdrVeff.Header = string.Format(res.Str(" Total\nVolume\n   [ {0} ]"),convertMetricImperialCAA.strFeet3);
            hdrKonzentration.Header = res.Str("Concentration");
            hdrQ.Header = string.Format(res.Str("Required\n Quantity\n    [ {0} ]"), convertMetricImperialCAA.strLb);
            hdrZusatzmenge.Header = table.room.strZusatzmenge + Environment.NewLine + " [ " + convertMetricImperialCAA.strLb + " ]";
            btnAdd.Text = res.Str("Add Room");
            // The zone column is shown only on OXEO systems.
            hdrZone.Visibility = table.systemConfig.isOXEO ? Visibility.Visible : Visibility.Collapsed;
        }

        //***************************************************
        private void reloadDataGrid()
        {
            // Reads the table, then rebinds to dv so the grid shows the view as it stands after
            // the read.
            table.room.read(false);
            dgRoom.ItemsSource = table.room.dv;
        }

        private void Room_roomViewChangedEvent()
        {
            dgRoom.ItemsSource = table.room.dv;
            // Exactly one of the two is visible: with a null table or zero rows the Add button
            // shows and the grid collapses; with one or more rows it is the reverse.
            btnAdd.Visibility = table.room.dt != null && table.room.dt.Rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            dgRoom.Visibility = table.room.dt == null || table.room.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        //*****************************************
        private void PreviewKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Return is swallowed and a synthetic Tab key press is sent in its place, so Enter
            // moves to the next cell instead of getting the DataGrid's own Enter handling.
            if(e.Key==Key.Return)
            {
                e.Handled = true;
                var args = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab);
                args.RoutedEvent = Keyboard.KeyDownEvent;
                InputManager.Current.ProcessInput(args);
                return;
            }
        }

        //*************************
        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits write nothing.
            if (e.EditAction == DataGridEditAction.Cancel) return;
            try
            {
                var editor = e.EditingElement as TextBox;
                var dr = ((DataRowView)e.Row.Item).Row;
                // The column name is the path of the column's binding; a column without a Binding
                // throws into the outer catch.
                var columnname = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                var val = ((TextBox)e.EditingElement).Text;
                if( columnname=="Raum" || columnname=="Bezeichnung" )
                {
                    // For example "A|B" becomes "A B"; the edit stays open with the corrected
                    // text, so the user sees it and commits again.
                    if( val.Contains("|") )
                    {
                        val = val.Replace("|", " ");
                        MessageEvent.Send(res.Str("Room names may not contain \"|\""), 1);
                        ((TextBox)e.EditingElement).Text = val;
                        e.Cancel = true;
                        return;
                    }
                }
                var currentRow = (DataRowView)dgRoom.CurrentItem;
                // Commits the grid's pending row edit before table.room writes the field.
                if( currentRow != null ) currentRow.EndEdit();
                // Makes the edited row current so setFieldValue targets it.
                table.room.setRow(dr);
                // Values are passed on as raw text; a failure to store them is reported and the
                // edit stays open.
                try { table.room.setFieldValue(columnname, val); }
                catch (Exception ex)
                {
                    e.Cancel = true;
                    MessageEvent.Send(ex.Message, 1);
                }
            }
            catch { e.Cancel = false; }
        }

        //**********************************************
        private void BtnEditConcentration(object sender, MouseButtonEventArgs e)
        {
            if( !setrow_mouse(e) ) return;
            // After navigating, the concentration held in table.qty is copied to the room that
            // setrow_mouse made current.
            xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page15_ConfigDesignConcentration, true, null, true);
            table.room.Konzentration = table.qty.Konzentration;
        }
    }

    //************************************
    public class NiveautredeValidationRule : ValidationRule
    {
        /// <summary>
        /// Text that does not parse gives 0, so no warning appears. On MX1230 a height above 17.9
        /// gets the extended-height warning and a height above 14 up to 17.9 the standard one. For
        /// example 15 warns on MX1230 but not otherwise, because the other limit is 16.4. The value
        /// is invalid only when the dialog returns Cancel; otherwise it passes even after a
        /// warning.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string strValitationResult = null;
            double.TryParse((string)value, out var double_Hoehe);
            if( xDesignManagerData.table.systemConfig.isMX1230 )
            {
                if( double_Hoehe > 17.9 )
                {
                    strValitationResult = res.Str("Nozzles have a maximum extended effective height of 17.9'. A volume with a height exceeding the maximum extended effective height was detected") + Environment.NewLine + Environment.NewLine + res.Str("Please reference the design manual and ensure your nozzle configuration takes this into account.");
                }
                else if( double_Hoehe > 14 )
                {
                    strValitationResult = res.Str("Nozzles have a maximum standard effective height of 14' and a maximum extended coverage height of 17.9'. A volume with a height exceeding the maximum standard effective height was detected. If you intend to cover this height with a single level of nozzles.") + Environment.NewLine + Environment.NewLine + res.Str("Please reference the design manual for the higher design concentration for use with the extended coverage height range.");
                }
            }
            else
            {
                if( double_Hoehe > 16.4 )
                {
                    strValitationResult = res.Str("Nozzles have a maximum effective height of 16.4'. A volume with a height exceeding the maximum effective height was detected.") + Environment.NewLine + Environment.NewLine + res.Str("Please reference the design manual and ensure your nozzle configuration takes this into account.");
                }
            }
            if( strValitationResult!=null && MsgBox.Show(strValitationResult, MessageBoxButtons.OK, MessageBoxIcon.Exclamation) == DialogResult.Cancel )
            {
                return new ValidationResult(false, "Invalid room height");
            }
            return ValidationResult.ValidResult;
        }
    }
}

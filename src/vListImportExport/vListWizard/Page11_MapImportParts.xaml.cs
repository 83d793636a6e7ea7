/*
 * Shows part mappings in a grid in either export or import mode and lets the user change a row's
 * mapping through a nested picker wizard. The Args passed in choose the mode and, for import,
 * whether the tyl or the lanvozo reader and update method is used. Event wiring always runs
 * eventsOff before eventsOn and is removed again on unload, and a mapChangedEvent from MapParts
 * rebinds the grid. Ok closes the wizard after an optional warning about rows with an empty
 * part_name, clearing the static isCancelled flag.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using configNameSpace;
using DalsaVia;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page11_MapImportParts : Page
    {
        /// <summary>
        /// Defaults to an export Args when no argument is passed; localize, reloadDataGrid and
        /// btnEditMouseUp read pa without a null check.
        /// </summary>
        private readonly Args pa;
        /// <summary>
        /// Carries the page mode: isImport picks import or export, and importType equal to "tyl"
        /// picks the tyl reader and update, while any other value takes the lanvozo path.
        /// </summary>
        public class Args
        {
            public Args(bool isImport, string importType)
            {
                this.isImport = isImport;
                this.importType = importType;
            }

            public bool isImport
            {
                get;
                set;
            }
            public string importType
            {
                get;
                set;
            } = "lanvozo";
        }
        #region Variables
        /// <summary>
        /// True if the user cancels the wizard.
        /// </summary>
        public static bool isCancelled = false;

        /// <summary>
        /// A temporary instance of wizard.
        /// </summary>
        private vWizard tempWizardWindow;

        #endregion

        #region Constructors
        /// <summary>
        /// A non-null argument must be an Args or the cast throws; null falls back to export mode
        /// with importType "lanvozo".
        /// </summary>
        public Page11_MapImportParts(object args)
        {
            // The page stays collapsed until Window_Loaded has sized the wizard and filled the
            // grid.
            Visibility = Visibility.Collapsed;
            if (args != null)
            {
                pa = (Args)args;
            }
            else
            {
                pa = new Args(false, "lanvozo");
            }
            InitializeComponent();
            localize();
            eventsOn();
            // Unloaded is hooked only here, once per page instance, so it is not part of eventsOn
            // and eventsOff.
            Unloaded += Page_Unloaded;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        #endregion

        #region LOADED
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            // localize runs after this and sets Width again to 600 or 500 from
            // config_vList.showAllColumns, so its value is the one that sticks; Height stays 400.
            appInfo.wizardWindow.Width = 600;
            appInfo.wizardWindow.Height = 400;
            localize();

            reloadDataGrid();
            bind();
            Visibility = Visibility.Visible;
        }
        #endregion

        #region EVENTS
        /// <summary>
        /// eventsOn
        /// 
        /// Turns on the events.
        /// </summary>
        private void eventsOn()
        {
            // Detaching first lets eventsOn run in the constructor and on every Loaded without
            // stacking handlers.
            eventsOff();

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;

            vListData.MapParts.mapChangedEvent += MapParts_mapChangedEvent;
            // Closing the wizard also closes the component manager window when one is set.
            appInfo.wizardWindow.Closing += WizardWindow_Closing;

            // MouseUp on the whole grid drives editing; btnEditMouseUp then works on whichever row
            // is current.
            dgvMappings.MouseUp += btnEditMouseUp;
        }
        /// <summary>
        /// eventsOff
        /// 
        /// Turns off the events.
        /// 
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            vListData.MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
            // The wizard window is gone by the time a closed page unloads.
            if (appInfo.wizardWindow != null) appInfo.wizardWindow.Closing -= WizardWindow_Closing;
            dgvMappings.MouseUp -= btnEditMouseUp;
        }
        private void WizardWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (appInfo.componentManagerWindow != null)
            {
                appInfo.componentManagerWindow.Close();
            }
        }
        /// <summary>
        /// Reloads for any action name, then brings the wizard to the front; the ?. skips that when
        /// no wizard window is set.
        /// </summary>
        private void MapParts_mapChangedEvent(string actionName)
        {
            reloadDataGrid();
            appInfo.wizardWindow?.Activate();
        }
        #endregion

        #region LOCALIZE
        /// <summary>
        /// localize
        /// 
        /// Localizes the text.
        /// </summary>
        /// <param name="name"></param>
        private void localize(string name = "")
        {
            appInfo.wizardWindow.wTitle.Text = "Map parts";
            btnNext.Text = res.Str("Ok");
            hdrName.Header = hdrExportName.Header = res.Str("vList Name");
            hdrImportName.Header = res.Str("Import Name");
            hdrNameExport.Header = res.Str("Export Name");
            hdrOwner.Header = res.Str("Owner");
            hdrIndex.Header = res.Str(" Id");

            // Export mode shows hdrExportName and hdrNameExport, import mode shows hdrImportName
            // and hdrName; the two "vList Name" headers share one text but appear in different
            // modes.
            hdrExportName.Visibility = hdrNameExport.Visibility = pa.isImport ? Visibility.Collapsed : Visibility.Visible;
            hdrImportName.Visibility = hdrName.Visibility = pa.isImport ? Visibility.Visible : Visibility.Collapsed;

            //Change width to show all columns. 
            appInfo.wizardWindow.Width = config_vList.showAllColumns ? 600 : 500;
        }
        #endregion

        #region BIND
        private void bind()
        {
        }
        #endregion

        #region NEXT BUTTON
        /// <summary>
        /// BtnNext_Click
        /// 
        /// Click the next button of this page.
        /// 
    /// </summary>
    private void BtnNext_Click(object sender, EventArgs e)
        {
            // Test mode skips the check; otherwise each row whose part_name is null, DBNull or
            // whitespace is counted, e.g. 1 empty row gives the singular message, and answering
            // No, the default, returns with the page still open.
            if (dgvMappings.ItemsSource != null && !vList.MainWindow.testMode)
            {
                DataView dv = dgvMappings.ItemsSource as DataView;

                if (dv != null)
                {
                    int emptyCount = 0;
                    foreach (DataRowView drv in dv)
                    {
                        if (string.IsNullOrWhiteSpace(drv.Row["part_name"]?.ToString() ?? ""))
                            emptyCount++;
                    }

                    if (emptyCount > 0)
                    {
                        string msg = emptyCount == 1
                            ? res.Str("1 part has an empty vList name. Do you want to continue?")
                            : string.Format(res.Str("{0} parts have empty vList names. Do you want to continue?"), emptyCount);
                        if (MessageBox.Show(msg, res.Str("Warning"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                            return;
                    }
                }
            }

            // Reached only when no row is empty, in test mode, or after the user answers Yes.
            isCancelled = false;
            appInfo.wizardWindow.close();
        }
        #endregion

        #region RELOAD DATA GRID
        /// <summary>
        /// reloadDataGrid
        /// 
        /// Reload the datagrid.
        /// </summary>
        private void reloadDataGrid()
        {
            // Cleared first so the old view is released before one of three readers fills it:
            // readPartsExport for export, readPartsImportTyl for tyl imports, readPartsImport for
            // every other import type.
            dgvMappings.ItemsSource = null;

            if (!pa.isImport)
            {
                dgvMappings.ItemsSource = vListData.table.mapParts.readPartsExport().DefaultView;
            }
            else
            {
                if (pa.importType == "tyl")
                {
                    dgvMappings.ItemsSource = vListData.table.mapParts.readPartsImportTyl().DefaultView;
                }
                else
                {
                    dgvMappings.ItemsSource = vListData.table.mapParts.readPartsImport().DefaultView;
                }
            }
        }
        #endregion

        private void btnEditMouseUp(object sender, MouseButtonEventArgs e)
        {
            // With no current row there is nothing to edit.
            if (dgvMappings.CurrentItem == null) { return; }

            // The current row is handed to the picker and, for imports, supplies the keys used in
            // the update.
            DataRow dr = (dgvMappings.CurrentItem as DataRowView).Row;

            if (!pa.isImport)
            {
                //Part
                vWizard temp = appInfo.wizardWindow;
                // The outer wizard is saved and restored around the modal picker so
                // appInfo.wizardWindow refers to this wizard afterwards.
                tempWizardWindow = new vWizard();

                //Open pick a part window
                tempWizardWindow._mainFrame.Navigate(new Page98_PickAHLFPart(tempWizardWindow, dr));
                tempWizardWindow.ShowDialog();

                appInfo.wizardWindow = temp;
                // The export picker receives the row itself; this branch writes nothing after the
                // dialog returns.
                tempWizardWindow.close();
            }
            else
            {
                //Import parts.
                vWizard temp = appInfo.wizardWindow;
                tempWizardWindow = new vWizard();

                // The fitting picker is given the "mapImportFitting" purpose and the row.
                tempWizardWindow._mainFrame.Navigate(new Page80_PickAFitting(tempWizardWindow, new Page80_PickAFitting.Args("mapImportFitting", dr)));
                tempWizardWindow.ShowDialog();
                appInfo.wizardWindow = temp;

                // On OK the picked part is read from config.FitPart: tyl rows are updated by their
                // import_name, lanvozo rows by class_name and size together.
                if (Page80_PickAFitting.isCanceled == false)
                {
                    if (pa.importType == "tyl")
                    {
                        vListData.table.mapParts.update_tyl((string)dr["import_name"], vListData.table.config.FitPart);
                    }
                    else
                    {
                        vListData.table.mapParts.update_lanvozo((string)dr["class_name"], (string)dr["size"], vListData.table.config.FitPart);
                    }
                }

                // The picker wizard is closed here whether the pick was cancelled or not.
                tempWizardWindow.close();
            }
        }

        private void cmCopy_Click(object sender, RoutedEventArgs e)
        {
            // The current column's SortMemberPath is taken as the DataRow column name, and that
            // cell of the current row is copied to the clipboard as text.
            string header = dgvMappings.CurrentColumn.SortMemberPath;
            Clipboard.SetText((dgvMappings.CurrentCell.Item as DataRowView).Row[header].ToString());
        }
    }
}

/*
 * Lets the user review and edit the sheet list for one report type in a grid before saving it as
 * user options. The constructor loads the user's options, falling back to defaults, and copies
 * each setting into a private ObservableCollection bound to the grid. Reordering, Select All,
 * Deselect All and Reset therefore change only those copies, and every move renumbers sheet_order
 * from 1. Only OK writes back: it replaces ReportOptions.report_selection with the working list
 * and saves it twice, once through save_user_options and once as JSON. Cancel and any failure set
 * DialogResult to false.
 */
using ZenbeRel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using PDFCommon;
using System.Linq;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Markup;
using ControlLib;

namespace vList.ReportManager
{
    public class ReportOptionsDialog : Window, IComponentConnector
    {
        /// <summary>
        /// Set once by the caller. It decides which options are loaded and saved, the window title,
        /// and whether the Welded, Threaded and Hangers columns show.
        /// </summary>
        private ReportOptions.eReportType _reportType;
        /// <summary>
        /// Holds copies of the global settings that the grid edits, and its order is the sheet
        /// order written back on OK. It is assigned only in the constructor, so it is non-null for
        /// the rest of the dialog's life.
        /// </summary>
        private ObservableCollection<ReportOptions.Report_Setting>? _workingCopy;

        internal DataGrid dgSheetOptions;

        internal Button btnMoveUp;

        internal Button btnMoveDown;

        internal ActionButton btnSelectAll;

        internal ActionButton btnDeselectAll;

        internal ActionButton btnResetDefaults;

        internal ActionButton btnOK;

        internal ActionButton btnCancel;
        /// <summary>
        /// Set by InitializeComponent so the XAML is loaded at most once.
        /// </summary>
        private bool _contentLoaded;

        public ReportOptionsDialog(ReportOptions.eReportType reportType)
        {
            // Must run first so that dgSheetOptions and the buttons are assigned before
            // LoadOptions binds the grid and UpdateArrowButtonStates reads the selection.
            this.InitializeComponent();
            base.Icon = res.imageSourceIcon("viking1");
            _reportType = reportType;
            _workingCopy = new ObservableCollection<ReportOptions.Report_Setting>();
            LoadOptions();
            // Sets the arrow buttons from the initial selection; with no row selected, both start
            // disabled.
            UpdateArrowButtonStates();

            // Configure column visibility based on report type
            ConfigureColumnsForReportType();

            // Set window title based on report type
            if (reportType == ReportOptions.eReportType.STOCKLIST)
            {
                // Only these four report types get a title here; any other type keeps the title
                // set in the XAML.
                this.Title = "Stocklist Report Options";
            }
            else if (reportType == ReportOptions.eReportType.FIELD)
            {
                this.Title = "Field Report Options";
            }
            else if (reportType == ReportOptions.eReportType.MASTER_SHEET)
            {
                this.Title = "Master Sheets Report Options";
            }
            else if (reportType == ReportOptions.eReportType.SHOP)
            {
                this.Title = "Shop Report Options";
            }
        }

        /// <summary>
        /// Matches columns by their exact header text, so renaming one of these headers in the XAML
        /// leaves that column at its XAML visibility. For example, for STOCKLIST showExtraColumns
        /// is false and all three columns collapse.
        /// </summary>
        private void ConfigureColumnsForReportType()
        {
            // Hide Welded/Threaded/Hangers columns for Stocklist and Master Sheets
            // Show for Field and Shop reports
            bool showExtraColumns = _reportType == ReportOptions.eReportType.SHOP || 
                                   _reportType == ReportOptions.eReportType.FIELD;

            foreach (var column in dgSheetOptions.Columns)
            {
                if (column.Header != null)
                {
                    string? header = column.Header.ToString();
                    if (header == "Welded" || header == "Threaded" || header == "Hangers")
                    {
                        column.Visibility = showExtraColumns ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Tries saved user options first; a count of zero or less means none were found, so
        /// defaults are tried next. If both fail, it shows an error and returns before ItemsSource
        /// is set, which leaves the grid empty. In either success case, rows are read from
        /// ReportOptions.report_selection and each one is copied, so the globals stay untouched
        /// until OK.
        /// </summary>
        private void LoadOptions()
        {
            try
            {
                // Load user options first, or defaults if none exist
                int loaded = ReportOptions.load_user_options(_reportType);
                if (loaded <= 0)
                {
                    loaded = ReportOptions.load_default_options(_reportType);
                }

                if (loaded <= 0)
                {
                    MessageBox.Show("Error loading report options.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Create working copy
                _workingCopy!.Clear();
                if (ReportOptions.report_selection != null && ReportOptions.report_selection.Count > 0)
                {
                    foreach (var setting in ReportOptions.report_selection)
                    {
                        _workingCopy.Add(CopySetting(setting));
                    }
                }

                // Set the binding source
                dgSheetOptions.ItemsSource = _workingCopy;
                
                // Refresh the DataGrid to ensure bindings update
                dgSheetOptions.Items.Refresh();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading options: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a field-by-field copy, so edits to the copy leave the source row unchanged. Any
        /// Report_Setting field not listed here starts at the value the constructor gives it, and
        /// is saved that way on OK.
        /// </summary>
        private ReportOptions.Report_Setting CopySetting(ReportOptions.Report_Setting source)
        {
            return new ReportOptions.Report_Setting
            {
                sheet_gid = source.sheet_gid,
                report_type = source.report_type,
                report_sheet_type = source.report_sheet_type,
                report_name = source.report_name,
                report_id = source.report_id,
                sheet_id = source.sheet_id,
                sheet_name = source.sheet_name,
                sheet_title = source.sheet_title,
                is_enabled = source.is_enabled,
                is_included = source.is_included,
                sheet_order = source.sheet_order,
                num_copies = source.num_copies,
                report_order = source.report_order,
                in_welded = source.in_welded,
                in_threaded = source.in_threaded,
                in_hangers = source.in_hangers,
                is_default = source.is_default
            };
        }

        private void dgSheetOptions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateArrowButtonStates();
        }

        /// <summary>
        /// Enables Up only when the selection is below the first row, and Down only when it is
        /// above the last. For example, with 5 rows and index 4 selected, Up is on and Down is off.
        /// The null checks matter because Connect hooks SelectionChanged before it assigns the two
        /// buttons, so this can run while they are still null.
        /// </summary>
        private void UpdateArrowButtonStates()
        {
            if (dgSheetOptions.SelectedItem == null || _workingCopy == null || _workingCopy.Count == 0)
            {
                if (btnMoveUp != null) { btnMoveUp.IsEnabled = false; }
                if (btnMoveDown != null) { btnMoveDown.IsEnabled = false; }
                return;
            }

            int selectedIndex = dgSheetOptions.SelectedIndex;
            if (btnMoveUp != null) { btnMoveUp.IsEnabled = selectedIndex > 0; }
            if (btnMoveDown != null) { btnMoveDown.IsEnabled = selectedIndex < (_workingCopy.Count - 1); }
        }

        /// <summary>
        /// Moves the selected row up one place by removing and reinserting it, then renumbers
        /// sheet_order. For example, index 2 of 5 moves to index 1, and the rows get orders 1 to 5
        /// in their new sequence. Removing the row drops it from the grid's selection, so
        /// SelectedIndex is set again to keep the moved row selected.
        /// </summary>
        private void btnMoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (dgSheetOptions.SelectedItem == null || _workingCopy == null) return;
            
            int selectedIndex = dgSheetOptions.SelectedIndex;
            if (selectedIndex > 0)
            {
                // Swap with previous item
                var item = _workingCopy[selectedIndex];
                _workingCopy.RemoveAt(selectedIndex);
                _workingCopy.Insert(selectedIndex - 1, item);
                
                // Update sheet_order values
                UpdateSheetOrderValues();
                
                // Maintain selection on moved item
                dgSheetOptions.SelectedIndex = selectedIndex - 1;
                // Layout is updated before ScrollIntoView so the row at its new index is in place.
                // Focus then goes back to the grid instead of staying on the arrow button.
                dgSheetOptions.UpdateLayout();
                if (dgSheetOptions.SelectedItem != null)
                {
                    dgSheetOptions.ScrollIntoView(dgSheetOptions.SelectedItem);
                }
                dgSheetOptions.Focus();
            }
        }

        /// <summary>
        /// Works like btnMoveUp_Click in the other direction: index 2 of 5 moves to index 3. The
        /// bound check stops the last row from moving past the end.
        /// </summary>
        private void btnMoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (dgSheetOptions.SelectedItem == null || _workingCopy == null) return;
            
            int selectedIndex = dgSheetOptions.SelectedIndex;
            if (selectedIndex < _workingCopy.Count - 1)
            {
                // Swap with next item
                var item = _workingCopy[selectedIndex];
                _workingCopy.RemoveAt(selectedIndex);
                _workingCopy.Insert(selectedIndex + 1, item);
                
                // Update sheet_order values
                UpdateSheetOrderValues();
                
                // Maintain selection on moved item
                dgSheetOptions.SelectedIndex = selectedIndex + 1;
                dgSheetOptions.UpdateLayout();
                if (dgSheetOptions.SelectedItem != null)
                {
                    dgSheetOptions.ScrollIntoView(dgSheetOptions.SelectedItem);
                }
                dgSheetOptions.Focus();
            }
        }

        /// <summary>
        /// Rewrites the numbering for the whole list, not just the two rows that swapped. This
        /// keeps orders at 1 to Count with no gaps or duplicates, even if the loaded values had
        /// them.
        /// </summary>
        private void UpdateSheetOrderValues()
        {
            if (_workingCopy == null) return;
            
            // Update sheet_order values to match current position in collection
            // Using 1-based ordering for consistency
            for (int i = 0; i < _workingCopy.Count; i++)
            {
                _workingCopy[i].sheet_order = i + 1;
            }
        }

        /// <summary>
        /// Marks every working row as included (1); the global settings change only when OK is
        /// pressed.
        /// </summary>
        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            btnSelectAll.Selected = false;
            if (_workingCopy != null)
            {
                foreach (var item in _workingCopy)
                {
                    item.is_included = 1;
                }
            }
        }

        /// <summary>
        /// Marks every working row as excluded (0); like Select All, it touches only the copies.
        /// </summary>
        private void btnDeselectAll_Click(object sender, EventArgs e)
        {
            btnDeselectAll.Selected = false;
            if (_workingCopy != null)
            {
                foreach (var item in _workingCopy)
                {
                    item.is_included = 0;
                }
            }
        }

        /// <summary>
        /// After a Yes, replaces the working rows with copies from ReportOptions.report_defaults,
        /// each with is_default set to 0. A failed load or a missing list shows an error and leaves
        /// the working rows as they were. Reset rows keep their default sheet_order until a move or
        /// OK renumbers them.
        /// </summary>
        private void btnResetDefaults_Click(object sender, EventArgs e)
        {
            btnResetDefaults.Selected = false;
            var result = MessageBox.Show("This will reset all options to their default values. Continue?",
                                        "Reset to Defaults",
                                        MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // Load defaults
                int loaded = ReportOptions.load_default_options(_reportType);
                
                // Check if defaults were loaded successfully and work with local collection
                if (loaded > 0 && ReportOptions.report_defaults != null && _workingCopy != null)
                {
                    // Clear and populate working copy from defaults
                    _workingCopy.Clear();
                    foreach (var setting in ReportOptions.report_defaults)
                    {
                        var newSetting = CopySetting(setting);
                        newSetting.is_default = 0; // Don't save as default by default
                        _workingCopy.Add(newSetting);
                    }
                    
                    // Explicitly update button states
                    UpdateArrowButtonStates();
                    dgSheetOptions.Items.Refresh();
                }
                else
                {
                    MessageBox.Show("Error loading default options.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Renumbers the rows, replaces the global selection with a new list holding the working
        /// rows themselves (not copies), then saves twice. Both saves must return zero or more for
        /// DialogResult to be true. Because the replacement happens before saving, report_selection
        /// still holds the edited rows after a failed save.
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            btnOK.Selected = false;
            try
            {
                // Copy working copy back to global
                if (_workingCopy == null)
                {
                    DialogResult = false;
                    return;
                }

                // Ensure sheet_order values are current before saving
                UpdateSheetOrderValues();

                ReportOptions.report_selection = new List<ReportOptions.Report_Setting>(_workingCopy);

                // Save to user record
                int saved1 = ReportOptions.save_user_options(_reportType);
                int saved2 = ReportOptions.save_user_options_json(_reportType, null);

                // When either save returns a negative value, or an exception is thrown, the user
                // is told and DialogResult is false. Setting DialogResult closes a dialog opened
                // with ShowDialog.
                if (saved1 >= 0 && saved2 >= 0)
                {
                    DialogResult = true;
                }
                else
                {
                    MessageBox.Show("Report options were not saved.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    DialogResult = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Report options were not saved: {ex.Message}", 
                              "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                DialogResult = false;
            }
        }

        /// <summary>
        /// Nothing from the working rows is written back.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            btnCancel.Selected = false;
            DialogResult = false;
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
        public void InitializeComponent()
        {
            if (this._contentLoaded)
            {
                return;
            }
            this._contentLoaded = true;
            Uri resourceLocator = new Uri("/vList_ReportManager;component/reportmanager/reportdialogs/reportoptionsdialog.xaml", UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocator);
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.11.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Called during XAML loading, once for each connection id; each id maps to one named
            // element and wires its handler where it has one.
            switch (connectionId)
            {
                case 1:
                    this.dgSheetOptions = (DataGrid)target;
                    this.dgSheetOptions.SelectionChanged += new SelectionChangedEventHandler(this.dgSheetOptions_SelectionChanged);
                    return;
                case 2:
                    this.btnMoveUp = (Button)target;
                    this.btnMoveUp.Click += new RoutedEventHandler(this.btnMoveUp_Click);
                    return;
                case 3:
                    this.btnMoveDown = (Button)target;
                    this.btnMoveDown.Click += new RoutedEventHandler(this.btnMoveDown_Click);
                    return;
                case 4:
                    this.btnSelectAll = (ActionButton)target;
                    this.btnSelectAll.Click += new EventHandler(this.btnSelectAll_Click);
                    return;
                case 5:
                    this.btnDeselectAll = (ActionButton)target;
                    this.btnDeselectAll.Click += new EventHandler(this.btnDeselectAll_Click);
                    return;
                case 6:
                    this.btnResetDefaults = (ActionButton)target;
                    this.btnResetDefaults.Click += new EventHandler(this.btnResetDefaults_Click);
                    return;
                case 7:
                    this.btnOK = (ActionButton)target;
                    this.btnOK.Click += new EventHandler(this.btnOK_Click);
                    return;
                case 8:
                    this.btnCancel = (ActionButton)target;
                    this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
                    return;
            }
            this._contentLoaded = true;
        }
    }
}

/*
 * Shows the water volume held in the project's pipes, in three grids: totals, per schedule, and
 * per schedule and diameter. Refresh reads every pipe row from the project SQLite database, with
 * its schedule and size description, into PipeVolumeInput items. It hands them to
 * SystemVolumeCalculator and binds the result sets to the grids. Headers and captions are rebuilt
 * on localization and unit-system changes, and a unit-system change also refreshes the data, since
 * the query column and conversion factor depend on it. Handlers attached in the constructor are
 * detached when the window closes.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace vCalc.Managers
{
    public partial class SystemVolumeWindow : Window
    {
        public SystemVolumeWindow()
        {
            InitializeComponent();

            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");
            btnRefresh.Click += BtnRefresh_Click;
            // These are static events, so the window is referenced by them until
            // SystemVolumeWindow_Closed removes the handlers.
            ZenbeRel.res.localizationEvent += Localize;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += SystemVolumeWindow_MassSystemChangedEvent;
            this.Closed += SystemVolumeWindow_Closed;

            Localize();
        }

        /// <summary>
        /// Any exception from reading, calculating or binding is logged and shown in a message box
        /// instead of propagating.
        /// </summary>
        internal void Refresh()
        {
            try
            {
                IReadOnlyList<PipeVolumeInput> pipeVolumes = ReadPipeVolumes();
                // In metric the liters-per-gallon factor is passed to the calculator; in imperial
                // the factor is 1.
                double volumeUnitsPerGallon = BelsaVia.ConvertMetricImperial.isMetric ? SystemVolumeCalculator.LitersPerGallon : 1d;
                SystemVolumeResultSet results = SystemVolumeCalculator.Calculate(pipeVolumes, volumeUnitsPerGallon);

                dgvTotals.ItemsSource = results.Totals;
                dgvSchedule.ItemsSource = results.BySchedule;
                dgvScheduleDiameter.ItemsSource = results.ByScheduleAndDiameter;
                // The empty-state text replaces the grids' content only when the calculator
                // reports no pipes.
                txtEmpty.Visibility = results.PipeCount == 0 ? Visibility.Visible : Visibility.Collapsed;

                // Sorts are applied after binding because the default view belongs to the newly
                // assigned collection.
                ApplyDefaultSort(dgvSchedule, "ScheduleName");
                ApplyDefaultSort(dgvScheduleDiameter, "ScheduleName", "DiameterSort");
            }
            catch (Exception ex)
            {
                BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "System volume refresh failed: " + ex);
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Unable to calculate system volume.") + Environment.NewLine + ex.Message,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// LEFT JOINs keep pipes that have no matching schedule component or size; the missing
        /// columns come back null and the readers below turn them into empty strings or zero.
        /// </summary>
        private static IReadOnlyList<PipeVolumeInput> ReadPipeVolumes()
        {
            List<PipeVolumeInput> pipeVolumes = new List<PipeVolumeInput>();
            string sizeDescriptionColumn = BelsaVia.ConvertMetricImperial.isMetric ? "s.metric_desc" : "s.imperial_desc";
            // COALESCE takes the dry flag from the schedule component first, then from the pipe,
            // then 0.
            string querystring = "SELECT ps.pipe_length, ps.diameter, ps.schedule_gid," +
                                 Environment.NewLine +
                                 "                                  c.name AS schedule_name, " + sizeDescriptionColumn + " AS diameter_name," +
                                 Environment.NewLine +
                                 "                                  COALESCE(c.dry_pipe, ps.dry_pipe, 0) AS dry_pipe" +
                                 Environment.NewLine +
                                 "                           FROM pipes ps" +
                                 Environment.NewLine +
                                 "                           LEFT JOIN components c ON c.gid = ps.schedule_gid" +
                                 Environment.NewLine +
                                 "                           LEFT JOIN sizes2 s ON s.id = ps.size_id";

            using (SQLiteCommand comm = new SQLiteCommand(querystring, vCalcData.table.vCalcProjectSqlConnection))
            using (SQLiteDataReader reader = comm.ExecuteReader())
            {
                while (reader.Read())
                {
                    string scheduleKey = ReadString(reader, "schedule_gid");
                    string scheduleName = ReadString(reader, "schedule_name");
                    double diameter = ReadDouble(reader, "diameter");
                    string diameterName = ReadString(reader, "diameter_name");
                    // A blank schedule id or the text "none" in any letter case marks the pipe as
                    // unassigned.
                    bool unassigned = string.IsNullOrWhiteSpace(scheduleKey) || string.Equals(scheduleKey, "none", StringComparison.OrdinalIgnoreCase);

                    // Both an unassigned schedule and a schedule with no name get the Unassigned
                    // label, but only the first also forces IsDry to false.
                    if (unassigned)
                    {
                        scheduleName = ZenbeRel.res.Str("Unassigned");
                    }
                    else if (string.IsNullOrWhiteSpace(scheduleName))
                    {
                        scheduleName = ZenbeRel.res.Str("Unassigned");
                    }

                    if (string.IsNullOrWhiteSpace(diameterName))
                    {
                        // With no size description the diameter is printed instead, multiplied by
                        // 25.4 in metric: 2 becomes "50.8" in metric and "2" in imperial, followed
                        // by strInch.
                        double displayDiameter = BelsaVia.ConvertMetricImperial.isMetric ? diameter * 25.4 : diameter;
                        diameterName = displayDiameter.ToString("0.####", CultureInfo.CurrentCulture) + " " + BelsaVia.ConvertMetricImperial.strInch;
                    }

                    pipeVolumes.Add(new PipeVolumeInput()
                    {
                        ScheduleKey = scheduleKey,
                        ScheduleName = scheduleName,
                        DiameterName = diameterName,
                        DiameterInches = diameter,
                        PipeLengthFeet = ReadDouble(reader, "pipe_length"),
                        IsDry = !unassigned && ReadInt64(reader, "dry_pipe") != 0
                    });
                }
            }

            return pipeVolumes;
        }

        /// <summary>
        /// Null and DBNull read as an empty string; other values use the current culture.
        /// </summary>
        private static string ReadString(SQLiteDataReader reader, string name)
        {
            object value = reader[name];
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Null and DBNull read as 0; numbers convert with the invariant culture.
        /// </summary>
        private static double ReadDouble(SQLiteDataReader reader, string name)
        {
            object value = reader[name];
            return value == null || value == DBNull.Value ? 0d : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        private static long ReadInt64(SQLiteDataReader reader, string name)
        {
            object value = reader[name];
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clears the view's existing sorts, then adds an ascending sort per name in the given
        /// order, so the first name is the primary key.
        /// </summary>
        private static void ApplyDefaultSort(DataGrid grid, params string[] propertyNames)
        {
            System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(grid.ItemsSource);
            // No view is available, so there is nothing to sort.
            if (view == null)
            {
                return;
            }

            view.SortDescriptions.Clear();
            foreach (string propertyName in propertyNames)
            {
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription(propertyName, System.ComponentModel.ListSortDirection.Ascending));
            }
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// The unit system changes both the header units and the data read, so both are redone.
        /// </summary>
        private void SystemVolumeWindow_MassSystemChangedEvent(long newMassSystem)
        {
            Localize();
            Refresh();
        }

        /// <summary>
        /// The unused string parameter gives the method the signature localizationEvent expects.
        /// </summary>
        private void Localize(string name = "")
        {
            this.Title = ZenbeRel.res.Str("System Volume");
            btnRefresh.Text = ZenbeRel.res.Str("Refresh");
            txtEmpty.Text = ZenbeRel.res.Str("No pipe sections found.");
            tabTotals.Header = ZenbeRel.res.Str("Totals");
            tabSchedule.Header = ZenbeRel.res.Str("By Schedule");
            tabScheduleDiameter.Header = ZenbeRel.res.Str("By Schedule and Diameter");

            string volumeUnit = BelsaVia.ConvertMetricImperial.strGallons;
            string totalHeader = ZenbeRel.res.Str("Total Volume") + Environment.NewLine + "[ " + volumeUnit + " ]";
            string wetHeader = ZenbeRel.res.Str("Wet Volume") + Environment.NewLine + "[ " + volumeUnit + " ]";
            string dryHeader = ZenbeRel.res.Str("Dry Volume") + Environment.NewLine + "[ " + volumeUnit + " ]";

            colTotalsTotal.Header = totalHeader;
            colTotalsWet.Header = wetHeader;
            colTotalsDry.Header = dryHeader;

            colScheduleName.Header = ZenbeRel.res.Str("Pipe Schedule");
            colScheduleTotal.Header = totalHeader;
            colScheduleWet.Header = wetHeader;
            colScheduleDry.Header = dryHeader;

            colDiameterScheduleName.Header = ZenbeRel.res.Str("Pipe Schedule");
            colDiameterName.Header = ZenbeRel.res.Str("Diameter") + Environment.NewLine + "[ " + BelsaVia.ConvertMetricImperial.strInch + " ]";
            colDiameterTotal.Header = totalHeader;
            colDiameterWet.Header = wetHeader;
            colDiameterDry.Header = dryHeader;
        }

        /// <summary>
        /// Detaches every handler attached in the constructor, including this one.
        /// </summary>
        private void SystemVolumeWindow_Closed(object sender, EventArgs e)
        {
            btnRefresh.Click -= BtnRefresh_Click;
            ZenbeRel.res.localizationEvent -= Localize;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= SystemVolumeWindow_MassSystemChangedEvent;
            this.Closed -= SystemVolumeWindow_Closed;
        }
    }
}

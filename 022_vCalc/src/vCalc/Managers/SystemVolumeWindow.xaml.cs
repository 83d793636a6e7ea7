/*
 * Reads every pipe section from the project SQLite connection, totals its volume through
 * SystemVolumeCalculator, and shows the results in three grids: overall, by schedule, and by
 * schedule and diameter. Refresh drives the work. ReadPipeVolumes builds one PipeVolumeInput per
 * row, Calculate groups the rows into buckets, and each grid gets its list before its default view
 * is sorted. ConvertMetricImperial.isMetric is read on each refresh, so a unit-system change runs
 * Localize and Refresh together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using ControlLib;
using BelsaVia;
using ZenbeRel;
using vCalcData;

namespace vCalc.Managers;

public partial class SystemVolumeWindow : Window
{
    public SystemVolumeWindow()
    {
        InitializeComponent();
        Icon = res.imageSourceIcon(nameof(eImageSource.viking1));

        btnRefresh.Click += BtnRefresh_Click;
        // Both events are static, so they keep a reference to this window until
        // SystemVolumeWindow_Closed removes the handlers.
        res.localizationEvent += Localize;
        ConvertMetricImperial.massSystemChangedEvent += SystemVolumeWindow_MassSystemChangedEvent;
        Closed += SystemVolumeWindow_Closed;
        Localize();
    }

    internal void Refresh()
    {
        // A failure in the query or in the calculation is logged and shown in a message box, and
        // the grids keep whatever they showed before.
        try
        {
            var pipes = ReadPipeVolumes();
            // The factor is LitersPerGallon in metric mode and 1 otherwise, and it is passed to
            // Calculate with the raw pipe list.
            var volumeFactor = ConvertMetricImperial.isMetric ? SystemVolumeCalculator.LitersPerGallon : 1;
            var results = SystemVolumeCalculator.Calculate(pipes, volumeFactor);

            dgvTotals.ItemsSource = results.Totals;
            dgvSchedule.ItemsSource = results.BySchedule;
            dgvScheduleDiameter.ItemsSource = results.ByScheduleAndDiameter;
            // The message is shown only when the calculator counted no pipes.
            txtEmpty.Visibility = results.PipeCount == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Sorting has to come after the ItemsSource assignment, because ApplyDefaultSort takes
            // its view from the list that was just assigned.
            ApplyDefaultSort(dgvSchedule, nameof(SystemVolumeBucket.ScheduleName));
            ApplyDefaultSort(dgvScheduleDiameter, nameof(SystemVolumeBucket.ScheduleName), nameof(SystemVolumeBucket.DiameterSort));
        }
        catch (Exception ex)
        {
            log.info(log.eApp.vCalcRevit, "System volume refresh failed: " + ex);
            MsgBox.Show(res.Str("Unable to calculate system volume.") + Environment.NewLine + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private static IReadOnlyList<PipeVolumeInput> ReadPipeVolumes()
    {
        var pipes = new List<PipeVolumeInput>();
        // The diameter label comes from the metric or the imperial description in sizes2,
        // whichever matches the current unit system.
        var diameterColumn = ConvertMetricImperial.isMetric ? "s.metric_desc" : "s.imperial_desc";
        // The LEFT JOINs keep pipes that have no matching component or size row; the joined
        // columns then come back null and fall through to the fallbacks below. COALESCE takes the
        // component's dry_pipe, then the pipe's own, then 0.
        using var cmd = new SQLiteCommand(
            "SELECT ps.pipe_length, ps.diameter, ps.schedule_gid,\r\n" +
            "                                  c.name AS schedule_name, " + diameterColumn + " AS diameter_name,\r\n" +
            "                                  COALESCE(c.dry_pipe, ps.dry_pipe, 0) AS dry_pipe\r\n" +
            "                           FROM pipes ps\r\n" +
            "                           LEFT JOIN components c ON c.gid = ps.schedule_gid\r\n" +
            "                           LEFT JOIN sizes2 s ON s.id = ps.size_id",
            table.vCalcProjectSqlConnection);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var scheduleKey = ReadString(reader, "schedule_gid");
            var scheduleName = ReadString(reader, "schedule_name");
            var diameter = ReadDouble(reader, "diameter");
            var diameterName = ReadString(reader, "diameter_name");

            // A schedule_gid that is blank or equals none in any case counts as unassigned. A
            // known gid whose component has no name gets the same label.
            var isUnassigned = string.IsNullOrWhiteSpace(scheduleKey) ||
                               string.Equals(scheduleKey, "none", StringComparison.OrdinalIgnoreCase);
            if (isUnassigned)
                scheduleName = res.Str("Unassigned");
            else if (string.IsNullOrWhiteSpace(scheduleName))
                scheduleName = res.Str("Unassigned");
            // When there is no size description, the label is built from the stored diameter. In
            // metric mode it is multiplied by 25.4, so 2 becomes 50.8, and it is formatted with up
            // to four decimals in the current culture.
            if (string.IsNullOrWhiteSpace(diameterName))
                diameterName = (ConvertMetricImperial.isMetric ? diameter * 25.4 : diameter).ToString("0.####", CultureInfo.CurrentCulture) + " " + ConvertMetricImperial.strInch;

            pipes.Add(new PipeVolumeInput
            {
                ScheduleKey = scheduleKey,
                ScheduleName = scheduleName,
                DiameterName = diameterName,
                DiameterInches = diameter,
                PipeLengthFeet = ReadDouble(reader, "pipe_length"),
                IsDry = !isUnassigned && ReadInt64(reader, "dry_pipe") != 0
            });
        }

        return pipes;
    }

    private static string ReadString(SQLiteDataReader reader, string name)
    {
        var value = reader[name];
        // Null and DBNull become an empty string. Text is read with the current culture, while the
        // numeric readers below use the invariant culture.
        return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.CurrentCulture)!;
    }

    private static double ReadDouble(SQLiteDataReader reader, string name)
    {
        var value = reader[name];
        return value == null || value == DBNull.Value ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
    }

    private static long ReadInt64(SQLiteDataReader reader, string name)
    {
        var value = reader[name];
        return value == null || value == DBNull.Value ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    private static void ApplyDefaultSort(DataGrid grid, params string[] propertyNames)
    {
        // A null ItemsSource gives no view, and then nothing is sorted.
        var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
        if (view == null)
            return;

        // Old descriptions are cleared first so repeated refreshes do not pile up sort keys. The
        // first name given is the primary key and the next one breaks ties.
        view.SortDescriptions.Clear();
        foreach (var propertyName in propertyNames)
            view.SortDescriptions.Add(new SortDescription(propertyName, ListSortDirection.Ascending));
    }

    private void BtnRefresh_Click(object sender, EventArgs e)
    {
        Refresh();
    }

    private void SystemVolumeWindow_MassSystemChangedEvent(long newMassSystem)
    {
        // Localize runs first so the captions match the new unit system before Refresh reloads the
        // data in it.
        Localize();
        Refresh();
    }

    /// <summary>
    /// The name argument is ignored; it is there so the method can be subscribed to
    /// res.localizationEvent.
    /// </summary>
    private void Localize(string name = "")
    {
        Title = res.Str("System Volume");
        btnRefresh.Text = res.Str("Refresh");
        txtEmpty.Text = res.Str("No pipe sections found.");
        tabTotals.Header = res.Str("Totals");
        tabSchedule.Header = res.Str("By Schedule");
        tabScheduleDiameter.Header = res.Str("By Schedule and Diameter");

        var volumeUnit = ConvertMetricImperial.strGallons;
        var totalVolumeHeader = res.Str("Total Volume") + Environment.NewLine + "[ " + volumeUnit + " ]";
        var wetVolumeHeader = res.Str("Wet Volume") + Environment.NewLine + "[ " + volumeUnit + " ]";
        var dryVolumeHeader = res.Str("Dry Volume") + Environment.NewLine + "[ " + volumeUnit + " ]";

        colTotalsTotal.Header = totalVolumeHeader;
        colTotalsWet.Header = wetVolumeHeader;
        colTotalsDry.Header = dryVolumeHeader;

        colScheduleName.Header = res.Str("Pipe Schedule");
        colScheduleTotal.Header = totalVolumeHeader;
        colScheduleWet.Header = wetVolumeHeader;
        colScheduleDry.Header = dryVolumeHeader;

        colDiameterScheduleName.Header = res.Str("Pipe Schedule");
        colDiameterName.Header = res.Str("Diameter") + Environment.NewLine + "[ " + ConvertMetricImperial.strInch + " ]";
        colDiameterTotal.Header = totalVolumeHeader;
        colDiameterWet.Header = wetVolumeHeader;
        colDiameterDry.Header = dryVolumeHeader;
    }

    private void SystemVolumeWindow_Closed(object sender, EventArgs e)
    {
        // Detaching from the static events stops them from calling into a closed window.
        btnRefresh.Click -= BtnRefresh_Click;
        res.localizationEvent -= Localize;
        ConvertMetricImperial.massSystemChangedEvent -= SystemVolumeWindow_MassSystemChangedEvent;
        Closed -= SystemVolumeWindow_Closed;
    }
}

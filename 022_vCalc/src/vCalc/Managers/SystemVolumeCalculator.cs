/*
 * Totals pipe water volume in gallons, scaled by a caller-supplied display factor and split into
 * wet and dry amounts. Calculate walks the pipe inputs once and computes each pipe's volume with
 * PipeVolumeGallons. It adds that volume to three levels of accumulators: one grand total, one row
 * per normalized schedule key, and one row per schedule key and diameter pair. The rows are then
 * sorted and returned in a result set together with the count of pipes processed.
 */
using System;
using System.Linq;
using Autodesk.Revit.UI;

namespace vCalc.Managers
{
    internal sealed class PipeVolumeInput
    {
        internal string ScheduleKey { get; set; }

        internal string ScheduleName { get; set; }

        internal string DiameterName { get; set; }

        /// <summary>
        /// PipeVolumeGallons expects this in inches and the length below in feet.
        /// </summary>
        internal double DiameterInches { get; set; }

        internal double PipeLengthFeet { get; set; }

        /// <summary>
        /// Chooses whether the volume lands in the dry or the wet bucket of every row it touches.
        /// </summary>
        internal bool IsDry { get; set; }
    }

    /// <summary>
    /// Accumulates volume for one grouping. Its labels are fixed at construction, and its volumes
    /// only change through Add.
    /// </summary>
    internal sealed class SystemVolumeRow
    {
        /// <summary>
        /// The defaults leave the grand-total row with blank labels and a zero sort key.
        /// </summary>
        internal SystemVolumeRow(string scheduleName = "", string diameterName = "", double diameterSort = 0.0)
        {
            this.ScheduleName = scheduleName;
            this.DiameterName = diameterName;
            this.DiameterSort = diameterSort;
        }

        public string ScheduleName { get; private set; }

        public string DiameterName { get; private set; }

        /// <summary>
        /// Used as the secondary sort key, so diameters order numerically rather than by their
        /// display names.
        /// </summary>
        public double DiameterSort { get; private set; }

        public double WetVolume { get; private set; }

        public double DryVolume { get; private set; }

        public double TotalVolume
        {
            get { return this.WetVolume + this.DryVolume; }
        }

        internal void Add(double volume, bool isDry)
        {
            if (isDry)
            {
                this.DryVolume += volume;
                return;
            }

            this.WetVolume += volume;
        }
    }

    /// <summary>
    /// Totals always holds exactly one row when built by Calculate.
    /// </summary>
    internal sealed class SystemVolumeResultSet
    {
        internal SystemVolumeResultSet(
            System.Collections.Generic.IReadOnlyList<SystemVolumeRow> totals,
            System.Collections.Generic.IReadOnlyList<SystemVolumeRow> bySchedule,
            System.Collections.Generic.IReadOnlyList<SystemVolumeRow> byScheduleAndDiameter,
            int pipeCount)
        {
            this.Totals = totals;
            this.BySchedule = bySchedule;
            this.ByScheduleAndDiameter = byScheduleAndDiameter;
            this.PipeCount = pipeCount;
        }

        internal System.Collections.Generic.IReadOnlyList<SystemVolumeRow> Totals { get; private set; }

        internal System.Collections.Generic.IReadOnlyList<SystemVolumeRow> BySchedule { get; private set; }

        internal System.Collections.Generic.IReadOnlyList<SystemVolumeRow> ByScheduleAndDiameter { get; private set; }

        internal int PipeCount { get; private set; }
    }

    internal static class SystemVolumeCalculator
    {
        internal const double GallonsPerCubicFoot = 7.48052;
        internal const double LitersPerGallon = 3.785;

        /// <summary>
        /// Every gallon figure is multiplied by displayVolumeFactor. A factor of 1 keeps gallons,
        /// and LitersPerGallon (3.785) turns them into liters.
        /// </summary>
        internal static SystemVolumeResultSet Calculate(
            System.Collections.Generic.IEnumerable<PipeVolumeInput> pipes,
            double displayVolumeFactor)
        {
            if (pipes == null)
            {
                throw new ArgumentNullException("pipes");
            }

            SystemVolumeRow totalRow = new SystemVolumeRow();
            System.Collections.Generic.Dictionary<string, SystemVolumeRow> scheduleRows =
                new System.Collections.Generic.Dictionary<string, SystemVolumeRow>();
            System.Collections.Generic.Dictionary<System.Tuple<string, double>, SystemVolumeRow> diameterRows =
                new System.Collections.Generic.Dictionary<System.Tuple<string, double>, SystemVolumeRow>();
            int pipeCount = 0;

            foreach (PipeVolumeInput pipe in pipes)
            {
                // Null entries are skipped and are not counted in PipeCount.
                if (pipe == null)
                {
                    continue;
                }

                pipeCount++;
                // Blank or "none" keys collapse into one unassigned group.
                string scheduleKey = NormalizeScheduleKey(pipe.ScheduleKey);
                string scheduleName = pipe.ScheduleName ?? string.Empty;
                double volume = PipeVolumeGallons(pipe.DiameterInches, pipe.PipeLengthFeet) * displayVolumeFactor;

                totalRow.Add(volume, pipe.IsDry);

                SystemVolumeRow scheduleRow;
                // The first pipe seen for a key fixes the row's display name. Later pipes with the
                // same key but a different name are merged under it.
                if (!scheduleRows.TryGetValue(scheduleKey, out scheduleRow))
                {
                    scheduleRow = new SystemVolumeRow(scheduleName);
                    scheduleRows.Add(scheduleKey, scheduleRow);
                }
                scheduleRow.Add(volume, pipe.IsDry);

                // Diameter is compared as an exact double, so 2.0 and 2.0000001 inches form
                // separate rows.
                System.Tuple<string, double> diameterKey = System.Tuple.Create(scheduleKey, pipe.DiameterInches);
                SystemVolumeRow diameterRow;
                if (!diameterRows.TryGetValue(diameterKey, out diameterRow))
                {
                    diameterRow = new SystemVolumeRow(scheduleName, pipe.DiameterName ?? string.Empty, pipe.DiameterInches);
                    diameterRows.Add(diameterKey, diameterRow);
                }
                diameterRow.Add(volume, pipe.IsDry);
            }

            // Schedule rows are sorted by display name, ignoring case under the current culture.
            System.Collections.Generic.List<SystemVolumeRow> bySchedule = scheduleRows.Values
                .OrderBy(row => row.ScheduleName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            System.Collections.Generic.List<SystemVolumeRow> byScheduleAndDiameter = diameterRows.Values
                .OrderBy(row => row.ScheduleName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(row => row.DiameterSort)
                .ToList();

            return new SystemVolumeResultSet(
                new System.Collections.Generic.List<SystemVolumeRow> { totalRow },
                bySchedule,
                byScheduleAndDiameter,
                pipeCount);
        }

        /// <summary>
        /// Computes cylinder volume in cubic feet and converts it to gallons. For example, 2 in
        /// over 10 ft gives a radius of 0.08333 ft, an area of 0.021817 sq ft, 0.21817 cu ft, and
        /// about 1.632 gal.
        /// </summary>
        internal static double PipeVolumeGallons(double diameterInches, double pipeLengthFeet)
        {
            double radiusFeet = ((diameterInches / 12.0) / 2.0);
            return Math.PI * radiusFeet * radiusFeet * pipeLengthFeet * GallonsPerCubicFoot;
        }

        /// <summary>
        /// Null, empty, whitespace and any casing of "none" all map to one sentinel key, so
        /// unassigned pipes share a single schedule row.
        /// </summary>
        private static string NormalizeScheduleKey(string scheduleKey)
        {
            if (string.IsNullOrWhiteSpace(scheduleKey)
                || string.Equals(scheduleKey, "none", StringComparison.OrdinalIgnoreCase))
            {
                return "__UNASSIGNED__";
            }

            return scheduleKey;
        }
    }
}

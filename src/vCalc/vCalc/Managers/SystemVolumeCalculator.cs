/*
 * Totals the water volume of pipes, split into wet and dry, at three levels: one overall row, one
 * row per schedule and one row per schedule and diameter. Calculate turns each input's diameter
 * and length into gallons with PipeVolumeGallons and scales the result by the display factor. It
 * then adds that volume to the matching row at each level, creating rows on first sight. Blank or
 * "none" schedule keys share one group through NormalizeScheduleKey, and the grouped rows come
 * back sorted by schedule name, then diameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vCalc.Managers
{
    /// <summary>
    /// Input for one pipe: diameter in inches, length in feet, and whether it lies in a dry part of
    /// the system, which picks the volume column.
    /// </summary>
    internal sealed class PipeVolumeInput
    {
        internal string ScheduleKey { get; set; }
        internal string ScheduleName { get; set; }
        internal string DiameterName { get; set; }
        internal double DiameterInches { get; set; }
        internal double PipeLengthFeet { get; set; }
        internal bool IsDry { get; set; }
    }

    internal sealed class SystemVolumeRow
    {
        internal SystemVolumeRow( string scheduleName = "", string diameterName = "", double diameterSort = 0 )
        {
            ScheduleName = scheduleName;
            DiameterName = diameterName;
            DiameterSort = diameterSort;
        }

        public string ScheduleName { get; private set; }
        public string DiameterName { get; private set; }
        public double DiameterSort { get; private set; }
        public double WetVolume { get; private set; }
        public double DryVolume { get; private set; }
        public double TotalVolume => WetVolume + DryVolume;

        /// <summary>
        /// Each volume goes into either the dry or the wet column, never both, so TotalVolume
        /// equals the sum of every volume added.
        /// </summary>
        internal void Add( double volume, bool isDry )
        {
            if( isDry )
                DryVolume += volume;
            else
                WetVolume += volume;
        }
    }

    internal sealed class SystemVolumeResultSet
    {
        internal SystemVolumeResultSet( IReadOnlyList<SystemVolumeRow> totals, IReadOnlyList<SystemVolumeRow> bySchedule, IReadOnlyList<SystemVolumeRow> byScheduleAndDiameter, int pipeCount )
        {
            Totals = totals;
            BySchedule = bySchedule;
            ByScheduleAndDiameter = byScheduleAndDiameter;
            PipeCount = pipeCount;
        }

        internal IReadOnlyList<SystemVolumeRow> Totals { get; private set; }
        internal IReadOnlyList<SystemVolumeRow> BySchedule { get; private set; }
        internal IReadOnlyList<SystemVolumeRow> ByScheduleAndDiameter { get; private set; }
        internal int PipeCount { get; private set; }
    }

    internal static class SystemVolumeCalculator
    {
        internal const double GallonsPerCubicFoot = 7.48052;
        internal const double LitersPerGallon = 3.785;

        /// <summary>
        /// displayVolumeFactor scales gallons into the display unit: 1 keeps gallons and
        /// LitersPerGallon gives liters. Null pipes are skipped and not counted. An empty sequence
        /// yields one all-zero total row, empty grouped lists and a count of 0.
        /// </summary>
        internal static SystemVolumeResultSet Calculate( IEnumerable<PipeVolumeInput> pipes, double displayVolumeFactor )
        {
            if( pipes == null )
                throw new ArgumentNullException( nameof( pipes ) );

            var totalRow = new SystemVolumeRow( "", "", 0 );
            var scheduleRows = new Dictionary<string, SystemVolumeRow>();
            var scheduleDiameterRows = new Dictionary<Tuple<string, double>, SystemVolumeRow>();
            var pipeCount = 0;

            foreach( var pipe in pipes )
            {
                if( pipe == null )
                    continue;

                pipeCount++;
                var scheduleKey = NormalizeScheduleKey( pipe.ScheduleKey );
                var scheduleName = pipe.ScheduleName ?? string.Empty;
                var pipeVolume = PipeVolumeGallons( pipe.DiameterInches, pipe.PipeLengthFeet ) * displayVolumeFactor;

                totalRow.Add( pipeVolume, pipe.IsDry );

                SystemVolumeRow scheduleRow;
                if( !scheduleRows.TryGetValue( scheduleKey, out scheduleRow ) )
                {
                    // A group's display name comes from the first pipe seen with that key; later
                    // pipes with a different ScheduleName under the same key do not change it.
                    scheduleRow = new SystemVolumeRow( scheduleName );
                    scheduleRows.Add( scheduleKey, scheduleRow );
                }
                scheduleRow.Add( pipeVolume, pipe.IsDry );

                // Diameter groups match on the exact double value, so 2.0 and 2.0000001 inches
                // form separate rows.
                var diameterKey = Tuple.Create( scheduleKey, pipe.DiameterInches );
                SystemVolumeRow scheduleDiameterRow;
                if( !scheduleDiameterRows.TryGetValue( diameterKey, out scheduleDiameterRow ) )
                {
                    scheduleDiameterRow = new SystemVolumeRow( scheduleName, pipe.DiameterName ?? string.Empty, pipe.DiameterInches );
                    scheduleDiameterRows.Add( diameterKey, scheduleDiameterRow );
                }
                scheduleDiameterRow.Add( pipeVolume, pipe.IsDry );
            }

            // Schedule names are compared case-insensitively in the current culture. Diameter rows
            // are then ordered numerically by inches, not by the DiameterName text.
            var byScheduleRows = scheduleRows.Values
                .OrderBy( row => row.ScheduleName, StringComparer.CurrentCultureIgnoreCase )
                .ToList();
            var byScheduleAndDiameterRows = scheduleDiameterRows.Values
                .OrderBy( row => row.ScheduleName, StringComparer.CurrentCultureIgnoreCase )
                .ThenBy( row => row.DiameterSort )
                .ToList();

            return new SystemVolumeResultSet( new List<SystemVolumeRow> { totalRow }, byScheduleRows, byScheduleAndDiameterRows, pipeCount );
        }

        internal static double PipeVolumeGallons( double diameterInches, double pipeLengthFeet )
        {
            // Example: 12 inches and 10 feet give a radius of 0.5 ft, a cross-section of π·0.25 ≈
            // 0.7854 ft² and 7.854 ft³, which times 7.48052 is about 58.75 gallons.
            var radiusFeet = ( diameterInches / 12.0 ) / 2.0;
            return Math.PI * radiusFeet * radiusFeet * pipeLengthFeet * GallonsPerCubicFoot;
        }

        private static string NormalizeScheduleKey( string scheduleKey )
        {
            // Null, whitespace and "none" in any case all map to one sentinel key, so unassigned
            // pipes pool into a single schedule group.
            return string.IsNullOrWhiteSpace( scheduleKey ) || string.Equals( scheduleKey, "none", StringComparison.OrdinalIgnoreCase )
                ? "__UNASSIGNED__"
                : scheduleKey;
        }
    }
}

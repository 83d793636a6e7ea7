/*
 * Defines what field-book processing returns: a positional record for one station's orientation,
 * whose nullable position, height, bearing and spread may be absent, and a container whose lists
 * start empty for callers to fill.
 */
using DraneVik.Plugin.Features.Survey.Logic;
using System.Collections.Generic;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>
    /// Результат расчёта ориентирования станции.
    /// </summary>
    public sealed record StationOrientation(
        string Station, NE? Pos, double? H, double? Omega,
        string Source, double? SpreadSec = null, bool ByKnownPoints = false);

    /// <summary>
    /// Результат обработки журнала: ведомости + итоги проверок полигона.
    /// </summary>
    public sealed class FieldBookResult
    {
        /// <summary>
        /// Each list is created with the object and has no setter, so it is never null; callers add
        /// to it rather than replace it.
        /// </summary>
        public List<ReducedShot> Reduced { get; } = new List<ReducedShot>();
        public List<StationOrientation> Orientations { get; } = new List<StationOrientation>();
        public List<DetailPoint> Details { get; } = new List<DetailPoint>();
        public List<ToleranceCheck> Checks { get; } = new List<ToleranceCheck>();
        /// <summary>
        /// Warnings are held as plain text messages.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();
    }
}

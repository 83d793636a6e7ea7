/*
 * Holds one saved long-profile project and rebuilds its result on demand. Compute turns the stored
 * grade text and settings into options through Options, converts the raw axis and wall arrays into
 * tuples through AxisList and WallList, and passes them with the points to LongProfile.Compute. It
 * then writes stored notes onto stations with matching names. ProfileTemplate carries the same
 * look and rule fields, and Apply and ToTemplate copy them in either direction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>Reusable appearance so a profile template can carry the look, not just the rules.</summary>
    public sealed class ProfileTemplate
    {
        public ProfileStyle Style { get; set; } = new();
        public RoleRules Rules { get; set; } = new();
        public double Corridor { get; set; } = 5;
        public double PairTol { get; set; } = 3;
        public bool Renumber { get; set; } = true;
        public double MaxHalfWidth { get; set; } = 8;
    }

    public sealed class LongProfileProject
    {
        public string Name { get; set; } = "";
        public string Title { get; set; } = "";
        /// <summary>
        /// Defaults to today in day.month.year form without leading zeros, using the invariant
        /// culture.
        /// </summary>
        public string Date { get; set; } = DateTime.Today.ToString("d.M.yyyy", CultureInfo.InvariantCulture);
        public List<string> Files { get; set; } = new();
        public List<ProfilePoint> Points { get; set; } = new();
        public List<string> Setups { get; set; } = new();

        public AxisMode Axis { get; set; } = AxisMode.Auto;
        /// <summary>
        /// AxisList reads each entry's first two values by index.
        /// </summary>
        public List<double[]> AxisPoints { get; set; } = new();           // [x,y]
        public double? DesignStart { get; set; }
        /// <summary>
        /// WallList keeps only entries with exactly four values.
        /// </summary>
        public List<double[]> Walls { get; set; } = new();                // [x1,y1,x2,y2]
        public RoleRules Rules { get; set; } = new();
        public double Corridor { get; set; } = 5;
        public double PairTol { get; set; } = 3;
        public bool Renumber { get; set; } = true;
        public double MaxHalfWidth { get; set; } = 8;
        public string DesignGrades { get; set; } = "";
        public Dictionary<string, string> Notes { get; set; } = new();
        public double[]? Insert { get; set; }
        public DateTime Saved { get; set; }
        public ProfileStyle Style { get; set; } = new();

        // ---- recompute from the stored raw inputs ----
        public ProfileOptions Options(List<string>? err = null) => new()
        {
            Corridor = Corridor, PairTol = PairTol, Renumber = Renumber, MaxHalfWidth = MaxHalfWidth,
            DesignStart = DesignStart,
            DesignGrades = LongProfile.ParseGrades(DesignGrades, err ?? new List<string>())
        };
        /// <summary>
        /// Returns null in Auto mode, and also in any other mode when fewer than two points are
        /// stored.
        /// </summary>
        public List<(double x, double y)>? AxisList() => Axis == AxisMode.Auto || AxisPoints.Count < 2
            ? null
            : AxisPoints.Select(a => (a[0], a[1])).ToList();
        public List<((double, double) a, (double, double) b)>? WallList() => Walls
            .Where(w => w.Length == 4)
            .Select(w => ((w[0], w[1]), (w[2], w[3]))).ToList();
        public ProfileResult Compute(List<string>? err = null)
        {
            // When no error list is given, grade parse errors go into a throwaway list and are
            // lost. With no walls stored, null is passed; if every stored wall is malformed, an
            // empty list is passed instead.
            var r = LongProfile.Compute(Points, AxisList(), Options(err),
                    Walls.Count > 0 ? WallList() : null);
            // surveyor annotations override the automatic flag, keyed by the (stable) station name
            foreach (var s in r.Stations)
                if (Notes.TryGetValue(s.Name, out var n)) s.Note = n;
            // Notes whose key matches no station name are ignored.
            return r;
        }

        // ---- templates: a reusable look + rule set ----
        public void Apply(ProfileTemplate t)
        {
            // Overwrites only look and rule settings, leaving points, axis, walls, grades and
            // notes as they are.
            Style = t.Style; Rules = t.Rules;
            Corridor = t.Corridor; PairTol = t.PairTol; Renumber = t.Renumber; MaxHalfWidth = t.MaxHalfWidth;
        }
        /// <summary>
        /// Mirrors Apply, copying the same six members the other way.
        /// </summary>
        public ProfileTemplate ToTemplate() => new()
        {
            Style = Style, Rules = Rules,
            Corridor = Corridor, PairTol = PairTol, Renumber = Renumber, MaxHalfWidth = MaxHalfWidth
        };
    }
}

/*
 * Plain settable records for one run. The run holds its dialog and slope settings, the period as
 * typed, a timestamp and its sources. Each source holds an entity handle, up to two lines stored
 * as lists of [x, y] arrays with their closed flags, and a signature. Pack and Unpack convert
 * between point tuples and that stored form. Self and Other have no initial value, unlike the
 * other members, so they stay null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>What a V chôn run remembers about itself: the parameters it was laid at, the period,
    /// the sources it read and when it was made.</summary>
    public sealed class BenchRunRecord
    {
        /// <summary>The dialog's parameters.</summary>
        public BenchEdgeOptions Options { get; set; } = new BenchEdgeOptions();

        /// <summary>The slope parameters.</summary>
        public TaluyOptions Taluy { get; set; } = new TaluyOptions();

        /// <summary>The elevation period at the time, as typed.</summary>
        public string Period { get; set; } = "";

        /// <summary>The sources, in sample order.</summary>
        public List<BenchSourceRecord> Sources { get; set; } = new List<BenchSourceRecord>();

        /// <summary>When the run was made.</summary>
        public DateTime Updated { get; set; }
    }

    /// <summary>One source of a run: the entity it came from, its line(s) and their signature.</summary>
    public sealed class BenchSourceRecord
    {
        /// <summary>The source entity's handle.</summary>
        public string Handle { get; set; } = "";

        /// <summary>The source's own line, as packed points.</summary>
        public List<double[]> Self { get; set; }

        /// <summary>Whether the Self line is closed.</summary>
        public bool SelfClosed { get; set; }

        /// <summary>The source's other line, as packed points.</summary>
        public List<double[]> Other { get; set; }

        /// <summary>Whether the Other line is closed.</summary>
        public bool OtherClosed { get; set; }

        /// <summary>The source's signature.</summary>
        public string SourceSig { get; set; } = "";

        /// <returns>The points as [x, y] pairs.</returns>
        public static List<double[]> Pack(IEnumerable<(double X, double Y)> xy)
        {
            // Each point becomes a new two-element array, so the packed list shares nothing with
            // the tuples it came from.
            return xy.Select(p => new[] { p.X, p.Y }).ToList();
        }

        /// <returns>The points back from [x, y] pairs; shorter entries are skipped.</returns>
        public static List<(double X, double Y)> Unpack(IEnumerable<double[]> xy)
        {
            // Values past the second in an array are ignored, so Unpack(Pack(xy)) gives back the
            // same points in the same order.
            return xy.Where(a => a.Length >= 2).Select(a => (a[0], a[1])).ToList();
        }
    }
}

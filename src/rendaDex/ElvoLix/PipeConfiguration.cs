/*
 * Keeps a fixed list of pipe types and turns a pressure rating plus a standard into a display
 * name. getPipeType returns the first listed type with equal Bar and Standard; for example, 60 and
 * "ASTM" give "ASTM Sch 40". Otherwise it joins the standard with the rating converted to psi and
 * rounded half up. getPipeTypeBOM renames one type for the bill of materials.
 */
using System;
using System.Collections.Generic;
using BelsaVia;
namespace ElvoLix
{
    public static class PipeConfiguration
    {
        public static pipeInfo ASTM40 = new pipeInfo("ASTM40", "ASTM", "ASTM Sch 40", "ISO 60 bar", 60);
        public static pipeInfo ISO870 = new pipeInfo("EN870", "ISO", "ISO 870 psi", "ISO 60 bar", 60);
        public static pipeInfo ASTM160 = new pipeInfo("ASTM160", "ASTM", "ASTM A106C", "ASTM A106C", 300);
        public static pipeInfo ISO200 = new pipeInfo("ISO200", "ISO", "ISO 2900 psi", "ISO 200 bar", 200);
        public static pipeInfo ISO300 = new pipeInfo("ISO300", "ISO", "ISO 4350 psi", "ISO 300 bar", 300);

        /// <summary>
        /// Search order for getPipeType; a type left out of this list is never matched.
        /// </summary>
        public static readonly List<pipeInfo> allPipeTypes = new List<pipeInfo>(new pipeInfo[]
        {
            ASTM40,ISO870,ASTM160,ISO200,ISO300
        }
        );

        public static string getPipeType(long bar, string quality)
        {
            foreach (pipeInfo pi in allPipeTypes)
            {
                if (pi.Bar== bar && pi.Standard == quality) return  pi.Name;
            }
            return quality + " " + Math.Floor(ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(bar, true) + 0.5).ToString();
        }

        public static string getPipeTypeBOM(long bar, string quality)
        {
            string name = getPipeType(bar, quality);
            // Only the ASTM Sch 40 name changes; every other name passes through unchanged.
            return name.Replace("ASTM Sch 40", "A53 A or B seamless or ERW");
        }

        public class pipeInfo
        {
            public pipeInfo(string key, string standard, string name, string nameMetric, int bar)
            {
                this.Key = key;
                this.Standard = standard;
                this.Name = name;
                this.NameMetric = nameMetric;
                this.Bar = bar;
            }

            public string Key { get; set; }
            public string Standard { get; set; }
            public string Name { get; set; }
            public string NameMetric { get; set; }
            public int Bar { get; set; }
        }

    }
}

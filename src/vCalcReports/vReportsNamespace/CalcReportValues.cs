/*
 * Sums every pipe row's cylinder volume, and separately the part on pipes whose schedule component
 * has DryPipe set. The DryPipe flag is cached per ScheduleGID, so each schedule's component is
 * read only once.
 */
using System;
using System.Collections.Generic;
using Atalasoft.PdfDoc.Generating;
using BelsaVia;

namespace vReportsNamespace
{
    static class CalcReportValues
    {
        internal static void GetPipeVolumes(out double volume, out double dryVolume)
        {
            volume = 0;
            dryVolume = 0;

            Dictionary<string, bool> scheduleDryCache = new Dictionary<string, bool>();

            foreach (System.Data.DataRow row in vCalcDataReports.table.pipes.dt.Rows)
            {
                vCalcDataReports.table.pipes.setRow(row);

                if (!scheduleDryCache.ContainsKey(vCalcDataReports.table.pipes.ScheduleGID))
                {
                    vCalcDataReports.table.components.read(vCalcDataReports.table.pipes.ScheduleGID);
                    scheduleDryCache[vCalcDataReports.table.pipes.ScheduleGID] = Convert.ToBoolean(vCalcDataReports.table.components.DryPipe);
                }

                // Diameter is divided by 12 and halved to get a radius. For example, a diameter of
                // 2 and a length of 10 give π·(0.0833)²·10 ≈ 0.218.
                double pipeVolume = Math.PI * Math.Pow(vCalcDataReports.table.pipes.Diameter / 12 / 2, 2) * vCalcDataReports.table.pipes.PipeLength;
                volume += pipeVolume;

                if (scheduleDryCache.ContainsKey(vCalcDataReports.table.pipes.ScheduleGID) && scheduleDryCache[vCalcDataReports.table.pipes.ScheduleGID]) dryVolume += pipeVolume;
            }
        }
    }
}

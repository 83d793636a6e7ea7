/*
 * Lays out the hydraulic calculation pages as up to five key-value sections, each included only
 * when its project flag is 1. All layout state lives in one State value passed by ref through
 * BeginSection, AddInfo, ReserveHeight and EndSection, so every helper sees the same page and Y.
 * BeginSection only marks a heading as pending. The first AddInfo draws that heading together with
 * its row, and later page breaks inside the section redraw it. The constructor begins the first
 * page itself and, at the end, ends whatever page is current.
 */
using System;
using Atalasoft.PdfDoc.Generating;
using BelsaVia;

namespace vReportsNamespace
{
    sealed class HydraulicCalculationReport : CalcPdfLayoutPage
    {
        internal HydraulicCalculationReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            // Pipe volumes are computed up front even when the design section that shows them is
            // off.
            CalcReportValues.GetPipeVolumes(out double volume, out double dryVolume);
            State state = new State();

            state.page = BeginPage("Hydraulic Calculation", false, out state.currentY);
            state.currentSectionTitle = string.Empty;
            state.sectionHeaderPending = false;
            // Rows taller than this threshold are drawn wrapped. The font size is clamped to at
            // most 10, given 4 of padding, and floored at 10. Font 8 gives 12, font 12 gives 14,
            // and font 5 gives 10.
            state.baseRowHeight = Math.Max(10, Math.Min(docLayout.NormalFontSize, 10) + 4);

            if (vCalcDataReports.table.projectInformation.CheckedProjectInformation == 1)
            {
                BeginSection(ZenbeRel.res.Str("Project information"), ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strProjectName, vCalcDataReports.table.projectInformation.ProjectName, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strLocation, vCalcDataReports.table.projectInformation.Location, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strDate, vCalcDataReports.table.projectInformation.Date, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strDrawingNo, vCalcDataReports.table.projectInformation.DrawingNo, ref state);
                EndSection(ref state);
            }

            if (vCalcDataReports.table.projectInformation.CheckedDesignInformation == 1)
            {
                string hose = vCalcDataReports.table.results.strHoseAllowance;
                // When fixed flows are present, the hose line gains a suffix: " @ Supply and "
                // followed by the fixed flow text.
                if (vCalcDataReports.table.results.fixedFlow > 0)
                {
                    hose += " @ Supply and " + vCalcDataReports.table.results.strFixedFlow + " Fixed Flows";
                }

                BeginSection(ZenbeRel.res.Str("Design information"), ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strRemoteAreaName, vCalcDataReports.table.designAreas.Name, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strRemoteAreaLocation, vCalcDataReports.table.designAreasInfo.RemoteAreaLocation, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strOccupancy, vCalcDataReports.table.designAreasInfo.Occupancy, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strSprinklerDensity, vCalcDataReports.table.designAreasInfo.SprinklerDensity + " " + vCalcDataReports.table.designAreasInfo.strSprinklerDensityUnits, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strArea, vCalcDataReports.table.designAreasInfo.Area + " " + vCalcDataReports.table.designAreasInfo.strAreaUnits, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strCoverage, vCalcDataReports.table.designAreasInfo.Coverage + " " + vCalcDataReports.table.designAreasInfo.strCoverageUnits, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strSprinklerType, vCalcDataReports.table.designAreasInfo.SprinklerType, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strSprinklerCount, vCalcDataReports.table.designAreasInfo.SprinklerCount, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strInRackDemand, vCalcDataReports.table.designAreasInfo.InRackDemand, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strHoseStreams, hose, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strSystemType, vCalcDataReports.table.designAreasInfo.SystemType, ref state);
                // volume is multiplied by 7.48052, the number of US gallons per cubic foot, before
                // gallonToLiter formats it under strGallons. The dry volume below gets the same
                // factor but its own unit label.
                AddInfo("Total System Volume", ConvertMetricImperial.gallonToLiter(volume * 7.48052).ToString("N2") + " " + ConvertMetricImperial.strGallons, ref state);
                AddInfo(vCalcDataReports.table.designAreasInfo.strVolumeDry, ConvertMetricImperial.gallonToLiter(dryVolume * 7.48052).ToString("N2") + " " + vCalcDataReports.table.designAreasInfo.strVolumeDryUnits, ref state);
                AddInfo(ZenbeRel.res.Str("Supply"), vCalcDataReports.table.results.strSourcePsi, ref state);
                AddInfo(ZenbeRel.res.Str("Supply w/ Hose"), vCalcDataReports.table.results.strSourcePsiTotal, ref state);
                AddInfo(ZenbeRel.res.Str("Total water required (including hose streams)"), vCalcDataReports.table.results.strTotalDemand + " @ " + vCalcDataReports.table.results.strSystemPressure, ref state);
                AddInfo(ZenbeRel.res.Str("Safety margin"), vCalcDataReports.table.results.strSafeTyMargin, ref state);
                AddInfo(ZenbeRel.res.Str("Safety margin /w hose"), vCalcDataReports.table.results.strSafeTyMarginHose, ref state);
                // The calculation type, method and check valve loss method are looked up in the d2
                // tables by stored index. Those tables must hold an entry for every value that can
                // be stored.
                AddInfo(ZenbeRel.res.Str("Calculation Type"), vCalcDataReports.table.projectInformation.d2CalcType[vCalcDataReports.table.projectInformation.Demand], ref state);
                AddInfo(ZenbeRel.res.Str("Calculation Method"), vCalcDataReports.table.projectInformation.d2CalcMethod[vCalcDataReports.table.projectInformation.CalcMethod], ref state);

                if (vCalcDataReports.table.projectInformation.isDarcy)
                {
                    AddInfo(ZenbeRel.res.Str("Viscosity for Darcy Weisbach"), vCalcDataReports.table.projectInformation.Viscosity + " " + ConvertMetricImperial.strViscosity, ref state);
                    AddInfo(ZenbeRel.res.Str("Water Density for Darcy Weisbach"), vCalcDataReports.table.projectInformation.Density + " " + ConvertMetricImperial.strLb3, ref state);
                }

                // The flags print differently at 1: Fixedflows and CheckValve show "No" for
                // exclusion, while Exclude_pump shows "Yes".
                AddInfo(ZenbeRel.res.Str("Exclude Fixed Flow"), vCalcDataReports.table.projectInformation.Fixedflows == 1 ? "No" : "Yes", ref state);
                AddInfo(ZenbeRel.res.Str("Exclude Pump"), vCalcDataReports.table.projectInformation.Exclude_pump == 1 ? "Yes" : "No", ref state);
                AddInfo(ZenbeRel.res.Str("Exclude Check Valve"), vCalcDataReports.table.projectInformation.CheckValve == 1 ? "No" : "Yes", ref state);
                AddInfo(ZenbeRel.res.Str("Check Valve Loss Method"), vCalcDataReports.table.projectInformation.d2CheckValveLossMethod[vCalcDataReports.table.projectInformation.ActiveCheckValve], ref state);
                AddInfo(ZenbeRel.res.Str("Iterations"), vCalcDataReports.table.projectInformation.CalculationIterations.ToString(), ref state);
                EndSection(ref state);
            }

            if (vCalcDataReports.table.projectInformation.CheckedWaterSupplyInformation == 1)
            {
                BeginSection(ZenbeRel.res.Str("Water supply information"), ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strWaterDate, vCalcDataReports.table.designAreasInfo.WaterDate, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strWaterLocation, vCalcDataReports.table.designAreasInfo.WaterLocation, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strWaterSource, vCalcDataReports.table.designAreasInfo.WaterSource, ref state);
                EndSection(ref state);
            }

            if (vCalcDataReports.table.projectInformation.CheckedContactInformation == 1)
            {
                BeginSection(ZenbeRel.res.Str("Contact information"), ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strContractorName, vCalcDataReports.table.projectInformation.ContractorName, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strContractorAddress, vCalcDataReports.table.projectInformation.ContractorAddress, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strContractorPhone, vCalcDataReports.table.projectInformation.ContractorPhone, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strDesignerName, vCalcDataReports.table.projectInformation.DesignerName, ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strAuthority, vCalcDataReports.table.projectInformation.Authority, ref state);
                EndSection(ref state);
            }

            if (vCalcDataReports.table.projectInformation.CheckedNotes == 1)
            {
                BeginSection(ZenbeRel.res.Str("Notes"), ref state);
                AddInfo(vCalcDataReports.table.projectInformation.strGeneralNotes, vCalcDataReports.table.projectInformation.Notes, ref state);
                EndSection(ref state);
            }

            // Ends whichever page is current, which may be a later one begun by ReserveHeight.
            EndPage(state.page);
        }

        /// <summary>
        /// Starts a new page when requiredHeight does not fit below state.currentY, and otherwise
        /// leaves the state alone. On a break inside an open section, it can redraw the section
        /// heading with 7 above and 7 below, the same 14 that AddInfo reserves for a first heading.
        /// It then clears the pending mark so the heading is not drawn twice.
        /// </summary>
        private void ReserveHeight(double requiredHeight, bool redrawCurrentSectionHeader, ref State state)
        {
            if (!NeedsPage(state.currentY, requiredHeight))
            {
                return;
            }

            EndPage(state.page);
            state.page = BeginPage("Hydraulic Calculation", false, out state.currentY);

            if (redrawCurrentSectionHeader && !string.IsNullOrWhiteSpace(state.currentSectionTitle))
            {
                state.currentY -= 7;
                DrawSectionHeading(state.page, state.currentY, state.currentSectionTitle);
                state.currentY -= 7;
                state.sectionHeaderPending = false;
            }
        }

        /// <summary>
        /// Only records the title and marks the heading pending. Nothing is drawn until the first
        /// AddInfo, so the heading and its first row are placed together.
        /// </summary>
        private static void BeginSection(string sectionTitle, ref State state)
        {
            state.currentSectionTitle = sectionTitle;
            state.sectionHeaderPending = true;
        }

        /// <summary>
        /// Leaves a gap of 7 after the section and clears the title, so a page break before the
        /// next BeginSection redraws no heading.
        /// </summary>
        private static void EndSection(ref State state)
        {
            state.currentY -= 7;
            state.currentSectionTitle = string.Empty;
            state.sectionHeaderPending = false;
        }

        /// <summary>
        /// Draws one key-value row, first making room for it. A pending heading reserves 14 plus
        /// the row height, so the heading is never left alone at a page bottom. It passes false to
        /// ReserveHeight because the heading is drawn right after. Otherwise only the row is
        /// reserved, and a break repeats the heading. Rows taller than baseRowHeight, such as a
        /// long notes value, use the wrapped drawer; shorter ones use the single-line drawer.
        /// </summary>
        private void AddInfo(string key, string value, ref State state)
        {
            double rowHeight = GetWrappedKeyValueRowHeight(key, value);
            if (state.sectionHeaderPending)
            {
                ReserveHeight(14 + rowHeight, false, ref state);
                state.currentY -= 7;
                DrawSectionHeading(state.page, state.currentY, state.currentSectionTitle);
                state.currentY -= 7;
                state.sectionHeaderPending = false;
            }
            else
            {
                ReserveHeight(rowHeight, true, ref state);
            }

            // alternate flips before drawing and carries across sections, so shading continues
            // rather than restarting per section.
            state.alternate = !state.alternate;
            if (rowHeight > state.baseRowHeight)
            {
                state.currentY = DrawWrappedKeyValueRow(state.page, state.currentY, key, value, state.alternate);
            }
            else
            {
                state.currentY = DrawKeyValueRow(state.page, state.currentY, key, value, state.alternate);
            }
        }

        /// <summary>
        /// State is a struct, so it must travel by ref. A copy would lose the page changes and Y
        /// moves made by the helpers.
        /// </summary>
        private struct State
        {
            /// <summary>
            /// Vertical position for the next item; it decreases as content is added.
            /// </summary>
            public double currentY;
            public PdfGeneratedPage page;
            public string currentSectionTitle;
            /// <summary>
            /// True between BeginSection and the drawing of its heading.
            /// </summary>
            public bool sectionHeaderPending;
            public bool alternate;
            /// <summary>
            /// Threshold above which rows are drawn wrapped; set once in the constructor.
            /// </summary>
            public double baseRowHeight;
        }
    }
}

/*
 * Builds the summary page of the hydraulic report as definition-list HTML. It has up to five
 * sections: project, design, water supply, contact and notes. Each section appears only when its
 * Checked flag on projectInformation equals 1. Labels come from the str* properties of the table
 * objects and values from the matching properties. Calculation settings are shown by looking up
 * display text with the stored codes. The volume placeholders are written out as literal tokens;
 * nothing in this method replaces them.
 */
using System;
using System.Text;
using reportsNamespace.Html;
using vCalcDataReports;
using BelsaVia;
using configNameSpace;

namespace vReportsNamespace
{
    static class pageHydraulicCalculation
    {
        internal static  string InsertHydraulicCalculation()
        {
            StringBuilder s = new StringBuilder();

            string d2 = "<dd class=\"a\">";
            string c2 = "</dd>";

            // The flags are compared with 1L, so any other value, 2 included, leaves the section
            // out.
            if (table.projectInformation.CheckedProjectInformation == 1L)
            {
                s.AppendLine("<br><dt class=\"a\">" + ZenbeRel.res.Str("Project information") + "</dt>");
                s.AppendLine(d2 + table.projectInformation.strProjectName + ": " + table.projectInformation.ProjectName + c2);
                s.AppendLine(d2 + table.projectInformation.strLocation + ": " + table.projectInformation.Location + c2);
                s.AppendLine(d2 + table.projectInformation.strDate + ": " + table.projectInformation.Date + c2);
                s.AppendLine(d2 + table.projectInformation.strDrawingNo + ": " + table.projectInformation.DrawingNo + c2);
            }
            if (table.projectInformation.CheckedDesignInformation == 1L)
            {
                s.AppendLine("<br><dt class=\"a\">" + ZenbeRel.res.Str("Design information") + "</dt>");
                // The remote area name is taken from designAreas, while the other design values
                // come from designAreasInfo.
                s.AppendLine(d2 + table.projectInformation.strRemoteAreaName + ": " + table.designAreas.Name + c2);
                s.AppendLine(d2 + table.designAreasInfo.strRemoteAreaLocation + ": " + table.designAreasInfo.RemoteAreaLocation + c2);
                s.AppendLine(d2 + table.designAreasInfo.strOccupancy + ": " + table.designAreasInfo.Occupancy + c2);
                s.AppendLine(d2 + table.designAreasInfo.strSprinklerDensity + ": " + table.designAreasInfo.SprinklerDensity.ToString() + " " + table.designAreasInfo.strSprinklerDensityUnits + c2);
                s.AppendLine(d2 + table.designAreasInfo.strArea + ": " + table.designAreasInfo.Area.ToString() + " " + table.designAreasInfo.strAreaUnits + c2);
                s.AppendLine(d2 + table.designAreasInfo.strCoverage + ": " + table.designAreasInfo.Coverage.ToString() + " " + table.designAreasInfo.strCoverageUnits + c2);
                s.AppendLine(d2 + table.designAreasInfo.strSprinklerType + ": " + table.designAreasInfo.SprinklerType + c2);
                s.AppendLine(d2 + table.designAreasInfo.strSprinklerCount + ": " + table.designAreasInfo.SprinklerCount + c2);
                s.AppendLine(d2 + table.designAreasInfo.strInRackDemand + ": " + table.designAreasInfo.InRackDemand + c2);
                // Hose streams show the hose allowance text, plus the fixed flow text when
                // fixedFlow is positive. For example, "250" and "100" become "250 @ Supply and 100
                // Fixed Flows" before translation.
                string str = table.results.strHoseAllowance;
                if (table.results.fixedFlow > 0)
                {
                    str += " " + ZenbeRel.res.Str("@ Supply and") + " " + table.results.strFixedFlow + " " + ZenbeRel.res.Str("Fixed Flows");
                }
                s.AppendLine(d2 + table.designAreasInfo.strHoseStreams + ": " + str + c2);
                s.AppendLine(d2 + table.designAreasInfo.strSystemType + ": " + table.designAreasInfo.SystemType + c2);
                // %SYSTEMVOLUME% and %DRYVOLUME% are emitted literally as tokens in the HTML.
                s.AppendLine(d2 + ZenbeRel.res.Str("Total System Volume") + ": %SYSTEMVOLUME% " + ConvertMetricImperial.strGallons + c2);
                s.AppendLine(d2 + table.designAreasInfo.strVolumeDry + ": %DRYVOLUME% " + table.designAreasInfo.strVolumeDryUnits + c2);
                // These supply, water and safety lines are used as complete text with no separate
                // label.
                s.AppendLine(d2 + table.designAreasInfo.strSupplyPsi + c2);
                s.AppendLine(d2 + table.designAreasInfo.strSupplyTotalPsi + c2);
                s.AppendLine(d2 + table.designAreasInfo.strTotalWater + c2);
                s.AppendLine(d2 + table.designAreasInfo.strSafety + "&nbsp; &nbsp; &nbsp; &nbsp; &nbsp; " + table.designAreasInfo.strSafetyHose + c2);
                // An empty dd adds a blank line between groups.
                s.AppendLine(d2 + c2);
                // The stored Demand code selects the text to translate; a code with no entry
                // throws.
                s.AppendLine(d2 + ZenbeRel.res.Str("Calculation Type: ") + 
                    ZenbeRel.res.Str(table.projectInformation.d2CalcType[table.projectInformation.Demand]) + c2);
                s.AppendLine(d2 + ZenbeRel.res.Str("Calculation Method: ") + 
                    ZenbeRel.res.Str(table.projectInformation.d2CalcMethod[table.projectInformation.CalcMethod]) + c2);
                // The viscosity and density lines appear only for the Darcy method.
                if(table.projectInformation.isDarcy) {
                s.AppendLine(d2 + "&nbsp;&nbsp;" + ZenbeRel.res.Str("Viscosity for Darcy Weisbach: ") + "&nbsp;" + 
                    table.projectInformation.Viscosity.ToString() + "&nbsp;" + ConvertMetricImperial.strViscosity + c2);
                s.AppendLine(d2 + "&nbsp;&nbsp;" + ZenbeRel.res.Str("Water Density for Darcy Weisbach: ") + "&nbsp;" + 
                    table.projectInformation.Density.ToString() + "&nbsp;" + ConvertMetricImperial.strLb3 + c2);
                }
                // The flags read in opposite ways. Fixedflows == 1 prints "No" for Exclude Fixed
                // Flow and CheckValve == 1 prints "No" for Exclude Check Valve, while Exclude_pump
                // == 1 prints "Yes".
                s.AppendLine(d2 + ZenbeRel.res.Str("Exclude Fixed Flow: ") + 
                    ZenbeRel.res.Str(table.projectInformation.Fixedflows == 1 ? "No" : "Yes") + c2);
                s.AppendLine(d2 + ZenbeRel.res.Str("Exclude Pump: ") + 
                    ZenbeRel.res.Str(table.projectInformation.Exclude_pump == 1 ? "Yes" : "No") + c2);
                s.AppendLine(d2 + ZenbeRel.res.Str("Exclude Check Valve: ") + 
                    ZenbeRel.res.Str(table.projectInformation.CheckValve == 1 ? "No" : "Yes") + c2);
                // The check valve loss method text is looked up with ActiveCheckValve, and a code
                // with no entry throws.
                s.AppendLine(d2 + ZenbeRel.res.Str("Check Valve Loss Method: ") + 
                    ZenbeRel.res.Str(table.projectInformation.d2CheckValveLossMethod[table.projectInformation.ActiveCheckValve]) + c2);
                // The iteration count is printed as stored.
                s.AppendLine(d2 + ZenbeRel.res.Str("Iterations: ") + table.projectInformation.CalculationIterations.ToString() + c2);
                s.AppendLine(d2 + c2);

            }

            // Labels for this section come from projectInformation, but values come from
            // designAreasInfo.
            if (table.projectInformation.CheckedWaterSupplyInformation == 1L)
            {
                s.AppendLine("<br><dt class=\"a\">" + ZenbeRel.res.Str("Water supply information") + "</dt>");
                s.AppendLine(d2 + table.projectInformation.strWaterDate + ": " + table.designAreasInfo.WaterDate + c2);
                s.AppendLine(d2 + table.projectInformation.strWaterLocation + ": " + table.designAreasInfo.WaterLocation + c2);
                s.AppendLine(d2 + table.projectInformation.strWaterSource + ": " + table.designAreasInfo.WaterSource + c2);
            }

            // Contact values are inserted as stored, with no HTML encoding.
            if (table.projectInformation.CheckedContactInformation == 1L)
            {
                s.AppendLine("<br><dt class=\"a\">" + ZenbeRel.res.Str("Contact information") + "</dt>");
                s.AppendLine(d2 + table.projectInformation.strContractorName + ": " + table.projectInformation.ContractorName + c2);
                s.AppendLine(d2 + table.projectInformation.strContractorAddress + ": " + table.projectInformation.ContractorAddress + c2);
                s.AppendLine(d2 + table.projectInformation.strContractorPhone + ": " + table.projectInformation.ContractorPhone + c2);
                s.AppendLine(d2 + table.projectInformation.strDesignerName + ": " + table.projectInformation.DesignerName + c2);
                s.AppendLine(d2 + table.projectInformation.strAuthority + ": " + table.projectInformation.Authority + c2);
            }

            // This holds the general project notes; chart notes are built separately by
            // InsertChartNotes.
            if (table.projectInformation.CheckedNotes == 1L)
            {
                s.AppendLine("<br><dt class=\"a\">" + ZenbeRel.res.Str("Notes") + "</dt>");
                s.AppendLine(d2 + table.projectInformation.strGeneralNotes + ": " + table.projectInformation.Notes + c2);
            }

            return s.ToString();
        }
    }
}

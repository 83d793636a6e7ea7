/*
 * Runs one end-to-end test. run starts from a fresh empty project. post copies a trace file into
 * the work folder, traces pipes from it, points the pipe and fitting mappings at fixed components,
 * and adds a design area with two sprinklers. It then writes the result tables to a JSON report.
 * ApplyComponentMappings resolves each component name to a gid once and passes it to
 * UpdatePipeMappings or UpdateFittingMappings, which reread the mappings table and rewrite the
 * matching rows. All state is shared through the vCalcData tables and the work folder chosen by
 * Tests.isTesting.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using ControlLib;
using Newtonsoft.Json;
using RevitCmdNameSpace;
using System;
using System.Collections.Generic;
using System.Data;
using Autodesk.Revit.DB.Plumbing;
using System.Data.Common;
using FenmeRia;
using ZenbeRel;
using BelsaVia;
using vCalc.Managers;
using System.IO;
using RevitCommand;
using static vCalc.tabs.frame_RoomLink;
using Domain.Services;
using Autodesk.Revit.UI.Selection;
using System.Windows.Forms;
using Autodesk.Windows;
using Autodesk.Revit.DB.Structure;
using vCalc.tabs;
using System.Windows;
using Point = System.Windows.Point;
using vCalc.Calculations;
using configNameSpace;
using vCalc.controlls;
using vCalc.helpers;
using vCalcData;
using AdWindows.ComponentInternal;
using System.Xml;
using System.Windows.Input;
using System.Windows.Controls;
using Window = System.Windows.Window;
using static BelsaVia.log;
using Application = System.Windows.Application;
using VikingUpdate;
using System.Diagnostics.Eventing.Reader;
using OxyPlot.Series;
using OxyPlot.Axes;
using static vCalc.tabs.frame_Manufacturers;
using vCalc.ProductDBx;

namespace vCalc.Testing
{
    public static class LoadTraceTest
    {
        /// <summary>
        /// Closes the current project, deletes the user component file so the new project starts
        /// without it, and opens a new project with an empty name.
        /// </summary>
        public static void run(string title)
        {

            vCalc.helpers.fileManager.close(false);
            if (File.Exists(configHA.UserComponentPath))
                File.Delete(configHA.UserComponentPath);
            vCalc.helpers.fileManager.newProject("");
        }

        public static void post(string key, bool createReports = true)
        {
            // The file that gets traced is trace.json in the work folder. The source path is
            // relative to the process's current directory, and the copy overwrites. If the source
            // is missing, an older trace.json left in the work folder is still used; if neither
            // exists, the test stops after a message.
            string traceFile = configHA.vCalcWorkFolder(Tests.isTesting) + "trace.json";
            string sourceTraceFile = ".\\vCalc\\testing\\testfiles\\trace1.json";

            if (File.Exists(sourceTraceFile))
                File.Copy(sourceTraceFile, traceFile, true);
            if (!File.Exists(traceFile))
            {
                MsgBox.Show("trace1.json file not found at: " + traceFile,
                    System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            try
            {


                // Steps run in this order: trace from trace.json, rewrite the mappings, set
                // components and create pipes, then add the design area. Any exception from them
                // is caught below and shown in a message box, so post still returns normally.
                HACommands.tracePipe(traceFile);
                ApplyComponentMappings();
                HACommands.setComponentsCreatePipe();
                CreateDesignArea();
                DalsaVia.appInfo.wizardWindow?.Close();
                DalsaVia.appInfo.wizardWindow = null;

                // The model was just changed, so the calculation state is marked out of date.
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
                if (createReports)
                {
                    // For Test03 this is <work folder>Test03.core.json, and the base name becomes
                    // <work folder>Test03.core.json.base.
                    string traceFileName = configHA.vCalcWorkFolder(Tests.isTesting) + Tests.currentTest.TestName + ".core.json";
                    string traceFileNameBase = traceFileName.Replace(".core.json", ".core.json.base");
                    // The old report is deleted because the writes below append. The file ends up
                    // holding three indented JSON documents back to back (results, pipes.dt,
                    // pipes.dtResults), not a single JSON value.
                    if (File.Exists(traceFileName))
                        File.Delete(traceFileName);
                    string resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.results, Newtonsoft.Json.Formatting.Indented);
                    File.AppendAllText(traceFileName, resultsJson);
                    resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.pipes.dt, Newtonsoft.Json.Formatting.Indented);
                    File.AppendAllText(traceFileName, resultsJson);
                    resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.pipes.dtResults, Newtonsoft.Json.Formatting.Indented);
                    File.AppendAllText(traceFileName, resultsJson);

                    //create the base file only if there is none yet
                    if (!File.Exists(traceFileNameBase))
                        File.Copy(traceFileName, traceFileNameBase);

                    
                }

                

            }
            catch (Exception ex)
            {
                MsgBox.Show("Error in Test03: " + ex.Message,
                  System.Windows.Forms.MessageBoxButtons.OK, 
                  System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
        /// <summary>
        /// A component name with no gid is logged and skipped, leaving its mapping rows unchanged.
        /// Tee and POL both resolve to part id 5 with the same component, so those rows are written
        /// twice with identical values.
        /// </summary>
        private static void ApplyComponentMappings()
        {
            // Define the component mappings to apply
            var componentMappings = new Dictionary<string, string>
            {
                { "Pipe", "Sch 40" },
                { "Elbow", "Elbow" },
                { "Tee", "Tee" },
                { "POL", "Tee" }
            };

            // Apply each component mapping
            foreach (var mapping in componentMappings)
            {
                string revitPartName = mapping.Key;
                string componentName = mapping.Value;

                // Find component GID by name
                string componentGid = vCalcData.table.components.getComponentGidFromName(componentName);
                if (string.IsNullOrEmpty(componentGid))
                {
                    log.warn(log.eApp.vCalcRevit, $"Component not found for name: {componentName}");
                    continue;
                }

                if (revitPartName == "Pipe")
                {
                    // Handle pipe mappings
                    UpdatePipeMappings(componentGid, componentName);
                }
                else
                {
                    // Handle fitting mappings (Elbow, Tee)
                    UpdateFittingMappings(revitPartName, componentGid, componentName);
                }
            }
        }

        /// <summary>
        /// Rewrites component_gid and component_name, one update call each, on every row whose
        /// family_name is exactly "Pipe". If a row's family_name is not a string or its id is not a
        /// long, the cast throws; the exception is logged as a warning and the rows after it are
        /// left unchanged.
        /// </summary>
        private static void UpdatePipeMappings(string componentGid, string componentName)
        {
            try
            {
                // Load current mappings
                vCalcData.table.mappings.read();

                // Find ALL pipe mappings and update them
                foreach (DataRow mapping in vCalcData.table.mappings.dt.Rows)
                {
                    string familyName = (string)mapping["family_name"];

                    if (familyName == "Pipe")
                    {
                        long id = (long)mapping["id"];

                        // Update the component mapping
                        vCalcData.table.mappings.update(id, "component_gid", componentGid);
                        vCalcData.table.mappings.update(id, "component_name", componentName);
                    }
                }

            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcRevit, "Error updating pipe mappings: " + ex.Message);
            }
        }

        /// <summary>
        /// Example: "Elbow" gives part id 2, so every row with part_id 2 and a family other than
        /// "Pipe" gets the Elbow component's gid and name. An unknown part name yields -1, and the
        /// method returns before reading the table.
        /// </summary>
        private static void UpdateFittingMappings(string revitPartName, string componentGid, string componentName)
        {
            try
            {
                // Map the part name to its expected ID
                int partId = GetPartIdFromName(revitPartName);
                if (partId == -1)
                {
                    return;
                }

                // Load current mappings
                vCalcData.table.mappings.read();

                // Look for ALL mapping entries that have this part ID and are not Pipe family
                foreach (DataRow mapping in vCalcData.table.mappings.dt.Rows)
                {
                    string familyName = (string)mapping["family_name"];
                    long mappingPartId = (long)mapping["part_id"];

                    // Look for non-pipe fittings with matching part ID
                    if (familyName != "Pipe" && mappingPartId == partId)
                    {
                        long id = (long)mapping["id"];

                        // Update the component mapping
                        vCalcData.table.mappings.update(id, "component_gid", componentGid);
                        vCalcData.table.mappings.update(id, "component_name", componentName);
                    }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcRevit, "Error updating fitting mappings: " + ex.Message);
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpper, so "pol" and "POL" both give 5, the same
        /// id as "TEE". Unknown names are logged and return -1, which UpdateFittingMappings treats
        /// as nothing to update.
        /// </summary>
        private static int GetPartIdFromName(string revitPartName)
        {
            switch (revitPartName.ToUpper())
            {
                case "ELBOW":
                    return 2;
                case "TEE":
                    return 5;
                case "POL":
                    return 5;
                case "CROSS":
                    return 3;
                default:
                    log.warn(log.eApp.vCalcRevit, $"Unknown part name: {revitPartName}");
                    return -1;
            }
        }



        /// <summary>
        /// Adds design area "D1", then attaches a sprinkler at each of nodes S9 and S10. When
        /// setRow finds no such node it returns false; the node is logged and skipped, so the area
        /// can end up with fewer than two sprinklers.
        /// </summary>
        private static void CreateDesignArea()
        {
            long designAreaId = vCalcData.table.designAreas.insert("D1", 0);


            // Read before the loop so that setRow searches the current node names.
            vCalcData.table.nodeNames.read();
            string[] sprinklerIds = { "S9", "S10" };
            foreach (string sprinklerId in sprinklerIds)
            {
                if (!vCalcData.table.nodeNames.setRow(sprinklerId))
                {
                    log.warn(log.eApp.vCalcRevit, $"LoadTraceTest: node not found: {sprinklerId}");
                    continue;
                }
                long nodeId = vCalcData.table.nodeNames.Node;
                vCalcData.table.sprinklers.insertBulkSprinkler(designAreaId, nodeId, 5.6, 0, 0, ConvertMetricImperial.psiToBar(7));
            }
            // Filters on the new area's id, so only the sprinklers just inserted get min_pressure
            // 7. sprinklers is reread afterward so its in-memory table matches the database.
            vCalcData.SqlUtils.executeNonQuery("UPDATE sprinklers SET min_pressure = 7 WHERE design_area_id = " + designAreaId.ToString());
            vCalcData.table.sprinklers.read();

        }
        /// <summary>
        /// Empty; registered as Test03's pre action in Tests.
        /// </summary>
        public static void pre(string key)
        {
        }
    }
}

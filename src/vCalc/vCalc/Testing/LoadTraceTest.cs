using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;

using Newtonsoft.Json;

using BelsaVia;

using RevitCmdNameSpace;

using vCalcData;


using configNameSpace;
using BelsaVia;
using FenmeRia;
using vCalc.helpers;
using vCalc.Calculations;

namespace vCalc.Testing {
    /// <summary>
    /// Load the trace file test, loads trace file, runs the pipe generator, and saves the results
    /// </summary>
    public static class LoadTraceTest {
        /// <summary>
        /// Starts a fresh project for the trace test. Any user component file is deleted first, so
        /// the test does not pick up components from an earlier run.
        /// </summary>
        public static void run(string title) {
            fileManager.close(false);
            if (File.Exists(configHA.UserComponentPath)) {
                File.Delete(configHA.UserComponentPath);
            }

            fileManager.newProject(""); // create a new project
        }

        public static void post(string key, bool createReports = true) {
            // The trace fixture is copied over the work folder's trace.json each run, so the test
            // always traces the same input.
            string traceFilePath = configHA.vCalcWorkFolder(Tests.isTesting) + "trace.json";
            string traceSourcePath = @".\vCalc\testing\testfiles\trace1.json";
            // check if its exists
            if (!File.Exists(traceSourcePath)) {
                MsgBox.Show("trace1.json file not found at: " + traceSourcePath);
                return;
            }
            File.Copy(traceSourcePath, traceFilePath, true);
            try {
                // The order matters. The pipe is traced, then components are mapped, then pipes
                // are created from those mappings, and the design area goes in last, once the
                // traced nodes exist.
                HACommands.tracePipe(traceFilePath);
                ApplyComponentMappings();

                HACommands.setComponentsCreatePipe();

                // create a design area
                CreateDesignArea();
                // close the wizard window
                DalsaVia.appInfo.wizardWindow?.Close();
                DalsaVia.appInfo.wizardWindow = null;
                // The calculation is marked out of date so that results from before the new piping
                // are not treated as current.
                vCalc.Calculations.hydraulicCalculation.calcState = eCalcStatus.outofDate;

                if (createReports) {
                    string reportPath = configHA.vCalcWorkFolder(Tests.isTesting) + Tests.currentTest.TestName + ".json";
                    // The first report written becomes the baseline. It is never overwritten here,
                    // so a later run can be compared against it.
                    string reportPathBase = reportPath.Replace(".json", ".json.base");

                    // Each section is added with AppendAllText, so any old report must be removed
                    // first or the new one would be appended to it.
                    if (File.Exists(reportPath)) {
                        File.Delete(reportPath);
                    }
                    // The report is three indented JSON documents placed one after another:
                    // results, then pipes.dt, then pipes.dtResults. Taken as a whole it is not one
                    // valid JSON value.
                    string json = JsonConvert.SerializeObject(table.results, Formatting.Indented);
                    File.AppendAllText(reportPath, json);
                    json = JsonConvert.SerializeObject(table.pipes.dt, Formatting.Indented);
                    File.AppendAllText(reportPath, json);
                    json = JsonConvert.SerializeObject(table.pipes.dtResults, Formatting.Indented);
                    File.AppendAllText(reportPath, json);

                    if (!File.Exists(reportPathBase)) {
                        File.Copy(reportPath, reportPathBase);
                    }
                }
            }
            catch (Exception ex) {
                MsgBox.Show("Error in Test03: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates design area "D1" and puts sprinklers S9 and S10 in it. A node name that is not
        /// found is logged and skipped, so the area can end up with fewer sprinklers.
        /// </summary>
        private static void CreateDesignArea() {
            long id = table.designAreas.insert("D1", 0);
            table.nodeNames.read();

            // define Sprinklers
            string[] sprinklers = ["S9", "S10"];

            foreach (string item in sprinklers) {
                if (!table.nodeNames.setRow(item)) {
                    BelsaVia.log.warn(BelsaVia.log.eApp.vCalc, "LoadTraceTest: node not found: " + item);
                    continue;
                }
                // setRow above positions nodeNames on the matched row, and Node reads the id from
                // that row.
                long nodeId = table.nodeNames.Node;

                table.sprinklers.insertBulkSprinkler(id, nodeId, 5.6, 
                    0.0, 
                    0.0, 
                    ConvertMetricImperial.psiToBar(7.0)
                );
            }

            // After the bulk insert, min_pressure is set to 7 for every sprinkler in the new area.
            SqlUtils.executeNonQuery("UPDATE sprinklers SET min_pressure = 7 WHERE design_area_id = " + id.ToString());
            table.sprinklers.read();
        }


        /// <summary>
        /// Maps each part to a component by name. A component name that cannot be found is logged
        /// and that part is skipped. "Pipe" goes to the pipe mappings, and every other key goes to
        /// fitting mappings by part id.
        /// </summary>
        private static void ApplyComponentMappings() {
            Dictionary<string, string> compMaps = new Dictionary<string, string>() {
                { "Pipe", "Sch 40" },
                { "Elbow", "Elbow" },
                { "Tee", "Tee" },
                { "POL", "Tee" },
            };

            foreach (KeyValuePair<string, string> pair in compMaps) {
                string part = pair.Key;
                string name = pair.Value;

                string componentGid = table.components.getComponentGidFromName(name);
                if (string.IsNullOrEmpty(componentGid)) {
                    log.warn(log.eApp.vCalc, "Component not found for name: " + name);
                    continue;
                }

                if (part == "Pipe") {
                    UpdatePipeMappings(componentGid, name);
                }
                else {
                    UpdateFittingMappings(part, componentGid, name);
                }
            }
        }

        /// <summary>
        /// Updates pipe mappings with a component GID and name
        /// </summary>
        /// <param name="componentGid">The LinkGid of the component to map to</param>
        /// <param name="componentName">The name of the component for display</param>
        private static void UpdatePipeMappings(string componentGid, string componentName) {
            try {
                // Find the Pipe mapping and update it
                table.mappings.read();
                // Every mapping row whose family_name is "Pipe" gets the same component.
                foreach (DataRow row in table.mappings.dt.Rows) {
                    string familyName = ((string)row["family_name"]);
                    if (familyName == "Pipe") {
                        long mappingId = (long)row["id"];
                        table.mappings.update(mappingId, "component_gid", componentGid);
                        table.mappings.update(mappingId, "component_name", componentName);
                    }
                }
            }
            catch (Exception ex) {
                log.warn(log.eApp.vCalc, "Error updating pipe mappings: " + ex.Message);
            }
        }

        /// <summary>
        /// Updates fitting mappings with a component GID and name
        /// </summary>
        /// <param name="revitPartName">The Revit part name (Elbow, Tee, Cross, etc.)</param>
        /// <param name="componentGid">The LinkGid of the component to map to</param>
        /// <param name="componentName">The name of the component for display</param>
        private static void UpdateFittingMappings(string revitPartName, string componentGid, string componentName) {
            try {
                int vikingPartId = GetPartIdFromName(revitPartName);
                // An unknown part name returns -1, and the method then leaves without changing
                // anything.
                if (vikingPartId == -1) return;

                // Find the fitting mappings for this part type and update them
                table.mappings.read();
                foreach (DataRow row in table.mappings.dt.Rows) {
                    string familyName = (string)row["family_name"];
                    long partId = ((long)row["part_id"]);

                    // Check if this is a fitting (not Pipe) and matches our part ID
                    if (familyName != "Pipe" && partId == vikingPartId) {
                        long mappingId = ((long)row["id"]);
                        table.mappings.update(mappingId, "component_gid", componentGid);
                        table.mappings.update(mappingId, "component_name", componentName);
                    }
                }
            }
            catch (Exception ex) {
                log.warn(log.eApp.vCalc, "Error updating fitting mappings: " + ex.Message);
            }
        }


        /// <summary>
        /// Gets the Viking part ID from a Revit part name
        /// </summary>
        /// <param name="revitPartName">The Revit part name</param>
        /// <returns>The Viking part ID, or -1 if not found</returns>
        private static int GetPartIdFromName(string revitPartName) {
            // The match ignores case because the name is upper-cased first.
            switch (revitPartName.ToUpper()) {
                case "ELBOW":
                    return 2;
                case "TEE":
                    return 5;
                case "POL":
                    return 5;
                case "CROSS":
                    return 3;
                default:
                    log.warn(log.eApp.vCalc, "Unknown part name: " + revitPartName);
                    return -1;
            }
        }

        public static void pre(string key) {

        }
    }
}

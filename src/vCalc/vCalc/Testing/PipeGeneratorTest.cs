/*
 * Runs a test that builds pipes with the pipe generator window in a new project and saves a
 * report. run closes the current project, deletes the user component file if it exists and starts
 * a new project. post opens the window, presses its create button in code and writes the report.
 */
using System;
using System.IO;
using System.Windows;

using Newtonsoft.Json;

using RevitCmdNameSpace;

using vCalc.Managers;
using vCalc.helpers;

using vCalcData;

using configNameSpace;
using BelsaVia;

namespace vCalc.Testing {
    /// <summary>
    /// PipeGeneratorTest runs the pipe generator window
    /// </summary>
    public static class PipeGeneratorTest {
        public static void run(string title) {
            fileManager.close(false);
            if (File.Exists(configHA.UserComponentPath)) {
                File.Delete(configHA.UserComponentPath);
            }
            fileManager.newProject(""); // create a new project
        }

        public static void post(string key, bool createReports = true) {
            PipeGenerator3D pg3d = new PipeGenerator().pg3d;
            pg3d.Show();

            // The click handler is called directly with a null sender and null arguments, acting
            // as a user pressing Create.
            pg3d.BtnCreate_Click(null, null); // create the pipes

            // The test table calls post with only the key, so createReports is true there. The
            // report is built as in the other tests: the old .json is deleted and .json.base is
            // created only once.
            if (createReports) {
                string reportPath = configHA.vCalcWorkFolder(Tests.isTesting) + Tests.currentTest.TestName + ".json";
                string reportPathBase = reportPath.Replace(".json", ".json.base");

                if (File.Exists(reportPath)) {
                    File.Delete(reportPath);
                }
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

        public static void pre(string key) {

        }
    }
}

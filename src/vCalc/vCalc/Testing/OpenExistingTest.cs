/*
 * Runs a test that opens a stored project and writes a report from it. run resets the application
 * state and opens a fresh copy of t1.vdb from the testfiles folder. post then serialises results,
 * pipes.dt and pipes.dtResults into a JSON report and keeps a reference copy beside it.
 */
using System.IO;

using Newtonsoft.Json;

using RevitCmdNameSpace;

using vCalc.helpers;

using vCalcData;

using configNameSpace;

namespace vCalc.Testing {
    /// <summary>
    /// Opens an existing project and creates reports
    /// </summary>
    public static class OpenExistingTest {
        public static void run(string title) {
            Tests.bClose = true; // close the project after the test
            fileManager.close(false);

            if (File.Exists(configHA.UserComponentPath)) {
                File.Delete(configHA.UserComponentPath);
            }

            // CreateDirectory does nothing when the folder already exists. The copy overwrites any
            // earlier t1.vdb, so each run begins from the file in testfiles rather than one
            // changed by an earlier run.
            Directory.CreateDirectory(configHA.vCalcWorkFolder(Tests.isTesting) + "tests\\");
            DalsaVia.appInfo.prjOpenFileName = configHA.vCalcWorkFolder(Tests.isTesting) + "tests\\t1.vdb";
            File.Copy(@".\vCalc\testing\testfiles\t1.vdb", DalsaVia.appInfo.prjOpenFileName, true);
            fileManager.openProject(true);
        }

        public static void post(string key) {
            // Generate reports
            string reportPath = configHA.vCalcWorkFolder(Tests.isTesting) + Tests.currentTest.TestName + ".json";
            string reportPathBase = reportPath.Replace(".json", ".json.base");

            // AppendAllText would add to the previous run's report, so that report is removed
            // first. The result is three indented JSON documents written back to back, not one
            // JSON value.
            if (File.Exists(reportPath)) {
                File.Delete(reportPath);
            }
            string json = JsonConvert.SerializeObject(table.results, Formatting.Indented);
            File.AppendAllText(reportPath, json);
            json = JsonConvert.SerializeObject(table.pipes.dt, Formatting.Indented);
            File.AppendAllText(reportPath, json);
            json = JsonConvert.SerializeObject(table.pipes.dtResults, Formatting.Indented);
            File.AppendAllText(reportPath, json);

            // The .json.base file is written only when it is missing, so it keeps the first run's
            // report; for example, Test02.json gets Test02.json.base.
            if (!File.Exists(reportPathBase)) {
                File.Copy(reportPath, reportPathBase);
            }

        }
        public static void pre(string key) { }
    }
}

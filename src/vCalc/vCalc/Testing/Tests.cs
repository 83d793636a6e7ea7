/*
 * Selects and starts an automated test from the command line and holds the state the tests share.
 * run reads the first argument after the program path. It shows help for "?", or looks the key up
 * in testsAction and calls that entry's runAction; the pre and post hooks are only stored on the
 * entry. isTesting and bClose decide whether Close shuts the main window.
 */
using System.Collections.Generic;
using System.Windows;

using RevitCmdNameSpace;

using BelsaVia;

using vCalc.helpers;
using vCalc.Managers;

namespace vCalc.Testing {
    public static class Tests {
        /// <summary>
        /// False when currentTest is null or its id is NoTest, which is the case for the startup
        /// value Test00.
        /// </summary>
        public static bool isTesting => (currentTest != null && currentTest.TestId != eTestId.NoTest);

        /// <summary>
        /// Run the tests, called from the main program
        /// </summary>
        /// <returns>
        /// 0 - success, 
        /// 1 - no test selected</returns>
        public static int run() {
            // Index 1 is the first argument after the program path. Keys are matched
            // case-sensitively, so "test01" is not found and run returns 1.
            TestName = System.Environment.GetCommandLineArgs()[1];
            if (TestName == "?") {
                showHelp();
                return 0;
            }
            if (!testsAction.ContainsKey(TestName)) {
                return 1;
            }
            // currentTest is set before runAction so that isTesting is already true while a real
            // test's run code executes.
            currentTest = testsAction[TestName];
            currentTest.runAction.Invoke(TestName);
            return 0;
        }

        private static void showHelp() {
            MsgBox.Show("Valid tests are:" + System.Environment.NewLine + 
                "Test01 - runs the pipe generator and creates a json with results,pipes.dt,pipes.dtResults\n" +
                "Test02 - opens an existing project and creates a json with results,pipes.dt,pipes.dtResults"
            );
        }

        public static bool bClose { get; internal set; } = true;

        /// <summary>
        /// Close the project if the test is running and its in bClose mode
        /// </summary>
        internal static void Close() {
            // Shuts the main window only when a real test is running and bClose is true. bClose
            // starts true, and OpenExistingTest sets it true again.
            if (isTesting & bClose) {
                DalsaVia.appInfo.mainWindow.Close();
            }
        }

        /// <summary>
        /// Maps the command-line key to its test. Test03 has the same PipeGenerator id as Test01,
        /// so TestId alone does not tell them apart.
        /// </summary>
        public static Dictionary<string, TestsAction> testsAction = new Dictionary<string, TestsAction> {
            { "Test00", new TestsAction(eTestId.NoTest,
                "no test", 
                key => NoTest.run(key), 
                key=>NoTest.pre(key), 
                key=> NoTest.post(key)
            )},
            { "Test01", new TestsAction(eTestId.PipeGenerator,
                "Test01", 
                key => PipeGeneratorTest.run(key), 
                key=>PipeGeneratorTest.pre(key), 
                key=> PipeGeneratorTest.post(key)
            )},
            { "Test02", new TestsAction(eTestId.JustOpenT1,
                "Test02", 
                key => OpenExistingTest.run(key), 
                key=>OpenExistingTest.pre(key), 
                key=> OpenExistingTest.post(key)
            )},
            { "Test03", new TestsAction(eTestId.PipeGenerator,
                "Test03", 
                key => LoadTraceTest.run(key), 
                key=>LoadTraceTest.pre(key), 
                key=> LoadTraceTest.post(key)
            )},

        };

        public class TestsAction {
            public string TestName { get; set; } = "";
            public string TestFilePath { get; set; } = "";
            public eTestId TestId { get; set; }
            public System.Action<string> runAction { get; set; }
            public System.Action<string> preAction { get; set; }
            public System.Action<string> postAction { get; set; }

            public TestsAction (eTestId testId, string testName, System.Action<string> runAction, System.Action<string> preAction, System.Action<string> postAction) {
                this.TestId = testId;
                this.TestName = testName;
                this.preAction = preAction;
                this.postAction = postAction;
                this.runAction = runAction;
            }
        }

        public enum eTestId {
            NoTest=-1,
            MergeAllNewProject = 1, // Merge all new project
            MergeNewProject = 2,    // Just new project and merge
            PipeGenerator = 3,      // Just pipe generator
            JustOpenT1 = 4          // Just open T1
        }

        /// <summary>
        /// This field must stay below testsAction. Static fields initialise in text order, so the
        /// lookup of Test00 needs the dictionary to be built first.
        /// </summary>
        public static TestsAction currentTest = testsAction["Test00"];
        private static string TestName = "";
    }
}

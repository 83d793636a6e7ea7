/*
 * Maps test keys to sets of actions and runs one by key, keeping it in currentTest so other code
 * can check isTesting. The key comes from run's argument or, when that is empty, the first
 * command-line argument. Close shuts the main window only during an active test with bClose set,
 * and stopTesting clears currentTest.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JALTATOR.Testing
{
    public static class Tests
    {
        public static bool bClose { get; internal set; } = true;

  

        public enum eTestId { NoTest = -1, ShowNextLine = 1, Wizard1230Calc, rbArgonPR, MergeAllNewProject };
        public delegate void wizardShownEventDelegate(object wizardPage, string msg);

        public class TestsAction
        {
            public eTestId TestId { get; set; }
            public string TestName { get; set; } = "";
            public string TestFilePath { get; set; } = "";
            public Action<string> runAction { get; set; }
            public Action<string> preAction { get; set; }
            public Action<string> postAction { get; set; }

            public TestsAction(eTestId testId, string testName, Action<string> runAction, Action<string> preAction = null, Action<string> postAction = null)
            {
                TestId = testId;
                TestName = testName;
                this.preAction = preAction;
                this.postAction = postAction;
                this.runAction = runAction;
            }
        }

        /// <summary>
        /// Keys are matched exactly by run; each entry's pre and post actions are stored, but run
        /// invokes only runAction.
        /// </summary>
        public static Dictionary<string, TestsAction> testsAction = new Dictionary<string, TestsAction>()
        {
            ["Test00"] = new TestsAction(eTestId.NoTest, "no test", key => NoTest.run(key), key => NoTest.pre(key), key => NoTest.post(key)),
            ["Test01"] = new TestsAction(eTestId.ShowNextLine, "Show Next Lines", key => ShowNextLine.run(key), key => NoTest.pre(key), key => NoTest.post(key)),
        };

        /// <summary>
        /// Starts on the NoTest entry, so isTesting is false until run selects another test.
        /// </summary>
        public static TestsAction currentTest = testsAction[key: "Test00"];
        public static bool isTesting { get { return currentTest != null && currentTest.TestId != eTestId.NoTest; } }

        static string TestName = "";

        public static int run(string testKey = "")
        {
            if (testKey == "")
            {
                // Index 1 is the first argument after the program path; with no arguments this
                // throws IndexOutOfRangeException.
                TestName = Environment.GetCommandLineArgs()[1];
            }
            else
            {
                TestName = testKey;
            }

            // A question mark shows the help box and returns 0, the same code as a successful run.
            if (TestName == "?")
            {
                showHelp();
                return 0;
            }

            // An unknown key returns 1 and leaves currentTest unchanged; for example,
            // run("Test99") gives 1.
            if (!testsAction.ContainsKey(TestName))
            {
                return 1;
            }

            BelsaVia.log.info(BelsaVia.log.eApp.vList, "Test name=" + TestName);

            // Set before the run action, so code reached from it already sees isTesting true
            // (false for Test00).
            currentTest = testsAction[TestName];

            currentTest.runAction(TestName);

            return 0;
        }

        static void showHelp()
        {
            BelsaVia.MsgBox.Show("Valid tests are:" + Environment.NewLine +
                "TestAll - runs all tests" + Environment.NewLine +
                Environment.NewLine +
                "Test93 - Argon CF through calc" + Environment.NewLine +
                "Test94 - Nitrogen CF through calc" + Environment.NewLine
                , MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                
        }

        internal static void Close()
        {
            // The non-short-circuit & reads bClose even when isTesting is false; the result is the
            // same as with &&.
            if (isTesting & bClose)
            {
                DalsaVia.appInfo.CAAMainWindow.Close();
            }
        }

        public static void stopTesting()
        {
            currentTest = null;
        }
    }
}

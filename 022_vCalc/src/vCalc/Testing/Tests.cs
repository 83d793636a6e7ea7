/*
 * Picks one automated test by name from the command line and runs it. testsAction maps each key to
 * a TestsAction holding its id, name and run, pre and post delegates. run stores the chosen entry
 * in currentTest, which isTesting, Close and the test classes read as shared static state. Until
 * run picks an entry, currentTest is Test00, so isTesting is false.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ControlLib;
using RevitCommand;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using BelsaVia;

namespace vCalc.Testing
{
    public static class Tests
    {
        /// <summary>
        /// True only when the chosen test is not NoTest. Test01 and Test03 share the PipeGenerator
        /// id, so both count as testing.
        /// </summary>
        public static bool isTesting => currentTest != null && currentTest.TestId != eTestId.NoTest;
        public static bool bClose { get; internal set; } = true;

        public static Dictionary<string, TestsAction> testsAction = new Dictionary<string, TestsAction>()
        {
            { "Test00", new TestsAction(eTestId.NoTest,"no test", key => NoTest.run(key), key => NoTest.pre(key), key =>NoTest.post(key)) },
            { "Test01", new TestsAction(eTestId.PipeGenerator,"Test01", key => PipeGeneratorTest.run(key), key => PipeGeneratorTest.pre(key), key =>PipeGeneratorTest.post(key)) },

            { "Test02", new TestsAction(eTestId.JustOpenT1,"Test02", key => OpenExistingTest.run(key), key => OpenExistingTest.pre(key), key =>OpenExistingTest.post(key)) },
            { "Test03", new TestsAction(eTestId.PipeGenerator,"Test03", key => LoadTraceTest.run(key), key => LoadTraceTest.pre(key), key =>LoadTraceTest.post(key)) },
        };
        static public TestsAction currentTest = testsAction["Test00"];
        static string TestName = "";

        /// <summary>
        /// Reads the test key from the first argument after the executable path. "?" shows help and
        /// returns 0, and an unknown key returns 1 without changing currentTest. A known key
        /// becomes currentTest and returns 0; only its runAction is invoked here, with the key as
        /// argument.
        /// </summary>
        static public int run()
        {
            TestName = Environment.GetCommandLineArgs()[1];
            if (TestName == "?")
            {
                showHelp();
                return 0;
            }
            if (!testsAction.ContainsKey(TestName))
                return 1;
            currentTest = testsAction[TestName];
            currentTest.runAction(TestName);
            return 0;
        }

        static void showHelp()
        {
            MsgBox.Show(
                "Valid tests are:" + Environment.NewLine +
                "Test01 - runs the pipe generator and creates a json with results,pipes.dt,pipes.dtResults\n" +
                "Test02 - opens an existing project and creates a json with results,pipes.dt,pipes.dtResults"
                , System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        }

        internal static void Close()
        {
            // Closes the main window only when isTesting is true and bClose is set.
            if (isTesting && bClose)
            {
                DalsaVia.appInfo.mainWindow.Close();
            }
        }
        public class TestsAction
        {
            public eTestId TestId { get; set; }
            public string TestName { get; set; } = "";
            public string TestFilePath { get; set; } = "";
            public Action<string> runAction { get; set; }
            public Action<string> preAction { get; set; }
            public Action<string> postAction { get; set; }

            public TestsAction(eTestId testId, string testName,
                Action<string> runAction , Action<string> preAction , Action<string> postAction)
            {
                this.TestId = testId;
                this.TestName = testName;
                this.preAction = preAction;
                this.postAction = postAction;
                this.runAction = runAction;
            }
        }
        public enum eTestId
        {
            NoTest = -1,
            MergeAllNewProject = 1,
            MergeNewProject = 2,
            PipeGenerator = 3,
            JustOpenT1 = 4
        }
    }
}

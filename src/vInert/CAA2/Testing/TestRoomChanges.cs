/*
 * Runs a scripted room-editing test against a fresh project and records the outcome. run closes
 * the current project, subscribes the two handlers and starts a new project. When the
 * project-changed handler is raised with any action other than "close", it applies a fixed
 * sequence of room operations and runs the integrity check after each one. It records each step's
 * name and status as indented JSON, appends the final room table, and writes everything to a file
 * named after the current test id. The wizard-shown handler removes both subscriptions and closes
 * the tests, so either handler can end the listening.
 */
using System.IO;
using BelsaVia;
using CleanAgentAssistant.helpers;
using configNameSpace;
using static CAA2.Testing.TestRoomChanges;
using xWizard;
using Autodesk.Revit.DB.Mechanical;
using static CAA2.Testing.Tests;

namespace CAA2.Testing
{
    public static class TestRoomChanges
    {
        /// <summary>
        /// The close happens before eventsOn, so a change notification raised synchronously by the
        /// close itself never reaches the handler; only notifications from newProject and later
        /// calls can trigger the test body.
        /// </summary>
        public static void run(string title)
        {
            CleanAgentAssistant.helpers.fileManager.close(false);

            eventsOn();
            CleanAgentAssistant.helpers.fileManager.newProject(false);
        }

        public static void eventsOff()
        {
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent -= new CleanAgentAssistant.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            Tests.wizardShownEvent -= new Tests.wizardShownEventDelegate(XWizardFrame_wizardShownEvent);
        }
        private static void eventsOn()
        {
            // Unsubscribing first keeps repeated calls from attaching a second copy of each
            // handler. Removing a delegate that is not attached is a no-op in C#, so this is
            // harmless on the first call.
            eventsOff();
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += new CleanAgentAssistant.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            Tests.wizardShownEvent += new Tests.wizardShownEventDelegate(XWizardFrame_wizardShownEvent);
        }

        /// <summary>
        /// Ends the test session: detaches both handlers, including the project-changed one if it
        /// has not yet fired, then closes the tests.
        /// </summary>
        private static void XWizardFrame_wizardShownEvent(object p, string msg, xWizardFrame.eWizardPage pg)
        {
            eventsOff();

            Tests.Close();

        }

        private static void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // The handler detaches itself on its first call, before the action check. A "close"
            // notification therefore also consumes the subscription, and the steps below run at
            // most once per eventsOn.
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);

            if (action == ("close"))
            {
                return;
            }

            // status keeps only the most recent check result, while s accumulates one serialized
            // object per step. The objects are concatenated with no separators, so the file holds
            // a sequence of JSON texts rather than a single JSON array.
            string status = "";
            string s = "";

            xDesignManagerData.table.room.createFirstRoom();
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("createFirstRoom", status), Newtonsoft.Json.Formatting.Indented);

            xDesignManagerData.table.room.duplicateCurrentRoom();
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("duplicateCurrentRoom", status), Newtonsoft.Json.Formatting.Indented);

            xDesignManagerData.table.room.duplicateCurrentRoom();
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("duplicateCurrentRoom", status), Newtonsoft.Json.Formatting.Indented);

            xDesignManagerData.table.room.duplicateCurrentRoom();
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("duplicateCurrentRoom", status), Newtonsoft.Json.Formatting.Indented);


            // These rename and delete calls name rooms and spaces literally ("Room 1", "Main",
            // "Room Two", "Room 2"). They depend on the names that exist after the preceding
            // create and duplicate steps, so reordering or removing a step changes what they act
            // on.
            xDesignManagerData.table.room.renameRoom("Room 1", "Main", "Room Two");
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("renameRoom", status), Newtonsoft.Json.Formatting.Indented);

            xDesignManagerData.table.room.renameRoomSpace("Room Two", "Main", "MainTwo");
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("renameRoomSpace", status), Newtonsoft.Json.Formatting.Indented);

            xDesignManagerData.table.room.duplicateCurrentRoom();
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("duplicateCurrentRoom", status), Newtonsoft.Json.Formatting.Indented);

            xDesignManagerData.table.room.deleteRoom("Room 2", "Main");
            status = xDesignManagerData.IntegrityCheck.check();
            s += Newtonsoft.Json.JsonConvert.SerializeObject(new setupJson("deleteRoomSpace", status), Newtonsoft.Json.Formatting.Indented);


            // Serializes the whole room DataTable after all edits, so the file ends with the
            // resulting rows for inspection.
            s += Newtonsoft.Json.JsonConvert.SerializeObject(xDesignManagerData.table.room.dt, Newtonsoft.Json.Formatting.Indented);

            // The path is the work folder plus the current test id; deleting any existing file
            // before AppendAllText means the file contains only this run's output.
            string fPath = configCAA.vikingDesignManagerWork() + "\\" + Tests.currentTest.TestId.ToString() + ".json";
            if (File.Exists(fPath))
            {
                File.Delete(fPath);
            }
            File.AppendAllText(fPath, s);
            // The message reflects only the final integrity check after the delete step. Failures
            // from earlier steps appear in the JSON file but not in this dialog.
            if (status == "")
            {
                MessageEvent.Send(ZenbeRel.res.Str("No errors !"), MessageEvent.eAlertType.TaskDialog);
            }
            else
            {
                MessageEvent.Send(status, MessageEvent.eAlertType.TaskDialog);
            }
        }
        /// <summary>
        /// Per-step record that Newtonsoft serializes as an object with testName and result
        /// properties.
        /// </summary>
        public class setupJson
        {
            public setupJson(string testName, string result)
            {
                this.result = result;
                this.testName = testName;
            }
            public string testName { get; set; }
            public string result { get; set; }
        }
    }
}

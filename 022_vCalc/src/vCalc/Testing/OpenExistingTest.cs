/*
 * Opens a copy of a stored project and writes its result tables to JSON. run closes any open
 * project and removes the user component file. It then copies t1.vdb from the test files into a
 * tests subfolder of the work folder and opens that copy. post writes results, pipes.dt and
 * pipes.dtResults into <TestName>.core.json and creates a .core.json.base copy the first time.
 * Both methods read Tests.isTesting and Tests.currentTest.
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
    public static class OpenExistingTest
    {
        public static void run(string title)
        {
            // With this set, Tests.Close closes the main window while this test is current.
            Tests.bClose = true;
            vCalc.helpers.fileManager.close(false);
            if (File.Exists(configHA.UserComponentPath))
                File.Delete(configHA.UserComponentPath);
            // CreateDirectory does nothing when the folder already exists, and File.Copy
            // overwrites, so repeated runs reuse the same path. openProject is called only after
            // prjOpenFileName names the copy, so the source t1.vdb is never the file opened.
            Directory.CreateDirectory(configHA.vCalcWorkFolder(Tests.isTesting)+ "tests\\");
            DalsaVia.appInfo.prjOpenFileName = configHA.vCalcWorkFolder(Tests.isTesting) + "tests\\t1.vdb";
            File.Copy(".\\vCalc\\testing\\testfiles\\t1.vdb", DalsaVia.appInfo.prjOpenFileName, true);
            vCalc.helpers.fileManager.openProject(true);

        }

        public static void post(string key)
        {
            string traceFileName = configHA.vCalcWorkFolder(Tests.isTesting) + Tests.currentTest.TestName + ".core.json";
            string traceFileNameBase = traceFileName.Replace(".core.json", ".core.json.base");
            // Deleted first because the three appends below would otherwise add to an earlier
            // run's output. The base file is copied only when none exists, so it keeps the first
            // run's output.
            if (File.Exists(traceFileName))
                File.Delete(traceFileName);
            string resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.results, Newtonsoft.Json.Formatting.Indented);
            File.AppendAllText(traceFileName,  resultsJson);
            resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.pipes.dt, Newtonsoft.Json.Formatting.Indented);
            File.AppendAllText(traceFileName, resultsJson);
            resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.pipes.dtResults, Newtonsoft.Json.Formatting.Indented);
            File.AppendAllText(traceFileName, resultsJson);
            //create the base file only if there is none yet
            if (!File.Exists(traceFileNameBase))
                File.Copy(traceFileName, traceFileNameBase);

        }
        public static void pre(string key)
        {
        }
    }
}

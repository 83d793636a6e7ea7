/*
 * Builds a pipe network with the pipe generator in a fresh project and records the result tables.
 * run resets to a new, empty project without the user component file. post shows the 3D generator
 * window and calls its Create handler directly, then writes the report. The report is three
 * indented JSON documents appended to <TestName>.core.json, plus a .core.json.base copy made only
 * once.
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
    public static class PipeGeneratorTest
    {
        public static void run(string title)
        {
            vCalc.helpers.fileManager.close(false);
            if (File.Exists(configHA.UserComponentPath))
                File.Delete(configHA.UserComponentPath);
            vCalc.helpers.fileManager.newProject("");
        }

        public static void post(string key, bool createReports = true)
        {
            // The 3D generator is reached through a new PipeGenerator's pg3d. It is shown first,
            // then BtnCreate_Click is called with null sender and arguments, as if the Create
            // button were pressed.
            PipeGenerator3D pg = (new PipeGenerator()).pg3d;
            pg.Show();
            pg.BtnCreate_Click(null, null);
            // Tests registers post as key => post(key), so from there createReports keeps its
            // default of true.
            if (createReports)
            {
                string traceFileName = configHA.vCalcWorkFolder(Tests.isTesting) + Tests.currentTest.TestName + ".core.json";
                string traceFileNameBase = traceFileName.Replace(".core.json", ".core.json.base");
                // The existing report is removed first because the writes below append.
                if (File.Exists(traceFileName))
                    File.Delete(traceFileName);
                string resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.results, Newtonsoft.Json.Formatting.Indented);
                File.AppendAllText(traceFileName, resultsJson);
                resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.pipes.dt, Newtonsoft.Json.Formatting.Indented);
                File.AppendAllText(traceFileName, resultsJson);
                resultsJson = Newtonsoft.Json.JsonConvert.SerializeObject(vCalcData.table.pipes.dtResults, Newtonsoft.Json.Formatting.Indented);
                File.AppendAllText(traceFileName, resultsJson);
                if (!File.Exists(traceFileNameBase))
                    File.Copy(traceFileName, traceFileNameBase);
            }

        }
        public static void pre(string key)
        {
        }
    }
}

/*
 * Runs the external hydraulic calculation on a copy of the zone file in a background worker, then
 * loads the results back. run prepares the file, sets the state to running and closes the tables
 * before starting the worker. The worker copies the file, starts the program and polls it once a
 * second until it exits, times out or is cancelled, reporting made-up progress as it goes. The
 * completion handler copies the result back, reopens the tables, applies post-calculation fixes
 * and turns the error list into the final calcState. The static fields process,
 * bCalculationTimedOut and calculationType are shared between these steps.
 */
namespace Calculations
{
    using CleanAgentAssistant;
    using CleanAgentAssistant.helpers;
    using ConvertMetricImperialCAA;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using System.Windows.Forms;
    using BelsaVia;
    using BelsaVia.Network;
    using ZaldeTia.Network;
    using ZenbeRel;
    using configNameSpace;
    using xDesignManagerData;
    using DesignManagerData;

    internal static class designManager
    {
        /// <summary>
        /// Checked by the worker loop about once a second. Nothing in this class clears it, and the
        /// completion handler maps it to outofDate.
        /// </summary>
        public static bool CancelCalculation
        { get; set; } = false;
        /// <summary>
        /// Steps reach subscribers as 0–98 while running, 98 on completion and -1 when the run
        /// ends, whether it succeeded or failed.
        /// </summary>
        public delegate void calculationProgressDelegate(int step);

        public static event calculationProgressDelegate calculationProgressEvent;

        private static string calculationType = "";
        private static string calculationName = "";
        private static Process process = null;
        private static bool bCalculationTimedOut = false;
        private static BackgroundWorker worker;

        /// <summary>
        /// The state is stored in the velriRix table, so it is saved and loaded with the project
        /// data.
        /// </summary>
        private static eCalcStatus calcStateValue
        {
            get
            {
                return table.velriRix.CalculationState;
            }
            set
            {
                table.velriRix.CalculationState=value;
            }
        }

        /// <summary>
        /// Setting the value it already holds does nothing.
        /// </summary>
        public static eCalcStatus calcState
        {
            get
            {
                return calcStateValue;
            }
            set
            {
                if (calcStateValue==value)
                    return;
                calcStateValue=value;
            }
        }

        /// <summary>
        /// States not tested here fall through to the success text.
        /// </summary>
        public static String getCalcStateText
        {
            get
            {
                if(calcState==eCalcStatus.outofDate)
                    return res.Str( "Hydraulic calculations are out of date. Please rerun the calculations.");
                else if (calcState==eCalcStatus.errors)
                    return res.Str( "Calculation finished with errors.");
                else if (calcState==eCalcStatus.warnings)
                    return res.Str( "Calculation finished successfully, with only warnings found by calculation software.");
                else if (calcState==eCalcStatus.notAuthorized)
                    return res.Str( "Calculations are not authorized.");
                else
                    return res.Str( "Calculation finished successfully, with no errors found by calculation software.");

            }
        }

        /// <summary>
        /// The tables are closed here and reopened only in the completion handler, so table data is
        /// unavailable until the run ends.
        /// </summary>
        public static void run( ZoneArgs zoneArgs)
        {
            res.waitCursor(); //turns it busy

            if (table.selneRix.isMultiZone)
            {
                table.selneRix.buildMxdmForAllZones();
            }
            //HACK to push changes down into mxdm file
            table.plant.fixSingleContainerPreCalc();

            res.normalCursor(false);

            calcState=eCalcStatus.running;

            table.close();

            // optDia is fixed at 0, so the type is always --pcalc and the name always starts with
            // HYD.
            int optDia=0;
            calculationType=(optDia==1)?"--optdia ": "--pcalc";
            // OXEO CF and PRO systems get "--pcalc --nozzle".
            if(table.systemConfig.currentAgentInfo.SystemType == Configuration.eSystemType.OXEOCF ||
            table.systemConfig.currentAgentInfo.SystemType == Configuration.eSystemType.OXEOPRO)
            {
                calculationType+=" --nozzle";
            }
            calculationName=(optDia!=0)?"OPT":"HYD";
            calculationName+=" "+table.systemConfig.agentNameOBNENIA;

            // A new worker and a cleared timeout flag on each run keep one run's state from
            // leaking into the next.
            bCalculationTimedOut=false;
            worker=new BackgroundWorker();
            worker.WorkerReportsProgress=true;
            eventsOn();
            worker.RunWorkerAsync(zoneArgs);
        }

        /// <summary>
        /// Removing the handlers before adding them means each one is attached only once.
        /// </summary>
        private static void eventsOn()
        {
            eventsOff();
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        private static void eventsOff()
        {
            worker.DoWork -= new DoWorkEventHandler(worker_DoWork);
            worker.ProgressChanged -= new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
        }

        /// <summary>
        /// Runs on the worker thread. If the work copy cannot be made, process is set to null and
        /// no Result is stored, which the completion handler treats as an error.
        /// </summary>
        private static void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string tempmxdm=configCAA.vikingDesignManagerWork()+"mxdm.temp";

            ZoneArgs zoneArgs=(ZoneArgs)e.Argument;

            // When the configCommon machine flag is set, the input is also kept as
            // mxdm_start.temp.
            if (configCommon.isJohnMachine)
            {
                File.Copy(zoneArgs.ZoneFilePath, configCAA.vikingDesignManagerWork()+"mxdm_start.temp", true);
            }

            try
            {
                File.Copy(zoneArgs.ZoneFilePath, tempmxdm, true);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.Calc, res.Str("The calculation work file could not be created. ")+ex.Message, true);
                process=null;
                return;
            }
            // Result is set only after the copy succeeds, so the completion handler gets zoneArgs
            // back only in that case.
            e.Result=zoneArgs;

            process=new Process();
            // The work file path is quoted so that spaces survive, and is followed by the
            // calculation type and flags that make the program save and quit.
            process.StartInfo.Arguments= " "+ "\""+tempmxdm+"\""+" "+calculationType+" --save --quit --nologo --quiet";
            process.StartInfo.FileName= table.config.designManagerExePath;
            process.StartInfo.ErrorDialog=true;
            process.StartInfo.WorkingDirectory= configCommon.MXDMPath;
            process.StartInfo.WindowStyle=ProcessWindowStyle.Minimized;
            process.StartInfo.UseShellExecute=true;
            log.info(log.eApp.Calc, "Start  " + process.StartInfo.FileName+process.StartInfo.Arguments);
            process.Start();
            Thread.Sleep(1000);

            int seconds=0;
            Random rnd=new Random();

            int progress=0;
            // The timeout is given in minutes and turned into seconds, one per loop pass, so 5
            // minutes means 300 passes.
            int timeOut=table.config.MXDMTimeout*60;
            while(!process.HasExited)
            {
                seconds+=1;
                // The progress is not measured. rnd.Next(1, 2) always gives 1 because the upper
                // bound is exclusive, while other agents add 8 to 12 per second. The value is
                // capped at 98.
                progress += table.systemConfig.isOXEO ? rnd.Next(1, 2) : rnd.Next(8,13);
                if (progress>98)   // keep it from filling the bar
                    progress=98;
                (sender as BackgroundWorker).ReportProgress(progress, 0);

                if(process.HasExited)
                {
                    break;
                }
                Thread.Sleep(1000);

                // On a timeout or cancel the program is killed and the flag is set. process stays
                // non-null, so completion does not take the error path.
                if (seconds>timeOut || CancelCalculation)     // timeout reached or user cancels
                {
                    if(!process.HasExited)
                    {
                        process.Kill();
                    }
                    bCalculationTimedOut=true;
                    return;
                }


            }
        }

        private static void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            calculationProgressEvent?.Invoke(e.ProgressPercentage);
        }

        private static void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            res.normalCursor(true);

            // A null zoneArgs marks a run in which DoWork threw.
            ZoneArgs zoneArgs=e.Error==null ? e.Result as ZoneArgs : null;
            eventsOff();

            calculationProgressEvent?.Invoke(98);

            log.info(log.eApp.Calc, "Finished calculations ");
            
            // A null process means the work file could not be created, and an error that the outside
            // program could not be started. The tables are opened again so the app still has its data.
            if (process==null || e.Error!=null)
            {

                table.open(fileManager.prjFileName, xDesignManagerData.ConfigData.designManagerDatPath);  //read from file
                calcState=eCalcStatus.errors;
                calculationProgressEvent?.Invoke(-1);
                return;
            }
            
            // Copies the result produced by the outside program back over the zone file before the
            // tables are read. A run that was stopped may have left the work file half written, so
            // its zone file is kept.
            if (!bCalculationTimedOut)
                File.Copy(configCAA.vikingDesignManagerWork()+"mxdm.temp", zoneArgs.ZoneFilePath, true);
            // With the same machine flag set, the output is also kept as mxdm_end.temp.
            if (configCommon.isJohnMachine)
            {
                File.Copy(configCAA.vikingDesignManagerWork()+"mxdm.temp", configCAA.vikingDesignManagerWork()+"mxdm_end.temp", true);
            }

            // The tables must be open again before the post-calculation fixes read them.
            table.open(fileManager.prjFileName, xDesignManagerData.ConfigData.designManagerDatPath);  //read from file
            table.plant.fixSingleContainerPostCalc();
            table.nozzle.fixNozzleDiameterPostCalc();
            // If the zone fix-up returns non-zero, the run is marked as errors and the error list
            // is never read.
            if (table.selneRix.isMultiZone)
            {
                if (table.selneRix.postCalcFixZones(zoneArgs)!=0)
                {
                    log.fatal(log.eApp.Calc, res.Str("buildMxdmForAllZones for zone failed"), true);
                    process=null;
                    calcState=eCalcStatus.errors;
                    calculationProgressEvent?.Invoke(-1);
                    return;
                }
            }
            else  // single zone
            {
                if (table.selneRix.postCalcFixRoomZones()!=0)
                {
                    process=null;
                    calcState=eCalcStatus.errors;
                    calculationProgressEvent?.Invoke(-1);
                    return;
                }
            }

            // The error list is read before the outcome is classified, since its row count decides
            // between noErrors and errors or warnings.
            table.errorList.read(true);

            // Cancelling also sets the timeout flag, so it is tested first and leads to outofDate
            // with no message.
            if(CancelCalculation)
            {
                calcState=eCalcStatus.outofDate;
            }
            else if (bCalculationTimedOut)
            {
                BelsaVia.MsgBox.Show(res.Str("DesignManager Calculation failed to run properly!\nIf your project file is on a remote drive try saving to a local drive and run the calculations again. You can also increase the calculation time out value in "), MessageBoxButtons.OK, MessageBoxIcon.Error);
                calcState=eCalcStatus.errors;
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", calculationName, "MXDM timedout after 30 seconds", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
            }
            else if (process.ExitCode!=0)
            {
                BelsaVia.MsgBox.Show(res.Str("DesignManager Calculation failed to run properly!\nIf your project file is on a remote drive try saving to a local drive and run the calculations again"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                calcState=eCalcStatus.errors;
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", calculationName, "Non zero exit code from MXDM", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
            }
            else if (table.errorList.dt.Rows.Count==0)
            {
                calcState=eCalcStatus.noErrors;
                BelsaVia.MessageEvent.Send(res.Str("No errors !")); // ok, no messages
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", calculationName, "", DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
            }
            else
            {
                BelsaVia.MessageEvent.Send(res.Str("Calculations had errors or warnings!"));
                List<string> errorIdList=new List<string>();
                List<string> warningIdList=new List<string>();

                foreach (DataRow obj in table.errorList.dt.Rows)
                {
                    table.errorList.setRow(obj);
                    // The "#####" format turns an id of 0 into an empty string, which is skipped.
                    // Ids above 10000 count as warnings, so 10050 is a warning and 512 an error.
                    // If every row has id 0, both lists are empty and the state becomes warnings.
                    string s=table.errorList.ErrId.ToString("#####");
                    if(s.Length>0)
                        errorIdList.Add(s);
                    if(table.errorList.ErrId>10000)
                        warningIdList.Add(s);
                }
                // all must be warnings before turning this into a warning
                if (warningIdList.Count==errorIdList.Count)
                {
                    calcState=eCalcStatus.warnings;
                }
                else
                {
                    calcState=eCalcStatus.errors;
                }
                new Tracking(configCAA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", calculationName, string.Join(",", errorIdList.ToArray()), DalsaVia.appInfo.rt.getProjectPath(), convertMetricImperialCAA.isMetric);
            }

            new Stats();
            table.velriRix.CalculationState=calcState;
            // The state is saved before the nozzle and room tables are read and written back
            // afterwards. Whatever those reads leave in CalculationState is therefore replaced by
            // this run's result.
            eCalcStatus localCalcState=calcState; // keep alive
            table.nozzle.read(true);
            table.room.read(false);
            calcState=localCalcState;
            // -1 tells subscribers that the run is over.
            calculationProgressEvent?.Invoke(-1);
        }
    }
}

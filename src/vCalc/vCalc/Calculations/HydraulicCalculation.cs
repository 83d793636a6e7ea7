/*
 * Runs one hydraulic solve. run first checks that calculations are enabled, that a supply exists
 * and that no other run is in progress. It then clears old messages and checks licensing, project
 * enablement and validation, and only after that calls the native adv_solve with the shared
 * solveData. A positive return becomes elapsed-time text and a post-validation status; zero or
 * negative returns become logged messages and a warnings state, and exceptions become an errors
 * state. The final status is stored in calcStateValue, raised through both state-changed events
 * with the urgent one first, and returned; setting disableCalcs or calcState also leads back into
 * run.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;

namespace vCalc.Calculations
{
    static class hydraulicCalculation
    {
        /// <summary>
        /// Passed by value to the native solver, so its field order and types are the layout
        /// adv_solve receives; method is overwritten from the eCalcType on each run.
        /// </summary>
        public struct SolveData
        {
            public int method;
            public double target_max;
            public double target_min;
            public bool thread;
        }

        public delegate void calculationStateChangedDelegate(eCalcStatus status);
        public delegate void urgentCalculationStateChangedDelegate(eCalcStatus status);

        /// <summary>
        /// Native solver entry point, called with the project's iteration count and the open
        /// project file name. A positive result is a count (iterations, or pipes changed for
        /// optimization runs); zero and negative results are status codes that run decodes.
        /// </summary>
        [DllImport("VikingConfig.dll", EntryPoint = "adv_solve", CallingConvention = CallingConvention.Cdecl)]
        public static extern int adv_solve(int iterations, string vdb, SolveData data);

        /// <summary>
        /// Backing field read by the calcState setter and, through disableCalcs, by run itself.
        /// </summary>
        private static bool disableCalcs_ = false;
        /// <summary>
        /// The one messages wizard tracked by showMessageWizard; an existing one is closed before a
        /// new one is shown.
        /// </summary>
        private static vWizard messagesWindow = null;
        /// <summary>
        /// Failure text from the last unsuccessful solve, written to the warning log at the end of
        /// the failure branch.
        /// </summary>
        private static string strMsg = "";

        /// <summary>
        /// Turning calculations back on starts a NoPeak run at once; turning them off clears the
        /// pipe and sprinkler results instead.
        /// </summary>
        public static bool disableCalcs {
            get { return disableCalcs_; }
            set
            {
                disableCalcs_ = value;
                if (!disableCalcs_)
                {
                    run(eCalcType.NoPeak);
                }
                else
                {
                    resetResults();
                }
            }
        }
        /// <summary>
        /// Writes the flag without the run or reset that the disableCalcs setter performs.
        /// </summary>
        public static void setDisableCalcsNoEvent(bool state) 
        {
            disableCalcs_ = state; 
        }
        /// <summary>
        /// Raw status store. run writes here directly, because writing calcState would start
        /// another run.
        /// </summary>
        public static eCalcStatus calcStateValue { get; set; }
        /// <summary>
        /// While calculations are disabled, assignments are ignored entirely. Otherwise the value
        /// is stored, a NoPeak run starts, and showMessageWizard receives the assigned value after
        /// that run, by which time calcStateValue may already hold the run's result.
        /// </summary>
        public static eCalcStatus calcState 
        {
            get 
            {
                return calcStateValue; 
            }
            set
            {
                if (disableCalcs_)
                {
                    return;
                }
                calcStateValue = value;

                run(eCalcType.NoPeak);
                showMessageWizard(value);
            }
        }

        public static event calculationStateChangedDelegate calculationStateChangedEvent;
        public static event urgentCalculationStateChangedDelegate urgentCalculationStateChangedEvent;

        /// <summary>
        /// Shared, mutable solver settings: run overwrites method on every call, while thread,
        /// target_max and target_min keep these initial values unless other code assigns them.
        /// </summary>
        public static SolveData solveData = new SolveData()
        {
            thread = true,
            method = 0,
            target_max = 12.0,
            target_min = 8.0
        };

        /// <summary>
        /// Show the message dialog if needed
        /// </summary>
        /// <param name="oldState"></param>
        private static void showMessageWizard(eCalcStatus oldState)
        {

            // Nothing is shown while the calcPopup setting is "off", the value Page1_Program
            // writes when its toggle is cleared.
            if (configNameSpace.configHA.calcPopup == "off")
            {
                return;
            }
            // While the main window is visible, or a design-area, PRV or fixed-flow page is open,
            // only the outofDateRibbon state gets past this point.
            if ((MainWindow.isOpen && !MainWindow.isMinimized)
                || Page06_ViewDesignArea.isOpen || Page61_PRV.isOpen || Page60_FixedFlow.isOpen)
                {
                if (oldState != eCalcStatus.outofDateRibbon)
                {
                    return;
                }
            }
            // Past this point the wizard can appear only when appInfo.isRevit is true or the state
            // is outofDateRibbon.
            if (DalsaVia.appInfo.isRevit || oldState == eCalcStatus.outofDateRibbon)
            {
                // A disabled status closes any open wizard and shows nothing, unless the passed
                // state is outofDateRibbon.
                if (calcStateValue == eCalcStatus.disabled && oldState != eCalcStatus.outofDateRibbon)
                {
                    if (messagesWindow != null)
                    {
                        messagesWindow.btnClose_Click(null, null);
                    }
                    return;
                }
                // A new wizard opens only when there are design areas and at least one pipe row,
                // or for outofDateRibbon; the previous one is closed first, so at most one is
                // tracked.
                if ((!vCalcData.table.designAreas.isEmpty && vCalcData.table.pipes.dt != null && vCalcData.table.pipes.dt.Rows.Count > 0) || oldState == eCalcStatus.outofDateRibbon)
                {
                    if (messagesWindow != null)
                    {
                        messagesWindow.btnClose_Click(null, null);
                    }
                    messagesWindow = new vWizard();
                    messagesWindow.goToPage(vWizard.PageId.p81_Messages, messagesWindow);
                    messagesWindow.Topmost = true;
                    messagesWindow.Show();
                }
            }
        }
        /// <summary>
        /// Clear any previous calculation results
        /// </summary>
        public static void resetResults()
        {
            //clear existing results
            vCalcData.table.simplePipes.resetResults();
            vCalcData.table.pipes.resetResults();
            vCalcData.table.sprinklers.resetResults();
        }

        /// <summary>
        /// run the calculation
        /// </summary>
        /// <param name="calcType"></param>
        /// <returns>calcState</returns>
        public static eCalcStatus run(eCalcType calcType = eCalcType.NoPeak)
        {
            // A disabled state, or a missing or empty supply table, ends the run early with
            // results cleared and before inRun is set, so no events are raised in these cases.
            if (disableCalcs)
            {
                resetResults();
                return eCalcStatus.disabled;
            }
            if (vCalcData.table.supply == null || vCalcData.table.supply.dt.Rows.Count == 0)
            {
                resetResults();
                return eCalcStatus.validationErrors;
            }
            // A re-entrant call, such as the one made through the calcState setter below, returns
            // running without changing state or raising events.
            if (inRun)
            {
                return eCalcStatus.running;
            }
            // From here on inRun stays true until the license, enablement, validation and solve
            // chain, including the catch, has finished.
            inRun = true;
            // Screenshots are deleted on every run except while a file is loading.
            if (!vCalc.helpers.fileManager.bFileLoading)
            {
                vCalcData.table.vikingScreenshots.delete();
            }
            vCalcData.table.messages.clearAll();
            // License state is refreshed before each run; an invalid HA license gives
            // notAuthorized and skips the solve.
            BelsaVia.Network.License.authorizeAll(false);
            if (!BelsaVia.Network.License.isHAValid)
            {
                calcStateValue = eCalcStatus.notAuthorized;
                vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcNotAuthorized);
            }
            else if (!vCalcData.table.projectInformation.EnableCalcs 
                && calcStateValue != eCalcStatus.outofDateRibbon)
            {
                // Going through calcState here re-enters run, which returns running because inRun
                // is still true, and then calls showMessageWizard with disabled; the
                // outofDateRibbon test keeps that state from being replaced.
                calcState = eCalcStatus.disabled;
                vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcDisabled);
            }
            else if (vCalcData.Validate.validation() != 0)
            {
                // Any nonzero validation result stops the run with validationErrors and cleared
                // results.
                calcStateValue = eCalcStatus.validationErrors;
                resetResults();
            }
            else
            {
                try
                {

                    Stopwatch watch = new Stopwatch();

                    // The solver sees the numeric value of the eCalcType through SolveData.method.
                    solveData.method = (int)calcType;
                    watch.Start();
                    // Iterations come from the project settings and the database path from the
                    // open project file name; the call returns only when the solver finishes.
                    int ret = adv_solve((int)vCalcData.table.projectInformation.CalculationIterations, vCalc.helpers.fileManager.prjFileName, solveData);
                    watch.Stop();
                    TimeSpan tSpan = watch.Elapsed;
                    // Any positive result counts as a solve, and the message wording depends on
                    // the calculation type.
                    if (ret > 0)
                    {
                        if (calcType == eCalcType.NoPeak)
                        {
                            // Whole elapsed seconds are shown, so a 65.43 s run reads as
                            // "65.43 seconds"; Milliseconds / 10 gives hundredths.
                            elapsedTime = String.Format("{0} iterations  {1:00}.{2:00} seconds ",
                                ret,
                                (int)tSpan.TotalSeconds,
                                tSpan.Milliseconds / 10);
                        }
                        else if (calcType == eCalcType.OptimizationPressure || calcType == eCalcType.OptimizationVelocity)
                        {
                            vCalcData.table.pipes.read();   // sizes changed since utm is a database
                            // For example, a return of 14 reads "Pipe system was optimized. 14
                            // pipes changed."
                            elapsedTime = String.Format("Pipe system was optimized. {0} pipes changed. {1:00}.{2:00} seconds ", ret, (int)tSpan.TotalSeconds, tSpan.Milliseconds / 10);
                        }
                        else
                        {
                            elapsedTime = String.Format("Peaked calculation {0} iterations  {1:00}.{2:00} seconds ",
                                ret,
                                (int)tSpan.TotalSeconds,
                                tSpan.Milliseconds / 10);

                        }

                        // Even a successful solve can end as warnings when the sprinkler
                        // post-validation finds problems.
                        calcStateValue = postValidation();
                    }
                    else
                    {
                        // The raw code is the default text; data-error codes replace it with a
                        // readable sentence.
                        strMsg = "Calculation failed with status code " + ret;
                        // Codes of -1000 and below are data errors: they are tracked with "D" when
                        // appInfo.isDesktop is true and "R" otherwise, then decoded by
                        // getDataErrorMessage and logged with that text.
                        if (ret <= -1000)
                        {
                            new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R",
                                "CalcError", ret.ToString(), DalsaVia.appInfo.rt.getProjectPath());
                            strMsg = getDataErrorMessage(ret);
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcError, "", -1, "", strMsg, 0);
                        }
                        else if (ret == -2)
                        {
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcAutoPeak);
                        }
                        else if (ret == -3)
                        {
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcDidNotConverge);
                            // A run that did not converge also re-runs the all-flowing sprinkler
                            // check; its return value is not used here.
                            vCalcData.table.sprinklers.validate_allFlowing();
                        }
                        else if (ret == -4)
                        {
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcUnreachableFlowingNodes);
                        }
                        else if (ret == -5)
                        {
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcOneOrMoreSupply);
                        }
                        else if (ret == -6)
                        {
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcPipeNotOptimized);
                        }
                        else if (ret == -7)
                        {
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcPipeAlreadyOptimized);
                        }
                        else
                        {
                            // Zero, -1 and any unlisted code from -8 down to -999 fall through to
                            // eNoCalc.
                            vCalcData.table.messages.log(vCalcData.Messages.eNumber.eNoCalc);
                        }
                        // strMsg holds the data-error text, or else the status code.
                        BelsaVia.log.warn(BelsaVia.log.eApp.vCalcData, strMsg);
                        // Every non-positive result ends as warnings, not errors.
                        calcStateValue = eCalcStatus.warnings;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the native call or from result handling clear the results
                    // and end as errors; the message is logged twice, once through res.Str and
                    // once as plain text.
                    resetResults();
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, ZenbeRel.res.Str("Unable to solve. Error=") + ex.Message, true);
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalcData, "Unable to solve. Error=" + ex.Message, false);
                    vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcErrors);
                    calcStateValue = eCalcStatus.errors;
                }
            }
            // inRun is cleared before the events are raised, so a handler that calls run gets a
            // full run instead of running.
            inRun = false;
            // Both events are raised on every path that got past the early returns, urgent
            // subscribers first.
            urgentCalculationStateChangedEvent(calcStateValue);
            calculationStateChangedEvent(calcStateValue);
            // The success message is logged after the events; the hose-safety text is appended
            // only when the supply's HoseAllowance is above zero.
            if (calcStateValue == eCalcStatus.noErrors)
            {
                string strSafetyHose = vCalcData.table.supply.HoseAllowance > 0 ? vCalcData.table.projectInformation.strSafetyHose : "";
                string msg = ZenbeRel.res.Str("Calculation finished successfully. ") + elapsedTime + " " + vCalcData.table.projectInformation.strSafety + " " + strSafetyHose;
                vCalcData.table.messages.log(vCalcData.Messages.eNumber.eCalcNoErrors, "", -1, "", msg, 0);
            }

            return calcStateValue;
        }

        #region Private
        /// <summary>
        /// Maps a solver data-error code to a localized sentence prefixed with "Calculation did not
        /// run - " and writes each code to the warning log; for example, -1011 gives the
        /// static-greater-than-residual supply message.
        /// </summary>
        private static string getDataErrorMessage(int ret)
        {
            BelsaVia.log.warn(BelsaVia.log.eApp.vCalcData, "Received calculation data error status code " + ret.ToString());

            string start = ZenbeRel.res.Str("Calculation did not run - ");

            switch (ret)
            {
                case -1001:
                    return start + ZenbeRel.res.Str("error opening database");
                case -1002:
                    return start + ZenbeRel.res.Str("error reading project data");
                case -1003:
                    return start + ZenbeRel.res.Str("error reading project data finalize");
                case -1004:
                    return start + ZenbeRel.res.Str("bad Darcy Weisbach density or viscosity");
                case -1005:
                    return start + ZenbeRel.res.Str("bad calculation type specified");
                case -1006:
                    return start + ZenbeRel.res.Str("error reading design area data");
                case -1007:
                    return start + ZenbeRel.res.Str("error reading design area data finalize");
                case -1008:
                    return start + ZenbeRel.res.Str("no design areas present");
                case -1009:
                    return start + ZenbeRel.res.Str("error reading supply data");
                case -1010:
                    return start + ZenbeRel.res.Str("bad supply values");
                case -1011:
                    return start + ZenbeRel.res.Str("supply static pressure greater than residual pressure");
                case -1012:
                    return start + ZenbeRel.res.Str("error reading supply data finalize");
                case -1013:
                    return start + ZenbeRel.res.Str("no sources present");
                case -1014:
                    return start + ZenbeRel.res.Str("error reading prv data");
                case -1015:
                    return start + ZenbeRel.res.Str("error reading prv data finalize");
                case -1016:
                    return start + ZenbeRel.res.Str("error reading curve data");
                case -1017:
                    return start + ZenbeRel.res.Str("error reading curve data finalize");
                case -1018:
                    return start + ZenbeRel.res.Str("error reading pipe data");
                case -1019:
                    return start + ZenbeRel.res.Str("bad pipe with no schedule found");
                case -1020:
                    return start + ZenbeRel.res.Str("pipe with divide by zero candidate curve found");
                case -1021:
                    return start + ZenbeRel.res.Str("pipe with unknown curve found");
                case -1022:
                    return start + ZenbeRel.res.Str("error reading pipe data finalize");
                case -1023:
                    return start + ZenbeRel.res.Str("error reading sprinkler data");
                case -1024:
                    return start + ZenbeRel.res.Str("error reading sprinkler data finalize");
                case -1025:
                    return start + ZenbeRel.res.Str("error reading fixed flow data");
                case -1026:
                    return start + ZenbeRel.res.Str("error reading fixed flow data finalize");
                case -1027:
                    return start + ZenbeRel.res.Str("error reading autopeak sprinkler nodes");
                case -1028:
                    return start + ZenbeRel.res.Str("error reading autopeak sprinkler nodes finalize");
                case -1029:
                    return start + ZenbeRel.res.Str("unable to find any nodes marked as sprinklers");
                case -1030:
                    return start + ZenbeRel.res.Str("unable to find any nodes marked as sprinklers finalize");
                case -1031:
                    return start + ZenbeRel.res.Str("unreachable source node specified");
            }

            // Codes at or below -1000 that have no case, such as -1000 or -1032, get the generic
            // data-error text.
            return start + ZenbeRel.res.Str("solver reported data errors");
        }

        /// <summary>
        /// A zero result from validate_allFlowing means noErrors, and any other result gives
        /// warnings.
        /// </summary>
        private static eCalcStatus postValidation()
        {
            if (vCalcData.table.sprinklers.validate_allFlowing() == 0)
            {
                return eCalcStatus.noErrors;
            }
            return eCalcStatus.warnings; // can have other node type errors or unflowing sprinklerd but display system
        }

        /// <summary>
        /// Re-entry guard for run, which is the only code that sets and clears it.
        /// </summary>
        static bool inRun = false;
        /// <summary>
        /// Timing text from the last successful solve, appended to the success message.
        /// </summary>
        static string elapsedTime = "";
        #endregion Private
    }
}

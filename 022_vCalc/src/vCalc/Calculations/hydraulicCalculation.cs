/*
 * Runs the hydraulic solve for the loaded project and publishes the resulting status. run checks
 * the disable flag, the supply table and a reentrancy flag, clears screenshots and messages, then
 * checks the licence, the project enable flag and pre-validation. Only then does it call the
 * native adv_solve with the iteration count, the project file name and the shared solveData. A
 * positive return is post-validated, non-positive codes become logged messages and a warnings
 * status, and exceptions reset results and set errors. Setting disableCalcs or calcState starts a
 * new run, and both state events fire at the end of every run that gets past the early checks.
 */
using vCalc.DataBank.Models;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using System;
using System.Diagnostics;
using vCalc.Models;
using vCalc.Managers;
using vCalc.helpers;
using vCalcData;
using System.Windows;
using System.Windows.Controls;

namespace vCalc.Calculations
{
    internal static class hydraulicCalculation
    {
        /// <summary>
        /// Passed by value to adv_solve, so the order and types of these fields are the layout the
        /// native side reads; method carries an eCalcType cast to int.
        /// </summary>
        public struct SolveData {
            public int method;
            public double target_max;
            public double target_min;
            public bool thread;
        };

        /// <summary>
        /// Backing flag: the disableCalcs setter also reruns or resets, while
        /// setDisableCalcsNoEvent writes it alone.
        /// </summary>
        static bool disableCalcs_ = false;

        public delegate void calculationStateChangedDelegate(eCalcStatus status);
        public static event calculationStateChangedDelegate calculationStateChangedEvent;

        /// <summary>
        /// Raised at the end of run with the same status, just before calculationStateChangedEvent.
        /// </summary>
        public delegate void urgentCalculationStateChangedDelegate(eCalcStatus status);
        public static event urgentCalculationStateChangedDelegate urgentCalculationStateChangedEvent;
        /// <summary>
        /// Holds the one open message popup, so that a new popup can close the previous one first.
        /// </summary>
        static vWizard messagesWindow = null;
        /// <summary>
        /// Failure text for the latest failed solve, later written to the warning log.
        /// </summary>
        static string strMsg = "";

        /// <summary>
        /// Shared settings for every solve: threaded, method 0 (NoPeak), targets 8 and 12; run
        /// overwrites method on each call.
        /// </summary>
        public static SolveData solveData = new SolveData { thread = true, method = 0, target_min = 8, target_max = 12 };
        /// <summary>
        /// Reentrancy guard: any run started while this is set returns running without solving.
        /// </summary>
        static bool inRun = false;
        /// <summary>
        /// Iteration or optimization summary of the last successful solve, appended to the success
        /// message.
        /// </summary>
        static string elapsedTime = "";

        /// <summary>
        /// Native solver entry point with cdecl calling convention; run treats a positive result as
        /// success and non-positive results as status codes, where -1000 and below are data errors.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("VikingConfig.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public static extern int adv_solve(int iterations, string vdb, SolveData data);

        /// <summary>
        /// Clearing the flag starts a full run, and setting it clears all results; run itself also
        /// checks this flag and returns disabled.
        /// </summary>
        public static bool disableCalcs {
            get { return disableCalcs_; }
            set {
                 disableCalcs_ = value;

                if(!disableCalcs_ ) {
                    run();
                }
                else {
                    resetResults();
                }
            }
        }

        /// <summary>
        /// Changes the flag without running a calculation or clearing results.
        /// </summary>
        public static void setDisableCalcsNoEvent(bool state) {
            disableCalcs_ = state;
        }
        /// <summary>
        /// Raw status storage that run writes directly, without the rerun and popup of calcState.
        /// </summary>
        public static eCalcStatus calcStateValue { get; set; }
        /// <summary>
        /// Ignored while calcs are disabled; otherwise stores the value, reruns, then shows the
        /// popup for the assigned value, even though run may have replaced calcStateValue by then.
        /// </summary>
        public static  eCalcStatus calcState {
            get { return calcStateValue; }
            set {
                if(disableCalcs_) return;
                calcStateValue = value;

                run();
                showMessageWizard(value);
            }
        }

        /// <summary>
        /// oldState is the value just assigned to calcState, and outofDateRibbon overrides most of
        /// the filters below.
        /// </summary>
        private static void showMessageWizard(eCalcStatus oldState) {

            if(configNameSpace.configHA.calcPopup == "off") return;

            // Parsed as (main window open and not minimized) or any of the three pages open: then
            // the popup is skipped unless the state is outofDateRibbon.
            if(MainWindow.isOpen && !MainWindow.isMinimized || Page06_ViewDesignArea.isOpen || Page61_PRV.isOpen || Page60_FixedFlow.isOpen) {
                if(oldState != eCalcStatus.outofDateRibbon) {
                    return;
                }
            }

            if (DalsaVia.appInfo.isRevit || oldState == eCalcStatus.outofDateRibbon) {

                // disabled calcs
                if (calcStateValue == eCalcStatus.disabled && oldState != eCalcStatus.outofDateRibbon) {
                    messagesWindow?.btnClose_Click(null, null);
                    return;
                }
                // Parsed as (design areas present and pipe rows present) or outofDateRibbon; the
                // old popup is closed and a fresh topmost one opens on the messages page.
                if ((!vCalcData.table.designAreas.isEmpty) &&
                        vCalcData.table.pipes.dt != null  &&
                        vCalcData.table.pipes.dt.Rows.Count > 0 || oldState == eCalcStatus.outofDateRibbon) {
                    messagesWindow?.btnClose_Click(null, null);
                    messagesWindow = new vWizard();
                    messagesWindow.goToPage(vWizard.PageId.p81_Messages, messagesWindow);
                    messagesWindow.Topmost = true;
                    messagesWindow.Show();
                }
            }
        }

        /// <summary>
        /// Clears computed results in the simple pipe, pipe and sprinkler tables.
        /// </summary>
        public static void resetResults() {
            vCalcData.table.simplePipes.resetResults();
            vCalcData.table.pipes.resetResults();
            vCalcData.table.sprinklers.resetResults();
        }

        /// <summary>
        /// Returns the final status and also stores it in calcStateValue; the default type is
        /// NoPeak, which is method 0.
        /// </summary>
        public static eCalcStatus run(eCalcType calcType = eCalcType.NoPeak) {
            
            // When disabled, results are cleared and no events fire.
            if(disableCalcs) {
                resetResults();
                return eCalcStatus.disabled;
            }

                // A missing or empty supply table returns validationErrors before the reentrancy
                // flag is taken.
                if(vCalcData.table.supply == null || vCalcData.table.supply.dt.Rows.Count == 0) {
                resetResults();
                return eCalcStatus.validationErrors;
            }

            // inRun is only set past this point, so the early returns above never leave it set.
            if(hydraulicCalculation.inRun) return eCalcStatus.running;
            hydraulicCalculation.inRun = true;
            // Screenshots are kept while a file is loading and are deleted before any other run.
            if(!fileManager.bFileLoading) {
                vCalcData.table.vikingScreenshots.delete();
            }
            vCalcData.table.messages.clearAll();
            // Licence is rechecked every run; an invalid licence logs a message and skips the
            // solve.
            License.authorizeAll(false);
            if( !License.isHAValid) {
                calcStateValue = eCalcStatus.notAuthorized;
                vCalcData.table.messages.log(Messages.eNumber.eCalcNotAuthorized);
            }
            else if(!vCalcData.table.projectInformation.EnableCalcs && calcStateValue != eCalcStatus.outofDateRibbon) {
                // inRun is still set here, so the nested run started by the calcState setter
                // returns running at once, and the popup then sees disabled and closes.
                calcState = eCalcStatus.disabled;
                vCalcData.table.messages.log(Messages.eNumber.eCalcDisabled);
            }
            // pre validation
            else if(vCalcData.Validate.validation() != 0) {
                calcStateValue = eCalcStatus.validationErrors;

                resetResults();
            }
            else {
                try {
					Stopwatch stopwatch = new Stopwatch();
					solveData.method = (int)calcType;
					stopwatch.Start();
					// ret is the iteration count for normal and peaked runs, and the number of
					// changed pipes for optimizations.
					int ret = adv_solve((int)vCalcData.table.projectInformation.CalculationIterations, fileManager.prjFileName, solveData);
					stopwatch.Stop();
					TimeSpan ts = stopwatch.Elapsed;

					if (ret > 0) // success
					{
						if (calcType == eCalcType.NoPeak) {

							// Reports whole elapsed seconds, so a 75.3 s run prints as "75.30
							// seconds".
							elapsedTime = string.Format("{0} iterations  {1:00}.{2:00} seconds ", ret, (int)ts.TotalSeconds, (ts.Milliseconds / 10));
						}
						else if(calcType == eCalcType.OptimizationPressure || calcType == eCalcType.OptimizationVelocity) {
							// Rereads the pipes table after an optimization so it holds the pipe
							// changes that ret counts.
							vCalcData.table.pipes.read();
							elapsedTime = string.Format("Pipe system was optimized. {0} pipes changed. {1:00}.{2:00} seconds ", ret, (int)ts.TotalSeconds, (ts.Milliseconds / 10));
						}
						else {

							elapsedTime = string.Format("Peaked calculation {0} iterations  {1:00}.{2:00} seconds ", ret, (int)ts.TotalSeconds, (ts.Milliseconds / 10));
						}
						// Success becomes noErrors only if every sprinkler passes the flowing
						// check, and otherwise warnings.
						calcStateValue = postValidation();
					}
					else // failure
					{
						// Default failure text, replaced for data-error codes by the mapped
						// message.
						strMsg = "Calculation failed with status code " + ret;
						// log warnings received by the solver
						if (ret <= -1000)
						{
							// Records a CalcError tracking entry with the code, tagged "D" on
							// desktop and "R" otherwise.
							Tracking tr = new Tracking(BelsaVia.configNameSpace.configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "CalcError", ret.ToString(), DalsaVia.appInfo.rt.getProjectPath());
							strMsg = getDataErrorMessage(ret);
							vCalcData.table.messages.log(Messages.eNumber.eCalcError, "", -1, "", strMsg);

						}
						else if (ret == -2)
						{
							vCalcData.table.messages.log(Messages.eNumber.eCalcAutoPeak);
						}
						else if (ret == -3)
						{
							vCalcData.table.messages.log(Messages.eNumber.eCalcDidNotConverge);
							// Also runs the sprinkler flowing check after a non-converged solve.
							vCalcData.table.sprinklers.validate_allFlowing();
						}
						else if (ret == -4)
						{
							vCalcData.table.messages.log(Messages.eNumber.eCalcUnreachableFlowingNodes);
						}
                        else if (ret == -5) {
                            vCalcData.table.messages.log(Messages.eNumber.eCalcOneOrMoreSupply);
                        }
                        else if (ret == -6) {
                            vCalcData.table.messages.log(Messages.eNumber.eCalcPipeNotOptimized);
                        }
                        else if (ret == -7) {
                            vCalcData.table.messages.log(Messages.eNumber.eCalcPipeAlreadyOptimized);
                        }
                        else
						{
							// Catches every other non-positive code, such as 0, -1 and -8 through
							// -999.
							vCalcData.table.messages.log(Messages.eNumber.eNoCalc);
						}
						// strMsg holds the data-error text, or else the status code.
						log.warn(log.eApp.calc, strMsg);
						// set the state
						calcStateValue = eCalcStatus.warnings;
					}
				}
                catch(Exception e) {
                    // Results are cleared so values from an earlier solve are not left beside the
                    // error.
                    resetResults();
                    // Logs the error twice, once with res.Str text and true, once untranslated
                    // with false.
                    log.fatal(log.eApp.calc, res.Str("Unable to solve. Error=") + e.Message, true);
                    log.fatal(log.eApp.calc, "Unable to solve. Error=" + e.Message, false);

                    vCalcData.table.messages.log(Messages.eNumber.eCalcErrors);
                    calcStateValue = eCalcStatus.errors;
                }
            }
            // Cleared after success, failure or a caught exception, so the next run can solve.
            hydraulicCalculation.inRun = false;

            // The urgent listeners are notified before the regular ones, both with the final
            // status.
            urgentCalculationStateChangedEvent(calcStateValue);
            calculationStateChangedEvent(calcStateValue);
            if(calcStateValue == eCalcStatus.noErrors) {
                // The hose safety text is added only when the supply has a positive hose
                // allowance.
                string ss = res.Str("Calculation finished successfully. ") + elapsedTime + " " + vCalcData.table.projectInformation.strSafety
                    + " " + (vCalcData.table.supply.HoseAllowance > 0 ?vCalcData.table.projectInformation.strSafetyHose : "");
                vCalcData.table.messages.log(Messages.eNumber.eCalcNoErrors, "", -1, "", ss);
            }
            return calcStateValue;
        }

        /// <summary>
        /// Logs the code, then maps -1001 to -1031 onto fixed reasons; for example, -1008 gives the
        /// preface followed by "no design areas present".
        /// </summary>
        private static string getDataErrorMessage(int ret) {

            BelsaVia.log.warn(BelsaVia.log.eApp.calc, "Received calculation data error status code " + ret.ToString());
            var strPreface = res.Str("Calculation did not run - ");
            switch (ret)
            {

                case -1001:
                    return strPreface + res.Str("error opening database");
                case -1002:
                    return strPreface + res.Str("error reading project data");
                case -1003:
                    return strPreface + res.Str("error reading project data finalize");
                case -1004:
                    return strPreface + res.Str("bad Darcy Weisbach density or viscosity");
                case -1005:
                    return strPreface + res.Str("bad calculation type specified");

                case -1006:
                    return strPreface + res.Str("error reading design area data");
                case -1007:
                    return strPreface + res.Str("error reading design area data finalize");
                case -1008:
                    return strPreface + res.Str("no design areas present");

                case -1009:
                    return strPreface + res.Str("error reading supply data");
                case -1010:
                    return strPreface + res.Str("bad supply values");
                case -1011:
                    return strPreface + res.Str("supply static pressure greater than residual pressure");
                case -1012:
                    return strPreface + res.Str("error reading supply data finalize");

                case -1013:
                    return strPreface + res.Str("no sources present");

                case -1014:
                    return strPreface + res.Str("error reading prv data");
                case -1015:
                    return strPreface + res.Str("error reading prv data finalize");

                case -1016:
                    return strPreface + res.Str("error reading curve data");
                case -1017:
                    return strPreface + res.Str("error reading curve data finalize");

                case -1018:
                    return strPreface + res.Str("error reading pipe data");
                case -1019:
                    return strPreface + res.Str("bad pipe with no schedule found");
                case -1020:
                    return strPreface + res.Str("pipe with divide by zero candidate curve found");
                case -1021:
                    return strPreface + res.Str("pipe with unknown curve found");
                case -1022:
                    return strPreface + res.Str("error reading pipe data finalize");

                case -1023:
                    return strPreface + res.Str("error reading sprinkler data");
                case -1024:
                    return strPreface + res.Str("error reading sprinkler data finalize");

                case -1025:
                    return strPreface + res.Str("error reading fixed flow data");
                case -1026:
                    return strPreface + res.Str("error reading fixed flow data finalize");

                case -1027:
                    return strPreface + res.Str("error reading autopeak sprinkler nodes");
                case -1028:
                    return strPreface + res.Str("error reading autopeak sprinkler nodes finalize");
                case -1029:
                    return strPreface + res.Str("unable to find any nodes marked as sprinklers");
                case -1030:
                    return strPreface + res.Str("unable to find any nodes marked as sprinklers finalize");
                case -1031:
                    return strPreface + res.Str("unreachable source node specified");

                // Codes of -1032 or lower fall through to a generic data-error reason.
                default:
                    return strPreface + res.Str("solver reported data errors");
            }
        }

        /// <summary>
        /// A flowing-check result of 0 means noErrors, and any other result means warnings.
        /// </summary>
        private static eCalcStatus postValidation() {

            if (vCalcData.table.sprinklers.validate_allFlowing() == 0) {
                return eCalcStatus.noErrors;
            }

            return eCalcStatus.warnings;
            
        }
    }
}

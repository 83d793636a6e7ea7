/*
 * Opens, initializes and closes the current project as static, process-wide state. openProject
 * records the file name and stores its folder in configHA, then initProject opens table and reads
 * the project tables in a fixed order. close saves the report layout options and closes table.
 * Both open paths return 1 on failure and 0 on success.
 */
using System;
using BelsaVia;
using vCalcDataReports;
using ZenbeRel;

namespace vCalc.helpers
{
    static class fileManager
	{

        public static string newProjectPath = "";

        /// <summary>
        /// The name of the current project.
        /// </summary>
        public static string prjFileName { get; set; } = null;

        /// <summary>
        /// Open Project
        /// </summary>
        public static int openProject(string? projectName = null)
		{
			try
            {
                BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "openProject start");

                prjFileName = projectName;

                // A null or empty projectName makes the FileInfo constructor throw, which lands in
                // the catch below and returns 1 after close.
                configNameSpace.configHA.projectPath = new System.IO.FileInfo(prjFileName).DirectoryName!;

                if (initProject() != 0)
                {
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Also catches whatever initProject lets through, since it only handles
                // InvalidOperationException, and closes the half-opened project before logging.
                close();

                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "openProject failed:" + ex.Message,true);
                return 1;
			}
			return 0;
		}

		/// <summary>
		///     Initialization of the current project
		/// </summary>
		public static int initProject()
		{
            BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "initProject start");

            // The finally block restores the normal cursor on every exit, including thrown
            // exceptions.
            res.waitCursor();

            try
            {
                table.open(prjFileName);
                table.sizes.read();
                table.projectInformation.read();
                // A massSystem of 1 passes true and any other value passes false; this is set
                // before the remaining tables are read.
                ConvertMetricImperial.setImperialMetric((configNameSpace.configHA.massSystem == 1), false);

                table.nodeNames.read();
                table.fixedFlows.read();
                table.prv.read();
                table.supply.read();
                table.designAreas.read();
                table.designAreasInfo.read();
                table.sprinklers.read();
                table.pipes.read();
                table.pipes.readResults();

                table.flexLengths.read();
                table.nodeNames.read();

                table.zenvizoScreenshots.read();

                // Options loaded here are written back by close.
                ReportLayoutOptions.Load(configNameSpace.configHA.vCalcReportOptions);
                
                BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "initProject finish");
            }
            catch (InvalidOperationException ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "initProject error:" + ex.Message, false);
                MsgBox.Show(res.Str("Initialization error:") + ex.Message, MsgBox.msgButtons.OK, MsgBox.msgImage.Error);
                return 1;
            }
            finally
            {
                res.normalCursor();
            }

			return 0;
		}

		public static int close()
		{
			prjFileName = "";
			// Save report options
			ReportLayoutOptions.Save(configNameSpace.configHA.vCalcReportOptions);
			table.close();
			return 0;
		}


	}
}

/*
 * Keeps the current project file name in shared static state and opens or closes the project
 * tables. openProject stores the name, then initProject opens the tables and reads each one. An
 * InvalidOperationException is reported and gives 1. Any other exception reaches openProject,
 * which closes the project, logs it as fatal and returns 0.
 */
using System;
using System.Windows.Forms;
using BelsaVia;
using ElvoLix;
using ZenbeRel;
using static BelsaVia.log;

namespace vCalc.helpers;

static class fileManager
{
    public static string newProjectPath = "";

    public static string? prjFileName { get; set; } = null;

    public static int openProject(string? projectName = null)
    {
        try
        {
            log.info(eApp.VikingCalcs, "openProject start");

            // Set before initProject, because table.open reads prjFileName.
            prjFileName = projectName;
            if (initProject() != 0)
                return 1;
        }
        catch (Exception exception)
        {
            close();
            log.fatal(eApp.VikingCalcs, "openProject failed:" + exception.Message, true);
        }
        return 0;
    }

    public static int initProject()
    {
        log.info(eApp.VikingCalcs, "initProject start");
        res.waitCursor();
        try
        {
            // The tables are opened first, then read. The ?. reads skip any table that is null.
            table.open(prjFileName);
            table.velriRix?.read();
            table.project?.read();
            table.plant?.read();
            table.room?.read();
            table.nozzle?.read(true);
            table.vikingScreenshots?.read();
            table.vikingRevitElements?.read();
            log.info(eApp.VikingCalcs, "initProject finish");
        }
        catch (InvalidOperationException exception)
        {
            log.fatal(eApp.VikingCalcs, "initProject error:" + exception.Message, false);
            MsgBox.Show(
                string.Format(res.Str("Initialization error:{0}"), exception.Message),
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // 1 tells openProject to stop and pass the failure on.
            return 1;
        }
        finally
        {
            // Every way out, the error paths too, restores the wait cursor set above.
            res.normalCursor(true);
        }
        return 0;
    }

    public static int close()
    {
        // Clears the name to an empty string, not null.
        prjFileName = "";
        table.close();
        return 0;
    }
}

namespace vReportsNamespace
{
    using System;
    using System.IO;
    using PDFMasterSheet;
    using vListReports.reports.common;
    using System.Diagnostics;
    using BelsaVia;
    using System.Windows.Forms;

    internal static class Master
    {
        public static quickText qt;

        public static string name(string prjFileName)
        {
            FileInfo fi = new FileInfo(prjFileName);
            string fullName;
            string ext;

            fullName = fi.FullName;
            ext = fi.Extension;
            return (fullName.Substring(0, fullName.Length - ext.Length) + ".pdf");
        }

        /// <summary>
        /// returns name of output file---  replaces last 4 chars of input file name with .pdf
        /// bShow= true,  show pdf created
        /// bShow= false, dont show
        /// </summary>
        /// <param name="prjFileName"></param>
        /// <param name="bShow"></param>
        /// <returns> name of output file </returns> 
        public static string create(string prjFileName, bool bShow = true)
        {
            string outFileName = Master.name(prjFileName);
            {
                if (Options.opt.isVFab)
                {
                    bShow = false;
                    try
                    {
                        // In VFab mode the file is named from the project id and is never shown.
                        outFileName = Options.opt.vfm_project_gid.ToString() + "_" + "Master" + ".pdf";
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        // Only the trailing ".pdf" extension is changed; the rest of the path stays.
                        outFileName = outFileName.Substring(0, outFileName.Length - ".pdf".Length) + " - Master.pdf";
                    }
                    catch { }
                }
            }

            if (bShow == true)
            {
                bool bContinue = false;
                while (!bContinue)
                {
                    try
                    {
                        // Opening the file is only a lock test; a missing file also lets the code
                        // continue.
                        using (FileStream fs = new FileStream(outFileName, FileMode.Open))
                        {
                            bContinue = true;
                        }
                    }
                    catch (Exception error)
                    {
                        // The lock check uses the sharing or lock violation error code, so it does not
                        // depend on the message language.
                        if (error is IOException && (error.HResult & 0xFFFF) is 32 or 33)
                        {
                            var result = MsgBox.Show(error.Message, MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk);
                            if (result == DialogResult.Cancel)
                            {
                                // Cancel returns an empty string and writes no report.
                                return "";
                            }

                            log.fatal(log.eApp.vReportsNET35, error.Message, false);
                        }
                        else
                        {
                            bContinue = true;
                        }
                    }
                }
            }

            bool bSaved = false;
            try
            {
                var masterMgr = new MasterRptManager();
                masterMgr.GenerateReport();
                // Unlike the other reports, the master save also receives the project file name.
                masterMgr.Save(outFileName, prjFileName);
                bSaved = true;
                if ((bShow == true) && !Options.opt.isVList)
                {
                    Process p = new Process();
                    p.StartInfo.FileName = outFileName;
                    p.StartInfo.ErrorDialog = true;
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    p.StartInfo.UseShellExecute = true;
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged; an empty string is returned when the report was not saved.
                log.fatal(log.eApp.vReportsNET35, "master.cs unexpected error :" + ex.Message, true);
                if (!bSaved)
                {
                    return "";
                }
            }
            return outFileName;
        }
        
    }
}

namespace vReportsNamespace
{
    using PDFFieldRpt;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using vListReports.reports.common;
    using BelsaVia;

    internal static class Field
    {
        public static quickText qt;

        /// <summary>
        /// Swaps the project file's extension for ".pdf" and keeps the full path; a name with no
        /// extension just gets ".pdf" added.
        /// </summary>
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
            string outFileName = Field.name(prjFileName);

            {
                // In VFab mode the file is named from the project id in the working folder and is
                // never shown.
                if (Options.opt.isVFab)
                {
                    bShow = false;
                    try
                    {
                        outFileName = Options.opt.vfm_project_gid.ToString() + "_" + "Field" + ".pdf";
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        // Only the trailing ".pdf" extension is changed; the rest of the path stays.
                        outFileName = outFileName.Substring(0, outFileName.Length - ".pdf".Length) + " - Field.pdf";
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
                        // Opening the file is only a lock test; a missing file throws a different
                        // message and also lets the code continue.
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
                var fieldMgr = new FieldRptManager();
                fieldMgr.GenerateReport();
                fieldMgr.Save(outFileName);
                bSaved = true;
                // The viewer is opened through the shell only when showing is on and not running
                // in VList mode.
                if (bShow && !Options.opt.isVList)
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
                log.fatal(log.eApp.vReportsNET35, "field.cs unexpected error :" + ex.Message, true);
                if (!bSaved)
                {
                    return "";
                }
            }
            return outFileName;
        }

    }
}

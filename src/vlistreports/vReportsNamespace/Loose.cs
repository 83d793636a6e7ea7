/*
 * Creates the loose-only PDF report for a project file and can open it in the default viewer.
 * create picks the output name by mode and, when showing, waits while an existing copy is locked.
 * It then generates and saves through LooseOnlyRptManager and returns the saved path, or an empty
 * string when the report was not saved or the user cancels.
 */
namespace vReportsNamespace
{
    using PDFLooseOnlyRpt;
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using vListReports.reports.common;
    using BelsaVia;

    internal static class Loose
    {
        public static quickText qt;

        /// <summary>
        /// Swaps the extension that FileInfo reports for ".pdf", so "C:\jobs\a.prj" gives
        /// "C:\jobs\a.pdf", and a name with no extension just gains ".pdf".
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
            string outFileName = Loose.name(prjFileName);

            if (Options.opt.isTest == true)
            {
                // Test mode never opens a viewer.
                bShow = false;
                outFileName = outFileName.Replace(".pdf", " - LooseOnly.pdf");
            }
            else
            {
                if (Options.opt.isVFab == true)
                {
                    bShow = false;
                    try
                    {
                        // This name has no directory part, so it resolves against the current
                        // working directory.
                        outFileName = Options.opt.vfm_project_gid.ToString() + "_" + "LooseOnly" + ".pdf";
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        // name always ends in ".pdf", so dropping those four characters turns
                        // "a.pdf" into "a - LooseOnly.pdf".
                        outFileName = outFileName.Substring(0, outFileName.Length - ".pdf".Length) + " - LooseOnly.pdf";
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
                        // Opening an existing output only tests whether another program holds it;
                        // a missing file throws FileNotFoundException, whose code is neither 32
                        // nor 33, so the loop ends and generation goes on.
                        using (FileStream fs = new FileStream(outFileName, FileMode.Open))
                        {
                            bContinue = true;
                        }
                    }
                    catch (Exception error)
                    {
                        // On a sharing or lock violation, Retry tries the open again and Cancel
                        // returns an empty string without generating anything.
                        if (error is IOException && (error.HResult & 0xFFFF) is 32 or 33)
                        {
                            var result = MsgBox.Show(error.Message, MessageBoxButtons.RetryCancel, MessageBoxIcon.Asterisk);
                            if (result == DialogResult.Cancel)
                            {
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
                var looseMgr = new LooseOnlyRptManager();
                looseMgr.GenerateReport();
                looseMgr.Save(outFileName);
                bSaved = true;
                if (bShow == true)
                {
                    // The viewer starts for runs that are not vList, or in vList when
                    // force_pdf_to_screen is 1.
                    if (Options.opt.isVList == false || Options.opt.force_pdf_to_screen == 1)
                    {
                        using (Process p = new Process())
                        {
                            p.StartInfo.FileName = outFileName;
                            p.StartInfo.ErrorDialog = true;
                            p.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                            p.StartInfo.UseShellExecute = true;
                            p.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged; an empty string is returned when the report was not saved.
                log.fatal(log.eApp.vReportsNET35, "Loose.cs unexpected error :" + ex.Message, true);
                if (!bSaved)
                {
                    return "";
                }
            }

            // Also reached after a successful save when only starting the viewer threw.
            return outFileName;
        }
    }
}

/*
 * Writes the shop report and the stock list as PDF files and, when asked, opens them with the
 * default viewer. Each create call derives a .pdf path from the project file. It then adds a
 * report suffix or, on a V-Fab server, uses the project gid as the file name. Only when the file
 * will be shown, it probes the target in a loop so a copy held open elsewhere can be closed before
 * it is overwritten. The report manager then builds and saves the PDF, and the path is returned;
 * an empty string or "error" means the run was cancelled or failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

using BelsaVia;
using vListReports.reports.common;

namespace vReportsNamespace
{
    internal static class Shop
    {
        public static quickText qt;

        public static string name(string prjFileName)
        {
            // PDF file name built from the project file name
            string name = new FileInfo(prjFileName).FullName;
            string extension = new FileInfo(prjFileName).Extension;
            // Resolves to an absolute path and swaps the extension, so "C:\jobs\A.prj" becomes
            // "C:\jobs\A.pdf". With no extension, Extension is empty and ".pdf" is simply
            // appended.
            return name.Substring(0, name.Length - extension.Length) + @".pdf";
        }

        public static string create(string prjFileName, bool bShow = true)
        {

            // The derived name always ends in ".pdf", so the calls below insert the report
            // suffix just before the extension.
            string fileName = name(prjFileName);

            // On V-Fab the name has no directory, so it resolves against the process working
            // directory, and the viewer is never opened.
            if (Options.opt.isVFab)
            {
                bShow = false;
                try
                {
                    fileName = Options.opt.vfm_project_gid + "_Shop.pdf";
                }
                catch { }
            }
            else
            {
                try
                {
                    // Only the trailing ".pdf" extension is changed; the rest of the path stays.
                    fileName = fileName.Substring(0, fileName.Length - ".pdf".Length) + " - Shop.pdf";
                }
                catch { }
            }

            // only check opening a PDF if printing
            if (bShow)
            {
                // retry while the PDF is held open by another process
                bool bTryLoop = true;
                while (bTryLoop)
                {
                    try
                    {
                        // The open succeeds only if the file exists and no other process blocks
                        // it; the stream is closed right away. A missing file raises
                        // FileNotFoundException, whose low code is not 32 or 33, so probing stops
                        // and the report is written fresh.
                        using (var f = new FileStream(fileName, FileMode.Open)) { }

                        break;
                    }
                    catch (Exception ex)
                    {
                        // A sharing or lock violation means that they opened the PDF and left it open.
                        if (ex is IOException && (ex.HResult & 0xFFFF) is 32 or 33)
                        {
                            // Cancel returns "" before anything is generated; Retry logs the
                            // message and probes the file again.
                            if (MsgBox.Show(ex.Message, System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Cancel)
                            {
                                return "";
                            }
                            else
                            {
                                BelsaVia.log.fatal(BelsaVia.log.eApp.D6, ex.Message, false);
                            }
                        }
                        else
                        {
                            // Any other failure ends the probe and generation goes ahead
                            // regardless.
                            bTryLoop = false;
                        }
                    }
                }
            }

            try
            {
                PDFShopRpt.ShopRptManager shopRpt = new PDFShopRpt.ShopRptManager();
                // GenerateReport must run before Save. When abort_print is set during generation,
                // nothing is saved and "error" is returned.
                shopRpt.GenerateReport();

                if (shopRpt.abort_print)
                {
                    return "error";
                }

                shopRpt.Save(fileName);

                // The file is opened through its shell association, so whichever viewer is
                // registered for PDF files opens it. This is skipped in vList mode.
                if (bShow && !Options.opt.isVList)
                {
                    Process acrobat = new Process();
                    acrobat.StartInfo.FileName = fileName;
                    acrobat.StartInfo.ErrorDialog = true;
                    acrobat.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    acrobat.StartInfo.UseShellExecute = true;
                    acrobat.Start();
                }

            }
            catch (Exception e)
            {
                // Failures are logged and "error" is returned instead of the path.
                log.fatal(log.eApp.D6, "shop.cs unexpected error :" + e.Message, true);
                // The stack trace, inner exception and base exception are logged as separate
                // entries under the same prefix.
                log.fatal(log.eApp.D6, "shop.cs unexpected error :" + e.StackTrace, true);

                log.fatal(log.eApp.D6, "shop.cs unexpected error :" + e.InnerException, true);
                log.fatal(log.eApp.D6, "shop.cs unexpected error :" + e.GetBaseException(), true);
                return "error";
            }

            return fileName;
        }

    }

    /// <summary>
    /// Same flow as Shop with a "Stocklist" suffix, plus a test-mode branch. Here a failure returns
    /// "" rather than "error", and there is no abort check.
    /// </summary>
    internal static class StockList
    {
        public static quickText qt;

        public static string name(string prjFileName)
        {
            // PDF file name built from the project file name
            string name = new FileInfo(prjFileName).FullName;
            string extension = new FileInfo(prjFileName).Extension;
            return name.Substring(0, name.Length - extension.Length) + @".pdf";
        }

        public static string create(string prjFileName, bool bShow = true)
        {

            string fileName = name(prjFileName);

            // Don't show the PDF if Development or if V-Fab server
            if (Options.opt.isTest)
            {
                bShow = false;
                try
                {
                    fileName = fileName.Substring(0, fileName.Length - ".pdf".Length) + " - Stocklist.pdf";
                }
                catch { }
            }
            else
            if (Options.opt.isVFab)
            {
                bShow = false;
                try
                {
                    fileName = Options.opt.vfm_project_gid + "_Stocklist.pdf";
                }
                catch { }
            }
            else
            {
                try
                {
                    fileName = fileName.Substring(0, fileName.Length - ".pdf".Length) + " - Stocklist.pdf";
                }
                catch { }
            }

            // only check opening a PDF if printing
            if (bShow)
            {
                // retry while the PDF is held open by another process
                bool bTryLoop = true;
                while (bTryLoop)
                {
                    try
                    {
                        using (var f = new FileStream(fileName, FileMode.Open)) { }

                        break;
                    }
                    catch (Exception ex)
                    {
                        // A sharing or lock violation means that they opened the PDF and left it open.
                        if (ex is IOException && (ex.HResult & 0xFFFF) is 32 or 33)
                        {
                            if (MsgBox.Show(ex.Message, System.Windows.Forms.MessageBoxButtons.RetryCancel, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Cancel)
                            {
                                return "";
                            }
                            else
                            {
                                BelsaVia.log.fatal(BelsaVia.log.eApp.D6, ex.Message, false);
                            }
                        }
                        else
                        {
                            bTryLoop = false;
                        }
                    }
                }

            }

            try
            {
                PDFStockList.StockListManager stkList = new PDFStockList.StockListManager();
                stkList.GenerateReport();

                // Unlike the shop report, Save also receives the project file path.
                stkList.Save(fileName, prjFileName);

                if (bShow && !Options.opt.isVList)
                {
                    Process acrobat = new Process();
                    acrobat.StartInfo.FileName = fileName;
                    acrobat.StartInfo.ErrorDialog = true;
                    acrobat.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                    acrobat.StartInfo.UseShellExecute = true;
                    acrobat.Start();
                }

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.D6, "stocklist.cs unexpected error :" + e.Message, true);
                // Only the exception message is logged. The empty result matches the one returned
                // when the user cancels the retry prompt.
                return "";
            }

            return fileName;
        }
    }
}

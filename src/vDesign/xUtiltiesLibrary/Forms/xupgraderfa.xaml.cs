/*
 * Lets the user pick several RFA family files and opens and closes each one through the Revit
 * application from rt, logging progress in label1. For each file the flow is: show its name, skip
 * it if read-only, open and close it, then delete numbered backup copies beside it. An open
 * failure is logged and the loop moves on to the next file. "Done" is appended whether or not
 * files were chosen.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using ControlLib;
using Microsoft.Win32;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary.Forms
{
    public partial class xUpgradeRFA : Window
    {
        /// <summary>
        /// Kept so the select handler can reach the Revit Application through commandData.
        /// </summary>
        private RevitInfo rt;

        public xUpgradeRFA(RevitInfo rt)
        {
            InitializeComponent();
            this.rt = rt;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");

            label1.Text = "";
            btnSelect.Click += BtnSelect_Click;
            btnExit.Click += BtnExit_Click;
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void BtnSelect_Click(object sender, EventArgs e)
        {
            Autodesk.Revit.ApplicationServices.Application app = rt.commandData.Application.Application;
            // The log is cleared at the start of each selection run, so only the latest batch is
            // shown.
            label1.Text = "";

            using (var fileDialog = new System.Windows.Forms.OpenFileDialog())
            {
                fileDialog.InitialDirectory = @"C:\work\DS-FamilyGenerator\SourceFamilies";
                fileDialog.Filter = res.Str("RFA files (*.rfa)|*.rfa|All files (*.*)|*.*");
                fileDialog.FilterIndex = 1;
                fileDialog.RestoreDirectory = true;
                fileDialog.Multiselect = true;

                if (fileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    //Get the path of specified file
                    string[] filePaths = fileDialog.FileNames;
                    foreach (string file in filePaths)
                    {
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                        // A file inside the initial directory is listed by its relative path, for
                        // example sub\a.rfa. Any other file is shown with its full path.
                        string shownName = fileInfo.FullName.StartsWith(fileDialog.InitialDirectory + @"\", StringComparison.OrdinalIgnoreCase)
                            ? fileInfo.FullName.Substring(fileDialog.InitialDirectory.Length + 1)
                            : fileInfo.FullName;
                        label1.Text += shownName + Environment.NewLine;
                        // The loop runs on the UI thread, so DoEvents lets the label repaint after
                        // each name is added.
                        System.Windows.Forms.Application.DoEvents();
                        InvalidateVisual();
                        // Read-only files are reported and never opened, so their backups are not
                        // deleted either.
                        if (fileInfo.IsReadOnly)
                        {
                            label1.Text += res.Str("File is readonly, and will be ignored.") + Environment.NewLine;
                            continue;
                        }
                        try
                        {
                            app.OpenDocumentFile(file).Close();
                        }
                        catch (Exception ex)
                        {
                            // A file that fails to open is only logged, and the backup cleanup
                            // below is skipped for it.
                            label1.Text += string.Format(res.Str("Error: {0}"), ex.Message) + Environment.NewLine;
                            continue;
                        }
                        // Tries suffixes 0001 to 0008; for a.rfa it deletes a.0001.rfa through
                        // a.0008.rfa. Any delete error is swallowed, so locked or missing backups
                        // do not stop the batch.
                        for (int v = 1; v < 9; v++)
                        {
                            // The backup name is built by replacing only the file's extension.
                            string oldFile = System.IO.Path.ChangeExtension(file, ".000" + v.ToString() + ".rfa");
                            try
                            {
                                System.IO.File.Delete(oldFile);
                            }
                            catch { }
                        }
                    }

                    label1.Text += res.Str("Done") + Environment.NewLine;

                }
                else
                {
                    // Cancelling the dialog still appends "Done" to the log.
                    label1.Text += res.Str("Done") + Environment.NewLine;
                }
            }


        }
    }
}

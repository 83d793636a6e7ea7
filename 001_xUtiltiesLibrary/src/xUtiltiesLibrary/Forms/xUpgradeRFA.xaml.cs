/*
 * Lets the user pick one or more family files, opens and closes each through the Revit application
 * held in rt, and then deletes numbered copies next to it. Progress goes into label1, one line per
 * file plus any skip or error note, followed by a final Done. Everything happens inside the Select
 * click handler, on the UI thread.
 */
namespace xUtiltiesLibrary.Forms
{
    using ControlLib;
    using RevitCmdNameSpace;
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms;
    using System.Windows.Markup;
    using ZenbeRel;
    using Winforms = System.Windows.Forms;

    public class xUpgradeRFA : Window, IComponentConnector
    {
        /// <summary>
        /// Stored by the constructor; BtnSelect_Click uses its command data to reach the Revit
        /// application.
        /// </summary>
        private RevitInfo rt;
        internal System.Windows.Controls.TextBlock label1;
        internal ActionButton btnSelect;
        internal ActionButton btnExit;
        private bool _contentLoaded;

        public xUpgradeRFA(RevitInfo rt)
        {
            this.InitializeComponent();
            this.rt = rt;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            base.Icon = res.imageSourceIcon("viking1");
            label1.Text = "";
            btnSelect.Click += new EventHandler(BtnSelect_Click);
            btnExit.Click += new EventHandler(BtnExit_Click);
        }

        private void BtnExit_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private void BtnSelect_Click(object sender, EventArgs e)
        {
            Autodesk.Revit.ApplicationServices.Application app = this.rt.commandData.Application.Application;
            // Clears the output of a previous run.
            this.label1.Text = "";
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.InitialDirectory = "C:\\work\\DS-FamilyGenerator\\SourceFamilies";
                openFileDialog.Filter = res.Str("RFA files (*.rfa)|*.rfa|All files (*.*)|*.*");
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;
                openFileDialog.Multiselect = true;
                if (openFileDialog.ShowDialog() == Winforms.DialogResult.OK)
                {
                    foreach (string fileName in openFileDialog.FileNames)
                    {
                        FileInfo fileInfo = new FileInfo(fileName);
                        // Files under the initial folder are shown relative to it; the check
                        // includes the trailing backslash, so a sibling folder sharing the same
                        // prefix is not trimmed. For a folder D, the file D\Sub\a.rfa is shown as
                        // Sub\a.rfa.
                        string shownName = fileInfo.FullName.StartsWith(openFileDialog.InitialDirectory + "\\", StringComparison.OrdinalIgnoreCase) ? fileInfo.FullName.Substring(openFileDialog.InitialDirectory.Length + 1) : fileInfo.FullName;
                        label1.Text = label1.Text + shownName + Environment.NewLine;
                        // The loop blocks the UI thread, so DoEvents pumps pending messages and
                        // the label can repaint before the next file is opened.
                        System.Windows.Forms.Application.DoEvents();
                        this.InvalidateVisual();
                        // Read-only files are reported and skipped before Revit is asked to open
                        // them.
                        if (fileInfo.IsReadOnly)
                        {
                            label1.Text = label1.Text + res.Str("File is readonly, and will be ignored.") + Environment.NewLine;
                            continue;
                        }
                        try
                        {
                            // Any exception from opening or closing is written to the label, and
                            // the file is skipped, including its copy cleanup.
                            app.OpenDocumentFile(fileName).Close();
                        }
                        catch (Exception ex)
                        {
                            label1.Text = label1.Text + string.Format(res.Str("Error: {0}"), ex.Message) + Environment.NewLine;
                            continue;
                        }
                        // Deletes numbered copies name.0001.rfa to name.0008.rfa; at i = 3,
                        // pipe.rfa becomes pipe.0003.rfa. If the path has no lowercase .rfa,
                        // Replace returns it unchanged and the loop stops at once. File.Delete
                        // does not throw for a missing file, and any other delete error is
                        // ignored.
                        string text = fileName;
                        for (int i = 1; i < 9; i++)
                        {
                            string oldValue = text.Replace(".rfa", ".000" + i + ".rfa");
                            if (oldValue == text)
                            {
                                break;
                            }
                            try
                            {
                                File.Delete(oldValue);
                            }
                            catch
                            {
                            }
                        }
                    }
                    // Done is appended on both paths: after the file loop when the dialog returns
                    // OK, and below when it is cancelled. The return keeps it from being written
                    // twice.
                    System.Windows.Controls.TextBlock textBlock = this.label1;
                    textBlock.Text = textBlock.Text + res.Str("Done") + Environment.NewLine;
                    return;
                }
                System.Windows.Controls.TextBlock textBlock2 = this.label1;
                textBlock2.Text = textBlock2.Text + res.Str("Done") + Environment.NewLine;
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!_contentLoaded)
            {
                _contentLoaded = true;
                Uri resourceLocator = new Uri("/vDesign;component/utilitieslibrary/xupgraderfa/xupgraderfa.xaml", UriKind.Relative);
                System.Windows.Application.LoadComponent(this, resourceLocator);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((xUpgradeRFA)target).Loaded += new RoutedEventHandler(this.Window_Loaded);
                    break;

                case 2:
                    label1 = (System.Windows.Controls.TextBlock)target;
                    break;

                case 3:
                    btnSelect = (ActionButton)target;
                    break;

                case 4:
                    btnExit = (ActionButton)target;
                    break;

                default:
                    _contentLoaded = true;
                    break;
            }
        }
    }
}

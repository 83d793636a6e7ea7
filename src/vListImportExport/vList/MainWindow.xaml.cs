/*
 * Runs the program as a command-line tool driven by its arguments. The constructor handles the
 * modes that end at once: "test" runs the test suite and "datacheck" validates data, and each
 * shuts down with its result as the exit code. Any other mode builds the window only when a file
 * argument follows it; otherwise usage is shown and the exit code is 1. When the window loads,
 * Window_Loaded reads the same arguments again, dispatches to TYL import, LANVOZO import or
 * export, then closes the project file and the window and shuts down.
 */
using System;
using System.IO;
using System.Windows;

namespace vList
{
    #region MainWindow
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so it can be read without a window instance; it is set true only in the "test"
        /// branch, before Testing.tests.Run starts.
        /// </summary>
        public static bool testMode;
        public bool isDesktop { get; internal set; }
        public static string prjOpenFileName { get; set; }
        public MainWindow()
        {
            // args[0] is the program path, so Length > 1 means at least one real argument; e.g.
            // "vList.exe export a.vlist out" gives args[1] = "export" and args[2] = "a.vlist".
            string[] args = Environment.GetCommandLineArgs();
            if (Environment.GetCommandLineArgs().Length > 1)
            {
                string cmd = args[1];
                if (cmd == "test")
                {
                    testMode = true;
                    int returnErr = Testing.tests.Run();
                    Application.Current.Shutdown(returnErr);
                    return;
                }
                // The "test" check runs first, so tests start without this icon or the English
                // culture; every other mode gets both before doing anything else.
                this.Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
                ZenbeRel.res.setCulture("en", true);
                if (cmd == "datacheck")
                {
                    // The component table is opened before validation, and the value from
                    // check(true) becomes the process exit code.
                    vListData.table.openComponent();
                    int returnErr = vListData.ValidateData.check(true);
                    Application.Current.Shutdown(returnErr);
                    return;
                }
                else
                if (args.Length > 2)
                {
                    InitializeComponent();
                    return;
                }

                // Reached when a mode is given without a file argument.
                BelsaVia.MsgBox.Show("Command line \nArg 1- import,export,test import , test export\nArg 2- full path to file\nArg 3- (export only) destination path\nArg 4- (export only) network path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                Application.Current.Shutdown(1);
                return;
            }
            // Reached when there are no arguments at all.
            BelsaVia.MsgBox.Show("Command line \nArg 1- import,export,test import , test export\nArg 2- full path to file\nArg 3- (export only) destination path\nArg 4- (export only) network path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            Application.Current.Shutdown(1);
        }

        /// <summary>
        /// The constructor guarantees args[1] and args[2] exist.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string[] args = Environment.GetCommandLineArgs();
            string mode = args[1];
            string file = args[2];
            // Passed as false to each import and export call below.
            bool textOut = false;
            // Nothing to do here for "test", because the constructor already ran the tests and
            // shut down.
            if (mode == "test")
                return;
            ZenbeRel.res.setCulture("en", true);
            if (mode == "datacheck")
            {
                int result = vListData.ValidateData.check(true);
            }
            else if (mode == "tyl")
            {
                // The optional fourth argument is used only if it is a network path; its extension
                // is replaced so the project name ends in .vlist, e.g. "job.xml" becomes
                // "job.vlist".
                string networkfile = (args.Length > 3) ? args[3] : "";
                if (BelsaVia.CheckFilePath.PathIsNetworkPath(networkfile))
                {
                    vList.helpers.fileManager.prjFileNameNetwork = Path.ChangeExtension(networkfile, ".vlist");
                    vList.helpers.fileManager.isNetworkFile = true;
                }
                // A nonzero error code from the import asks the application to shut down with code
                // 1.
                int err = TYL.tyl.import(file, textOut);
                if (err != 0) Application.Current.Shutdown(1);
            }
            else if (mode == "import")
            {
                string networkfile = (args.Length > 3) ? args[3] : "";
                if (BelsaVia.CheckFilePath.PathIsNetworkPath(networkfile))
                {
                    vList.helpers.fileManager.prjFileNameNetwork = Path.ChangeExtension(networkfile, ".vlist");
                    vList.helpers.fileManager.isNetworkFile = true;
                }
                int err = LANVOZO.lanvozo.import(file, textOut);
                if (err != 0) Application.Current.Shutdown(1);
            }
            else if (mode == "export")
            {
                // Export opens the project in args[2] before setting network info and export mode,
                // and calls export only after both are set.
                vList.helpers.fileManager.openProject(true, file);
                string outputFilePath = (args.Length > 3) ? args[3] : "";
                // Unlike import, any non-empty fifth argument is taken as the network file exactly
                // as given, with no network-path check and no extension change.
                string networkFile = (args.Length > 4) ? args[4] : "";
                if (!string.IsNullOrEmpty(networkFile))
                {
                    vList.helpers.fileManager.prjFileNameNetwork = networkFile;
                    vList.helpers.fileManager.isNetworkFile = true;
                }
                vList.helpers.fileManager.setExportMode();
                int err = LANVOZO.lanvozo.export(file, outputFilePath, textOut);
                if (err != 0) Application.Current.Shutdown(1);
            }
            else
            {
                BelsaVia.MsgBox.Show("Command line \nArg 1- import,export,test import , test export\nArg 2- full path to file\nArg 3- (export only) destination path\nArg 4- (export only) network path", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                Application.Current.Shutdown(1);
            }
            // Each mode that did not return above ends here: the project is closed with false,
            // then the window is closed and shutdown is requested.
            vList.helpers.fileManager.close(false);
            Close();
            Application.Current.Shutdown(0);
        }

    }
    #endregion
}

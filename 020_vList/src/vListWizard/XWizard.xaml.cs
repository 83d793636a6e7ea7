/*
 * Hosts the wizard, a window with its own title bar and close button whose frame shows one page at
 * a time. goToPage is the entry point. It closes any open wizard and builds a new one, then
 * records it in DalsaVia.appInfo.wizardWindow and navigates the frame to the page for the
 * requested enum value. Finally it shows the window modally or not. Pages resize the window and
 * close it through close(). The window closes itself when the project changes and reports its
 * position through the static wizardEvent while closing.
 */
using ControlLib;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for XWizard.xaml
    /// </summary>
    public partial class vWizard : Window
    {
        /// <summary>
        /// Static, so subscribers are shared by every wizard instance and stay attached after any
        /// window closes.
        /// </summary>
        public static event wizardEventDelegate wizardEvent;
        /// <summary>
        /// Both payload arguments are optional; for "closing" they carry the window's Top and Left.
        /// </summary>
        public delegate void wizardEventDelegate(string action, object obj1 = null, object obj2 = null);

        /// <summary>
        /// Values follow declaration order from 0, so the numbers in the names are not the numeric
        /// values; for example p61_BulkDelete is 3.
        /// </summary>
        public enum eWizardPage
        {
            p01_Open = 0,

            p07_Mappings,

            p60_CopyJobInformation,

            p61_BulkDelete,
            p62_BulkChange,
            p63_MoveTo,
            p63_MoveFittings,
            p63_AutoSplit,
            p64_SplitJob,
            p65_MoveGG,

            p80_PickAPart,
            p80_PickAFitting,
            p80_PickALabor,
            p80_PickAPipe,

            p40_HangerNoFamily,
            p40_HangerManyFamily,

            p50_CreateLine,

            p80_PickAComponent,

            p80_PickACoupling,
            p90_ChooseMapPipe,
            p90_ChooseDefaultWeldPipe,
            p90_ChooseDefaultThreadPipe,

            p98_PikAHLFPart,
        }
        
        public vWizard()
        {
            VikingControl.blueTurtle();

            InitializeComponent();

            this.Icon = res.imageSourceIcon("viking1");

            wTitleBar.MouseDown += wTitleBar_MouseDown;
            btnClose.Click += btnClose_Click;
            this.Closed += XWizard_Closed;
            this.Closing += VWizard_Closing;

            // The handler is on a static event, which keeps this window reachable until
            // XWizard_Closed removes it.
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent; 
        }
        private void VWizard_Closing(object sender, CancelEventArgs e)
        {
            // Top is passed as obj1 and Left as obj2.
            wizardEvent?.Invoke("closing", this.Top, this.Left);
        }
        public static void wizardevent(string action, object obj1 = null, object obj2 = null)
        {
            wizardEvent?.Invoke(action, obj1, obj2);
        }
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Both arguments are ignored: any project change, initial or not, closes the wizard.
            this.Close();
        }
        private void XWizard_Closed(object sender, EventArgs e)
        {
            // Clears the shared reference so goToPage and close() see no open wizard.
            DalsaVia.appInfo.wizardWindow = null;
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

            res.normalCursor(true);
        }
        public static void goToPage(eWizardPage pg, bool modal = false, object extraData = null)
        {
            // Closing runs the old window's Closed handler, which nulls wizardWindow; doing it
            // before the assignment below keeps that handler from clearing the new reference.
            DalsaVia.appInfo.wizardWindow?.Close();

            // A modal wizard starts hidden and is shown by ShowDialog at the end; a non-modal one
            // is visible at once.
            DalsaVia.appInfo.wizardWindow = new vWizard
            {
                Visibility = modal ? Visibility.Hidden : Visibility.Visible
            };

            DalsaVia.appInfo.wizardWindow.Activate();

            // Default size only; page constructors run after this and may override it, as the
            // Page90 pages do with 250x175.
            DalsaVia.appInfo.wizardWindow.Width = 400;
            DalsaVia.appInfo.wizardWindow.Height = 300;

            // Pages that take the window get it from appInfo.wizardWindow, which already holds the
            // new instance here.
            switch (pg)
            {
                case eWizardPage.p01_Open: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page01_Open()); break;

                case eWizardPage.p07_Mappings: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page07_Mappings(null)); break;

                case eWizardPage.p40_HangerManyFamily: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page40_ManyHangerFamily(extraData)); break;
                case eWizardPage.p40_HangerNoFamily: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page40_NoHangerFamily(extraData)); break;
                
                case eWizardPage.p90_ChooseMapPipe: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(DalsaVia.appInfo.wizardWindow)); break;
                case eWizardPage.p90_ChooseDefaultWeldPipe: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page90_ChooseDefaultWeldPipe(DalsaVia.appInfo.wizardWindow)); break;
                case eWizardPage.p90_ChooseDefaultThreadPipe: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page90_ChooseDefaultThreadPipe(DalsaVia.appInfo.wizardWindow)); break;

                case eWizardPage.p80_PickAPart: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAPart()); break;
                case eWizardPage.p80_PickAFitting: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAFitting(DalsaVia.appInfo.wizardWindow, extraData)); break;
                case eWizardPage.p80_PickALabor: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickALabor(DalsaVia.appInfo.wizardWindow));  break;
                case eWizardPage.p80_PickAPipe: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAPipe(DalsaVia.appInfo.wizardWindow)); break;
                case eWizardPage.p80_PickACoupling: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickACoupling(DalsaVia.appInfo.wizardWindow, extraData)); break;

                case eWizardPage.p80_PickAComponent: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAComponent()); break;

                case eWizardPage.p50_CreateLine: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page50_CreateLine(extraData)); break;

                case eWizardPage.p60_CopyJobInformation: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page60_CopyJobInformation()); break;

                case eWizardPage.p61_BulkDelete: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page61_BulkDelete()); break;
                case eWizardPage.p62_BulkChange: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page62_BulkChange(extraData)); break;
                case eWizardPage.p63_MoveTo: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page63_MoveTo(extraData)); break;
                case eWizardPage.p63_MoveFittings: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page63_MoveFittings()); break;
                case eWizardPage.p63_AutoSplit: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page63_AutoSplit()); break;
                case eWizardPage.p64_SplitJob: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page64_CopyUtils()); break;
                case eWizardPage.p65_MoveGG: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page65_MoveGG()); break;

                case eWizardPage.p98_PikAHLFPart: DalsaVia.appInfo.wizardWindow._mainFrame.Navigate(new Page98_PickAHLFPart(DalsaVia.appInfo.wizardWindow, extraData)); break;

                // Every declared enum value has a case, so this is reached only for a value cast
                // from an integer outside the enum; it logs and then throws.
                default:
                {
                    log.fatal(log.eApp.revitPlugin, "Unknow pageid:" + pg.ToString(), true);
                    throw new Exception("Unknow page" + pg.ToString());
                }
            }

            if (modal)
            {
                // Blocks until the wizard closes, whereas Show below returns immediately.
                DalsaVia.appInfo.wizardWindow.ShowDialog();
            }
            else
            {
                DalsaVia.appInfo.wizardWindow.Show();
            }
        }
        public void btnClose_Click(object sender, RoutedEventArgs e)
        {
            close();
        }
        public void close()
        {
            // Close raises Closed, whose handler already clears wizardWindow; the assignment below
            // repeats that.
            this.Close();

            DalsaVia.appInfo.wizardWindow = null;
        }

        private void wTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the window's own title bar move it, and it must only be called while
            // the left button is down.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}

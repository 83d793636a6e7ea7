/*
 * Hosts one wizard page at a time in a single window. The static goToPage closes whatever wizard
 * appInfo.wizardWindow holds, builds a new one, points its frame at the page chosen by the enum
 * value, and shows it either modelessly or as a dialog. While open, the window closes itself on
 * any fileManager project change. Its Closed handler unsubscribes from fileManager and clears
 * appInfo.wizardWindow. The static wizardEvent carries string-keyed actions; the window raises
 * "closing" with its position, and other code can raise it through wizardevent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vList.helpers;
using BelsaVia;

using ZenbeRel;
using DalsaVia;

namespace vListWizard {
    /// <summary>
    /// Interaction logic for vWizard.xaml
    /// </summary>
    public partial class vWizard : Window {
        /// <summary>
        /// Being static, handlers stay attached across every wizard instance. Subscribers must
        /// detach themselves.
        /// </summary>
        public static event wizardEventDelegate wizardEvent;
        /// <summary>
        /// The action string selects the meaning and the two objects are optional payload; for
        /// "closing", obj1 is Top and obj2 is Left.
        /// </summary>
        public delegate void wizardEventDelegate(string action, object obj1 = null, object obj2 = null);

        /// <summary>
        /// Each declared value has its own case in goToPage's switch. Only a value cast from an
        /// undeclared number reaches the default branch.
        /// </summary>
        public enum eWizardPage {
            p01_Open,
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



            p98_PikAHLFPart
        }


        /// <summary>
        /// ControlLib.VikingControl.blueTurtle runs before InitializeComponent, so it runs before
        /// the XAML content is built.
        /// </summary>
        public vWizard() {
            ControlLib.VikingControl.blueTurtle();
            InitializeComponent();
            this.Icon = res.imageSourceIcon("viking1");
            wTitleBar.MouseDown += wTitleBar_MouseDown;
            btnClose.Click += btnClose_Click;
            this.Closed += XWizard_Closed;
            this.Closing += vWizard_Closing;
            // This subscription to a static event is removed in the Closed handler, so a closed
            // wizard is no longer referenced by fileManager.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;


        }

        private void vWizard_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Raised while the window still has its position, so subscribers receive the last Top
            // and Left, boxed as doubles.
            wizardEvent?.Invoke("closing",Top, Left);

        }


        /// <summary>
        /// Lets code outside the window raise the static event. It does nothing when no handler is
        /// attached.
        /// </summary>
        public static void wizardevent(string action, object obj1 = null, object obj2 = null)
            => wizardEvent?.Invoke(action, obj1, obj2);


        /// <summary>
        /// Every project change closes the wizard, whatever the action or bInitial value.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial) {
            Close();
        }


        private void XWizard_Closed(object sender, System.EventArgs e) {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            // Clearing the shared reference tells goToPage and other users that no wizard is open.
            appInfo.wizardWindow = null;
            res.normalCursor();

        }

        public static void goToPage(eWizardPage pg, bool modal = false, object extraData = null) {
            // Closing the old wizard runs its Closed handler, which sets appInfo.wizardWindow to
            // null before the next line stores the new window.
            appInfo.wizardWindow?.Close();

            // A modal wizard starts collapsed and only becomes visible when ShowDialog displays
            // it.
            appInfo.wizardWindow = new vWizard() { Visibility = modal ? Visibility.Collapsed : Visibility.Visible };
            appInfo.wizardWindow.Activate();

            // Every call resets the size to 400 by 300, whichever page is chosen.
            appInfo.wizardWindow.Width = 400;
            appInfo.wizardWindow.Height = 300;

            switch (pg) {
                case eWizardPage.p01_Open: appInfo.wizardWindow._mainFrame.Navigate(new Page01_Open()); break;


                case eWizardPage.p07_Mappings: appInfo.wizardWindow._mainFrame.Navigate(new Page07_Mappings()); break;

                case eWizardPage.p40_HangerManyFamily: appInfo.wizardWindow._mainFrame.Navigate(new Page40_ManyHangerFamily(extraData)); break;
                case eWizardPage.p40_HangerNoFamily: appInfo.wizardWindow._mainFrame.Navigate(new Page40_NoHangerFamily(extraData)); break;

                //----------------90s

                case eWizardPage.p90_ChooseMapPipe: appInfo.wizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(appInfo.wizardWindow)); break;
                // Pages built with appInfo.wizardWindow get their hosting window, and only some
                // pages also get extraData.
                case eWizardPage.p90_ChooseDefaultWeldPipe: appInfo.wizardWindow._mainFrame.Navigate(new Page90_ChooseDefaultWeldPipe(appInfo.wizardWindow)); break;
                case eWizardPage.p90_ChooseDefaultThreadPipe: appInfo.wizardWindow._mainFrame.Navigate(new Page90_ChooseDefaultThreadPipe(appInfo.wizardWindow)); break;
                


                case eWizardPage.p80_PickAPart: appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAPart()); break;
                case eWizardPage.p80_PickAFitting: appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAFitting(appInfo.wizardWindow, extraData)); break;
                case eWizardPage.p80_PickALabor: appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickALabor(appInfo.wizardWindow)); break;
                case eWizardPage.p80_PickAPipe: appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAPipe(appInfo.wizardWindow)); break;
                case eWizardPage.p80_PickACoupling: appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickACoupling(appInfo.wizardWindow, extraData)); break;
                case eWizardPage.p80_PickAComponent: appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAComponent()); break;

                case eWizardPage.p50_CreateLine: appInfo.wizardWindow._mainFrame.Navigate(new Page50_CreateLine(extraData)); break;

                case eWizardPage.p60_CopyJobInformation: appInfo.wizardWindow._mainFrame.Navigate(new Page60_CopyJobInformation()); break;

                case eWizardPage.p61_BulkDelete: appInfo.wizardWindow._mainFrame.Navigate(new Page61_BulkDelete()); break;
                case eWizardPage.p62_BulkChange: appInfo.wizardWindow._mainFrame.Navigate(new Page62_BulkChange(extraData)); break;
                case eWizardPage.p63_MoveTo: appInfo.wizardWindow._mainFrame.Navigate(new Page63_MoveTo(extraData)); break;
                case eWizardPage.p63_MoveFittings: appInfo.wizardWindow._mainFrame.Navigate(new Page63_MoveFittings()); break;
                case eWizardPage.p63_AutoSplit: appInfo.wizardWindow._mainFrame.Navigate(new Page63_AutoSplit()); break;
                // p64_SplitJob opens Page64_CopyUtils.
                case eWizardPage.p64_SplitJob: appInfo.wizardWindow._mainFrame.Navigate(new Page64_CopyUtils()); break;
                case eWizardPage.p65_MoveGG: appInfo.wizardWindow._mainFrame.Navigate(new Page65_MoveGG()); break;

                case eWizardPage.p98_PikAHLFPart: appInfo.wizardWindow._mainFrame.Navigate(new Page98_PickAHLFPart(appInfo.wizardWindow, extraData)); break;



                default:
                    // Logs the unknown value as fatal before throwing, so the log records it even
                    // if a caller catches the exception.
                    log.fatal(log.eApp.vListWizard, "Unknow pageid:" + pg.ToString());
                    throw new Exception("Unknow page" + pg.ToString());
            }


            // ShowDialog blocks the caller until the wizard closes, while Show returns at once.
            if (modal) {
                appInfo.wizardWindow.ShowDialog();
            } else {
                appInfo.wizardWindow.Show();
            }



        }



        public void btnClose_Click(object sender, RoutedEventArgs e) {
            close();
            return;
        }

        /// <summary>
        /// The shared reference is set to null after Close returns, even if a Closing handler
        /// cancelled the close.
        /// </summary>
        public void close() {
            this.Close();
            appInfo.wizardWindow = null;
        }



        private void wTitleBar_MouseDown(object sender, MouseButtonEventArgs e) {
            // DragMove needs the left button held down and throws otherwise, so other buttons are
            // ignored and the custom title bar moves the window.
            if (e.ChangedButton == MouseButton.Left) {
                this.DragMove();
            }
            return;
        }



        /// <summary>
        /// Has no body, so this handler does no work when the window loads.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {


        }
    }
}

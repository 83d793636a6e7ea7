/*
 * A borderless window that hosts wizard pages in _mainFrame and is tracked globally through
 * appInfo.wizardWindow. goToPage is the static entry point: it closes any current wizard, creates
 * a new one, moves to the page for the given enum value, and shows it either modally or
 * modelessly. A static wizardEvent carries named actions to listeners, and closing raises
 * "closing" with the window position. When the window has closed it clears the global reference,
 * even for a temporary second wizard. This is why Page15_MapExportPipe saves and restores
 * appInfo.wizardWindow around its pipe picker.
 */
using ControlLib;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using DalsaVia;
using vList.helpers;

namespace vListWizard {
    /// <summary>
    /// This window contains 'pages' of selection controls.
    /// It keeps track of a global window, so only one can be displayed at a time.
    /// </summary>
    public partial class vWizard : Window
    {
        /// <summary>
        /// goToPage handles only five of these values, and any other value ends in its default
        /// branch.
        /// </summary>
        public enum eWizardPage
        {
            p01_Open,
            p07_Mappings,
            p10_MapImportPipe,
            p11_MapImportParts,
            p12_MapImportHangers,
            p40_HangerNoFamily,
            p40_HangerManyFamily,
            p15_MapExportPipe,
            p80_PickAPart,
            p50_CreateLine,
            p80_PickAComponent,
            p80_PickAFitting,
            p80_PickAPipe,
            p90_ChooseMapPipe,
            p90_ChooseDefaultWeldPipe,
            p90_ChooseDefaultThreadPipe,
            p18_Shop,
            p19_Field,
            p20_Stocklist,
            p21_EmailOptions,
        }
        public delegate void wizardEventDelegate(string action, object obj1 = null, object obj2 = null);
        /// <summary>
        /// The event is static, so subscribers stay attached beyond the life of any single window.
        /// </summary>
        public static event wizardEventDelegate wizardEvent;
        //---Main Window -----

        public vWizard()
        {
            // The window is resized and titled later by its pages.
            VikingControl.blueTurtle();
            InitializeComponent();
            Icon = res.imageSourceIcon("vList_icon");
            //Events
            wTitleBar.MouseDown += WTitleBar_MouseDown;
            btnClose.Click += btnClose_Click;
            Closed += XWizard_Closed;
            Closing += VWizard_Closing;
            // This window subscribes here and unsubscribes in the Closed handler, so the event
            // source does not keep a closed window alive.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void VWizard_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The first object is Top and the second is Left, so listeners must read them in that
            // order.
            wizardEvent?.Invoke("closing", Top, Left);

        }

        /// <summary>
        /// Only the declaring type may invoke an event, so this method lets other code raise
        /// wizardEvent.
        /// </summary>
        public static void wizardevent(string action, object obj1 = null, object obj2 = null)
        {
            wizardEvent?.Invoke(action, obj1, obj2);
        }


        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }
        /// <summary>
        /// Window closed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void XWizard_Closed(object sender, EventArgs e)
        {
            res.normalCursor(true);
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            // This runs for every vWizard, so closing a temporary wizard also clears the global
            // reference.
            appInfo.wizardWindow = null;
        }

        public static void goToPage(eWizardPage pg, bool modal = false, object extraData = null)
        {
            // Closing the old window runs its Closed handler, which clears the global reference
            // before it is assigned again below.
            appInfo.wizardWindow?.Close();
            // A modal window starts hidden, because making it visible would show it at once, and
            // ShowDialog does not accept a window that is already shown.
            appInfo.wizardWindow = new vWizard()
            {
                Visibility = modal ? Visibility.Hidden : Visibility.Visible,
                Width = 400,
                Height = 300
            };

            switch (pg)
            {
                case eWizardPage.p10_MapImportPipe:
                    appInfo.wizardWindow._mainFrame.Navigate(new Page10_MapImportPipe(extraData));
                    break;
                case eWizardPage.p11_MapImportParts:
                    appInfo.wizardWindow._mainFrame.Navigate(new Page11_MapImportParts(extraData));
                    break;
                case eWizardPage.p12_MapImportHangers:
                    appInfo.wizardWindow._mainFrame.Navigate(new Page12_MapImportHangers(extraData));
                    break;
                case eWizardPage.p15_MapExportPipe:
                    appInfo.wizardWindow._mainFrame.Navigate(new Page15_MapExportPipe());
                    break;
                
                case eWizardPage.p80_PickAPipe:
                    appInfo.wizardWindow._mainFrame.Navigate(new Page80_PickAPipe(appInfo.wizardWindow));
                    break;
                // The error is logged before the exception is thrown, and the new window is left
                // created but not shown.
                default:
                    log.fatal(log.eApp.wizard, "Unknow pageid:" + pg.ToString(), true);
                    throw new Exception("Unknow page" + pg.ToString());
            }

            // ShowDialog blocks until the window closes, so a modal caller can read page results
            // right after this call.
            if (modal)
                appInfo.wizardWindow.ShowDialog();
            else
                appInfo.wizardWindow.Show();
        }

        //---[ X button clicked ]-------------------
        public void btnClose_Click(object sender, RoutedEventArgs e)
        {
            close();
        }


        public void close()
        {
            Close();
        }

        private void WTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }
    }
}

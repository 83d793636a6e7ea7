/*
 * Hosts a frame that loads the create-lines XAML and keeps the pipe line passed in as the static
 * currentPipeLine. The page remembers where the wizard window was when it closed, so the next
 * instance reopens there. It listens on the static vWizard.wizardEvent. A "closing" action
 * delivers the window top in obj1 and left in obj2, and a "stocklistdone" action closes the
 * window. The handler is attached in the constructor and again on load, and detached on unload.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RevitTraceInterface;
using DalsaVia;

namespace vListWizard
{
    /// <summary>
    /// Interaction logic for Page50_CreateLine.xaml
    /// </summary>
    public partial class Page50_CreateLine : Page
    {
        public static InterfacePaths currentPipeLine;
        /// <summary>
        /// Both fields stay 0 until a "closing" event stores a position. A window that was closed
        /// exactly at 0,0 is therefore centred again.
        /// </summary>
        private static double startupX=0;
        private static double startupY=0;

        public Page50_CreateLine(object extraData)
        {
            appInfo.wizardWindow.Width = 300;
            appInfo.wizardWindow.Height = 450;

            this.InitializeComponent();
            // The first open, with both values 0, centres on the owner. After a "closing" event
            // stored, for example, top 120 and left 300, the window opens manually at exactly that
            // spot.
            if ((startupX == 0) && (startupY == 0))
                appInfo.wizardWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            else
            {
                appInfo.wizardWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                appInfo.wizardWindow.Top = startupY;
                appInfo.wizardWindow.Left = startupX;
            }
            // A non-null argument that is not an InterfacePaths throws InvalidCastException here.
            currentPipeLine = (InterfacePaths)extraData;
            frameCreateLines.Source = new Uri("../../frames/frame createLines.xaml", UriKind.Relative);
            // The event is static, so the handler is detached when the page unloads and
            // attached again when it loads.
            vWizard.wizardEvent -= VWizard_wizardEvent;
            vWizard.wizardEvent += VWizard_wizardEvent;
        }

        private void VWizard_wizardEvent(string action, object obj1=null, object obj2=null)
        {
            if(action=="stocklistdone")
            {
                // The null-conditional call does nothing when no wizard window is set.
                appInfo.wizardWindow?.close();
            }
            if(action=="closing")
            {
                try
                {
                    // The casts need boxed doubles. If obj1 casts but obj2 does not, only startupY
                    // is updated before the catch swallows the exception.
                    startupY = (double)obj1;
                    startupX = (double)obj2;
                }
                catch
                {

                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            vWizard.wizardEvent -= VWizard_wizardEvent;
            vWizard.wizardEvent += VWizard_wizardEvent;
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            vWizard.wizardEvent -= VWizard_wizardEvent;
        }
    }
}

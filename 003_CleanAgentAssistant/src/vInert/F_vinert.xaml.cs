/*
 * Ties the Developer window to the localization event. Loading subscribes, localizes and binds the
 * controls; unloading unsubscribes.
 */
using System.Windows;

namespace vInert
{
    namespace Dialogs
    {
        public partial class Developer : Window
        {
            public void eventsOn()
            {
                // Removing first means repeated loads never add a second handler; removing a
                // handler that is not attached does nothing.
                eventsOff();
                ZenbeRel.res.localizationEvent += localize;
            }
            private void eventsOff()
            {
                ZenbeRel.res.localizationEvent -= localize;
            }
            /// <summary>
            /// The default argument lets this run both as the event handler and directly from
            /// Page_Loaded.
            /// </summary>
            private void localize(string Name = "")
            {
            }
            /// <summary>
            /// Subscribes on load; Page_Unloaded unsubscribes, so the window is released from
            /// the localization event after it closes.
            /// </summary>
            private void Page_Loaded(object sender, RoutedEventArgs e)
            {
                eventsOn();
                localize();
                bindControls();
            }
            private void Page_Unloaded(object sender, RoutedEventArgs e)
            {
                eventsOff();
            }
            private void bindControls()
            {

            }
        }
    }
}

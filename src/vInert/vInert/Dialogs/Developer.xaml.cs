/*
 * Declares the imports for a developer dialog window. Once loaded, it subscribes to the
 * localization event, applies localized text and binds its controls; on unload it unsubscribes.
 */
#region Directives
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using ZenbeRel;
using Zenvizo;
using Wpf = System.Windows.Controls;
using System.Data;
using FenmeRia;
using System.Windows.Interop;
using System.Windows.Media.Media3D;
using DataTable = System.Data.DataTable;
using CleanAgentAssistant.helpers;
using xDesignManagerData;
using Autodesk.Revit.DB.Events;
using Visibility = System.Windows.Visibility;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Windows.Media.Effects;
using vInert;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using SelectionMode = System.Windows.Controls.SelectionMode;
using DataGrid = System.Windows.Controls.DataGrid;
#endregion
namespace vInert.Dialogs
{
    public partial class Developer : System.Windows.Window
    {
        public Developer()
        {
            InitializeComponent();
            // The window icon comes from the resource image named zenvizo1.
            this.Icon = res.imageSourceIcon("zenvizo1");
        }

        #region eventsOnOff

        public void eventsOn()
        {
            // Unsubscribing first keeps repeated calls from attaching localize twice, since
            // removing a handler that is not attached does nothing.
            eventsOff();
            res.localizationEvent += localize;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
        }

        // this is where you update text in case the UI language is changed
        private void localize(string Name = "")
        {
        }

        #endregion

        #region formEvents

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // set up events
            eventsOn();

            // localization
            localize();

            // init data
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Pairs with eventsOn in Page_Loaded, so the localization event no longer calls into
            // this window after it unloads.
            eventsOff();
        }

        #endregion


        private void bindControls()
        {
        }
    }
}

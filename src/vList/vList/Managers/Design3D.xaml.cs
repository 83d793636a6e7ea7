/*
 * Hosts a 3D design view whose drawing and zoom are handled by a DrawModel that also serves as the
 * window's data context. The constructor builds the model, draws it, schedules a first zoom one
 * second later on the UI thread, sets the localized texts and subscribes to events. Zoom events go
 * to the model, language changes re-run the localization, and closing the window removes these
 * subscriptions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using Point = System.Windows.Point;

using System.Windows.Media.Media3D;

namespace vList.Managers
{
    /// <summary>
    /// Interaction logic for Design3D.xaml
    /// </summary>
    public partial class Design3D : Window
    {


        /// <summary>
        /// Assigned once in setContext; all drawing, zoom and label refresh calls go through it.
        /// </summary>
        DrawModel drawModel;
        public Design3D()
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
            // Must run before draw, because setContext is what assigns drawModel.
            setContext();
            drawModel.draw();
            // The scheduler captured from the current context runs firstZoom on the UI thread,
            // about one second after the first draw.
            Task.Delay(1000).ContinueWith(_ =>
            {
                drawModel.firstZoom();
            }, TaskScheduler.FromCurrentSynchronizationContext());

            localize();
            eventsOn();
        }
        void setContext()
        {
            DataContext = drawModel = new DrawModel(this);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Refreshes the labels once the content has rendered.
            drawModel.refreshLabels();
        }

        void eventsOn()
        {
            // Removing the handlers first keeps repeated calls from subscribing them twice.
            eventsOff();
            vList.helpers.Zoom.elementZoomEvent += drawModel.zoom;
            ZenbeRel.res.localizationEvent += localize;
            Closed += Design3D_Closed;
        }


        void eventsOff()
        {
            vList.helpers.Zoom.elementZoomEvent -= drawModel.zoom;
            ZenbeRel.res.localizationEvent -= localize;
            Closed -= Design3D_Closed;

        }

        #region private events

        private void Design3D_Closed(object sender, EventArgs e)
        {
            // Stops the zoom and localization sources from calling into the closed window.
            eventsOff();
        }

        /// <summary>
        /// The name argument is not read; its default lets the constructor call this with no
        /// argument.
        /// </summary>
        void localize(string name = "")
        {
            Title = ZenbeRel.res.Str("Design3D");

            lblDirection.Text = ZenbeRel.res.Str("Direction");
            chkShowArrows.Content = ZenbeRel.res.Str("Show arrows");
            lblScale.Text = ZenbeRel.res.Str("Scale");
            lblColor.Text = ZenbeRel.res.Str("Color");

            lblLabels.Text = ZenbeRel.res.Str("Labels");
            chkShowLabels.Content = ZenbeRel.res.Str("Show labels");
            lblSize.Text = ZenbeRel.res.Str("Size");
            chkPieceName.Content = ZenbeRel.res.Str("Piece name");
            chkLength.Content = ZenbeRel.res.Str("Length");
            chkDiameter.Content = ZenbeRel.res.Str("Diameter");
            chkOutletTypeSize.Content = ZenbeRel.res.Str("Outlet type/size");
            chkOutletRun.Content = ZenbeRel.res.Str("Outlet run");
            chkOutletCenter.Content = ZenbeRel.res.Str("Outlet center");

            drawModel?.refreshLabels();
        }


        #endregion
    }
}

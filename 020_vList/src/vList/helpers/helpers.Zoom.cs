/*
 * Turns a clicked UI element into a model element id. It reads the DataRow behind the element's
 * DataContext, takes its element_id column, raises elementZoomEvent and passes the id to
 * vListCommands.showMe.
 */
using System.Data;

using System.Windows.Controls;
using vListData;
using System.Windows;

namespace vList.helpers
{
    public static class Zoom
    {
        public static event zoomToElementDelegate elementZoomEvent;
        public delegate void zoomToElementDelegate(long elementId);
        public static void to(object Sender)
        {
            FrameworkElement element = null;
            DataRow line = null;
            long element_id = 0L;

            try
            {
                // A failed cast, a missing column or a null context lands in the catch and returns
                // quietly. A zero id also stops before any event is raised.
                element = (FrameworkElement)Sender;
                line = ((DataRowView)element.DataContext).Row;
                element_id = (long)line["element_id"];
            }
            catch
            {
                // no valid id - just return
                return;
            }

            // make sure we got a row
            if (line == null) { return; }

            // make sure we got an ID
            if (element_id == 0L) { return; }

            // show it
            elementZoomEvent?.Invoke(element_id);
            RevitCmdNameSpace.vListCommands.showMe(element_id, 2);

            return;
        }
    }
}

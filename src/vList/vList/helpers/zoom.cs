/*
 * Turns a click on a row-bound element into a zoom request: it reads element_id from the
 * DataRowView behind the sender's DataContext, raises elementZoomEvent, then calls showMe with the
 * id and 2. A missing row, a failed read or a zero id end quietly.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Data;
using vList;

namespace vList.helpers
{
    public static class Zoom
    {
        /// <summary>
        /// Zooms In the UI
        /// </summary>
        /// <param name="elementId">ElementId of the Revit element</param>

        public delegate void zoomToElementDelegate(long elementId);
        public static event zoomToElementDelegate elementZoomEvent;

        public static void to(object Sender)
        {
            DataRow row = null;
            long elementId = 0;
            // A wrong sender type, a missing column, or a value that can't be unboxed as long
            // (DBNull, or an int) lands in the catch and returns without zooming.
            try { row = ((System.Data.DataRowView)((System.Windows.FrameworkElement)Sender).DataContext).Row; elementId = (long)row["element_id"]; } catch { return; }
            if (row == null) { return; }
            if (elementId== 0) { return; }
            // Subscribers run before showMe is called.
            elementZoomEvent?.Invoke(elementId);
            RevitCmdNameSpace.vListCommands.showMe(elementId, 2);
        }

    }
}

/*
 * Builds a matrix that maps world coordinates into the display coordinate system (DCS) of a view,
 * using the view's direction, target and twist. It then finds the DCS bounding box of a world
 * rectangle through that matrix. ZoomTo combines the two to reset the editor's current view so the
 * rectangle fills it with a 10% margin while keeping the view's aspect ratio.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Printing.Logic;

namespace DraneVik.Plugin.Features.Printing
{
    internal static class ViewHelper
    {
        /// <summary>Ma trận đổi tọa độ thế giới → DCS theo một khung nhìn (đưa về gốc tọa độ, trên mặt
        /// phẳng xem, rồi xoay ngược chiều xoay khung nhìn).</summary>
        public static Matrix3d WorldToDcs(Vector3d viewDirection, Point3d target, double viewTwist)
        {
            // The twist is undone by rotating about the view direction through the target, in the
            // opposite direction to the view's own twist.
            var unrotate = Matrix3d.Rotation(-viewTwist, viewDirection, target);
            var toZero = Matrix3d.Displacement(target - Point3d.Origin);
            var toPlane = Matrix3d.PlaneToWorld(viewDirection);
            // The product maps DCS to world: it moves the view plane into place, shifts it to the
            // target and then rotates it. The inverse therefore maps world to DCS.
            return (unrotate * toZero * toPlane).Inverse();
        }

        public static Extents2d ToDcs(Rect2 r, Matrix3d worldToDcs)
        {
            // All four corners are transformed because a twisted view can send any corner to the
            // DCS extremes. The result is the box around all four, and the corners lie at Z = 0 in
            // world coordinates.
            var pts = new[]
            {
                new Point3d(r.MinX, r.MinY, 0), new Point3d(r.MaxX, r.MinY, 0),
                new Point3d(r.MaxX, r.MaxY, 0), new Point3d(r.MinX, r.MaxY, 0),
            }.Select(p => p.TransformBy(worldToDcs)).ToList();
            return new Extents2d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Max(p => p.X), pts.Max(p => p.Y));
        }

        /// <summary>Zoom view tới miền thế giới: giữ hệ số thu phóng 1.1 và
        /// tỷ lệ khung nhìn, đặt <c>CenterPoint</c> + <c>Width</c> + <c>Height</c>.</summary>
        public static void ZoomTo(Editor ed, Rect2 r)
        {
            using (var view = ed.GetCurrentView())
            {
                var ext = ToDcs(r, WorldToDcs(view.ViewDirection, view.Target, view.ViewTwist));
                var h = (ext.MaxPoint.X - ext.MinPoint.X) * 1.1; // đưa lại hệ số thu phóng 1.1
                var v = (ext.MaxPoint.Y - ext.MinPoint.Y) * 1.1;
                var viewRatio = view.Width / view.Height;
                // Example: extents of 100 × 50 give h = 110 and v = 55, a ratio of 2.0; with a
                // view ratio of 1.6, v grows to 110 / 1.6 = 68.75, so the whole rectangle still
                // fits.
                if (h / v > viewRatio) v = h / viewRatio;
                else h = v * viewRatio;
                view.CenterPoint = new Point2d((ext.MinPoint.X + ext.MaxPoint.X) / 2,
                                               (ext.MinPoint.Y + ext.MaxPoint.Y) / 2);
                view.Width = h;
                view.Height = v;
                ed.SetCurrentView(view);
            }
        }
    }
}

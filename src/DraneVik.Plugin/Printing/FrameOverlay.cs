/*
 * Draws temporary outlines and numbers for plot frames over the active view without adding
 * entities to the drawing. Show clears any earlier overlay. It then builds a closed polyline and a
 * centred MText for each frame in the current space, registers both with the transient manager,
 * and keeps them in a shared static list together with the owning document. Clear erases them from
 * the transient manager only while that document is still active, but always disposes and forgets
 * them.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Features.Printing.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Colors = Autodesk.AutoCAD.Colors;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>
/// Khung + số thứ tự trong AutoCAD — tạm thời (transient), KHÔNG đụng bản vẽ.
/// Khung: polyline kín theo hộp đã quy đổi; số thứ tự: MText giữa khung.
/// </summary>
public static class FrameOverlay
{
    /// <summary>
    /// Holds every drawable added since the last Clear; shared by all calls along with the owner
    /// document.
    /// </summary>
    private static readonly List<Drawable> Items = [];
    private static Document? _owner;

    public static void Show(Document doc, IEnumerable<PlotFrame> frames)
    {
        Clear();
        // Model space is named "Model", otherwise the current layout's tab name; frames are
        // matched against it ignoring case.
        string space = doc.Database.TileMode ? "Model" : LayoutManager.Current.CurrentLayout;
        TransientManager tm = TransientManager.CurrentTransientManager;
        foreach (PlotFrame f in frames)
        {
            if (f.IsWholeLayout || !string.Equals(f.SpaceName, space, StringComparison.OrdinalIgnoreCase))
                continue;   // khung cửa sổ ở paper space hay khung của tab khác → để lần sau
            Rect2 b = f.Bounds;
            // Widths scale with the shorter side: a 420 × 297 frame gets a line width of about
            // 1.78 and a text height of about 44.55.
            double size = Math.Min(b.Width, b.Height);
            // ACI 3 marks selected frames and ACI 8 the rest.
            Colors.Color color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, f.IsSelected ? (short)3 : (short)8);

            var pl = new Polyline(4) { Closed = true, Color = color, ConstantWidth = size * 0.006 };
            pl.AddVertexAt(0, new Point2d(b.MinX, b.MinY), 0, 0, 0);
            pl.AddVertexAt(1, new Point2d(b.MaxX, b.MinY), 0, 0, 0);
            pl.AddVertexAt(2, new Point2d(b.MaxX, b.MaxY), 0, 0, 0);
            pl.AddVertexAt(3, new Point2d(b.MinX, b.MaxY), 0, 0, 0);
            pl.ConstantWidth = size * 0.006;

            var label = new MText
            {
                Contents = f.Number.ToString(),
                TextHeight = size * 0.15,
                Location = new Point3d(b.CenterX, b.CenterY, 0),
                Attachment = AttachmentPoint.MiddleCenter,
                Color = color,
            };
            foreach (Drawable d in new Drawable[] { pl, label })
            {
                tm.AddTransient(d, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                // Every drawable is tracked right after it is added, so Clear can erase it later.
                Items.Add(d);
            }
        }
        // The owner is recorded even when no frame matched, which Clear handles because Items is
        // then empty.
        _owner = doc;
        Application.UpdateScreen();
    }

    /// <summary>Xóa mọi khung tạm. Xóa transient trên document đã đóng/đổi là lỗi im lặng.</summary>
    public static void Clear()
    {
        if (Items.Count == 0) return;
        // Erasing is attempted only when the overlay's document is still the active one.
        bool live = _owner != null && _owner == Application.DocumentManager.MdiActiveDocument;
        TransientManager tm = TransientManager.CurrentTransientManager;
        foreach (Drawable d in Items)
        {
            if (live) tm.EraseTransient(d, new IntegerCollection());
            // Drawables are disposed even when they were not erased.
            d.Dispose();
        }
        Items.Clear();
        _owner = null;
        if (live) Application.UpdateScreen();
    }
}

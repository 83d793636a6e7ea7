/*
 * Draws the detail points worked out in the field-book window: a POINT at each point with its
 * name and height beside it, all tagged with the book's name so that drawing the same book again
 * replaces its points instead of doubling them.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Vẽ điểm chi tiết của sổ đo (không lưu nguồn đo).</summary>
public static class FieldBookService
{
    public const string Layer = "TD-DIEM_CHI_TIET";

    public static string Tag(string book) => "TD:SODO:" + book.Trim();

    /// <summary>Vẽ (thay) điểm chi tiết của sổ <paramref name="book"/>; trả số điểm đã vẽ.</summary>
    public static int DrawDetails(Database db, string book, IReadOnlyList<DetailPoint> details, SurveySettings st)
    {
        DrawHelper.Clear(db, Tag(book));
        using var h = new DrawHelper(db, Tag(book));
        h.Layer(Layer, 3);
        double th = st.TextHeight;
        foreach (var d in details)
        {
            h.Add(new DBPoint(new Point3d(d.E, d.N, d.H ?? 0)), Layer);
            h.Text(d.Name, d.E + th * 0.5, d.N + th * 0.2, th, Layer);
            if (st.LabelHeight && d.H is { } z)
                h.Text(z.ToString("0." + new string('0', System.Math.Max(0, st.Decimals)), CultureInfo.InvariantCulture), d.E + th * 0.5, d.N - th * 1.2, th * 0.8, Layer);
        }
        h.Commit();
        return details.Count;
    }
}

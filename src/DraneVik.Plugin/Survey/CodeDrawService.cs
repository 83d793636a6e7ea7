/*
 * Clears everything previously drawn under the source's tag, then draws a coded survey result from
 * CodedResult into the database through one DrawHelper. The result has three groups, each drawn in
 * turn. Symbol points get a point and an optional map symbol. Line groups get 3D or 2D polylines.
 * Unknown points get a point, a small circle and a name-plus-code text. Everything is committed
 * together at the end.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Vẽ điểm đã mã (Code): ký hiệu, đường nối đỉnh và điểm chưa rõ mã.</summary>
public static class CodeDrawService
{
    public const string UnknownLayer = "TD-MA_KHAC";
    public const string LabelLayer = "TD-MA_NHAN";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Trimming and upper-casing mean " pit1 " and "PIT1" share one tag, so redrawing either clears
    /// the other's entities.
    /// </summary>
    public static string Tag(string source) => "TD:MA:" + source.Trim().ToUpperInvariant();

    public static CodeTable LoadTable()
    {
        var t = SettingsStore.Load<CodeTable>("bangma");
        // A stored table with no codes counts as unset, and the built-in default is used instead.
        return t.Codes.Count > 0 ? t : CodeTable.Default();
    }

    public static void SaveTable(CodeTable t) => SettingsStore.Save("bangma", t);

    public static (int symbols, int lines, int unknown) Draw(Database db, string source,
        CodedResult r, SurveySettings st, bool labels)
    {
        var tag = Tag(source);
        // Clearing before drawing makes a redraw replace the earlier drawing of this source rather
        // than stack on it.
        DrawHelper.Clear(db, tag);
        double size = st.SymbolSize, th = st.TextHeight * 0.8;
        // Elevations show one fewer decimal than the setting, but at least one: Decimals 3 gives
        // format "0.00", so 12.345 prints as "12.35"; Decimals 0 or 1 gives "0.0".
        string Hs(double? z) => z?.ToString("0." + new string('0', Math.Max(st.Decimals - 1, 1)), Inv) ?? "";
        using var h = new DrawHelper(db, tag);
        h.Layer(UnknownLayer, 8, LineWeight.ByLayer);
        h.Layer(LabelLayer, 7, LineWeight.ByLayer);
        void Label(CodedInput p, bool force)
        {
            // A code whose Label flag is set forces its labels even when the caller turned labels
            // off.
            if (!labels && !force) return;
            h.Text(p.Name, p.E + size * 0.6, p.N + th * 0.2, th, LabelLayer);
            if (p.H is not null) h.Text(Hs(p.H), p.E + size * 0.6, p.N - th * 1.2, th, LabelLayer);
        }
        foreach (var (p, c) in r.Symbols)
        {
            // A code with an empty layer name falls back to the unknown layer, with the code's own
            // color.
            h.Layer(c.Layer.Length > 0 ? c.Layer : UnknownLayer, c.Color, LineWeight.ByLayer);
            h.Add(new DBPoint(new Point3d(p.E, p.N, p.H ?? 0)), c.Layer.Length > 0 ? c.Layer : UnknownLayer);
            var m = MapSymbols.Find(c.Symbol);
            if (m is not null)
                SymbolDrawer.Draw(h, m, new NE(p.N, p.E), size,
                    c.Layer.Length > 0 ? c.Layer : UnknownLayer, c.Color);
            Label(p, c.Label);
        }
        foreach (var ln in r.Lines)
        {
            var lay = ln.Code.Layer.Length > 0 ? ln.Code.Layer : UnknownLayer;
            h.Layer(lay, ln.Code.Color, LineWeight.ByLayer);
            // A 3D polyline is used only when every vertex has an elevation. One missing height
            // makes the whole line fall back to a flat 2D polyline, so no vertex gets a made-up
            // zero.
            if (ln.Points.All(p => p.H is not null))
            {
                var pts = new Point3dCollection(ln.Points.Select(p => new Point3d(p.E, p.N, p.H!.Value)).ToArray());
                h.Add(new Polyline3d(Poly3dType.SimplePoly, pts, ln.Closed), lay);
            }
            else
                h.Poly(ln.Points.Select(p => (p.E, p.N)), lay, ln.Closed);
            foreach (var p in ln.Points) Label(p, ln.Code.Label);
        }
        foreach (var u in r.Unknown)
        {
            h.Add(new DBPoint(new Point3d(u.E, u.N, u.H ?? 0)), UnknownLayer);
            // The circle marks the unknown point at z 0, sized at 0.15 of the symbol size.
            h.Add(new Circle(new Point3d(u.E, u.N, 0), Vector3d.ZAxis, size * 0.15), UnknownLayer);
            h.Text(u.Name + (u.Code.Length > 0 ? " " + u.Code : ""), u.E + size * 0.3, u.N + th * 0.2, th,
                UnknownLayer);
        }
        h.Commit();
        // The counts are the sizes of the input groups, not the number of entities added.
        return (r.Symbols.Count, r.Lines.Count, r.Unknown.Count);
    }
}

/*
 * Runs ZALDELIA_HL_THEP, which draws hatched steel cross-sections. It asks for a catalogue section
 * or a hand-entered I-section, then the drawing unit, then an enlargement factor. It then loops
 * over picked points, and each pick goes through Place until Enter ends the loop. Static fields
 * keep the last section, unit, factor, angle and label choice for the rest of the session. Place
 * can also be called from other code with a tag, and it draws one outline, its ANSI31 hatch and an
 * optional label inside one locked DrawHelper. It returns how many entities it added.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.Features.OpenPit;

namespace DraneVik.Plugin.Features.Passport;

/// <summary>ZALDELIA_HL_THEP — gạch mặt cắt thép hộ chiếu C/L/I/V theo catalogue, theo tỷ lệ chi tiết.</summary>
public class SteelCommands
{
    public const string Layer = "HC-VC_THEP_MC";
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// These static fields outlive a single run and give each prompt its default the next time the
    /// command runs.
    /// </summary>
    static string _code = "SVP22";
    static bool _metres;
    static double _enlarge = 1, _angle;
    static bool _label = true;
    static Logic.SteelSection _custom;

    [CommandMethod("ZALDELIA_HL_THEP")]
    public void Steel() => CommandGuard.Run("ZALDELIA_HL_THEP", ed =>
    {
        var doc = Application.DocumentManager.MdiActiveDocument;

        var kw = new PromptKeywordOptions("\nLoại thép") { AllowNone = true };
        foreach (var s in Logic.SteelSections.Catalog) kw.Keywords.Add(s.Code);
        kw.Keywords.Add("Nhap");
        // If the remembered code is not found by SteelSections.Find, the default falls back to
        // SVP22.
        kw.Keywords.Default = SteelSections.Find(_code) is { } dflt ? dflt.Code : "SVP22";
        var k = ed.GetKeywords(kw);
        if (k.Status == PromptStatus.Cancel) return;
        // Pressing Enter, or getting an empty answer, selects the default keyword.
        string pick = k.Status == PromptStatus.OK && k.StringResult.Length > 0 ? k.StringResult : kw.Keywords.Default;

        Logic.SteelSection steel;
        if (pick == "Nhap")
        {
            // The prompts are chained. Cancelling any one of them leaves the rest null and ends
            // the command at the t check.
            double? hh = Ask(ed, "\nThép I nhập tay — chiều cao h (mm)", _custom?.H ?? 120);
            var b = hh.HasValue ? Ask(ed, "\nBề rộng cánh b (mm)", _custom?.B ?? 64) : null;
            var s = b.HasValue ? Ask(ed, "\nBề dày bụng s (mm)", _custom?.Web ?? 4.8) : null;
            var t = s.HasValue ? Ask(ed, "\nBề dày cánh t (mm)", _custom?.Flange ?? 7.3) : null;
            if (!t.HasValue) return;
            // The web must be thinner than the flange width, and the two flanges must fit within
            // the height. With the defaults, 2 × 7.3 = 14.6 < 120 and 4.8 < 64, so they pass.
            if (s.Value >= b.Value || 2 * t.Value >= hh.Value)
                throw new UserException("Kích thước thép I không hợp lệ (s < b, 2t < h).");
            _custom = steel = SteelSections.CustomI(hh.Value, b.Value, s.Value, t.Value);
        }
        else if (SteelSections.Find(pick) is { } sel)
            steel = sel;
        else throw new UserException("Không có thép " + pick + ".");
        _code = steel.Code;
        ed.WriteMessage("\n  " + SteelSections.Describe(steel) + (steel.Kind == "SVP" ? " — hình dạng gần đúng, kiểm theo catalogue / hộ chiếu." : ""));

        var un = doc.Database.Insunits;
        // If INSUNITS is Meters the default is metres. If it is Millimeters the default is mm. Any
        // other unit reuses the last answer.
        bool useM = un == UnitsValue.Meters || (un != UnitsValue.Millimeters && _metres);
        var uk = new PromptKeywordOptions("\nĐơn vị bản vẽ [Mm/M]", "Mm M") { AllowNone = true };
        uk.Keywords.Default = useM ? "M" : "Mm";
        var u = ed.GetKeywords(uk);
        if (u.Status == PromptStatus.Cancel) return;
        _metres = u.Status == PromptStatus.OK && u.StringResult.Length > 0 ? u.StringResult == "M" : useM;

        double? en = Ask(ed, "\nHệ số phóng chi tiết (1 = kích thước thật; vd chi tiết 1:5 trên tờ 1:50 → 10)", _enlarge);
        if (en == null) return;
        _enlarge = en.Value;
        // Millimetres of the section are converted to drawing units. Example: a metre drawing with
        // a 1:5 detail on a 1:50 sheet gives 0.001 × 10 = 0.01 units per mm.
        double unit = (_metres ? 0.001 : 1) * _enlarge;

        int placed = 0;
        while (true)
        {
            var po = new PromptPointOptions("\nĐiểm đặt tâm đáy mặt cắt " + steel.Code + " (góc xoay " + _angle.ToString("0.#", Inv) + "°; Enter = xong)") { AllowNone = true };
            po.Keywords.Add("Xoay");
            po.Keywords.Add("Ghichu");
            var pr = ed.GetPoint(po);
            // The Xoay and Ghichu keywords change the rotation or toggle the label, then prompt
            // again without placing anything.
            if (pr.Status == PromptStatus.Keyword)
            {
                if (pr.StringResult == "Xoay")
                {
                    var ang = Ask(ed, "\nGóc xoay (độ, ngược chiều kim đồng hồ)", _angle, true);
                    if (ang.HasValue) _angle = ang.Value;
                }
                else
                {
                    _label = !_label;
                    ed.WriteMessage(_label ? "\n  Có ghi tên thép." : "\n  Không ghi tên thép.");
                }
                continue;
            }
            if (pr.Status != PromptStatus.OK) break;
            // The picked point is in UCS and is converted to WCS coordinates before drawing.
            var p = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            Place(doc, steel, p.X, p.Y, unit, _angle, _label, null);
            placed++;
        }
        if (placed > 0)
            ed.WriteMessage($"\n[ZALDELIA] Đã gạch {placed} mặt cắt thép {steel.Code} (layer {Layer}, ANSI31). U để hoàn tác.\n");
    });

    /// <summary>Gạch một mặt cắt thép: biên + HATCH ANSI31.</summary>
    internal static int Place(Document doc, Logic.SteelSection steel, double x, double y, double unit, double angle, bool label, string tag)
    {
        // The catalogue outline, in millimetres, is scaled by unit, rotated by angle and moved to
        // x, y.
        var poly = Logic.SteelSections.Place(Logic.SteelSections.Outline(steel), x, y, unit, angle);
        int n = 0;
        using (doc.LockDocument())
        using (var d = new DrawHelper(doc.Database, tag ?? "HLTHEP"))
        {
            bool mm = doc.Database.Measurement == MeasurementValue.Metric;
            // The ANSI31 line gap is 1/8 inch in imperial drawings and 3.175 mm in metric ones.
            // Dividing by it leaves about 14 hatch lines across the larger of H and B. Example: an
            // I-section of 120 × 64 mm at unit 1 gives 120 / 14 ≈ 8.57, which becomes a pattern
            // scale of about 2.7 in a metric drawing.
            double hatchUnit = System.Math.Max(steel.H, steel.B) * unit / 14;
            d.Poly(poly, Layer, true);
            n++;
            // If Hatch returns null it is not counted, but the outline is still kept.
            if (d.Hatch(poly, Layer, "ANSI31", hatchUnit / (mm ? (1 / 8.0 * 25.4) : 1 / 8.0)) != null) n++;
            if (label)
            {
                // The text height is 18% of the larger section dimension, so a 120 mm section at
                // unit 1 gets 21.6.
                double th = System.Math.Max(steel.H, steel.B) * unit * 0.18;
                double a = angle * System.Math.PI / 180;
                // The offset runs along the section's rotated local y axis, away from the
                // placement point. An I-section gets an extra half height. Example: at 0°, with H
                // 120 and text height 21.6, off = -60 - 12.96 = -72.96, so the top of the text
                // sits 72.96 below y.
                double off = -(steel.Kind == "I" ? steel.H / 2 : 0) * unit - th * 0.6;
                d.Text(steel.Code, x - off * System.Math.Sin(a), y + off * System.Math.Cos(a), th, Layer,
                    TextHorizontalMode.TextCenter, TextVerticalMode.TextTop, a);
                n++;
            }
            d.Commit();
        }
        return n;
    }

    static double? Ask(Editor ed, string msg, double def, bool allowNeg = false)
    {
        // AllowZero follows allowNeg, so the enlargement factor and the I-section sizes must be
        // positive, while an angle may be zero or negative.
        var o = new PromptDoubleOptions(msg) { DefaultValue = def, UseDefaultValue = true, AllowNegative = allowNeg, AllowZero = allowNeg };
        var r = ed.GetDouble(o);
        // Cancel, or any status other than OK, returns null, and callers treat null as a stop.
        return r.Status == PromptStatus.OK ? r.Value : (double?)null;
    }
}

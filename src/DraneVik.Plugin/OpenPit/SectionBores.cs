/*
 * Loads a geology project once for a section set, then finds and draws the boreholes near each
 * section line. Load resolves the project path and returns null, after a logged note, when holes
 * are disabled, no file is set, the file is missing, or opening fails, so callers draw sections
 * without holes. Near passes the shared project and rock table to GeoSection.Holes. Draw is
 * static: it maps section (S, Z) points to the drawing through w and returns how many entities it
 * added.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Lớp lỗ khoan trên mặt cắt: đọc dự án địa chất một lần và vẽ cho mọi mặt cắt. Mỗi lỗ vẽ trục lỗ, dấu miệng lỗ
    /// và từng tầng via trên lỗ kèm nhãn.
    /// </summary>
    public sealed class SectionBores
    {
        public const string HoleLayer = "MC-LO_KHOAN";
        public const string SeamLayer = "MC-VIA_LK";
        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in offset and thickness labels,
        /// whatever the system locale.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
        private readonly GeoProject _project;
        private readonly RockTable _rocks;
        public string Path { get; }

        private SectionBores(string path, GeoProject p, RockTable rocks)
        {
            Path = path;
            _project = p;
            _rocks = rocks;
        }
        public int Count => _project.Holes.Count;

        // Tệp địa chất cho mặt cắt: BoreProject của bộ mặt cắt (đường dẫn tương đối tính theo thư mục bản vẽ); rỗng thì dùng tệp địa chất đang liên kết.
        public static string ResolvePath(Document doc, SectionSet set)
        {
            // A relative BoreProject path is resolved against the drawing's folder only when the
            // drawing is saved; for an unsaved drawing it is returned unchanged.
            string s = set.BoreProject.Trim();
            if (s.Length > 0 && !System.IO.Path.IsPathRooted(s) && doc.IsNamedDrawing)
                s = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(doc.Name), s));
            // If the trimmed value is empty, the path falls back to the linked geology file.
            return s.Length > 0 ? s : GeologyService.LinkedPath(doc);
        }
        public static SectionBores Load(Document doc, SectionSet set, Editor ed)
        {
            // A non-positive search distance turns holes off without any note.
            if (set.BoreDistance <= 0) return null;
            string path = ResolvePath(doc, set);
            if (path.Length == 0)
            {
                Note("chưa có tệp dự án địa chất (.thgdc) — chọn tệp trong hộp Mặt cắt hoặc mở dự án ở Địa chất → Lỗ khoan. Mặt cắt vẽ không có lỗ khoan.", ed);
                return null;
            }
            if (!File.Exists(path))
            {
                Note($"không thấy tệp dự án địa chất \"{path}\" — mặt cắt vẽ không có lỗ khoan.", ed);
                return null;
            }
            // The project and rock table are read once here and reused by every later Near call.
            try { return new SectionBores(path, GeologyService.Open(path), GeologyService.LoadRocks()); }
            // Tệp dự án hỏng/bị khóa, hoặc do phiên bản lạ từ chối → cảnh báo (người dùng có thấy), vẽ tiếp KHÔNG lỗ khoan — đừng để một tệp hỏng làm hỏng cả lô mặt cắt.
            catch (Exception ex) when (ex is UserException or IOException or UnauthorizedAccessException)
            { Note($"{ex.Message} — mặt cắt vẽ không có lỗ khoan.", ed); return null; }
        }
        /// <summary>
        /// The note always goes to the log, and to the editor only when one is given.
        /// </summary>
        private static void Note(string m, Editor ed)
        {
            Log.Info("Lỗ khoan trên mặt cắt: " + m);
            ed?.WriteMessage("\n[ZALDELIA] ⚠ " + m);
        }

        /// <summary>Các lỗ nằm trong dải <paramref name="maxOffset"/> m quanh đường cắt.</summary>
        public List<SectionHole> Near(IReadOnlyList<(double, double)> line, double maxOffset)
        {
            // The negated comparison also rejects NaN, and a line needs at least two vertices.
            if (!(maxOffset > 0) || line.Count < 2) return new List<SectionHole>();
            return GeoSection.Holes(_project, _rocks, line, maxOffset);
        }

        /// <summary>Vẽ một lỗ lên mặt cắt: trục lỗ, dấu miệng lỗ kèm tên và độ lệch, các đoạn via kèm nhãn. <paramref name="w"/>: điểm mặt cắt (S, Z) → điểm bản vẽ.</summary>
        public static int Draw(DrawHelper d, SectionHole bh, Func<double, double, (double, double)> w, double bottom, double top, double len, double h)
        {
            // Ngoài đoạn → lỗ không thuộc phần mặt cắt này.
            if (bh.Collar.S < -1e-6 || bh.Collar.S > len + 1e-6) return 0;
            // n counts the entities created: one per trace segment, three for the collar, one per
            // seam segment, and one per seam label.
            int n = 0;
            // Trục lỗ: kẹp S vào [0, len], cắt theo dải Z [bottom, top].
            foreach (var seg in SectionService.ClipZ(bh.Trace.Select(p => new SZ(System.Math.Max(0, System.Math.Min(len, p.S)), p.Z)).ToList(), bottom, top))
            {
                d.Poly(seg.Select(q => w(q.S, q.Z)), HoleLayer, false, null, h * 0.08);
                n++;
            }
            // Miệng lỗ trong dải xem ⇒ vẽ dấu tam giác, tên lỗ và độ lệch.
            if (bh.Collar.Z >= bottom - 1e-6 && bh.Collar.Z <= top + 1e-6)
            {
                var (x, y) = w(bh.Collar.S, bh.Collar.Z);
                // The triangle's tip sits on the collar and its base is 0.8h wide, 0.8h above the
                // tip; the name goes at 1.1h and the offset at 2.3h.
                d.Poly([(x, y), (x - h * 0.4, y + h * 0.8), (x + h * 0.4, y + h * 0.8)], HoleLayer, true, null, 0);
                d.Text(bh.Hole.Name, x, y + h * 1.1, h * 0.9, HoleLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextBottom);
                d.Text("lệch " + bh.MinOffset.ToString("0.#", Inv) + " m", x, y + h * 2.3, h * 0.6, HoleLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextBottom);
                n += 3;
            }
            // Đường via trên MỖI tầng của lỗ.
            foreach (SectionSeam s in bh.Seams)
            {
                // Each seam is drawn as a straight roof-to-floor line, much wider (0.45h) than the
                // trace.
                var pts = new List<SZ> { new SZ(s.Roof.S, s.Roof.Z), new SZ(s.Floor.S, s.Floor.Z) };
                foreach (var seg in SectionService.ClipZ(pts, bottom, top))
                {
                    d.Poly(seg.Select(q => w(q.S, q.Z)), SeamLayer, false, null, h * 0.45);
                    n++;
                }
                // Nhãn từng tầng ở giữa tầng, lệch sang phải trục lỗ.
                if (s.Roof.Z <= top && s.Floor.Z >= bottom)
                {
                    var (lx, ly) = w((s.Roof.S + s.Floor.S) / 2, (s.Roof.Z + s.Floor.Z) / 2);
                    // Thickness uses "0.##", so 1.5 prints "1.5" and 2.0 prints "2".
                    d.Text(s.Hit.Seam + " (" + s.Hit.Length.ToString("0.##", Inv) + " m)", lx + h * 0.6, ly, h * 0.7, SeamLayer,
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
                    n++;
                }
            }
            return n;
        }
    }
}

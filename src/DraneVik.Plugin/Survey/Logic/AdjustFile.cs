/*
 * Converts survey-network projects between three forms: the keyword-block text format, indented
 * JSON project files, and loose tabular observation lists. Reading a block file first decodes the
 * bytes in DecodeText, then ParseBlock runs IsHeightFile over all lines to choose the levelling or
 * plan reading before it parses any row. FormatBlock writes the same block layout back. The
 * tabular parsers all split their input through Rows and read numbers through Num, and they return
 * collected error messages instead of throwing. FromSequence turns an ordered list of point names
 * into angle and distance observations between neighbouring rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Đọc – ghi tệp bình sai ở hai khuôn:
///  ·  <b>Khuôn ZALDELIA</b> – văn bản theo khối từ khoá, mỗi khối đóng bằng <c>KETTHUC</c>; mặt bằng thêm <c>DVGOC / MG / MC</c>,
///     <c>MOTA</c> lấy đến cuối dòng:
///     <code>MOTA   Mô tả công trình
///DIEM
///08 4052154.253 576319.820     ← Tên, N(m), E(m)
///   Tên H  ← điểm chỉ có cao độ
///KETTHUC
///GOC
///08 21 2 53 37
///KETTHUC            ← GOC: Sau Đứng Trước Goc
///CANH
///06 08 23.660       ← Từ Đến Cạnh(m)
///KETTHUC
///PHUONGVI
///14 11 211 31 17    ← Từ Đến Phương vị
///KETTHUC
///TUYEN              ← khối tuyến tuỳ chọn: mỗi dòng một dãy điểm, CSV
///12,13
///19,17,18
///KETTHUC</code>
///  ·  <b>JSON</b> – cái plugin lưu toàn hồ sơ để mở và tiếp tục.
/// </summary>
public static class AdjustFile
{
    /// <summary>
    /// Invariant culture for every number written, so decimals always use a dot whatever the
    /// machine locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared by Save only; Load deserializes with default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // ─── khuôn ZALDELIA (đọc) ───

    public sealed record ParseResult(AdjProject Project, List<string> Errors);

    /// <summary>Đọc <b>tệp</b> khuôn ZALDELIA – hồ sơ còn tên mặc định thì lấy tên tệp.</summary>
    public static ParseResult ReadBlockFile(string path)
    {
        // Decoding comes first so that legacy-encoded files reach the parser as proper strings.
        ParseResult r = ParseBlock(DecodeText(File.ReadAllBytes(path)));
        // Renames only while the name still equals this literal; ParseBlock gives a pure levelling
        // project another name, so such projects keep that name.
        if (r.Project.Name == "Hồ sơ 1") r.Project.Name = Path.GetFileNameWithoutExtension(path);
        return r;
    }

    /// <summary>
    /// A single pass with one mode variable: a block keyword opens a mode, KETTHUC clears it, and
    /// every line in between is read according to that mode; a bad row adds a numbered message and
    /// parsing goes on.
    /// </summary>
    public static ParseResult ParseBlock(string text)
    {
        // Routes is left out here, so the Routes.Add calls below depend on AdjProject creating
        // that list itself.
        AdjProject p = new() { Points = [], Angles = [], Distances = [], Azimuths = [], Heights = [] };
        List<string> err = [];
        string? mode = null;
        string[] lines = text.Replace("\r", "").Split('\n');
        // Decided once for the whole text, because a CANH row means a height difference in one
        // kind of file and a distance in the other.
        bool height = IsHeightFile(lines);
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0) continue;
            string[] c = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            string key = c[0].ToUpperInvariant();
            if (key == "KETTHUC") { mode = null; continue; }
            // Inside a block, a line holding only a block keyword is skipped, so a repeated header
            // does not end the block or become a data row.
            if (mode != null && c.Length == 1 && key is "DIEM" or "GOC" or "CANH" or "PHUONGVI" or "PHUONGFVI")
            {
                continue;
            }
            else if (mode == null)
            {
                // Outside a block, unknown first words are ignored; this covers the version line
                // and DVGOC that FormatBlock writes, and any stray data row.
                switch (key)
                {
                    case "DIEM" or "CANH" or "GOC" or "TUYEN": mode = key; continue;
                    case "PHUONGVI" or "PHUONGFVI": mode = "PHUONGVI"; continue;
                    case "MG" when c.Length > 1 && Num(c[1], out double mg): p.MBeta = mg; continue;
                    // MC is stored times 1000 with the ppm part cleared, e.g. MC 0.005 gives DistA
                    // 5; FormatBlock divides by 1000 again, so the value round-trips.
                    case "MC" when c.Length > 1 && Num(c[1], out double mc): p.DistA = mc * 1000; p.DistPpm = 0; continue;
                    // Takes everything after the four keyword characters, so the description keeps
                    // its inner spacing.
                    case "MOTA": p.Note = line.Length > 4 ? line[4..].Trim() : ""; continue;
                    default: continue;
                }
            }
            try
            {
                switch (mode)
                {
                    case "DIEM":
                        // Three or more numeric columns give a plan point with an optional
                        // fourth-column height; exactly two give a height-only point.
                        if (c.Length >= 3 && Num(c[1], out double n) && Num(c[2], out double e))
                            p.Points.Add(new AdjPoint { Name = c[0], N = n, E = e, H = c.Length >= 4 && Num(c[3], out double hH) ? hH : null });
                        else if (c.Length == 2 && Num(c[1], out double hOnly))
                            p.Points.Add(new AdjPoint { Name = c[0], H = hOnly });
                        else err.Add($"Dòng {i + 1}: điểm gốc không đọc được — \"{line}\"");
                        break;
                    case "GOC":
                        // Every column after the third is joined, so an angle written as several
                        // space-separated parts reaches Angle.Parse as one string.
                        if (c.Length >= 4)
                            p.Angles.Add(new AngleObs
                            {
                                Back = c[0],
                                At = c[1],
                                Fore = c[2],
                                Deg = Angle.Parse(string.Join(" ", c.Skip(3)))
                            });
                        else err.Add($"Dòng {i + 1}: góc thiếu cột — \"{line}\"");
                        break;
                    // A levelling row needs both Δh and length to be numeric; a three-column row
                    // in a height file falls through to the error case.
                    case "CANH" when height && c.Length >= 4 && Num(c[2], out double dh) && Num(c[3], out double L2):
                        p.Heights.Add(new HeightObs { From = c[0], To = c[1], Dh = dh, Length = L2 });
                        break;
                    case "CANH" when !height && c.Length >= 3 && Num(c[2], out double dv):
                        p.Distances.Add(new DistObs { From = c[0], To = c[1], Dist = dv });
                        break;
                    case "CANH":
                        err.Add($"Dòng {i + 1}: {(height ? "chênh cao (từ – đến – h – L)" : "cạnh (từ – đến – cạnh)")} không đọc được — \"{line}\"");
                        break;
                    case "PHUONGVI" when c.Length >= 3:
                        p.Azimuths.Add(new AzimuthObs { From = c[0], To = c[1], Deg = Angle.Parse(string.Join(" ", c.Skip(2))) });
                        break;
                    case "PHUONGVI":
                        err.Add($"Dòng {i + 1}: phương vị thiếu cột — \"{line}\"");
                        break;
                    case "TUYEN":
                        // Route names may be separated by commas, semicolons, tabs or spaces; a
                        // line that yields fewer than two names is dropped with no message.
                        List<string> f = TextSplit.SplitTrim(line, [',', ';', '\t', ' '], true).ToList();
                        if (f.Count >= 2) p.Routes.Add(f);
                        break;
                }
            }
            catch (FormatException ex) { err.Add($"Dòng {i + 1}: {ex.Message}"); }
        }
        // Both centring terms are always reset, since the block format carries no value for them.
        p.CenterInstrumentMm = 0;
        p.CenterTargetMm = 0;
        // Only height differences, with no distances or angles, mark a pure levelling project,
        // which then gets length weighting and a fixed name.
        if (p.Heights.Count > 0 && p.Distances.Count == 0 && p.Angles.Count == 0)
        {
            p.HeightWeight = HeightWeight.Length;
            p.Name = "Tuyến độ cao";
        }

        if (!p.HasPlan && !p.HasHeight)
            err.Add("Không có trị đo nào (thiếu khối GOC / CANH?).");
        return new ParseResult(p, err);
    }

    /// <summary>
    /// Khối ZALDELIA là độ cao hay mặt bằng: dòng đầu có V1C / V1B thì theo đó; gặp GOC, PHUONGVI, DVGOC, MG, MC thì là
    /// mặt bằng; còn lại là độ cao khi có điểm chỉ có cao độ hoặc cạnh có đủ h và L.
    /// </summary>
    public static bool IsHeightFile(IEnumerable<string> lines)
    {
        string? mode = null;
        bool first = true, point = false, span = false;
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            string[] c = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            string key = c[0].ToUpperInvariant();
            if (first)
            {
                first = false;
                string head = line.ToUpperInvariant();
                if (head.Contains("V1C")) return true;
                if (head.Contains("V1B")) return false;
            }
            if (key == "KETTHUC") { mode = null; continue; }
            if (mode == null)
            {
                if (key is "GOC" or "PHUONGVI" or "PHUONGFVI" or "DVGOC" or "MG" or "MC") return false;
                if (key is "DIEM" or "CANH" or "TUYEN") mode = key;
            }
            else if (c.Length != 1)
            {
                // A two-column point is height-only evidence, whereas a plan point has at least
                // three columns.
                if (mode == "DIEM" && c.Length == 2 && Num(c[1], out _)) point = true;
                if (mode == "CANH" && c.Length >= 4 && Num(c[2], out _) && Num(c[3], out _)) span = true;
            }
        }
        return point || span;
    }

    /// <summary>
    /// Fixed decimals in invariant culture, e.g. F(1.5, 3) gives "1.500".
    /// </summary>
    private static string F(double v, int dec) => v.ToString("0." + new string('0', dec), Inv);

    /// <summary>
    /// Giải mã văn bản: UTF-8 có BOM, UTF-16 LE có BOM, UTF-8 không BOM; không hợp UTF-8 thì coi là TCVN3.
    /// </summary>
    public static string DecodeText(byte[] b)
    {
        // Byte-order marks are checked first and stripped before decoding; UTF-16 is recognised
        // only in its little-endian form.
        if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
            return Encoding.UTF8.GetString(b, 3, b.Length - 3);
        if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE)
            return Encoding.Unicode.GetString(b, 2, b.Length - 2);
        // The decoder is built to throw on invalid bytes, so any non-UTF-8 input reaches the
        // legacy Vietnamese decoder; plain ASCII always decodes as UTF-8.
        try { return new UTF8Encoding(false, true).GetString(b); }
        catch (DecoderFallbackException) { return Text.Logic.VnText.Tcvn3Decode(b); }
    }

    /// <summary>
    /// Writes CRLF lines; the height flag decides which points and blocks appear, so a levelling
    /// export omits plan points, and a plan export omits height-only points and all height
    /// differences.
    /// </summary>
    public static string FormatBlock(AdjProject p, bool height)
    {
        StringBuilder sb = new();
        void L(string s) => sb.Append(s).Append("\r\n");
        // ParseBlock ignores this first line, but IsHeightFile reads its tag to choose the file
        // type.
        L(height ? "ZALDELIA V1C" : "ZALDELIA V1B");
        if (!height)
        {
            L("DVGOC\t1");
            L("MG\t" + F(p.MBeta, 2));
            L("MC\t" + F(p.DistA / 1000, 3));
        }
        L("MOTA\t" + p.Note);
        L("DIEM");
        foreach (AdjPoint q in p.Points)
        {
            if (!height && q.KnownPlan) L($"{q.Name}\t{F(q.N!.Value, 3)}\t{F(q.E!.Value, 3)}");
            // Written as name and height only, which IsHeightFile and ParseBlock read back as a
            // height-only point.
            if (height && q.H != null) L($"{q.Name}\t{F(q.H.Value, 3)}");
        }
        L("KETTHUC");
        if (height)
        {
            L("CANH");
            foreach (HeightObs h in p.Heights) L($"{h.From}\t{h.To}\t{F(h.Dh, 3)}\t{F(h.Length, 3)}");
            L("KETTHUC");
            if (p.Routes.Count > 0)
            {
                L("TUYEN");
                foreach (List<string> run in p.Routes) L(string.Join(",", run));
                L("KETTHUC");
            }
            return sb.ToString();
        }
        L("GOC");
        // The angle written is the one returned by p.LeftAngle, not the stored Deg.
        foreach (AngleObs a in p.Angles) L($"{a.Back}\t{a.At}\t{a.Fore}\t{Angle.ToDotted(p.LeftAngle(a), 1)}");
        L("KETTHUC");
        L("CANH");
        foreach (DistObs d in p.Distances) L($"{d.From}\t{d.To}\t{F(d.Dist, 3)}");
        L("KETTHUC");
        L("PHUONGVI");
        foreach (AzimuthObs z in p.Azimuths) L($"{z.From}\t{z.To}\t{Angle.ToDotted(z.Deg, 1)}");
        L("KETTHUC");
        return sb.ToString();
    }

    // ─── JSON (lưu hồ sơ) ───

    public static void Save(string path, AdjProject p) =>
        File.WriteAllText(path, JsonSerializer.Serialize(p, Json), new UTF8Encoding(false));

    /// <summary>
    /// A JSON null becomes a FormatException, so callers always get a project or an exception.
    /// </summary>
    public static AdjProject Load(string path) =>
        JsonSerializer.Deserialize<AdjProject>(File.ReadAllText(path)) ?? throw new FormatException("Tệp hồ sơ rỗng.");

    // ─── khuôn bảng (đọc) ───

    public static List<string[]> Rows(string text)
    {
        List<string[]> o = [];
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string l = raw.Trim();
            if (l.Length == 0 || l.StartsWith('#') || l.StartsWith("//")) continue;
            string[] f = l.Contains('\t') ? TextSplit.SplitTrim(l, '\t')
                       : l.Contains(';') ? TextSplit.SplitTrim(l, ';')
                       : l.Contains(',') && !l.Contains(' ') ? TextSplit.SplitTrim(l, ',')
                       : l.Split([' '], StringSplitOptions.RemoveEmptyEntries);
            o.Add(f);
        }
        return o;
    }

    /// <summary>
    /// Joins cells from the given index onward, so a multi-part angle is parsed as one string.
    /// </summary>
    static string Tail(string[] c, int from) => string.Join(" ", c.Skip(from)).Trim();

    /// <summary>
    /// Row numbers in messages count data rows only, since Rows has already dropped blank and
    /// comment lines; a first row without numbers is taken as a header and skipped silently.
    /// </summary>
    public static (List<AdjPoint>, List<string>) ParsePoints(string text)
    {
        List<AdjPoint> o = [];
        List<string> err = [];
        int n = 0;
        foreach (string[] f in Rows(text))
        {
            n++;
            if (f.Length < 2) { err.Add($"Dòng {n}: thiếu cột"); continue; }
            double? a = f.Length > 1 && Num(f[1], out double x) ? x : null;
            double? b = f.Length > 2 && Num(f[2], out double y) ? y : null;
            double? c = f.Length > 3 && Num(f[3], out double z) ? z : null;
            // With only two cells the single number is a height, e.g. "B7 105.2" gives H = 105.2
            // and no N or E.
            if (f.Length == 2 && a != null) { c = a; a = null; }   // "tên cao_độ" một mình cũng được
            if (a == null && b == null && c == null) { if (n > 1) err.Add($"Dòng {n}: không có số — \"{string.Join(" ", f)}\""); continue; }
            // A point is kept when any one of the three values parsed, so it may be only partly
            // known.
            o.Add(new AdjPoint { Name = f[0], N = a, E = b, H = c });
        }
        return (o, err);
    }

    public static (List<AngleObs>, List<string>) ParseAngles(string text)
    {
        List<AngleObs> o = [];
        List<string> err = [];
        int n = 0;
        foreach (string[] f in Rows(text))
        {
            n++;
            // A short row is reported even when it is the first row, unlike an unreadable angle.
            if (f.Length < 4) { err.Add($"Dòng {n}: cần 4 cột Sau – Đứng – Trước – Góc"); continue; }
            string gs = Tail(f, 3);
            if (!Angle.TryParse(gs, out double gd))
            {
                if (n > 1) err.Add($"Dòng {n}: góc \"{gs}\" không đọc được");
                continue;
            }
            o.Add(new AngleObs { Back = f[0], At = f[1], Fore = f[2], Deg = gd });
        }
        return (o, err);
    }

    public static (List<DistObs>, List<string>) ParseDistances(string text)
    {
        List<DistObs> o = [];
        List<string> err = [];
        int n = 0;
        foreach (string[] f in Rows(text))
        {
            n++;
            // The first row is skipped silently only when it has fewer than three cells; a
            // three-cell header with a non-numeric distance is still reported.
            if (f.Length < 3 || !Num(f[2], out double d))
            {
                if (n > 1 || f.Length >= 3) err.Add($"Dòng {n}: cần Từ – Đến – Cạnh (m)");
                continue;
            }
            o.Add(new DistObs { From = f[0], To = f[1], Dist = d });
        }
        return (o, err);
    }

    /// <summary>
    /// Case and spaces are ignored, so "Hieu chuan" split across two cells and joined matches the
    /// HIEUCHUAN alias.
    /// </summary>
    public static AzimuthKind? KindOf(string s) => s.Trim().ToUpperInvariant().Replace(" ", "") switch
    {
        "L" or "LUOI" or "LƯỚI" or "GRID" => AzimuthKind.Grid,
        "GYRO" or "CQ" or "CONQUAY" => AzimuthKind.Gyro,
        "HC" or "HIEUCHUAN" or "HIỆUCHUẨN" or "CAL" => AzimuthKind.GyroCalibration,
        _ => null
    };

    /// <summary>
    /// Anything other than gyro or calibration is named as grid.
    /// </summary>
    public static string KindName(AzimuthKind k) => k switch { AzimuthKind.Gyro => "Con quay", AzimuthKind.GyroCalibration => "Hiệu chuẩn", _ => "Lưới" };

    public static (List<AzimuthObs>, List<string>) ParseAzimuths(string text)
    {
        List<AzimuthObs> o = [];
        List<string> err = [];
        int n = 0;
        foreach (string[] raw in Rows(text))
        {
            n++;
            string[] f = raw;
            AzimuthKind kind = AzimuthKind.Grid;
            // A kind in the last cell needs four cells and a kind in the last two needs five, so
            // From, To and at least one angle cell remain; e.g. "A B 45 30 L" gives Grid with
            // angle "45 30".
            if (f.Length >= 4 && KindOf(f[^1]) is AzimuthKind k) { kind = k; f = f.Take(f.Length - 1).ToArray(); }
            else if (f.Length >= 5
                && KindOf(f[^2] + f[^1]) is AzimuthKind kt) { kind = kt; f = f.Take(f.Length - 2).ToArray(); }
            if (f.Length < 3 || !Angle.TryParse(Tail(f, 2), out double d))
            {
                if (n > 1) err.Add($"Dòng {n}: cần Từ – Đến – Phương vị [– Loại]");
                continue;
            }
            o.Add(new AzimuthObs { From = f[0], To = f[1], Deg = d, Kind = kind });
        }
        return (o, err);
    }

    public static (List<DirectionObs>, List<string>) ParseDirections(string text)
    {
        List<DirectionObs> o = [];
        List<string> err = [];
        int n = 0;
        foreach (string[] f in Rows(text))
        {
            n++;
            if (f.Length < 4 || !Angle.TryParse(Tail(f, 3), out double d))
            {
                if (n > 1) err.Add($"Dòng {n}: cần Trạm – Nhóm – Điểm ngắm – Số đọc");
                continue;
            }
            // Columns are station, set, target, then a reading that may span several cells.
            o.Add(new DirectionObs { At = f[0], Set = f[1], To = f[2], Deg = d });
        }
        return (o, err);
    }

    /// <summary>
    /// A row is first tried as a trigonometric levelling row; if that fails it is read as plain
    /// From, To, Δh and an optional length that defaults to 1.
    /// </summary>
    public static (List<HeightObs>, List<string>) ParseHeights(string text, double k = 0.13)
    {
        List<HeightObs> o = [];
        List<string> err = [];
        int n = 0;
        foreach (string[] f in Rows(text))
        {
            n++;
            // The pattern binds the nullable tuple so its parts can be read in the initializer
            // only when TrigCells succeeded.
            if (f.Length >= 6 && Num(f[2], out double hc) && TrigCells(f) is var tc && tc is not null)
                o.Add(new HeightObs
                {
                    From = f[0],
                    To = f[1],
                    Dh = LevelAdjust.TrigDh(hc, tc.Value.Alpha, tc.Value.M, tc.Value.Cm, k),
                    Length = hc * Math.Sin(Angle.ToRad(tc.Value.Alpha)) / 1000
                });
            else if (f.Length >= 3 && Num(f[2], out double h))
                o.Add(new HeightObs { From = f[0], To = f[1], Dh = h, Length = f.Length > 3 && Num(f[3], out double L) ? L : 1 });
            else if (n > 1)
                err.Add($"Dòng {n}: cần Từ – Đến – Δh (m) – L (km hoặc số trạm)");
        }
        return (o, err);
    }

    /// <summary>
    /// Six cells give a one-cell angle; seven or eight cells give an angle spread over two or three
    /// cells, with M and Cm taken from the last two cells.
    /// </summary>
    static (double Alpha, double M, double Cm)? TrigCells(string[] c)
    {
        int n = c.Length - 5;
        // The first angle cell must be a whole number, a sign allowed, e.g. "A B 120.5 5 30 1.5
        // 1.6" gives angle "5 30", M 1.5, Cm 1.6; otherwise the one-cell form is tried.
        if (n is 2 or 3 &&
            int.TryParse(c[3].TrimStart('+', '-'), NumberStyles.None, Inv, out _) &&
            Angle.TryParse(string.Join(" ", c.Skip(3).Take(n)), out double al) &&
            Num(c[^2], out double m) && Num(c[^1], out double cm))
            return (al, m, cm);
        if (Angle.TryParse(c[3], out double a) && Num(c[4], out double m2) && Num(c[5], out double cm2))
            return (a, m2, cm2);
        return null;
    }

    /// <summary>
    /// Rows with a blank name are removed first, so neighbours are the nearest named rows; an angle
    /// at row i uses rows i−1 and i+1 as back and fore, and a distance at row i runs to row i+1.
    /// </summary>
    public static (List<AngleObs>, List<DistObs>, List<string>) FromSequence(IReadOnlyList<(string Name, string Angle, string Dist)> seq)
    {
        List<AngleObs> angles = [];
        List<DistObs> dists = [];
        List<string> err = [];
        List<(string Name, string Angle, string Dist)> rows = [.. seq.Where(r => r.Name.Trim().Length > 0)];
        for (int i = 0; i < rows.Count; i++)
        {
            (string name, string ang, string d) = rows[i];
            if (ang.Trim().Length > 0)
            {
                // The first and last rows lack a neighbour on one side, so an angle there is
                // reported, not stored.
                if (i == 0 || i == rows.Count - 1)
                    err.Add($"{name}: góc ở điểm đầu / cuối dãy không dùng được (thiếu hướng sau hoặc trước).");
                else if (!Angle.TryParse(ang, out double deg))
                    err.Add($"{name}: góc \"{ang}\" không đọc được.");
                else
                    angles.Add(new AngleObs { Back = rows[i - 1].Name.Trim(), At = name.Trim(), Fore = rows[i + 1].Name.Trim(), Deg = deg });
            }
            if (d.Trim().Length > 0)
            {
                if (i == rows.Count - 1)
                    err.Add($"{name}: cạnh ở dòng cuối không có điểm kế.");
                else if (!Num(d, out double dist) || dist <= 0)
                    err.Add($"{name}: cạnh \"{d}\" không hợp lệ.");
                else
                    dists.Add(new DistObs { From = name.Trim(), To = rows[i + 1].Name.Trim(), Dist = dist });
            }
        }
        return (angles, dists, err);
    }

    /// <summary>
    /// Every number in this class is parsed through Core.Numbers.TryParse, so accepted number
    /// formats are set there.
    /// </summary>
    public static bool Num(string s, out double v) => Core.Numbers.TryParse(s, out v);
}

/*
 * Turns the text of a total-station field book into a FieldBook of stations, shots, known points
 * and warnings. Read decodes the file bytes and hands them to Parse. Parse picks one reader from
 * the upper-cased start of the first line or from the extension, and throws FormatException when
 * nothing matches. Each reader walks the lines once and keeps the current station in a local, so
 * later sightings attach to it; it then links stations and shots to known coordinates by point
 * name and drops empty stations. Angles end up in decimal degrees, converted from gon, mil or
 * packed degree.minute-second; the packed form is either declared or detected by LooksPacked over
 * every angle in the file. Plain tables go through Custom, whose columns are named by the user or
 * found by HeaderColumns and then tried by TryCustom.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>
    /// Đọc sổ đo của máy toàn đạc (total station). Hỗ trợ định dạng:
    /// GSI (Leica), IDX (Leica), SDR33 (Sokkia), RAW/TRN (Nikon),
    /// GTS/GT7/GT6 (Topcon), sổ chữ và format tự khai cột.
    /// Trạm không kèm điểm định hướng (SDR thiếu bản ghi 07, Nikon không có dòng
    /// "CO,HA Raw data") thì coi số đọc Hz là phương vị.
    /// </summary>
    public static partial class FieldBookReader
    {
        /// <summary>
        /// Every numeric parse in this class uses the invariant culture, so '.' is the decimal
        /// separator whatever the machine's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Column name that Custom accepts as a placeholder and ignores; HeaderColumns writes it
        /// for any heading it cannot map.
        /// </summary>
        public const string SkipColumn = "-";
        /// <summary>
        /// The only column names Custom accepts besides SkipColumn, compared case-insensitively;
        /// its error message lists them in this order.
        /// </summary>
        public static readonly string[] CustomColumns = { "Tram", "CaoMay", "Diem", "Hz", "V", "CanhNghieng", "CanhBang", "ChenhCao", "CaoGuong", "Ma", "Bo" };

        /// <summary>
        /// Maps a normalized heading to a canonical column name. Keys are lower-case and the
        /// dictionary compares them ordinally, so a heading only hits when ColumnHeaders.Normalize
        /// yields exactly that form; several aliases may point at one column.
        /// </summary>
        private static readonly Dictionary<string, string> HeaderAlias = new Dictionary<string, string>
        {
            ["tram"] = "Tram", ["trammay"] = "Tram", ["station"] = "Tram", ["stn"] = "Tram", ["st"] = "Tram",
            ["caomay"] = "CaoMay", ["hi"] = "CaoMay", ["ih"] = "CaoMay", ["instrumentheight"] = "CaoMay",
            ["diem"] = "Diem", ["diemngam"] = "Diem", ["ten"] = "Diem", ["tendiem"] = "Diem", ["target"] = "Diem", ["point"] = "Diem", ["pt"] = "Diem",
            ["hz"] = "Hz", ["gocbang"] = "Hz", ["ha"] = "Hz", ["hzangle"] = "Hz", ["huong"] = "Hz",
            ["v"] = "V", ["gocdung"] = "V", ["thiendinh"] = "V", ["gocthiendinh"] = "V", ["zenith"] = "V", ["va"] = "V",
            ["canhnghieng"] = "CanhNghieng", ["sd"] = "CanhNghieng", ["slope"] = "CanhNghieng", ["slopedistance"] = "CanhNghieng",
            ["canhbang"] = "CanhBang", ["hd"] = "CanhBang", ["horizontaldistance"] = "CanhBang",
            ["chenhcao"] = "ChenhCao", ["dh"] = "ChenhCao", ["vd"] = "ChenhCao",
            ["caoguong"] = "CaoGuong", ["th"] = "CaoGuong", ["ht"] = "CaoGuong", ["targetheight"] = "CaoGuong",
            ["ma"] = "Ma", ["code"] = "Ma", ["bo"] = "Bo"
        };

        public static FieldBook Read(string path)
        {
            // File errors from ReadAllBytes propagate to the caller; the extension is passed along
            // so Parse can use it when the first line is not conclusive.
            var fb = Parse(AdjustFile.DecodeText(File.ReadAllBytes(path)), Path.GetExtension(path));
            fb.Name = Path.GetFileName(path);
            return fb;
        }

        /// <summary>Nhận dạng loại sổ và đọc — dựa vào chữ đầu của tệp và đuôi.</summary>
        public static FieldBook Parse(string text, string ext = "")
        {
            // Only the first line counts, after a leading BOM and blank lines are skipped, and it
            // is upper-cased so the prefix tests below are case-insensitive.
            string head = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t').Split('\n')[0].Trim().ToUpperInvariant();
            ext = ext.ToLowerInvariant();
            // The tests run in a fixed priority, each pairing a first-line prefix with an
            // extension, so a first line starting "HEADER" wins over any later extension test, for
            // example in a .gsi file.
            if (head.StartsWith("HEADER") || ext == ".idx") return Idx(text);
            if (head.StartsWith("00NM") || head.StartsWith("00ED") || ext == ".sdr") return Sdr(text);
            if (head.StartsWith("GTS-") || ext == ".gt7" || ext == ".gt6") return Gts(text);
            if (head.StartsWith("CO,") || head.StartsWith("MP,") || head.StartsWith("ST,") || ext == ".raw" || ext == ".trn") return Nikon(text);
            // Matches an optional '*', two digits, four digits or dots, then a sign, as in
            // "110001+0000A101".
            if (Regex.IsMatch(head, @"^\*?\d{2}[\d.]{4}[+-]") || ext == ".gsi") return Gsi(text);
            // Old-style text books are recognized by the first comma-separated field of the first
            // line, compared exactly.
            string first = head.Split(',')[0].Trim();
            if (first == "DAIXIEN" || first == "DAIBANG" || first == "DAIDOCMIA" || first == "BADAY" || first == "THUYBINH_DH") return OldText(text);
            throw new FormatException("Không nhận ra định dạng sổ đo (hỗ trợ: GSI, IDX, SDR33, Nikon RAW/TRN, Topcon GTS-7, sổ chữ DAIXIEN / DAIBANG / DAIDOCMIA / BADAY / THUYBINH_DH; TXT/CSV thì dùng \"tự khai cột\").");
        }

        /// <summary>
        /// NumberStyles.Float allows a sign, decimals and exponents but not thousands separators;
        /// the text is trimmed first.
        /// </summary>
        private static bool Num(string s, out double v)
            => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out v);

        /// <summary>
        /// Nullable wrapper over Num, so a blank or unreadable field becomes null instead of 0.
        /// </summary>
        private static double? N(string s)
            => Num(s, out var v) ? v : (double?)null;

        /// <summary>
        /// Số dạng "độ.phútgiây" (ví dụ 114.3221 = 114°32'21") đổi sang độ thập phân.
        /// </summary>
        public static double PackedDms(double v)
        {
            bool neg = v < 0;
            v = Math.Abs(v);
            // The 1e-12 nudge keeps a value that should be whole but sits just below it, such as
            // 114.99999999999999, from flooring one degree short.
            double d = Math.Floor(v + 1e-12);
            double mRaw = (v - d) * 100;
            double m = Math.Floor(mRaw + 1e-9);
            double s = (mRaw - m) * 100;
            // Example: 114.3221 gives d = 114, mRaw = 32.21, m = 32, s = 21, so 114 + 32/60 +
            // 21/3600 = 114.539166…; a negative input is converted from its magnitude and negated.
            double deg = d + m / 60 + s / 3600;
            return neg ? -deg : deg;
        }

        /// <summary>Đổi số dạng độ.phútgiây sang độ nếu phút và giây đều nhỏ hơn 60.</summary>
        public static bool TryPackedDms(double v, out double degrees)
        {
            degrees = 0;
            // Fails with degrees left at 0 when DoubleCompat.IsFinite is false or when the minute
            // or second part reaches 60, so a plain decimal such as 12.75 (75 minutes) is refused.
            if (!DoubleCompat.IsFinite(v) || !LooksPacked(new[] { v })) return false;
            degrees = PackedDms(v);
            return true;
        }

        /// <summary>
        /// True only if every value splits into minutes below 60 and seconds below about 60; on an
        /// empty sequence All returns true.
        /// </summary>
        private static bool LooksPacked(IEnumerable<double> values)
            => values.All(v =>
            {
                double av = Math.Abs(v);
                double frac = (av - Math.Floor(av + 1e-12)) * 100; // phần thập phân × 100
                double m = Math.Floor(frac + 1e-9);
                double s = (frac - m) * 100;
                // Seconds may go to 60.0001 so that floating-point residue, such as 59.99999
                // computed as 60.00000001, does not fail the test; for 12.75 the minutes are 75
                // and the test fails.
                return m < 60 && s < 60.0001;
            });

        /// <summary>Góc GSI theo ký tự đơn vị: 2 = gon, 3 = độ thập phân, 4 = DDD.MMSS, 5 = mil</summary>
        private static double? GsiAngle(char unit, double raw, bool gsi16, List<string> warn)
        {
            // Angle data carry five decimals, so dividing by 100000 gives whole gon or degrees.
            double scaleDeg = 100000.0;
            switch (unit)
            {
                // Gon to degrees by 0.9 (400 gon = 360°): raw 10000000 is 100 gon, which gives
                // 90°.
                case '2': return raw / scaleDeg * 0.9;
                case '3': return raw / scaleDeg;
                case '4':
                    { // DDD.MMSS
                        // The last digit is tenths of a second: raw 11432215 gives r = 5, hold =
                        // 1143221, ss = 21.5, mm = 32, dd = 114, that is 114°32'21.5".
                        double r = raw % 10; double hold = Math.Floor(raw / 10);
                        double ss = hold % 100 + r / 10;
                        double mm = Math.Floor(hold / 100) % 100;
                        double dd = Math.Floor(hold / 10000);
                        return dd + mm / 60 + ss / 3600;
                    }
                // raw 16000000 is 1600 mil; × 360 / 6400 gives 90°.
                case '5': return raw / 10000.0 * 360.0 / 6400.0; // ghi theo NATO mil
                // An unknown unit adds a warning and returns null, so that angle is left empty on
                // the shot and is not set to zero.
                default: warn.Add($"Đơn vị góc GSI '{unit}' chưa hỗ trợ."); return null;
            }
        }

        /// <summary>
        /// The unit digit selects both the scale and whether a feet conversion (0.3048 m per foot)
        /// follows.
        /// </summary>
        private static double GsiLength(char unit, double raw)
        {
            switch (unit)
            {
                case '1': return raw / 1000.0 * 0.3048; // feet
                case '6': return raw / 10000.0; // 0.1 mm
                case '7': return raw / 10000.0 * 0.3048;
                case '8': return raw / 100000.0;
                // Any other unit digit, including 0, is read as millimetres: raw 123456 gives
                // 123.456 m.
                default: return raw / 1000.0; // mm
            }
        }

        /// <summary>Leica GSI: mỗi dòng gồm các giá trị dạng WI (2 ký tự) + dữ liệu (6 ký tự) + ký tự đơn vị</summary>
        public static FieldBook Gsi(string text)
        {
            // Format becomes "Leica GSI-16" as soon as any line starts with '*', and stays so for
            // the rest of the file.
            var fb = new FieldBook { Format = "Leica GSI" };
            Station st = null;
            int lineNo = 0, autoNo = 0;
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0) continue;

                // Word index → (four info characters, data, sign). A repeated word index on one
                // line overwrites the earlier one.
                var w = new Dictionary<int, (string unit, string data, char sign)>();
                bool gsi16 = line.StartsWith("*");
                if (gsi16) { fb.Format = "Leica GSI-16"; line = line.Substring(1); }
                // Token layout: characters 0–1 are the word index, 2–5 the info block whose last
                // character is the unit digit, 6 the sign and 7 onward the data. For example
                // "21.104+11432215" gives WI 21, unit '4', sign '+', data "11432215".
                foreach (var token in Polyfills.Polyfill.Split(line, ' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Tokens shorter than eight characters, or whose first two characters are not
                    // digits, are ignored without a warning.
                    if (token.Length < 8) continue;
                    if (!int.TryParse(token.Substring(0, 2), out int wi)) continue;
                    w[wi] = (token.Substring(2, 4), token.Substring(7), token[6]);
                }

                // The sign character is applied here, so Len and Ang receive signed raw values
                // before scaling.
                double? Val(int wi)
                    => w.TryGetValue(wi, out var e) && Num(e.data, out var v) ? (e.sign == '-' ? -v : v) : (double?)null;
                // Len and Ang both read unit[3], the last character of the info block, as the unit
                // digit.
                double? Len(int wi) => w.TryGetValue(wi, out var e) && Val(wi) is double v ? GsiLength(e.unit[3], v) : (double?)null;
                double? Ang(int wi) => w.TryGetValue(wi, out var e) && Val(wi) is double v ? GsiAngle(e.unit[3], v, gsi16, fb.Warnings) : null;

                // WI 11 = tên điểm; tên toàn chữ số 0 thì ghi "0"
                string sta = w.TryGetValue(11, out var p11) ? p11.data.TrimStart('0') : "";
                // Leading zeros are stripped from the name, so "00000123" becomes "123" and
                // "00000000" becomes "0"; without WI 11 the name stays empty.
                if (sta.Length == 0 && w.ContainsKey(11)) sta = "0";
                if (w.TryGetValue(51, out var p51))
                {
                    // The sign and data are joined and read as a four-digit ppm and a three-digit
                    // prism constant, for example "+0012+034" gives Ppm 12 and PrismMm 34.
                    var m = Regex.Match(p51.sign + p51.data, @"^([+-]\d{4})([+-]\d{3})");
                    if (m.Success)
                    {
                        fb.Ppm = double.Parse(m.Groups[1].Value, Inv);
                        fb.PrismMm = double.Parse(m.Groups[2].Value, Inv);
                    }
                }
                var hi = Len(88);
                // A line that carries WI 84 or 88 but no Hz (21) and no slope distance (31) is a
                // station setup line.
                bool anyNewStation = !w.ContainsKey(21) && !w.ContainsKey(31) && (w.ContainsKey(84) || w.ContainsKey(88));
                // A new station also starts when the instrument height changes by more than 1e-6
                // or the station easting (WI 84) by more than 0.0001. For example HI 1.500
                // followed by 1.520 splits the sightings into two stations.
                bool newSt = (st == null || anyNewStation) || (hi != null && st.HI != null && Math.Abs(hi.Value - st.HI.Value) > 1e-6)
                             || (w.ContainsKey(84) && Len(84) is double stE && st.E != null && Math.Abs(stE - st.E.Value) > 0.0001);
                if (newSt)
                {
                    // Only a setup line with a point name keeps that name; stations created by a
                    // change of height or coordinates are numbered T1, T2… by autoNo.
                    st = new Station
                    {
                        Name = anyNewStation && sta.Length > 0 ? sta : "T" + (++autoNo),
                        HI = hi, E = Len(84), N = Len(85), H = Len(86), Line = lineNo
                    };
                    fb.Stations.Add(st);
                    // A setup line yields no shot, so the rest of the loop is skipped for it.
                    if (anyNewStation) continue;
                }
                // A station opened without WI 88 takes the first instrument height that turns up
                // on a later line.
                if (st.HI == null && hi != null) st.HI = hi;

                // A line with Hz, slope or horizontal distance is a sighting on the current
                // station; the coordinates in WI 81–83 are kept as FileE/FileN/FileH for
                // comparison.
                if ((w.ContainsKey(21) || w.ContainsKey(31) || w.ContainsKey(32)) && st != null)
                {
                    st.Shots.Add(new Shot
                    {
                        Target = sta,
                        Hz = Ang(21), V = Ang(22),
                        SD = Len(31), HD = Len(32), DH = Len(33),
                        TH = Len(87), Line = lineNo,
                        FileE = Len(81), FileN = Len(82), FileH = Len(83),
                        Code = w.TryGetValue(71, out var cd) ? cd.data.TrimStart('0') : ""
                    });
                }
                else if (w.ContainsKey(81))
                {
                    // Tệp toạ độ GSI: dòng chỉ có WI-81/82/83 — lưu toạ độ điểm để đối chiếu
                    fb.Points[sta] = (Len(82), Len(81), Len(83));
                }
            }
            // The test relies on the "T" prefix of automatic names, so any station whose name
            // begins with T counts towards it.
            if (fb.Stations.Count > 0
                && fb.Stations.All(s => s.Name.StartsWith("T")))
                fb.Warnings.Add("Tệp GSI không có dòng trạm máy — plugin tự chia trạm khi cao máy / toạ độ trạm đổi; đặt lại tên trạm và điểm định hướng trong bảng.");
            return fb;
        }

        /// <summary>Leica IDX: bảng POINTS / SLOPE và khối SETUP</summary>
        public static FieldBook Idx(string text)
        {
            // Setup blocks open stations, section headers name the columns of the ';'-terminated
            // data rows that follow, and codes and known coordinates are joined to shots after the
            // loop.
            var fb = new FieldBook { Format = "Leica IDX" };
            // Any ANGULAR value other than GON, GRADS, DEG or DECIMAL, including this default, is
            // read as packed degree.minute-second by Angle below.
            string angular = "DMS";
            string[] cols = Array.Empty<string>();
            string section = "";
            Station st = null;
            int lineNo = 0;
            // codeByNo keys on PointNo and codeByPt on PointID; codeRef remembers each shot's
            // TgtNo until the points table has been read, since it may come after the sightings.
            var codeByNo = new Dictionary<string, string>();
            var codeByPt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var codeRef = new Dictionary<Shot, string>();

            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                lineNo++;
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // The unit word follows the seven letters "ANGULAR", for example "ANGULAR GON"
                // gives GON.
                if (line.StartsWith("ANGULAR", StringComparison.OrdinalIgnoreCase))
                { angular = line.Substring(7).Trim().ToUpperInvariant(); continue; }
                // A header such as "SLOPE(TgtID, Hz, Vz, SDist)" sets the section name and the
                // column list that Col looks up.
                var sec = Regex.Match(line, @"^([A-Z_]+)\s*\((.*)\)\s*$");
                if (sec.Success) { section = sec.Groups[1].Value; cols = sec.Groups[2].Value.Split(',').Select(c => c.Trim()).ToArray(); continue; }
                // Only "END" followed by the current section name closes it; other END lines are
                // skipped.
                if (line.StartsWith("END ")) { if (line == "END " + section) section = ""; continue; }
                // Each SETUP line starts a new station with an empty name, which STN_ID and
                // INST_HT lines then fill.
                if (line == "SETUP") { st = new Station { Name = "", Line = lineNo }; fb.Stations.Add(st); continue; }
                if (st != null && line.StartsWith("STN_ID")) { st.Name = line.Substring(6).Trim().Trim('"', ';').Trim(); continue; }
                if (st != null && line.StartsWith("INST_HT")) { st.HI = N(line.Substring(7).Trim().TrimEnd(';')); continue; }

                // Outside a section, or on a line not ending in ';', nothing is read.
                if (section.Length == 0 || !line.EndsWith(";")) continue;
                var f = SplitCsv(line.TrimEnd(';'));
                // Looks a field up by column name; a missing column or a short row gives "".
                string Col(string name) { int i = Array.IndexOf(cols, name); return i >= 0 && i < f.Count ? f[i] : ""; }
                if (section == "POINTS")
                {
                    var pt = (N(Col("North")), N(Col("East")), N(Col("Elevation")));
                    // A row without North does not replace an entry already stored, so a bare
                    // reference cannot wipe earlier coordinates.
                    if (pt.Item1 != null || !fb.Points.ContainsKey(Col("PointID"))) fb.Points[Col("PointID")] = pt;
                    if (Col("Code") is string co && co.Length > 0)
                    {
                        // An empty code is not stored, so it never hides a code found through the
                        // other key.
                        codeByNo[Col("PointNo")] = co;
                        codeByPt[Col("PointID")] = co;
                    }
                }
                else if (section == "SLOPE" && st != null && Num(Col("Hz"), out _))
                {
                    // Only rows whose Hz parses become shots; a blank Vz leaves V null, while SD
                    // and TH may be null too.
                    var shot = new Shot { Target = Col("TgtID"), Hz = Angle(Col("Hz")), V = Num(Col("Vz"), out _) ? Angle(Col("Vz")) : (double?)null, SD = N(Col("SDist")), TH = N(Col("RefHt")), Line = lineNo };
                    st.Shots.Add(shot);
                    codeRef[shot] = Col("TgtNo");
                    // The last SLOPE row that carries a ppm sets fb.Ppm.
                    if (N(Col("Ppm")) is double ppm) fb.Ppm = ppm;
                }
            }
            // Liên kết số hiệu điểm → mã điểm và toạ độ
            foreach (var s in fb.Stations)
            {
                // Station coordinates come from the POINTS entry with the same name as the
                // station.
                if (fb.Points.TryGetValue(s.Name, out var pt)) { s.N = pt.N; s.E = pt.E; s.H = pt.H; }
                foreach (var shot in s.Shots)
                {
                    if (fb.Points.TryGetValue(shot.Target, out var p)) { shot.FileN = p.N; shot.FileE = p.E; shot.FileH = p.H; }
                    // Parsed as (TgtNo lookup && PointNo code) || PointID code, so the code
                    // reached through the target number takes precedence over the one found by
                    // target name.
                    if (codeRef.TryGetValue(shot, out var no) && codeByNo.TryGetValue(no, out var cd) || codeByPt.TryGetValue(shot.Target, out cd))
                        shot.Code = cd;
                }
            }
            // Bỏ khối SETUP không tên và không có lần ngắm
            fb.Stations.RemoveAll(s => s.Shots.Count == 0 && s.Name.Length == 0);
            // double.Parse here is only reached for fields that Num has already accepted.
            double Angle(string s)
            {
                double v = double.Parse(s, Inv);
                return angular switch
                {
                    "GON" or "GRADS" => v * 0.9,
                    "DEG" or "DECIMAL" => v,
                    _ => PackedDms(v)
                };
            }
            return fb;
        }

        /// <summary>
        /// Quotes toggle a quoted state and are dropped, so commas inside them stay in the field:
        /// the text "A,B", 12 with its quotes gives ["A,B", "12"]. Each field is trimmed, and an
        /// empty line gives one empty field.
        /// </summary>
        private static List<string> SplitCsv(string line)
        {
            var list = new List<string>();
            var sb = new System.Text.StringBuilder();
            bool quoted = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; continue; }
                if (ch == ',' && !quoted) { list.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(ch);
            }
            list.Add(sb.ToString().Trim());
            return list;
        }

        /// <summary>Sokkia SDR33</summary>
        public static FieldBook Sdr(string text)
        {
            // Fixed-width records keyed by their first two characters: 02 station, 03 target
            // height, 07 backsight, 08 known point, 09 sighting.
            var fb = new FieldBook { Format = "Sokkia SDR33" };
            var lines = text.Replace("\r", "").Split('\n');
            // Angles count as degrees unless the header stamp selects '2' (gon).
            char angUnit = '1';
            if (lines.Length > 0 && lines[0].StartsWith("00NM") && lines[0].TrimEnd().Length >= 6)
            {
                var head0 = lines[0].TrimEnd();
                // The last six characters of the header line must all be digits; only their first
                // digit is used, as the angle unit.
                string stamp = head0.Substring(head0.Length - 6);
                if (stamp.All(char.IsDigit)) angUnit = stamp[0];
            }
            // Converts a reading to degrees: gon × 0.9 when the unit is '2', unchanged otherwise.
            double AngD(double bm) => angUnit == '2' ? bm * 0.9 : bm;
            // Current target height. A 03 record sets it and every later 09 shot takes it,
            // including shots of later stations, because a new 02 does not reset it.
            double? hi = null;
            var stations = new Dictionary<string, Station>(StringComparer.OrdinalIgnoreCase);
            Station cur = null;

            for (int i = 0; i < lines.Length; i++)
            {
                var l = lines[i].TrimEnd();
                // A safe fixed-width slice: a start past the end gives "", and a slice running
                // past the end is shortened.
                string F(int start, int len) => start >= l.Length ? "" : l.Substring(start, Math.Min(len, l.Length - start)).Trim();
                if (l.Length < 4) continue;
                // Trường trong SDR33 rộng 4/10 ký tự; bản ghi dạng rộng (ô 4–8 trống) dùng 16 ký tự
                var st0 = l.Substring(0, 2);
                // The wide layout is chosen per line when it is longer than 20 characters and
                // characters 4–7 are blank; names and values are then 16 wide instead of 4 and 10.
                bool fill16 = l.Length > 20 && l.Substring(4, 4).Trim().Length == 0;
                int nm = fill16 ? 16 : 4, nu = fill16 ? 16 : 10;
                switch (st0)
                {
                    // Layout: name, then northing, easting, elevation and instrument height; a
                    // station with the same name later replaces the earlier one in the lookup.
                    case "02":
                        {
                            var name = F(4, nm);
                            var n = N(F(4 + nm, nu)); var e = N(F(4 + nm + nu, nu));
                            var h = N(F(4 + nm + 2 * nu, nu)); var ih = N(F(4 + nm + 3 * nu, nu));
                            cur = new Station { Name = name, N = n, E = e, H = h, HI = ih, Line = i + 1 };
                            fb.Stations.Add(cur); stations[name] = cur;
                            // Only stations with both N and E go into the known-point list.
                            if (e != null && n != null) fb.Points[name] = (n, e, h);
                            break;
                        }
                    case "03": hi = N(F(4, nu)); break; // cao gương cho các lần ngắm sau
                    case "07": // điểm định hướng
                        {
                            // Layout: station name, backsight name, then two angle values.
                            var station = F(4, nm); var bs = F(4 + nm, nm);
                            var hz = N(F(4 + 2 * nm, nu)); var view = N(F(4 + 2 * nm + nu, nu));
                            // A 07 record naming a station that no earlier 02 or 09 created is
                            // ignored.
                            if (stations.TryGetValue(station, out var s7))
                            {
                                s7.Backsight = bs;
                                // Hz counts as an azimuth when the two readings are equal, that is
                                // when Angle.Norm180 of their difference is within 1e-9 of zero.
                                if (hz is double hzv && view is double vv) { s7.BacksightAz = AngD(hzv); s7.HzIsAzimuth = Math.Abs(Angle.Norm180(AngD(hzv) - AngD(vv))) < 1e-9; }
                            }
                            break;
                        }
                    case "08": // tọa độ điểm đã biết
                        {
                            var pt = F(4, nm);
                            // The values go into the point tuple in record order, first, second
                            // and third after the name.
                            fb.Points[pt] = (N(F(4 + nm, nu)), N(F(4 + nm + nu, nu)), N(F(4 + nm + 2 * nu, nu)));
                            break;
                        }
                    case "09":
                        {
                            // Layout: station, target, slope distance, vertical angle, Hz, then a
                            // 16-character code.
                            string station = F(4, nm), target = F(4 + nm, nm);
                            double? sd = N(F(4 + 2 * nm, nu));
                            double? v = N(F(4 + 2 * nm + nu, nu));
                            double? hz = N(F(4 + 2 * nm + 2 * nu, nu));
                            string code = F(4 + 2 * nm + 3 * nu, 16);
                            // An unknown station is created before the flag is checked, so
                            // unsupported records can leave empty stations that the RemoveAll
                            // below clears away.
                            if (!stations.TryGetValue(station, out var st))
                            {
                                st = new Station { Name = station, Line = i + 1 };
                                fb.Stations.Add(st); stations[station] = st;
                            }
                            string flag = l.Substring(2, 2);
                            // Only the F1 variant is read; any other flag adds a warning and no
                            // shot.
                            if (flag != "F1") { fb.Warnings.Add($"Dòng {i + 1}: bản ghi 09{flag} chưa hỗ trợ (chỉ đọc 09F1 cạnh nghiêng – góc đứng – Hz)."); break; }
                            st.Shots.Add(new Shot
                            {
                                Target = target, SD = sd,
                                V = v != null ? AngD(v.Value) : null,
                                Hz = hz != null ? AngD(hz.Value) : null,
                                TH = hi, Code = code, Line = i + 1,
                                Kind = target.Equals(st.Backsight, StringComparison.OrdinalIgnoreCase) ? ShotKind.Backsight : ShotKind.Shot
                            });
                            break;
                        }
                }
            }
            // Stations that ended up with no shots are dropped before the backsight check, so they
            // are not listed in the warning.
            fb.Stations.RemoveAll(s => s.Shots.Count == 0);
            // Trạm không ghi điểm định hướng (bản ghi 07): coi số đọc Hz là phương vị
            var noBs = fb.Stations.Where(s => s.Backsight.Length == 0 && !s.HzIsAzimuth).ToList();
            foreach (var s in noBs) s.HzIsAzimuth = true;
            if (noBs.Count > 0)
                fb.Warnings.Add($"{noBs.Count} trạm không ghi điểm định hướng (bản ghi 07): coi số đọc Hz là phương vị (máy đã định hướng Bắc) — "
                    + string.Join(", ", noBs.Select(s => s.Name).Distinct().Take(10)) + (noBs.Select(s => s.Name).Distinct().Count() > 10 ? "…" : "") + ".");
            // liên kết tọa độ điểm đã biết theo tên điểm ngắm
            foreach (var s in fb.Stations)
                foreach (var sh in s.Shots)
                    if (fb.Points.TryGetValue(sh.Target, out var p)) { sh.FileN = p.N; sh.FileE = p.E; sh.FileH = p.H; }
            return fb;
        }

        /// <summary>
        /// Nikon RAW/TRN: MP/MC = toạ độ điểm, ST = trạm máy, F1/F2 = ngắm định hướng,
        /// SS = điểm chi tiết
        /// </summary>
        public static FieldBook Nikon(string text)
        {
            // MP/MC lines add known points, ST opens a station, F1/F2 add backsight shots and SS
            // adds detail shots. The angle unit is chosen once for the whole file before any
            // record is read.
            var fb = new FieldBook { Format = "Nikon RAW" };
            // Lines are trimmed and keep their 1-based number before blank ones are removed, so
            // warnings cite file lines.
            var lines = text.Replace("\r", "").Split('\n')
                .Select((l, i) => (t: l.Trim(), no: i + 1))
                .Where(x => x.t.Length > 0).ToList();
            // Only the first "CO,Angle Units" line counts; without one, unit is "" and angles are
            // degrees unless they look packed.
            string unit = lines.Where(r => r.t.StartsWith("CO,Angle Units", StringComparison.OrdinalIgnoreCase))
                .Select(r => r.t).FirstOrDefault() ?? "";
            bool gon = Polyfills.Polyfill.Contains(unit, "Gon", StringComparison.OrdinalIgnoreCase);

            // Dò góc dạng độ.phútgiây (DDD.MMSS) từ các dòng SS/F1/F2
            var all = new List<double>();
            // Hz and V are at fields 4 and 5 on SS lines and at 3 and 4 on F1/F2 lines; a line
            // with either field unreadable adds neither value to the sample.
            foreach (var r in lines.Where(r => r.t.StartsWith("SS,") || r.t.StartsWith("F1,") || r.t.StartsWith("F2,")))
            {
                var p = r.t.Split(',');
                int i = r.t.StartsWith("SS,") ? 4 : 3;
                if (p.Length > i + 1 && Num(p[i], out double a) && Num(p[i + 1], out double b)) { all.Add(a); all.Add(b); }
            }
            // A gon file is never treated as packed; otherwise packed is declared by DDDMMSS or
            // inferred when every sampled angle passes LooksPacked.
            bool packed = !gon && (Polyfills.Polyfill.Contains(unit, "DDDMMSS", StringComparison.OrdinalIgnoreCase) || LooksPacked(all));
            // Converts one reading: gon × 0.9, packed → PackedDms, else decimal degrees;
            // unreadable text gives null.
            double? Ang(string s) => Num(s, out double v) ? (gon ? v * 0.9 : packed ? PackedDms(v) : v) : (double?)null;
            // Warns only when packing was inferred from the values rather than declared.
            if (!gon && !Polyfills.Polyfill.Contains(unit, "DDDMMSS", StringComparison.OrdinalIgnoreCase) && packed)
                fb.Warnings.Add("Tệp ghi \"Degrees\" nhưng mọi góc có dạng độ.phútgiây — đọc theo DDD.MMSS.");

            // Hệ số khúc xạ (C&R)
            string cal = lines.FirstOrDefault(r => Polyfills.Polyfill.Contains(r.t, "C&R correction", StringComparison.OrdinalIgnoreCase) || Polyfills.Polyfill.Contains(r.t, "C & R Coefficient", StringComparison.OrdinalIgnoreCase)).t;
            // FirstOrDefault on the tuple list gives a default tuple whose text is null when no
            // such line exists, which this test catches.
            if (cal != null)
            {
                // The coefficient is the decimal number at the end of the line, for example "… C&R
                // correction: 0.14" gives 0.14.
                var m = Regex.Match(cal, @"(\d+\.\d+)\s*$");
                if (m.Success) fb.RefractionK = double.Parse(m.Groups[1].Value, Inv);
            }

            // The same default-tuple rule applies here, so a missing line leaves haRaw null.
            string haRaw = lines.FirstOrDefault(r => r.t.StartsWith("CO,HA Raw data", StringComparison.OrdinalIgnoreCase)).t;
            bool hzIsAzimuth = haRaw == null || Polyfills.Polyfill.Contains(haRaw, "Azimuth", StringComparison.OrdinalIgnoreCase); // không ghi kiểu Hz thì coi là phương vị
            Station st = null;
            foreach (var (t, no) in lines)
            {
                var f = t.Split(',');
                switch (f[0])
                {
                    case "MP":
                    case "MC":
                        // Fields 3, 4 and 5 fill the point tuple in that order; a later line with
                        // the same name overwrites the earlier one.
                        if (f.Length >= 6) fb.Points[f[1].Trim()] = (N(f[3]), N(f[4]), N(f[5]));
                        break;
                    case "ST":
                        if (f.Length < 6) break;
                        // ST layout: station name at 1, backsight at 3, instrument height at 5,
                        // optional backsight azimuth at 6; every station takes the file-wide Hz
                        // type.
                        st = new Station { Name = f[1].Trim(), Backsight = f[3].Trim(), HI = N(f[5]), Line = no, HzIsAzimuth = hzIsAzimuth };
                        if (f.Length > 6 && f[6].Trim().Length > 0)
                        {
                            st.BacksightAz = Ang(f[6]);
                            if (st.BacksightAz == null) fb.Warnings.Add($"Dòng {no}: phương vị định hướng \"{f[6].Trim()}\" không đọc được — bỏ qua phương vị này.");
                        }
                        // Only points listed above the ST line can give the station coordinates,
                        // because Points is filled while this loop runs.
                        if (fb.Points.TryGetValue(st.Name, out var pt)) { st.N = pt.N; st.E = pt.E; st.H = pt.H; }
                        fb.Stations.Add(st);
                        break;
                    case "F1":
                    case "F2":
                        // Backsight lines need at least five fields; before any ST they are
                        // skipped.
                        if (st == null || f.Length < 5) break;
                        // Either angle unreadable drops the whole shot with a warning, rather than
                        // storing it half filled.
                        if (Ang(f[3]) is not double f1hz || Ang(f[4]) is not double f1v) { BadAngles(fb, no, t); break; }
                        st.Shots.Add(new Shot { Target = f[1].Trim(), SD = N(f[2]), Hz = f1hz, V = f1v, Kind = ShotKind.Backsight, Line = no });
                        break;
                    case "SS":
                        // SS layout: target 1, target height 2, slope distance 3, Hz 4, V 5, code
                        // 7.
                        if (st == null || f.Length < 6) break;
                        if (Ang(f[4]) is not double ssHz || Ang(f[5]) is not double ssV) { BadAngles(fb, no, t); break; }
                        st.Shots.Add(new Shot
                        {
                            Target = f[1].Trim(), TH = N(f[2]), SD = N(f[3]),
                            Hz = ssHz, V = ssV,
                            Code = f.Length > 7 ? f[7].Trim() : "", Line = no
                        });
                        break;
                }
            }
            // Warned once for the file, and only if at least one station was read.
            if (haRaw == null && fb.Stations.Count > 0)
                fb.Warnings.Add("Không thấy kiểu Hz trong tệp (dòng \"CO,HA Raw data\") — coi số đọc Hz là phương vị (máy đã định hướng). Nếu lúc đo máy đặt Hz = 0 về điểm định hướng thì các điểm sẽ bị xoay — đối chiếu với sổ thực địa.");
            return fb;
        }

        /// <summary>
        /// Quotes the whole source line so the user can find it.
        /// </summary>
        private static void BadAngles(FieldBook fb, int line, string text)
            => fb.Warnings.Add($"Dòng {line}: ô góc trống hoặc không đọc được — bỏ lần ngắm này: {text}");

        /// <summary>
        /// Topcon GTS-7/GT6: STN điểm,cao máy | BS/SS/FS điểm,cao gương,mã | HV/SD/HD góc, cạnh
        /// </summary>
        public static FieldBook Gts(string text)
        {
            // A tag line (BS, SS or FS) opens a pending shot, and the next HV, SD or HD line fills
            // its angles and adds it to the current station.
            var fb = new FieldBook { Format = "Topcon GTS" };
            var lines = text.Replace("\r", "").Split('\n')
                .Select((l, i) => (t: l.Trim(), no: i + 1)).Where(x => x.t.Length > 0).ToList();

            // Sổ chỉ có toạ độ (không có trị đo): đọc thành danh sách điểm để dùng làm điểm gốc
            if (lines.Count > 1
                && lines.Skip(1).All(r => r.t.Split(',').Length == 4 && !Regex.IsMatch(r.t, @"^[A-Z]{2,}\s")))
            {
                // Taken as a coordinate list when there are at least two lines and every line
                // after the first has exactly four comma fields and does not start with a tag of
                // two or more capitals followed by whitespace.
                fb.Format = "Topcon GTS (toạ độ)";
                foreach (var r in lines.Skip(1))
                {
                    var p = r.t.Split(',');
                    // Fields 1 to 3 fill the point tuple in that order, under the name in field 0.
                    fb.Points[p[0].Trim()] = (N(p[1]), N(p[2]), N(p[3]));
                }
                fb.Warnings.Add("Tệp toạ độ (không có trị đo) — toạ độ dùng làm điểm gốc / đối chiếu.");
                return fb;
            }
            // The unit is the last comma field of the first UNITS line; a file without one ends up
            // in the 'D' (degrees) branch.
            string unit = (lines.FirstOrDefault(r => r.t.StartsWith("UNITS")).t ?? "").Split(',').LastOrDefault()?.Trim();
            char u = unit == null ? 'D' : unit.Trim().FirstOrDefault(); // G = gon
            // Đơn vị ghi "D" nhưng máy xuất gon → góc ≥ 360
            var all = new List<double>();
            // Angles are sampled from HV and SD lines (two values each) and HD lines (one value)
            // to test for gon and for packed form.
            foreach (var r in lines.Where(r => r.t.StartsWith("HV") || r.t.StartsWith("SD") || r.t.StartsWith("HD")))
                foreach (var tk in r.t.Substring(2).Split(',').Take(r.t.StartsWith("HD") ? 1 : 2))
                    if (Num(tk, out double v)) all.Add(v);
            // Any angle of 360 or more means gon even when the declared unit is 'D', since a
            // degree reading stays below 360.
            bool gon = u == 'G' || all.Any(v => v >= 360);
            if (gon && u != 'G') fb.Warnings.Add("Tệp ghi đơn vị góc \"D\" nhưng có góc ≥ 360 — đọc theo gon.");
            // Packed form is tested only when the file is not gon, and requires every sampled
            // angle to pass LooksPacked.
            bool packed = !gon && LooksPacked(all);
            double? Ang(string s) => Num(s, out double v) ? (gon ? v * 0.9 : packed ? PackedDms(v) : v) : (double?)null;

            Station st = null;
            Shot cur = null;
            foreach (var (t, no) in lines)
            {
                // Lines that are not an upper-case tag followed by whitespace, such as the first
                // line, are skipped.
                var m = Regex.Match(t, @"^([A-Z]+)\s+(.*)$");
                if (!m.Success) continue;
                var a = m.Groups[2].Value.Split(',').Select(x => x.Trim()).ToArray();
                switch (m.Groups[1].Value)
                {
                    case "STN":
                        // Repeated STN lines with the same name and no shots in between stay one
                        // station; the first one's instrument height is kept.
                        if (st != null && st.Name == a[0] && st.Shots.Count == 0) break; // chuỗi STN liên tiếp → 1 trạm
                        st = new Station { Name = a[0], HI = a.Length > 1 ? N(a[1]) : null, Line = no }; fb.Stations.Add(st); break;
                    case "BS": case "SS": case "FS":
                        if (st == null) break;
                        // A new tag replaces any pending shot that has not yet received an
                        // observation line, so that shot is lost.
                        cur = new Shot
                        {
                            Target = a[0], TH = a.Length > 1 ? N(a[1]) : null, Code = a.Length > 2 ? a[2] : "",
                            Line = no, Kind = m.Groups[1].Value == "BS" ? ShotKind.Backsight : m.Groups[1].Value == "FS" ? ShotKind.OffZero : ShotKind.Shot
                        };
                        // The first BS of a station becomes its backsight; later BS lines do not
                        // change it.
                        if (cur.Kind == ShotKind.Backsight && st.Backsight.Length == 0) st.Backsight = a[0];
                        break;
                    case "HV":
                        // HV gives Hz and V with no distance.
                        if (cur == null || a.Length < 2) break;
                        if (Ang(a[0]) is not double hh || Ang(a[1]) is not double vh) { BadAngles(fb, no, t); cur = null; break; }
                        cur.Hz = hh; cur.V = vh;
                        st.Shots.Add(cur); cur = null;
                        break;
                    case "SD":
                        // SD gives Hz, V and the slope distance; bad angles drop the pending shot.
                        if (cur == null || a.Length < 3) break;
                        if (Ang(a[0]) is not double sh || Ang(a[1]) is not double sv) { BadAngles(fb, no, t); cur = null; break; }
                        cur.Hz = sh; cur.V = sv; cur.SD = N(a[2]);
                        st.Shots.Add(cur); cur = null;
                        break;
                    case "HD":
                        // HD gives Hz, horizontal distance and height difference and leaves V
                        // unset; only its Hz is checked.
                        if (cur == null || a.Length < 3) break;
                        if (Ang(a[0]) is not double hdh) { BadAngles(fb, no, t); cur = null; break; }
                        cur.Hz = hdh; cur.HD = N(a[1]); cur.DH = N(a[2]);
                        st.Shots.Add(cur); cur = null;
                        break;
                }
            }
            // Stations with no completed observation are removed.
            fb.Stations.RemoveAll(s => s.Shots.Count == 0);
            return fb;
        }

        // ================================================================== Custom

        public static FieldBook Custom(string text, string columns)
        {
            // Names may be separated by comma, semicolon, space or tab, so "Tram,Diem Hz;V" gives
            // four columns.
            string[] cols = columns.Split(',', ';', ' ', '\t').Where(c => c.Length > 0).Select(c => c.Trim()).ToArray();
            // The first name that is neither "-" nor in CustomColumns throws, which TryCustom uses
            // to reject a column string.
            foreach (var bad in cols.Where(c => c != SkipColumn && !CustomColumns.Contains(c, StringComparer.OrdinalIgnoreCase)))
                throw new FormatException($"Cột \"{bad}\" không hợp lệ — dùng: {string.Join(", ", CustomColumns)}.");

            // Case-insensitive; with repeated names the first position wins, and -1 means absent.
            int IndexOf(string name) => Array.FindIndex(cols, c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
            var fb = new FieldBook { Format = "TXT tự khai: " + string.Join(",", cols) };
            var rows = AdjustFile.Rows(text);
            // ConvertColumns receives the indices of the Hz and V columns present; each index it
            // yields is reported as a column read in packed form.
            foreach (int c in PackedAngles.ConvertColumns(rows,
                     new[] { IndexOf("Hz"), IndexOf("V") }.Where(i => i >= 0).ToArray()))
                fb.Warnings.Add($"Cột {cols[c]} đọc theo dạng độ.phútgiây (114.3221 = 114°32'21\").");
            Station st = null;
            int lineNo = 0;
            foreach (var row in rows)
            {
                lineNo++;
                // Fields are looked up by column name per row; short rows give "", which counts as
                // missing.
                string Col(string name) { int i = IndexOf(name); return i >= 0 && i < row.Length ? row[i] : ""; }
                // Angles go through Angle.TryParse and the other numbers through AdjustFile.Num.
                double? Ang(string name) => Angle.TryParse(Col(name), out double a) ? a : (double?)null;
                double? Val(string name) => AdjustFile.Num(Col(name), out double x) ? x : (double?)null;
                string target = Col("Diem");
                // Rows without a point name are skipped, but lineNo has already counted them, so
                // it stays the position in rows.
                if (target.Length == 0) continue;
                var hz = Ang("Hz");
                var hd = Val("CanhBang");
                var dh = Val("ChenhCao");
                // A row with only V or a slope distance is also skipped, because neither is tested
                // here.
                if (hz == null && hd == null && dh == null) continue; // dòng chỉ có tên điểm, không có số đo
                // Without a Tram column every row belongs to one station named T1.
                string stn = IndexOf("Tram") >= 0 ? Col("Tram") : "T1";
                // A new station starts whenever the name differs from the previous row's, so "A,
                // A, B, A" gives three stations, two of them named A; the instrument height comes
                // from the first row of each.
                if (st == null || !st.Name.Equals(stn, StringComparison.OrdinalIgnoreCase))
                {
                    st = new Station { Name = stn, HI = Val("CaoMay"), Line = lineNo };
                    fb.Stations.Add(st);
                }
                st.Shots.Add(new Shot
                {
                    Target = target, Hz = hz, V = Ang("V"),
                    SD = Val("CanhNghieng"),
                    HD = hd,
                    DH = dh,
                    TH = Val("CaoGuong"),
                    Code = Col("Ma"), Line = lineNo
                });
            }
            return fb;
        }

        /// <summary>Đọc một góc theo quy tắc chung của Angle.Parse.</summary>
        internal static double ParseAngle(string s) => Angle.Parse(s);

        /// <summary>Nhận dạng tiêu đề cột trong tệp (Tram/Diem/Hz/CanhBang/ChenhCao…) → chuỗi cột cho Custom</summary>
        public static string HeaderColumns(string text)
        {
            // Only the first non-empty line counts, skipping lines that start with '#' or "//".
            var first = text.Replace("\r", "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !Polyfills.Polyfill.StartsWith(l, '#') && !l.StartsWith("//"));
            if (first == null) return null;
            // The separator is chosen in priority tab, semicolon, comma, then runs of spaces.
            char sep = Polyfills.Polyfill.Contains(first, '\t') ? '\t' : Polyfills.Polyfill.Contains(first, ';') ? ';' : Polyfills.Polyfill.Contains(first, ',') ? ',' : ' ';
            var words = sep == ' ' ? first.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) : TextSplit.SplitTrim(first, sep, false);
            // If any word parses as an angle, the line is taken as data and no header is reported.
            if (words.Any(s => Angle.TryParse(s, out _))) return null; // dòng đầu là số liệu → không có tiêu đề
            // Headings are normalized and mapped through HeaderAlias; unknown ones become "-" so
            // positions stay aligned. For example normalized stn, pt, ha, hd give
            // "Tram,Diem,Hz,CanhBang".
            var cols = words
                .Select(h => HeaderAlias.TryGetValue(ColumnHeaders.Normalize(h), out var c) ? c : SkipColumn).ToList();
            // Hai tiêu đề cùng về một cột → không chắc, không tự nhận
            if (cols.Where(c => c != SkipColumn).GroupBy(c => c).Any(g => g.Count() > 1)) return null;
            // Requires a point column plus Hz, CanhBang or ChenhCao, the same fields that Custom
            // needs to keep a row.
            if (!cols.Contains("Diem") || !(cols.Contains("Hz") || cols.Contains("CanhBang") || cols.Contains("ChenhCao"))) return null;
            return string.Join(",", cols);
        }

        /// <summary>
        /// Thử đọc tệp bảng theo tiêu đề cột trong tệp, rồi theo chuỗi cột đã nhớ; nhận khi
        /// đọc được ít nhất một nửa số dòng có số liệu.
        /// </summary>
        public static (FieldBook, string)? TryCustom(string text, string remembered)
        {
            // Counts rows that contain at least one cell parsing as an angle; with none, no column
            // string is tried.
            int dataRows = AdjustFile.Rows(text).Count(r => r.Any(s => Angle.TryParse(s, out _)));
            if (dataRows == 0) return null;
            // The detected header is tried before the remembered string, and null or blank
            // candidates are skipped.
            foreach (var columns in new[] { HeaderColumns(text), remembered })
            {
                if (string.IsNullOrWhiteSpace(columns)) continue;
                // A FormatException from Custom (a bad column name) just moves on to the next
                // candidate.
                try
                {
                    var fb = Custom(text, columns);
                    // At least one shot and at least half the data rows are needed: with 10 data
                    // rows, 5 shots pass and 4 do not. The accepted column string is returned with
                    // the book.
                    if (fb.ShotCount > 0 && fb.ShotCount >= dataRows * 0.5) return (fb, columns);
                }
                catch (FormatException) { }
            }
            return null;
        }
    }
}

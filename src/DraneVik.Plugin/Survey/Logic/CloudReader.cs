/*
 * Turns survey point-cloud files into a stream of CloudPoint values. Read chooses the path by file
 * extension. For LAS, ReadLasHeader parses the header into a LasInfo, and ReadLas then decodes the
 * fixed-length point records in large blocks from the same stream. For other files, ReadXyz splits
 * each line with SplitXyz and holds back the first five numeric rows to decide whether the first
 * column is a point index to drop. Read and both point readers are lazy iterators, so the file
 * stays open and any errors appear only while the caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Thông tin tóm tắt của một tệp đám mây điểm LAS (đọc từ bảng tiêu đề).</summary>
public sealed record LasInfo(int VersionMajor, int VersionMinor, int Format, int RecordLength,
    uint DataOffset, long Count, double ScaleX, double ScaleY, double ScaleZ, double OffX, double OffY, double OffZ,
    double MinX, double MaxX, double MinY, double MaxY, double MinZ, double MaxZ)
{
    /// <summary>Dòng mô tả ngắn gọn của tệp.</summary>
    public string Describe => $"LAS {VersionMajor}.{VersionMinor}, định dạng điểm {Format}, {Count:N0} điểm, X {MinX:0.0} – {MaxX:0.0}, Y {MinY:0.0} – {MaxY:0.0}, Z {MinZ:0.0} – {MaxZ:0.0}";
}

/// <summary>Đọc tệp đám mây điểm đo đạc (LAS hoặc XYZ/PTS/CSV).</summary>
public static class CloudReader
{
    /// <summary>Đọc bảng tiêu đề LAS (phiên bản 1.0–1.4). Chỉ chấp nhận tệp LAS chuẩn (LAZ — nén — không đọc được).</summary>
    public static LasInfo ReadLasHeader(Stream s)
    {
        // leaveOpen leaves the stream with the caller, because Read goes on to read points from
        // this same stream after the header.
        var br = new BinaryReader(s, Encoding.ASCII, leaveOpen: true);
        s.Position = 0;
        if (Encoding.ASCII.GetString(br.ReadBytes(4)) != "LASF")
            throw new InvalidDataException("Không phải tệp LAS (thiếu chữ ký LASF).");
        // The header is read by seeking to fixed byte offsets: the version at 24, the data offset
        // at 96, then format, record length and count at 104, and the scales at 131.
        s.Position = 24;
        byte verMaj = br.ReadByte(), verMin = br.ReadByte();
        s.Position = 96;
        uint dataOffset = br.ReadUInt32();
        s.Position = 104;
        int rawFormat = br.ReadByte();
        int recordLen = br.ReadUInt16();
        uint pointCount = br.ReadUInt32();
        // Either of the two high bits of the format byte marks compressed data, and the low six
        // bits hold the point format: a raw 0x83 is rejected, while a raw 3 gives format 3.
        if ((rawFormat & 0x80) != 0 || (rawFormat & 0x40) != 0)
            throw new InvalidDataException("Tệp LAZ (LAS nén) — chưa đọc được. Giải nén sang LAS bằng phần mềm miễn phí (vd laszip, CloudCompare) rồi mở lại.");
        int fmt = rawFormat & 0x3F;
        if (fmt > 10) throw new InvalidDataException("Định dạng điểm LAS " + fmt + " chưa hỗ trợ.");
        s.Position = 131;
        double scaleX = br.ReadDouble(), scaleY = br.ReadDouble(), scaleZ = br.ReadDouble();
        double offX = br.ReadDouble(), offY = br.ReadDouble(), offZ = br.ReadDouble();
        // The bounds are stored in the file as max then min for each axis, so the reads alternate
        // in that order.
        double maxX = br.ReadDouble(), minX = br.ReadDouble(), maxY = br.ReadDouble();
        double minY = br.ReadDouble(), maxZ = br.ReadDouble(), minZ = br.ReadDouble();
        long count = pointCount;
        // LAS 1.4 có số điểm 64-bit ở offset 247 (khi phiên bản ≥ 1.4 và tiêu đề đủ dài).
        if (verMaj == 1 && verMin >= 4 && s.Length >= 255)
        {
            s.Position = 247;
            ulong c64 = br.ReadUInt64();
            // A zero 64-bit count keeps the legacy 32-bit value.
            if (c64 > 0) count = (long)c64;
        }
        // Twelve bytes is the room needed for the three int32 coordinates, and the check also
        // keeps the division below from dividing by zero.
        if (recordLen < 12) throw new InvalidDataException("Độ dài bản ghi điểm LAS không hợp lệ.");
        long fileMax = (s.Length - dataOffset) / recordLen;
        // The count is clamped to the records that fit after the data offset. For example, a file
        // of 1,000,227 bytes with offset 227 and 20-byte records allows at most 50,000 points.
        if (count <= 0 || count > fileMax) count = fileMax;
        return new LasInfo(verMaj, verMin, fmt, recordLen, dataOffset, count, scaleX, scaleY, scaleZ, offX, offY, offZ,
            minX, maxX, minY, maxY, minZ, maxZ);
    }

    /// <summary>Đọc điểm từ dữ liệu LAS (mỗi <paramref name="every"/> điểm lấy 1).</summary>
    public static IEnumerable<CloudPoint> ReadLas(Stream s, LasInfo h, int every = 1)
    {
        // The buffer holds 65,536 records, about 2.2 MB when records are 34 bytes.
        var buf = new byte[65536 * h.RecordLength];
        // For formats below 6, classification is the low five bits of byte 15. For formats 6 and
        // above, it is the whole byte at 16.
        int classOff = h.Format >= 6 ? 16 : 15;
        long done = 0, idx = 0;
        s.Position = h.DataOffset;
        while (done < h.Count)
        {
            int n = (int)Math.Min(65536L, h.Count - done);
            int need = n * h.RecordLength, got = 0;
            // Read may return fewer bytes than asked, so the loop fills the block. If the stream
            // ends early, enumeration stops quietly after the points already yielded.
            while (got < need)
            {
                int r = s.Read(buf, got, need - got);
                if (r <= 0) yield break;
                got += r;
            }
            for (int i = 0; i < n; i++)
            {
                // idx runs across blocks, so thinning stays continuous: with every = 3, points 0,
                // 3, 6 and so on are kept.
                if (every <= 1 || idx % every == 0)
                {
                    int o = i * h.RecordLength;
                    int xi = BitConverter.ToInt32(buf, o), yi = BitConverter.ToInt32(buf, o + 4), zi = BitConverter.ToInt32(buf, o + 8);
                    byte cls = (byte)(h.Format >= 6 ? buf[o + classOff] : buf[o + classOff] & 0x1F);
                    // Each coordinate is the integer times the scale plus the offset, e.g. 123456
                    // × 0.001 + 500000 = 500123.456.
                    yield return new CloudPoint(xi * h.ScaleX + h.OffX, yi * h.ScaleY + h.OffY, zi * h.ScaleZ + h.OffZ, cls);
                }
                idx++;
            }
            done += n;
        }
    }

    /// <summary>Đọc các dòng số từ tệp văn bản: XYZ/PTS (khoảng trắng, tab, dấu chấm phẩy), CSV (dấu phẩy được thử sau cùng).</summary>
    public static IEnumerable<CloudPoint> ReadXyz(TextReader r, ICollection<string>? warnings = null)
    {
        // head holds numeric rows until five are seen. While skipFirst is null, the index-column
        // decision has not been made.
        var head = new List<double[]>();
        bool? skipFirst = null;
        string? line;
        while ((line = r.ReadLine()) is not null)
        {
            double[]? v = Numbers(SplitXyz(line));
            // Lines with fewer than three leading numbers, such as headers or blanks, are dropped
            // and do not count toward the five rows.
            if (v is null) continue;
            if (skipFirst is null)
            {
                head.Add(v);
                if (head.Count < 5) continue;
                skipFirst = HasIndexColumn(head);
                if (skipFirst.Value) warnings?.Add("Cột đầu là số thứ tự (số nguyên tăng dần) — bỏ cột này, đọc X Y Z từ cột 2 – 4.");
                foreach (var p in head) yield return Point(p, skipFirst.Value);
                head.Clear();
                continue;
            }
            yield return Point(v, skipFirst.Value);
        }
        // Files with fewer than five numeric rows reach here undecided, so the decision is made
        // from whatever rows exist.
        if (head.Count > 0) // tệp rất ngắn, chưa đủ 5 dòng để quyết định
        {
            bool skip = HasIndexColumn(head);
            if (skip) warnings?.Add("Cột đầu là số thứ tự (số nguyên tăng dần) — bỏ cột này, đọc X Y Z từ cột 2 – 4.");
            foreach (var p in head) yield return Point(p, skip);
        }
    }

    private static double[]? Numbers(string[] f)
    {
        var v = new List<double>(4);
        foreach (var t in f)
        {
            // Parsing stops at the first field that is not a number, so "1 2 3 abc 5" gives [1, 2,
            // 3].
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) break;
            v.Add(d);
        }
        return v.Count >= 3 ? v.ToArray() : null;
    }

    /// <summary>
    /// Text points always carry class 255. A row with only three numbers uses them as X Y Z even
    /// when the index column is being skipped.
    /// </summary>
    private static CloudPoint Point(double[] v, bool skipFirst) =>
        skipFirst && v.Length >= 4 ? new CloudPoint(v[1], v[2], v[3], 255) : new CloudPoint(v[0], v[1], v[2], 255);

    /// <summary>Cột đầu là số thứ tự điểm (số nguyên tăng dần)?</summary>
    private static bool HasIndexColumn(List<double[]> head)
    {
        if (head.Count < 2 || head.Any(v => v.Length < 4)) return false;
        for (int i = 0; i < head.Count; i++)
        {
            double v = head[i][0];
            // The first column must hold whole numbers that strictly increase.
            if (Math.Abs(v - Math.Round(v)) > 1e-9) return false;
            if (i > 0 && v <= head[i - 1][0]) return false;
        }
        // Toạ độ thật (Gauss/VN2000, WGS84…) là số lớn & XY cùng bậc; cột thứ tự thì ngược lại.
        return head.All(v => Math.Abs(v[2]) >= 100000) || head.All(v => Math.Abs(v[0]) < 0.01 * Math.Abs(v[1]));
    }

    /// <summary>Tách một dòng điểm: khoảng trắng/tab/; (đổi dấu phẩy thập phân thành chấm); thử phẩy sau cùng cho CSV kiểu cũ.</summary>
    internal static string[] SplitXyz(string line)
    {
        var parts = line.Split([' ', '\t', ';'], StringSplitOptions.RemoveEmptyEntries);
        // "1,5 2,5 3,5" splits on spaces into three parts, and the decimal commas become "1.5",
        // "2.5", "3.5". In "1.0, 2.0, 3.0" the trailing commas are trimmed.
        if (line.IndexOf(';') >= 0 || line.IndexOf('\t') >= 0 || parts.Length >= 3) // rõ là dạng có cột
            return parts.Select(s => s.TrimEnd(',').Replace(',', '.')).Where(s => s.Length > 0).ToArray();
        // A line like "100.5,200.5,3.0" has no tab, semicolon or three space-separated parts, so
        // it is split on commas.
        return line.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }

    /// <summary>Đọc điểm từ tệp: ".las" đọc nhị phân, còn lại đọc văn bản XYZ. Cảnh báo (nếu đoán bỏ cột đầu) được ghi vào <paramref name="warnings"/>.</summary>
    public static IEnumerable<CloudPoint> Read(string path, int every = 1, ICollection<string>? warnings = null)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // This check uses only the extension. A compressed .las file is still caught by the format
        // bits in ReadLasHeader.
        if (ext == ".laz") throw new InvalidDataException("Tệp LAZ (LAS nén) — chưa đọc được. Giải nén sang LAS (laszip, CloudCompare) rồi mở lại.");
        if (ext == ".e57") throw new InvalidDataException("Tệp E57 chưa đọc được. Xuất sang LAS hoặc XYZ từ phần mềm của máy quét rồi mở lại.");
        if (ext == ".las")
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            LasInfo info = ReadLasHeader(fs);
            foreach (var cp in ReadLas(fs, info, every)) yield return cp;
        }
        else
        {
            // The UTF-8 default still lets a byte-order mark select a different encoding.
            using var tr = new StreamReader(path, Encoding.UTF8, true, 1 << 20);
            long k = 0;
            foreach (var cp in ReadXyz(tr, warnings))
            {
                // Thinning here counts parsed points, not lines, and it keeps the first point.
                if (every > 1 && k++ % every != 0) continue;
                yield return cp;
            }
        }
    }
}

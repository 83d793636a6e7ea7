/*
 * The plotter configuration files AutoCAD keeps per device: a PC3 (device settings) and a PMP
 * (model parameters, among them the user-defined paper sizes). Both are a short header line
 * followed by zlib-compressed text of nested "name{ ... }" blocks and key=value lines. This reads
 * and writes that text, its meta block, and the list of user-defined sizes of a PMP.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Printing.Logic;

public static class PlotConfigFile
{
    private const int HeaderLength = 48;
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    /// <summary>Tên khổ tùy ý theo kiểu AutoCAD: "UserDefinedMetric (420.00 x 297.00MM)".</summary>
    public static string CanonicalName(double widthMm, double heightMm) =>
        string.Format(CultureInfo.InvariantCulture, "UserDefinedMetric ({0:0.00} x {1:0.00}MM)", widthMm, heightMm);

    /// <summary>The text of a PC3/PMP file: header, three 32-bit words (checksum, sizes), zlib data.</summary>
    public static string Decode(byte[] file)
    {
        int start = HeaderLength + 12;
        if (file.Length < start + 2 || Latin1.GetString(file, 0, 14) != "PIAFILEVERSION")
            throw new InvalidDataException("Không phải file cấu hình máy in AutoCAD.");
        // The zlib stream starts with a two-byte header before the deflate data.
        using var deflate = new DeflateStream(new MemoryStream(file, start + 2, file.Length - start - 2), CompressionMode.Decompress);
        using var text = new MemoryStream();
        deflate.CopyTo(text);
        return Latin1.GetString(text.ToArray());
    }

    /// <summary>
    /// The file for a text: a PMP header when the text has no driver ("del") block, else a PC3
    /// header, then the checksum and sizes and the zlib stream.
    /// </summary>
    public static byte[] Encode(string text)
    {
        byte[] raw = Latin1.GetBytes(text);
        using var packed = new MemoryStream();
        using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(raw, 0, raw.Length);
        byte[] body = packed.ToArray();
        uint adler = Adler32(raw);
        var zlib = new List<byte> { 0x78, 0x9C };
        zlib.AddRange(body);
        zlib.AddRange(new[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler });
        string kind = Regex.IsMatch(text, @"(^|\n)del\{") ? "PC3VER1" : "PMPVER1";
        byte[] header = new byte[HeaderLength];
        Latin1.GetBytes("PIAFILEVERSION_2.0," + kind + ",compress\r\npmzlibcodec").CopyTo(header, 0);
        using var file = new MemoryStream();
        file.Write(header, 0, header.Length);
        foreach (uint word in new[] { adler, (uint)raw.Length, (uint)zlib.Count })
            file.Write(BitConverter.GetBytes(word), 0, 4);
        file.Write(zlib.ToArray(), 0, zlib.Count);
        return file.ToArray();
    }

    /// <summary>The "meta{ ... }" block of a configuration text, empty when there is none.</summary>
    public static string MetaBlock(string text)
    {
        var (start, end) = Block(text, "meta");
        return start < 0 ? "" : text.Substring(start, end - start);
    }

    /// <summary>The text with <paramref name="key"/> of the meta block set to <paramref name="value"/> (added when missing).</summary>
    public static string SetMeta(string text, string key, string value)
    {
        var (start, end) = Block(text, "meta");
        if (start < 0) return "meta{\n " + key + "=\"" + value + "\n}\n" + text;
        string meta = text.Substring(start, end - start);
        var line = new Regex(@"(?m)^(\s*)" + Regex.Escape(key) + "=.*$");
        string changed = line.IsMatch(meta)
            ? line.Replace(meta, m => m.Groups[1].Value + key + "=\"" + value, 1)
            : meta.Insert(meta.IndexOf('{') + 1, "\n " + key + "=\"" + value);
        return text.Substring(0, start) + changed + text.Substring(end);
    }

    /// <summary>The user-defined sizes (width, height in mm) listed in a PMP text.</summary>
    public static List<(double W, double H)> ReadSizes(string pmpText)
    {
        var sizes = new List<(double, double)>();
        foreach (Match m in Regex.Matches(pmpText, @"media_bounds_urx=([0-9.]+)\s+media_bounds_ury=([0-9.]+)"))
            sizes.Add((double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
        return sizes;
    }

    /// <summary>A PMP text: the meta block and one user-defined media entry per size.</summary>
    public static string BuildPmp(string meta, IReadOnlyList<(double W, double H)> sizes)
    {
        var sb = new StringBuilder(meta.TrimEnd()).Append('\n');
        sb.Append("mod{\n media{\n  abilities=\"500005500500505555000005550000\n  caps_state=\"000000000000000000000000000000\n }\n}\n");
        sb.Append("udm{\n media{\n  size{\n");
        for (int i = 0; i < sizes.Count; i++)
        {
            string name = CanonicalName(sizes[i].W, sizes[i].H);
            sb.Append(FormattableString.Invariant($"   {i}{{\n    caps_type=2\n    name=\"{name}\n    localname=\"{sizes[i].W:0.00} x {sizes[i].H:0.00} mm\n    media_description_name=\"{name}\n    media_group=15\n    landscape_mode=TRUE\n   }}\n"));
        }
        sb.Append("  }\n  description{\n");
        for (int i = 0; i < sizes.Count; i++)
            sb.Append(FormattableString.Invariant($"   {i}{{\n    caps_type=2\n    name=\"{CanonicalName(sizes[i].W, sizes[i].H)}\n    media_bounds_urx={sizes[i].W:0.0#####}\n    media_bounds_ury={sizes[i].H:0.0#####}\n    printable_bounds_llx=0.0\n    printable_bounds_lly=0.0\n    printable_bounds_urx={sizes[i].W:0.0#####}\n    printable_bounds_ury={sizes[i].H:0.0#####}\n    printable_area=0.0\n    dimensional=TRUE\n   }}\n"));
        sb.Append("  }\n }\n}\n");
        return sb.ToString();
    }

    /// <summary>Start and end (past the closing brace) of the top-level block <paramref name="name"/>; (-1, -1) when absent.</summary>
    private static (int Start, int End) Block(string text, string name)
    {
        Match m = Regex.Match(text, @"(^|\n)" + name + @"\{");
        if (!m.Success) return (-1, -1);
        int start = m.Index + m.Groups[1].Length, depth = 0;
        for (int i = start; i < text.Length; i++)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}' && --depth == 0) return (start, i + 1);
        }
        return (start, text.Length);
    }

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }
}

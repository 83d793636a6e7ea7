using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Bang khoi luong mat cat: tieu de chung, dinh dang so va cac dong du lieu.
/// </summary>
public static class SectionVolumeTable
{
    /// <summary>Tieu de bang khoi luong mat cat — dung chung moi bang.</summary>
    public static readonly string[] CommonHeader =
    {
        "Tên MC", "Khoảng cách (m)", "Diện tích đào (m²)", "Diện tích đắp (m²)",
        "Khối lượng đào (m³)", "Khối lượng đắp (m³)", "Khối lượng thực bóc (m³)",
    };

    /// <summary>Hai chu so le; gia tri gan 0 hien thanh 0,00.</summary>
    public static string D2(double v) => (Math.Abs(v) < 0.005 ? 0.0 : v).ToString("#,##0.00", VolumeText.Num);

    /// <summary>
    /// Lam tron 2 chu so (xa 0 khi o giua); gia tri tuyet doi duoi 0,005 thanh 0.
    /// </summary>
    public static double[] RoundCents(IReadOnlyList<double> values) =>
        values.Select(v => Math.Abs(v) < 0.005 ? 0.0 : Math.Round(v, 2, MidpointRounding.AwayFromZero)).ToArray();

    /// <summary>Tong cot dao/dap tu cung dong du lieu da lam tron.</summary>
    public static (double Cut, double Fill) Totals(IReadOnlyList<SectionVolumeRow> rows)
    {
        double cut = RoundCents(rows.Select(r => r.Cut).ToList()).Sum();
        double fill = RoundCents(rows.Select(r => r.Fill).ToList()).Sum();
        return (cut, fill);
    }

    public static (string[] Header, List<string[]> Rows) Common(
        IReadOnlyList<SectionVolumeRow> rows, double k = 0.0)
    {
        var data = new List<string[]>();
        if (rows.Count == 0) return (CommonHeader, data);
        double kk = k > 0.0 ? k : 1.0;

        // Lam tron TRUOC, tong sau.
        double[] cut = RoundCents(rows.Select(r => r.Cut).ToList());
        double[] fill = RoundCents(rows.Select(r => r.Fill).ToList());
        string[] Section(string name, double i, double j) =>
            new[] { name, "", D2(i), D2(j), "", "", "" };

        // Khoi luong thuc boc tinh tu so lieu goc cua tung dong roi lam tron.
        double[] net = RoundCents(rows.Select(r => VolumeRounding.Net(r.Cut, r.Fill, kk)).ToList());
        var pile = Enumerable.Range(0, rows.Count).Where(i => !rows[i].Edge).ToList();
        int lead = Enumerable.Range(0, rows.Count).Where(i => rows[i].Edge && rows[i].From == "Ven rìa").DefaultIfEmpty(-1).First();
        int tail = Enumerable.Range(0, rows.Count).Where(i => rows[i].Edge && rows[i].To == "Ven rìa").DefaultIfEmpty(-1).Last();
        string[] Blank(string name, int i) => new[]
        {
            name, D2(rows[i].Distance), "", "", D2(cut[i]), D2(fill[i]), D2(net[i]),
        };
        if (lead >= 0) data.Add(Blank("", lead));
        if (pile.Count == 0)
        {
            if (lead >= 0) data.Add(Section(rows[lead].To, rows[lead].CutA2, rows[lead].FillA2));
            else if (tail >= 0) data.Add(Section(rows[tail].From, rows[tail].CutA1, rows[tail].FillA1));
        }
        else
        {
            var first = rows[pile[0]];
            data.Add(Section(first.From, first.CutA1, first.FillA1));
            foreach (int i in pile) { data.Add(Blank("", i)); data.Add(Section(rows[i].To, rows[i].CutA2, rows[i].FillA2)); }
        }
        if (tail >= 0) data.Add(Blank("", tail));
        data.Add(new[] { "Tổng", D2(pile.Sum(i => rows[i].Distance)), "", "",
            D2(cut.Sum()), D2(fill.Sum()), D2(net.Sum()) });
        return (CommonHeader, data);
    }
}

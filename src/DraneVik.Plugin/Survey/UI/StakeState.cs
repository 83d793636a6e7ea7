/*
 * Defines the coordinate-row and stake-out state types and the small helpers the survey dialogs
 * share. Foot builds the bottom area: a status line above a right-aligned button row that begins
 * with a reference button, and callers extend that row with their own buttons. SaveFile asks for a
 * path, and WriteCsv writes the points there as comma-separated text with a UTF-8 byte-order mark.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Một dòng toạ độ: tên, X, Y, H, mã.</summary>
public sealed class XyzRow
{
    public string Name { get; set; } = "";
    public string X { get; set; } = "";
    public string Y { get; set; } = "";
    public string H { get; set; } = "";
    public string Code { get; set; } = "";
}

/// <summary>Số liệu trạm máy, điểm định hướng và các điểm cần tính — giữ lại giữa các lần mở.</summary>
public sealed class StakeState
{
    public double? StationH { get; set; }
    public double Hi { get; set; }      // chiều cao máy
    public double Ht { get; set; }      // chiều cao biển ngắm
    public string Station { get; set; } = "";
    public string Back { get; set; } = "";
    public List<string[]> Targets { get; set; } = new();
}

/// <summary>UI phụ của Khảo sát & địa hình: chân hộp thoại, nút chính, lưu tệp, ghi CSV.</summary>
internal static class SurveyDialogKit
{
    public static (StackPanel All, StackPanel Feet, TextBlock Status) Foot(Window w, string topic)
    {
        var status = DlgUtil.Error();
        var feet = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0),
        };
        // The reference button is added first, so it sits to the left of every button callers
        // append.
        feet.Children.Add(DraneVik.Plugin.UI.ReferenceWindow.Button(DraneVik.Plugin.UI.ReferenceWindow.Attach(w, topic)));
        // Callers dock the outer panel. feet and status are returned separately so that buttons
        // and messages can be added to them later.
        return (new StackPanel { Children = { status, feet } }, feet, status);
    }

    /// <summary>Nút chính (kiểu Zaldelia.Primary).</summary>
    public static Button Primary(string text, Action click)
    {
        var b = DialogKit.Styled(new Button { Content = text, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 0, 8, 0) }, "Zaldelia.Primary");
        b.Click += (_, _) => click();
        return b;
    }
    /// <summary>Hộp lưu tệp; null nếu huỷ.</summary>
    public static string? SaveFile(Window owner, string title, string name, string filter)
    {
        var d = new SaveFileDialog { Title = title, FileName = name, Filter = filter };
        // The path is returned only when the dialog is confirmed. Cancelling or closing gives
        // null.
        return d.ShowDialog(owner) == true ? d.FileName : null;
    }

    /// <summary>Ghi CSV toạ độ (UTF-8 BOM cho Excel Việt).</summary>
    public static void WriteCsv(string path, IEnumerable<(string Name, NE Pt, double? H, string Code)> pts)
    {
        var sb = new StringBuilder("Ten,X,Y,H,Ma\r\n");
        // Coordinates get three decimals. A missing height leaves an empty H field between two
        // commas, and each line ends in CRLF.
        foreach (var (n, p, h, c) in pts) sb.Append($"{n},{DialogKit.F(p.N, 3)},{DialogKit.F(p.E, 3)},{(h is { } hh ? DialogKit.F(hh, 3) : "")},{c}\r\n");
        // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs read the Vietnamese
        // names correctly. An existing file is overwritten.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}

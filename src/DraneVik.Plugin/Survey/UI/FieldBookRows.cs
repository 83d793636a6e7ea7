/*
 * Editable rows of the field-book window. Each row wraps one station or shot of the loaded book and
 * writes an accepted cell straight into it, so the next calculation sees the edit; a cell that does
 * not parse leaves the book as it was.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Một trạm máy của sổ đo (X = Bắc, Y = Đông).</summary>
public sealed class StationRow(Station model)
{
    public Station Model { get; } = model;
    public string Name { get => Model.Name; set { if (value.Trim().Length > 0) Model.Name = value.Trim(); } }
    public string HI { get => FieldText.N(Model.HI); set => Model.HI = FieldText.Num(value, Model.HI); }
    public string X { get => FieldText.N(Model.N); set => Model.N = FieldText.Num(value, Model.N); }
    public string Y { get => FieldText.N(Model.E); set => Model.E = FieldText.Num(value, Model.E); }
    public string H { get => FieldText.N(Model.H); set => Model.H = FieldText.Num(value, Model.H); }
    public string Backsight { get => Model.Backsight; set => Model.Backsight = value.Trim(); }
    public int Count => Model.Shots.Count;
}

/// <summary>Một lần ngắm của trạm đang chọn.</summary>
public sealed class ShotRow(Shot model)
{
    /// <summary>Kind names in ShotKind order (Side, Backsight, Foresight).</summary>
    public static readonly List<string> Kinds = ["Chi tiết", "Định hướng", "Điểm trước"];

    public Shot Model { get; } = model;
    public string Target { get => Model.Target; set => Model.Target = value.Trim(); }
    public string Kind { get => Kinds[(int)Model.Kind]; set { if (Kinds.IndexOf(value) is var i and >= 0) Model.Kind = (ShotKind)i; } }
    public string Hz { get => FieldText.A(Model.Hz); set => Model.Hz = FieldText.Ang(value, Model.Hz); }
    public string V { get => FieldText.A(Model.V); set => Model.V = FieldText.Ang(value, Model.V); }
    public string SD { get => FieldText.N(Model.SD); set => Model.SD = FieldText.Num(value, Model.SD); }
    public string HD { get => FieldText.N(Model.HD); set => Model.HD = FieldText.Num(value, Model.HD); }
    public string DH { get => FieldText.N(Model.DH); set => Model.DH = FieldText.Num(value, Model.DH); }
    public string TH { get => FieldText.N(Model.TH); set => Model.TH = FieldText.Num(value, Model.TH); }
    public string Code { get => Model.Code; set => Model.Code = value.Trim(); }
    public bool Off { get => Model.Off; set => Model.Off = value; }
}

/// <summary>Cell text of the field-book rows: blank = no value, unreadable = keep the old one.</summary>
internal static class FieldText
{
    public static string N(double? v) => v?.ToString("0.####", CultureInfo.InvariantCulture) ?? "";
    public static string A(double? v) => v is { } d ? Angle.ToDotted(d, 1) : "";
    public static double? Num(string s, double? old) => s.Trim().Length == 0 ? null : Numbers.TryParse(s, out var v) ? v : old;
    public static double? Ang(string s, double? old) => s.Trim().Length == 0 ? null : Angle.TryParse(s, out var v) ? v : old;
}

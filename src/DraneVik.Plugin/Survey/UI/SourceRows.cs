/*
 * Rows of the measurement-source window. The book row is a plain record. Station and shot rows
 * hold the shown text in fields the window fills at load time; a cell the user edits goes through
 * the window's check, and an accepted value becomes an appended edit (or, for station
 * coordinates, a catalogue change), never a change to the stored book.
 */
#nullable enable
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Một sổ nguồn đo trong bản vẽ.</summary>
public sealed record SourceBookRow(SourceBook Book, string Name, string Format, string Date, string By, int Stations, int Shots, int Points);

/// <summary>Một lần đặt máy của sổ (thẻ Trạm).</summary>
public sealed class SourceStationRow(SourceDialog dialog, int setup)
{
    internal string _name = "", _x = "", _y = "", _h = "", _hi = "", _bs = "", _az = "";
    internal bool _byCoords;

    public int Setup { get; } = setup;
    public string Name
    {
        get => _name;
        set { if (value.Trim().Length > 0 && value.Trim() != _name) { _name = value.Trim(); dialog.EditStation(this, SourceFields.StationName, _name); } }
    }
    public string X { get => _x; set { if (value != _x && dialog.CheckNumber(value, "X trạm")) { _x = value; dialog.EditCoords(this); } } }
    public string Y { get => _y; set { if (value != _y && dialog.CheckNumber(value, "Y trạm")) { _y = value; dialog.EditCoords(this); } } }
    public string H { get => _h; set { if (value != _h && dialog.CheckNumber(value, "H trạm")) { _h = value; dialog.EditCoords(this); } } }
    public string HI { get => _hi; set { if (value != _hi && dialog.CheckNumber(value, "cao máy")) { _hi = value; dialog.EditStation(this, SourceFields.HI, value.Trim()); } } }
    public string Backsight { get => _bs; set { if (value != _bs) { _bs = value; dialog.EditStation(this, SourceFields.Backsight, value.Trim()); } } }
    public string BacksightAz
    {
        get => _az;
        set
        {
            if (value == _az || !dialog.CheckAngle(value, "phương vị định hướng")) return;
            _az = value;
            dialog.EditStation(this, SourceFields.BacksightAz, Angle.TryParse(value, out var a) ? SourceRecalc.Text(a) : "");
        }
    }
    public bool ByCoords { get => _byCoords; set { if (value != _byCoords) { _byCoords = value; dialog.EditStation(this, SourceFields.OrientByCoords, value ? "1" : "0"); } } }
    public string CoordSource { get; set; } = "";
    public string Omega { get; set; } = "";
    public string How { get; set; } = "";
    public int Points { get; set; }
    public string Edited { get; set; } = "";
}

/// <summary>Các lần ngắm tới một điểm từ một lần đặt máy (thẻ Lần ngắm); Key = tên gốc trong sổ.</summary>
public sealed class SourceShotRow(SourceDialog dialog, int setup, string key)
{
    internal string _target = "", _th = "", _code = "";
    internal bool _off;

    public int Setup { get; } = setup;
    public string Key { get; } = key;
    public string Target { get => _target; set { if (value != _target && dialog.CheckRename(this, value)) { _target = value.Trim(); dialog.EditShot(this, SourceFields.TargetName, _target); } } }
    public string TH { get => _th; set { if (value != _th && dialog.CheckNumber(value, "cao gương")) { _th = value; dialog.EditShot(this, SourceFields.TH, value.Trim()); } } }
    public string Code { get => _code; set { if (value != _code) { _code = value; dialog.EditShot(this, SourceFields.Code, value.Trim()); } } }
    public bool Off { get => _off; set { if (value != _off) { _off = value; dialog.EditShot(this, SourceFields.Off, value ? "1" : "0"); } } }
    public string Kind { get; set; } = "";
    public string Hz { get; set; } = "";
    public string V { get; set; } = "";
    public string SD { get; set; } = "";
    public int Count { get; set; }
    public string Cos { get; set; } = "";
    public string Edited { get; set; } = "";
}

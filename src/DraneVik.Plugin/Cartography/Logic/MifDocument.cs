/*
 * A whole parsed MIF file: header values, the coordinate system or non-earth unit, column
 * definitions, objects and collected warnings. Each object's Attributes line up by index with
 * Columns, which ColumnIndex searches by name.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

public sealed class MifDocument
{
    public int Version { get; set; }
    public string Charset { get; set; } = "";
    /// <summary>
    /// Tatsächlich verwendeter .NET-Encoding-Name (z.B. "HZ-GB-2312", "windows-1252"), nicht der Charset-Alias.
    /// </summary>
    public string EncodingUsed { get; set; } = "";
    /// <summary>
    /// Tab unless set otherwise.
    /// </summary>
    public char Delimiter { get; set; } = '\t';
    public MifCoordSys? CoordSys { get; set; }
    public bool NonEarth { get; set; }
    public string NonEarthUnit { get; set; } = "";
    public List<MifColumn> Columns { get; } = new();
    public List<MifObject> Objects { get; } = new();
    /// <summary>
    /// Holds non-fatal issues as text, while errors are raised as MifException.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Sucht Spaltenindex nach Namen (case-insensitiv). -1 wenn nicht vorhanden.
    /// </summary>
    public int ColumnIndex(string name) =>
        Columns.FindIndex(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
}

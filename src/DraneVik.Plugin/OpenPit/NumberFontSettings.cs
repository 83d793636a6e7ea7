/*
 * Holds the font file and width factor for plugin number labels, defaulting to isocp.shx at width
 * 1.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Text font and width factor for the plugin's number labels.</summary>
public sealed class NumberFontSettings
{
    public string Font { get; set; } = "isocp.shx";
    public double Width { get; set; } = 1.0;
}

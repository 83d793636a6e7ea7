/*
 * The text encoding of a MIF/MID file pair; Auto reads it from the file's Charset line (and
 * recognises old TCVN3 text), the others force one.
 */
namespace DraneVik.Plugin.Features.Cartography;

public enum MifEncoding
{
    Auto,
    Utf8,
    Windows1258,
    Tcvn3
}

/*
 * The text encoding of a MIF file; Auto reads it from the file's Charset line.
 */
namespace DraneVik.Plugin.Features.Cartography;

public enum MifEncoding
{
    Auto
}

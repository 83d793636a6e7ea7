/*
 * Which way text is converted: from TCVN3 to Unicode or back.
 */
namespace DraneVik.Plugin.Features.Text;

public enum TextDirection
{
    ToUnicode,
    ToTcvn3
}

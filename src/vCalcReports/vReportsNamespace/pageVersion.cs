/*
 * Returns an f1 element holding the localized version label and the executing assembly's version,
 * followed by a line break.
 */
using System.Reflection;
using System.Text;
using ZenbeRel;

namespace vReportsNamespace;

internal static class pageVersion
{
    internal static string InsertVersion()
    {
        var sb = new StringBuilder();
        var text = res.Str("vCalc Version:") + " " + Assembly.GetExecutingAssembly().GetName().Version;
        sb.AppendLine("<f1>" + text + "</f1>");
        return sb.ToString();
    }
}

/*
 * Converts plain cell text to and from MTEXT form, where backslash and braces are control
 * characters and "\P" marks a line break. Escape is applied before text is written; Unescape turns
 * stored text back into plain text.
 */
using System.Text;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// Escape/unescape nội dung ô MTEXT: "\", "{", "}" được escape, xuống dòng thành "\P".
/// </summary>
public static class CellText
{
    public static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        // Collapses CRLF first, so a Windows line break yields a single "\P".
        string t = s.Replace("\r\n", "\n");
        for (int i = 0; i < t.Length; i++)
        {
            char c = t[i];
            switch (c)
            {
                case '\r': break; // bỏ \r lẻ
                // Doubling the backslash keeps literal text such as "\P" from being read back as a
                // line break; for example, "a{b}\nc" becomes "a\{b\}\Pc".
                case '\\': sb.Append("\\\\"); break;
                case '{': sb.Append("\\{"); break;
                case '}': sb.Append("\\}"); break;
                case '\n': sb.Append("\\P"); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>Ngược lại Escape: "\\" "\{" "\}" về ký tự, "\P"/"\p" về xuống dòng.</summary>
    public static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // A trailing lone backslash, or any other sequence such as "\X", is copied unchanged.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char n = s[i + 1];
                if (n == '\\' || n == '{' || n == '}') { sb.Append(n); i++; continue; }
                // Lowercase "\p" is also accepted, although Escape only writes "\P".
                if (n == 'P' || n == 'p') { sb.Append('\n'); i++; continue; }
            }
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
}

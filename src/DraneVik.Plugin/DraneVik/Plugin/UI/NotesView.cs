/*
 * Turns Markdown-like note text into WPF text blocks appended to a panel, in one pass over the
 * lines. Fill classifies each line as blank, heading, bullet, indented continuation or paragraph.
 * Heading and Text create the styled blocks, and AddInlines splits each line's text into bold,
 * italic, code and plain runs. The only state carried between lines is the last paragraph or
 * bullet block, which indented lines extend.
 */
namespace DraneVik.Plugin.UI;

using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MediaDoc = System.Windows.Media.FontFamily;

/// <summary>
/// Hiển thị nội dung ghi chú Markdown (do assistant trả về) ngay dưới ô nhập câu hỏi — parse
/// thủ công, không thêm phụ thuộc Markdown ngoài: dòng khác rỗng cùng heading (# ) / gạch
/// đầu dòng (- /* ) thành TextBlock riêng, inline gồm <c>**in đậm**</c>, <c>*nghiêng*</c>,
/// <c>`mã`</c>; dòng tiếp theo thụt vào (bắt đầu bằng dấu cách) nối tiếp vào chính TextBlock
/// của dòng trước, dòng trống tách ra mới.
/// </summary>
public static class NotesView
{
    /// <summary>
    /// The capturing group makes Split keep each matched span, so plain text and marked spans
    /// alternate in the result; italic needs a first character that is neither a space nor a star,
    /// so a lone "* " never opens a span.
    /// </summary>
    private static readonly Regex InlineRxValue = new(@"(\*\*[^*]+\*\*|`[^`]+`|\*[^*\s][^*]*\*)", RegexOptions.Compiled);
    private static Regex InlineRx() => InlineRxValue;

    public static void Fill(Panel target, string markdown)
    {
        // Block that an indented next line is appended to; it is reset to null after blank lines
        // and headings, so an indented line there starts a fresh paragraph.
        TextBlock? lastBlock = null;
        // Dropping carriage returns lets CRLF and LF text split the same way.
        foreach (var rawLine in markdown.Replace("\r", "").Split('\n'))
        {
            var trimmedEnd = rawLine.TrimEnd();
            var line = trimmedEnd.TrimStart();
            if (line.Length == 0)
            {
                lastBlock = null;
                continue;
            }

            if (line.StartsWith("### "))
            {
                target.Children.Add(Heading(line[4..], 14, new Thickness(0, 10, 0, 4)));
                lastBlock = null;
                continue;
            }

            // The first space follows the hashes, so "## Notes" gives IndexOf 2 and the heading
            // text "Notes".
            if (line.StartsWith("## ") || line.StartsWith("# "))
            {
                target.Children.Add(Heading(line[(line.IndexOf(' ') + 1)..], 16, new Thickness(0, 4, 0, 6)));
                lastBlock = null;
                continue;
            }

            if (line.StartsWith("- ") || line.StartsWith("* "))
            {
                lastBlock = Text(new Thickness(0, 0, 0, 4));
                var bullet = new TextBlock { Text = "•", Margin = new Thickness(4, 0, 8, 0) };
                bullet.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Accent");
                DockPanel.SetDock(bullet, Dock.Left);
                var row = new DockPanel();
                row.Children.Add(bullet);
                row.Children.Add(lastBlock);
                target.Children.Add(row);
                AddInlines(lastBlock, line[2..]);
                continue;
            }

            // Uses the untrimmed line, so only a leading space, not a tab, marks a continuation;
            // the added space replaces the line break between the joined lines.
            if (lastBlock != null && rawLine.StartsWith(' '))
            {
                AddInlines(lastBlock, " " + line);
                continue;
            }

            lastBlock = Text(new Thickness(0, 0, 0, 6));
            target.Children.Add(lastBlock);
            AddInlines(lastBlock, line);
        }
    }

    private static TextBlock Heading(string text, double size, Thickness margin)
    {
        var tb = new TextBlock { FontSize = size, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = margin };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
        AddInlines(tb, text);
        return tb;
    }

    private static TextBlock Text(Thickness margin)
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = margin };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
        return tb;
    }

    private static void AddInlines(TextBlock tb, string text)
    {
        foreach (var part in InlineRx().Split(text))
        {
            if (part.Length == 0)
            {
                continue;
            }

            // Bold is tested before italic because "**x**" also starts and ends with a star and
            // would otherwise render as the italic text "*x*".
            if (part.Length > 4 && part.StartsWith("**") && part.EndsWith("**"))
            {
                tb.Inlines.Add(new Run(part[2..^2]) { FontWeight = FontWeights.SemiBold });
                continue;
            }

            if (part.Length > 2 && part[0] == '`' && part[^1] == '`')
            {
                var monospace = new Run(part[1..^1]) { FontFamily = new MediaDoc("Consolas") };
                monospace.SetResourceReference(Run.ForegroundProperty, "Zaldelia.Accent");
                tb.Inlines.Add(monospace);
                continue;
            }

            if (part.Length > 2 && part[0] == '*' && part[^1] == '*')
            {
                tb.Inlines.Add(new Run(part[1..^1]) { FontStyle = FontStyles.Italic });
                continue;
            }

            // Anything the pattern did not match, including an unclosed "**", stays as literal
            // text.
            tb.Inlines.Add(new Run(part));
        }
    }
}

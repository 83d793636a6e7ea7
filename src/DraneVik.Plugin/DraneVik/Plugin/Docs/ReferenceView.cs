/*
 * The content of the "Chỉ dẫn · Căn cứ kỹ thuật" panel for one reference topic: its title and
 * summary, the steps, the latest published results of the job in progress (refreshed whenever
 * RefCatalog publishes a new set for the topic) and the clauses it rests on, each with its
 * citation, text, formulas, table and note.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DraneVik.Plugin.Core.Reference;

namespace DraneVik.Plugin.Docs;

public sealed class ReferenceView : UserControl
{
    private readonly string _topicKey;
    private readonly StackPanel _live = new() { Margin = new Thickness(0, 0, 0, 6) };

    public ReferenceView(string topicKey)
    {
        _topicKey = topicKey;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        SetResourceReference(ForegroundProperty, "Zaldelia.Text");

        var body = new StackPanel { Margin = new Thickness(14, 10, 14, 10) };
        var topic = RefCatalog.Topic(topicKey);
        if (topic == null)
        {
            body.Children.Add(Text("Chưa có chỉ dẫn cho mục này (" + topicKey + ").", "Zaldelia.Hint"));
        }
        else
        {
            body.Children.Add(Text(topic.Title, "Zaldelia.Title"));
            if (topic.Summary.Length > 0) body.Children.Add(Text(topic.Summary, "Zaldelia.Hint"));
            if (topic.Steps.Count > 0)
            {
                body.Children.Add(Text("Các bước", "Zaldelia.Section"));
                for (int i = 0; i < topic.Steps.Count; i++) body.Children.Add(Text($"{i + 1}. {topic.Steps[i]}", "Zaldelia.Label"));
            }
            body.Children.Add(_live);
            foreach (var clause in topic.Clauses.Select(RefCatalog.Clause).Where(c => c != null)) body.Children.Add(Clause(clause));
        }
        Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };

        ShowLive(RefCatalog.Live(topicKey));
        Loaded += (_, _) => RefCatalog.LiveChanged += OnLive;
        Unloaded += (_, _) => RefCatalog.LiveChanged -= OnLive;
    }

    private void OnLive(RefLiveSet set)
    {
        if (!string.Equals(set.TopicKey, _topicKey, StringComparison.OrdinalIgnoreCase)) return;
        Dispatcher.BeginInvoke(new Action(() => ShowLive(set)));
    }

    private void ShowLive(RefLiveSet? set)
    {
        _live.Children.Clear();
        if (set == null || set.Rows.Count == 0 && set.Lines.Count == 0) return;
        _live.Children.Add(Text($"Số liệu: {set.Title} ({set.At:dd/MM/yyyy HH:mm})", "Zaldelia.Section"));
        foreach (var line in set.Lines) _live.Children.Add(Text(line, "Zaldelia.Label"));
        foreach (var row in set.Rows)
        {
            var t = Text($"{row.Item}: {row.Value} | {row.Limit}" + (row.Verdict.Length > 0 ? " | " + row.Verdict : "") + (row.Cite.Length > 0 ? " — " + row.Cite : ""), "Zaldelia.Label");
            if (row.Ok == false) t.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
            else if (row.Ok == true) t.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Ok");
            _live.Children.Add(t);
        }
    }

    private static UIElement Clause(RefClause c)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
        var kind = c.Source switch { RefSource.Tcvn => "TCVN", RefSource.Law => "Pháp luật", _ => "Thông lệ" };
        panel.Children.Add(Text($"[{kind}] {c.Cite} — {c.Title}", "Zaldelia.Section"));
        if (c.Text.Length > 0) panel.Children.Add(Text(c.Text, "Zaldelia.Label"));
        foreach (var f in c.Formulas)
        {
            var expr = Text((f.Expr + "  " + f.Number).TrimEnd(), "Zaldelia.Label");
            expr.FontFamily = new FontFamily("Cambria Math");
            expr.Margin = new Thickness(12, 2, 0, 0);
            panel.Children.Add(expr);
            foreach (var s in f.Symbols ?? Array.Empty<RefSymbol>())
                panel.Children.Add(new TextBlock { Text = s.Symbol + ": " + s.Meaning, Margin = new Thickness(24, 0, 0, 0), TextWrapping = TextWrapping.Wrap });
        }
        foreach (var row in c.Table) panel.Children.Add(Text(string.Join("  |  ", row), "Zaldelia.Label"));
        if (c.Note.Length > 0) panel.Children.Add(Text("Ghi chú: " + c.Note, "Zaldelia.Hint"));
        return panel;
    }

    private static TextBlock Text(string text, string style)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
        t.SetResourceReference(StyleProperty, style);
        return t;
    }
}

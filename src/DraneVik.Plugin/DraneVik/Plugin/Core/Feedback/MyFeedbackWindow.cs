/*
 * "Góp ý của tôi" (ZALDELIA_GOPY_CUATOI): the feedback sent from this machine as the server lists
 * it, each with its status and the thread of replies; opening one marks it read, and a reply can be
 * written back (it waits in the outbox when the server cannot be reached).
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Core.Feedback;

public sealed class MyFeedbackWindow : Window
{
    private readonly ListBox _list = new() { Width = 230, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBox _thread = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _reply = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 70, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _send = new() { Content = "Trả lời", IsEnabled = false, MinWidth = 90, Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };

    private MyFeedbackWindow()
    {
        Title = "ZALDELIA CAD - Góp ý của tôi";
        Width = 820;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        _send.SetResourceReference(StyleProperty, "Zaldelia.Primary");

        var right = new DockPanel();
        var bottom = new StackPanel();
        bottom.Children.Add(_reply);
        bottom.Children.Add(_send);
        DockPanel.SetDock(bottom, Dock.Bottom);
        right.Children.Add(bottom);
        right.Children.Add(_thread);
        var body = new DockPanel();
        DockPanel.SetDock(_list, Dock.Left);
        body.Children.Add(_list);
        body.Children.Add(right);
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(_status, Dock.Top);
        root.Children.Add(_status);
        root.Children.Add(body);
        Content = root;

        _list.SelectionChanged += async (_, _) => await Show();
        _send.Click += async (_, _) => await Reply();
        Loaded += async (_, _) => await Load();
    }

    public static void Open() => AcadApp.ShowModalWindow(new MyFeedbackWindow());

    private async Task Load()
    {
        _status.Text = "Đang tải danh sách góp ý…";
        var (items, error) = await FeedbackClient.FetchMineAsync();
        if (items == null) { _status.Text = error ?? "Không tải được danh sách."; return; }
        _status.Text = items.Count == 0 ? "Máy này chưa gửi góp ý nào." : $"{items.Count} góp ý đã gửi.";
        foreach (var f in items.OrderByDescending(f => f.CreatedAt))
            _list.Items.Add(new ListBoxItem { Content = (f.Unread ? "● " : "") + $"#{f.Id} {f.Title} ({f.Status})", Tag = f });
    }

    private async Task Show()
    {
        if (!(_list.SelectedItem is ListBoxItem { Tag: MyFeedback f } item)) { _send.IsEnabled = false; return; }
        _thread.Text = $"#{f.Id} · {f.Kind} · {f.Status} · {f.CreatedAt:dd/MM/yyyy HH:mm}\n{f.Title}\n\n{f.Body}"
            + string.Concat(f.Replies.Select(r => $"\n\n— {(r.FromDeveloper ? "Người phát triển" : "Tôi")} ({r.At:dd/MM/yyyy HH:mm}):\n{r.Body}"));
        _send.IsEnabled = true;
        if (!f.Unread) return;
        f.Unread = false;
        item.Content = $"#{f.Id} {f.Title} ({f.Status})";
        await FeedbackClient.MarkReadAsync(f.Id);
    }

    private async Task Reply()
    {
        if (!(_list.SelectedItem is ListBoxItem { Tag: MyFeedback f }) || _reply.Text.Trim().Length == 0) return;
        var clientId = Guid.NewGuid().ToString("N");
        var res = await FeedbackClient.ReplyAsync(f.Id, _reply.Text.Trim(), clientId);
        if (res.Ok) { _status.Text = "Đã gửi trả lời."; _reply.Clear(); return; }
        if (res.Retry) { FeedbackClient.EnqueueReply(f.Id, _reply.Text.Trim(), clientId); _status.Text = res.Message + " — đã lưu, sẽ tự gửi lại."; _reply.Clear(); return; }
        _status.Text = res.Message;
    }
}

/*
 * The feedback form (ZALDELIA_GOPY): kind, title, text and an optional phone number, with the
 * context filled in (last command and domain, versions, drawing, and the last error when there is
 * one). A screenshot of the screen taken when the form opens, the log and a package of the active
 * drawing can go along. Sending goes through FeedbackClient; when the server cannot be reached the
 * item waits in the outbox and goes out later.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Core.Feedback;

public sealed class FeedbackWindow : Window
{
    private static readonly (string Key, string Text)[] Kinds = { ("loi", "Báo lỗi"), ("gopy", "Góp ý"), ("ytuong", "Ý tưởng") };

    private readonly ComboBox _kind = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _title = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _body = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _phone = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly CheckBox _error = new() { Content = "Kèm chi tiết lỗi gần nhất", Margin = new Thickness(0, 6, 0, 0) };
    private readonly CheckBox _shot = new() { Content = "Kèm ảnh chụp màn hình", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _log = new() { Content = "Kèm nhật ký", IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _drawing = new() { Content = "Gửi kèm bản vẽ đang mở", Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _send = new() { Content = "Gửi", IsDefault = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
    private readonly string? _screenshot;

    private FeedbackWindow()
    {
        Title = "ZALDELIA CAD - Góp ý / báo lỗi";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        _screenshot = Screenshot();

        foreach (var (_, text) in Kinds) _kind.Items.Add(text);
        _kind.SelectedIndex = 1;
        var last = FeedbackTracker.LastError;
        if (last != null)
        {
            _kind.SelectedIndex = 0;
            _title.Text = $"Lỗi khi chạy {last.Command}: {last.Message}";
            _error.IsChecked = true;
        }
        else _error.IsEnabled = false;
        _drawing.IsEnabled = AcadApp.DocumentManager.MdiActiveDocument?.IsNamedDrawing == true;

        var form = new StackPanel { Margin = new Thickness(16) };
        form.Children.Add(Label("Loại"));
        form.Children.Add(_kind);
        form.Children.Add(Label("Tiêu đề"));
        form.Children.Add(_title);
        form.Children.Add(Label("Nội dung (các bước đã làm, điều mong muốn…)"));
        form.Children.Add(_body);
        form.Children.Add(Label("Số điện thoại / Telegram để liên hệ lại (không bắt buộc)"));
        form.Children.Add(_phone);
        foreach (var c in new[] { _error, _shot, _log, _drawing }) form.Children.Add(c);
        form.Children.Add(_status);
        var close = new Button { Content = "Đóng", IsCancel = true, MinWidth = 80 };
        _send.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        close.SetResourceReference(StyleProperty, "Zaldelia.Button");
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(_send);
        buttons.Children.Add(close);
        form.Children.Add(buttons);
        Content = form;

        _send.Click += async (_, _) => await Send();
        close.Click += (_, _) => Close();
    }

    public static void Open() => AcadApp.ShowModalWindow(new FeedbackWindow());

    private static TextBlock Label(string text)
    {
        var t = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 3) };
        t.SetResourceReference(StyleProperty, "Zaldelia.Label");
        return t;
    }

    /// <summary>Ảnh màn hình chính lúc mở form (PNG, Base64); không chụp được thì null.</summary>
    private static string? Screenshot()
    {
        try
        {
            var area = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            using var bmp = new System.Drawing.Bitmap(area.Width, area.Height);
            using (var g = System.Drawing.Graphics.FromImage(bmp)) g.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            return Convert.ToBase64String(ms.ToArray());
        }
        catch (Exception ex)
        {
            Log.Info("Không chụp được màn hình cho góp ý: " + ex.Message);
            return null;
        }
    }

    private async Task Send()
    {
        if (_title.Text.Trim().Length == 0 && _body.Text.Trim().Length == 0) { _status.Text = "Ghi tiêu đề hoặc nội dung trước khi gửi."; return; }
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        var last = FeedbackTracker.LastError;
        var item = new FeedbackItem
        {
            Kind = Kinds[Math.Max(0, _kind.SelectedIndex)].Key,
            Title = _title.Text.Trim(),
            Body = _body.Text.Trim(),
            Phone = _phone.Text.Trim(),
            Command = FeedbackTracker.LastCommand,
            Domain = RibbonBuilder.CurrentTitle,
            Version = PluginCommands.Version,
            AcadVersion = "AutoCAD " + AcadApp.Version,
            Drawing = doc?.Name ?? "",
            Error = _error.IsChecked == true && last != null ? last.Detail : "",
            Log = _log.IsChecked == true ? Tail(Core.Log.FilePath, 300) : "",
        };
        if (_shot.IsChecked == true && _screenshot != null) item.Images.Add(_screenshot);
        string? zip = null;
        _send.IsEnabled = false;
        try
        {
            if (_drawing.IsChecked == true && doc != null && File.Exists(doc.Name))
            {
                var dir = FeedbackPackage.TempFolder(item.ClientId);
                zip = Path.Combine(dir, "gopy.zip");
                var info = FeedbackPackage.InfoText(PluginCommands.Version, item.AcadVersion, doc.Name, false, false, Enumerable.Empty<(string, string)>(), DateTime.Now);
                FeedbackPackage.BuildZip(zip, doc.Name, Path.GetFileName(doc.Name), FeedbackPackage.LogFiles(Core.Log.FilePath), info);
                item.AttachmentName = Path.GetFileName(doc.Name);
            }
            _status.Text = "Đang gửi…";
            var res = await FeedbackClient.SendAsync(item);
            if (res.Ok)
            {
                if (zip != null)
                {
                    var up = await FeedbackClient.UploadAttachmentAsync(res.Id, zip, item.AttachmentName, null);
                    if (!up.Ok) FeedbackClient.EnqueueAttachment(res.Id, zip, item.AttachmentName);
                }
                FeedbackTracker.ClearError();
                _status.Text = $"Đã gửi góp ý #{res.Id}. Cảm ơn anh/chị! Xem phản hồi: ZALDELIA_GOPY_CUATOI.";
                return;
            }
            if (res.Retry)
            {
                FeedbackClient.Enqueue(item, zip);
                _status.Text = res.Message + " — đã lưu, sẽ tự gửi lại khi có mạng.";
                return;
            }
            _status.Text = res.Message;
            _send.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Log.Error("Gửi góp ý lỗi", ex);
            _status.Text = "Không gửi được: " + ex.Message;
            _send.IsEnabled = true;
        }
    }

    private static string Tail(string path, int lines)
    {
        try { return File.Exists(path) ? string.Join("\n", File.ReadAllLines(path).Reverse().Take(lines).Reverse()) : ""; }
        catch (IOException) { return ""; }
    }
}

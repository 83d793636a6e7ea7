/*
 * The update window: checks the newest published release, shows its notes, and offers to download
 * and install it (the installer must pass the SHA-256 and signature checks in Updater), to skip that
 * version, or to be reminded later (UpdateNotice.SnoozeDays). Once the installer has started, the
 * drawings are saved and AutoCAD quits (AcadExit) so the installer can replace the add-in. Run(true)
 * is the start-up notice: a check that fails then closes the window without a message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.UI;

public sealed class UpdateWindow : Window
{
    private readonly bool _silent;
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBox _notes = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MinHeight = 220 };
    private readonly ProgressBar _progress = new() { Height = 6, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _install = new() { Content = "Tải và cài", IsEnabled = false, MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _skip = new() { Content = "Bỏ qua bản này", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _later = new() { Content = $"Nhắc sau {UpdateNotice.SnoozeDays} ngày", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Button _close = new() { Content = "Đóng", IsCancel = true, MinWidth = 80 };
    private ReleaseInfo? _release;

    private UpdateWindow(bool silent)
    {
        _silent = silent;
        Title = "ZALDELIA CAD - Cập nhật";
        Width = 620;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        _install.SetResourceReference(StyleProperty, "Zaldelia.Primary");
        foreach (var b in new[] { _skip, _later, _close }) b.SetResourceReference(StyleProperty, "Zaldelia.Button");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var b in new[] { _install, _skip, _later, _close }) buttons.Children.Add(b);
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(_status, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        DockPanel.SetDock(_progress, Dock.Bottom);
        root.Children.Add(_status);
        root.Children.Add(buttons);
        root.Children.Add(_progress);
        root.Children.Add(_notes);
        Content = root;

        _status.Text = $"Đang kiểm tra bản mới… (đang dùng {Updater.Current})";
        _install.Click += async (_, _) => await Install();
        _skip.Click += (_, _) => { Updater.Change(s => s.SkippedVersion = _release!.Version.ToString()); Close(); };
        _later.Click += (_, _) => { Updater.Change(s => s.SnoozeUntil = DateTime.Now.AddDays(UpdateNotice.SnoozeDays)); Close(); };
        _close.Click += (_, _) => Close();
        Loaded += async (_, _) => await Check();
    }

    /// <summary>Mở cửa sổ cập nhật (silent = mở tự động lúc khởi động).</summary>
    public static void Run(bool silent) => AcadApp.ShowModalWindow(new UpdateWindow(silent));

    private async Task Check()
    {
        try
        {
            _release = await Updater.GetLatestAsync();
            Updater.Change(s => { s.LastCheck = DateTime.Now; s.LatestKnown = _release?.Version.ToString() ?? ""; });
            if (_release == null || _release.Version <= Updater.Current)
            {
                _status.Text = $"Đang dùng bản mới nhất ({Updater.Current}).";
                return;
            }
            _status.Text = $"Có bản mới {_release.Version} (đang dùng {Updater.Current}).";
            _notes.Text = UpdateNotice.WithoutInstallHint(_release.Notes);
            _install.IsEnabled = _skip.IsEnabled = _later.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Log.Info("Kiểm tra cập nhật không được: " + ex.Message);
            if (_silent) { Close(); return; }
            _status.Text = "Không kiểm tra được bản mới: " + ex.Message;
        }
    }

    private async Task Install()
    {
        var release = _release!;
        _install.IsEnabled = _skip.IsEnabled = _later.IsEnabled = false;
        try
        {
            _progress.Visibility = Visibility.Visible;
            var setup = Updater.TryKept(release.Version)
                        ?? await Updater.DownloadAsync(release, new Progress<double>(p => _progress.Value = p));
            _status.Text = "Đang chạy bộ cài…";
            if (!Updater.RunInstaller(setup))
            {
                _status.Text = "Bộ cài chưa khởi chạy (có thể đã bị từ chối quyền quản trị). Thử lại sau.";
                _install.IsEnabled = true;
                return;
            }
            // Bộ cài cần thay tệp của plugin: lưu các bản vẽ và thoát AutoCAD khi rảnh.
            AcadExit.SaveAllAndQuit();
            Close();
        }
        catch (UserException ue)
        {
            _status.Text = ue.Message;
            _install.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Log.Error("Cập nhật không được", ex);
            _status.Text = "Không tải / cài được bản mới: " + ex.Message;
            _install.IsEnabled = true;
        }
        finally
        {
            _progress.Visibility = Visibility.Collapsed;
        }
    }
}

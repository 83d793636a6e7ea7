/*
 * Builds a modal licence dialog entirely in code and fills it from LicenseManager state as one of
 * three views: valid trial, valid licence, or not valid. Button clicks and the check run on Loaded
 * all go through RunAsync. RunAsync ignores reentry, disables both action buttons while work runs,
 * and then calls Refresh again while keeping the latest status message. One
 * CancellationTokenSource is passed to every server call and is cancelled when the window closes;
 * RunAsync swallows the resulting cancellation. Open creates a fresh window each time and shows it
 * modally through AutoCAD.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;

namespace DraneVik.Plugin.Core.Licensing
{
    /// <summary>
    /// Cửa sổ kích hoạt: nhập mã để kích hoạt, hoặc hủy kích hoạt máy này.
    /// </summary>
    public sealed class ActivationWindow : Window
    {
        private readonly TextBlock _title = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold };
        private readonly TextBlock _detail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), LineHeight = 20 };
        private readonly TextBox _code = new TextBox { FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 15, Padding = new Thickness(6, 4, 6, 4), CharacterCasing = CharacterCasing.Upper, MaxLength = 24 };
        private readonly TextBlock _msg = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), MinHeight = 18 };
        private readonly Button _activate = new Button { Content = "Kích hoạt", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(8, 0, 0, 0), IsDefault = true };
        private readonly Button _deactivate = new Button { Content = "Hủy kích hoạt máy này", Padding = new Thickness(12, 6, 12, 6) };
        private readonly Button _close = new Button { Content = "Đóng", Padding = new Thickness(18, 6, 18, 6), IsCancel = true };
        /// <summary>
        /// Shared by every LicenseManager call made from this window; it is cancelled only in the
        /// Closed handler and never reset, so each window instance is single-use.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// True while a RunAsync job is in flight; a second click during that time is dropped, not
        /// queued.
        /// </summary>
        private bool _busy;

        private ActivationWindow(string? reason)
        {
            Title = "ZALDELIA CAD - Kích hoạt";
            Width = 520; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 12.5;
            // The theme must be merged before the FindResource and SetResourceReference calls
            // below, because FindResource throws when the key cannot be found.
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) });
            SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
            _title.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
            _detail.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.SubText");
            _activate.Style = (Style)FindResource("Zaldelia.Primary");
            // Async void handlers are acceptable here because ActivateAsync and DeactivateAsync
            // run inside RunAsync, which catches their exceptions.
            _activate.Click += async (_, _) => await ActivateAsync();
            _deactivate.Click += async (_, _) => await DeactivateAsync();
            _close.Click += (_, _) => Close();
            Closed += (_, _) => _cts.Cancel();

            var label = new TextBlock { Text = "Mã kích hoạt (dạng ZALDELIA-XXXX-XXXX-XXXX):", Margin = new Thickness(0, 16, 0, 4) };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
            var codeRow = new DockPanel();
            DockPanel.SetDock(_activate, Dock.Right);
            codeRow.Children.Add(_activate);
            codeRow.Children.Add(_code);

            var hint = new TextBlock
            {
                Text = "Chưa có mã: liên hệ tác giả Phạm Quốc Bảo hoặc nơi cung cấp ZALDELIA CAD cho anh / chị. " +
                       "Kích hoạt cần Internet một lần; sau đó dùng được khi không có mạng tối đa 30 ngày (có mạng thì plugin tự gia hạn). " +
                       "Xem mã và các máy đã kích hoạt: vendor.example/tai-khoan.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0), FontSize = 11.5
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.SubText");

            var copy = new TextBlock { Text = "© 2026 Phạm Quốc Bảo. Bảo lưu mọi quyền.", Margin = new Thickness(0, 8, 0, 0), FontSize = 11 };
            copy.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.SubText");

            var btns = new DockPanel { Margin = new Thickness(0, 16, 0, 0), LastChildFill = false };
            DockPanel.SetDock(_close, Dock.Right);
            btns.Children.Add(_close);
            btns.Children.Add(_deactivate);

            var root = new StackPanel { Margin = new Thickness(18) };
            foreach (UIElement el in new UIElement[] { _title, _detail, label, codeRow, _msg, hint, copy, btns })
                root.Children.Add(el);
            Content = root;

            // Refresh fills the view before first show; a non-empty reason then replaces the
            // status line as a warning.
            Refresh();
            if (!string.IsNullOrEmpty(reason)) Say(reason!, false);
            Loaded += async (_, _) =>
            {
                _code.Focus();
                // Only an unactivated machine makes a server round-trip on opening; an activated
                // one just shows what Refresh built.
                if (!LicenseManager.IsActivated)
                    await RunAsync(async () =>
                    {
                        // Máy chưa kích hoạt: đã có mã lưu thì kiểm tra lại với máy chủ, chưa có thì xin dùng thử.
                        var hadStored = LicenseManager.StoredCode.Length > 0;
                        Say(hadStored ? "Đang kiểm tra lại với máy chủ kích hoạt..."
                                      : "Đang kiểm tra dùng thử...", true);
                        var r = hadStored ? await LicenseManager.CheckAsync(_cts.Token)
                                          : await LicenseManager.StartTrialAsync(_cts.Token);
                        // After this Say, RunAsync's finally calls Refresh, so the title and
                        // detail switch to the trial or activated view.
                        if (r.Ok)
                            Say(LicenseManager.IsTrial
                                ? "Đã bắt đầu dùng thử — các lệnh ZALDELIA CAD dùng được ngay."
                                : "Đã kiểm tra lại — plugin dùng được bình thường.", true);
                        else
                            Say(r.Definitive ? (reason ?? "") : r.Message, false);
                    });
            };
        }

        /// <summary>
        /// Mở cửa sổ quản lý. reason: lý do mở tự động (vd: "cần kích hoạt cho lệnh X"), null = người dùng mở tay.
        /// </summary>
        public static void Open(string? reason = null)
            => Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(new ActivationWindow(reason));

        /// <summary>
        /// Sets the title and its colour, the detail text, the activate caption and the deactivate
        /// button's visibility. It never changes _msg, so status lines survive it.
        /// </summary>
        private void Refresh()
        {
            var st = LicenseManager.State;
            // Matches only when State and Info are non-null, IsValid is true and Trial is true;
            // every other valid state takes the next branch.
            if (st is { IsValid: true, Info.Trial: true })
            {
                _title.Text = $"ZALDELIA CAD đang dùng thử — còn {st.Info.TrialDaysLeft(DateTimeOffset.UtcNow)} ngày";
                _title.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Ok");
                // When TrialEnds is null, ValidUntil is used as the end date; both are converted
                // to local time for display.
                _detail.Text = $"Dùng thử đầy đủ tính năng đến {(st.Info.TrialEnds ?? st.Info.ValidUntil).ToLocalTime():dd/MM/yyyy HH:mm}. " +
                               "Hết hạn dùng thử thì các lệnh bị khóa — nhập mã kích hoạt để dùng tiếp.";
                _activate.Content = "Kích hoạt";
                _deactivate.Visibility = Visibility.Collapsed;
            }
            else if (st.IsValid)
            {
                var info = st.Info!;
                _title.Text = "✔ ZALDELIA CAD đã được kích hoạt trên máy này";
                _title.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Ok");
                var lines = new System.Collections.Generic.List<string> { "Mã: " + info.Code };
                if (info.Holder.Length > 0) lines.Add("Người dùng: " + info.Holder);
                if (info.Unit.Length > 0) lines.Add("Đơn vị: " + info.Unit);
                // A null Expires is shown as a licence with no end date.
                lines.Add("Hạn sử dụng: " + ((info.Expires is { } exp) ? $"đến hết ngày {exp:dd/MM/yyyy}" : "vĩnh viễn"));
                lines.Add($"Dùng không cần mạng đến: {info.ValidUntil.ToLocalTime():dd/MM/yyyy HH:mm} (có mạng thì tự gia hạn)");
                _detail.Text = string.Join("\n", lines);
                // Cleared so that a replacement code starts empty, which fits the change-code
                // caption set below.
                _code.Text = "";

                _activate.Content = "Đổi mã";
                _deactivate.Visibility = Visibility.Visible;
            }
            else
            {
                _title.Text = "ZALDELIA CAD chưa được kích hoạt";
                _title.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");
                _detail.Text = LicenseManager.Describe() +
                               "\nNhập mã kích hoạt để dùng các lệnh của plugin. Hướng dẫn, danh sách lệnh và cập nhật vẫn dùng được khi chưa kích hoạt.";
                // Fills in the stored code only when the box is empty, so text the user typed
                // survives the Refresh after each RunAsync; the "TRIAL" marker is never copied
                // into the box.
                if (_code.Text.Length == 0 && LicenseManager.StoredCode != "TRIAL")
                    _code.Text = LicenseManager.StoredCode;
                _activate.Content = "Kích hoạt";
                // Deactivate is offered whenever a real, non-TRIAL code is stored, even though the
                // state is not valid, so the seat can still be released.
                _deactivate.Visibility = LicenseManager.StoredCode.Length > 0 && LicenseManager.StoredCode != "TRIAL"
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// ok chooses the sub-text colour for progress or success and the warning colour for
        /// failures.
        /// </summary>
        private void Say(string text, bool ok)
        {
            _msg.Text = text;
            _msg.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Zaldelia.SubText" : "Zaldelia.Warn");
        }

        /// <summary>
        /// Every action and the Loaded check pass through here. Cancellation is ignored silently;
        /// any other exception is logged and shown as "Lỗi: " plus its message.
        /// </summary>
        private async Task RunAsync(Func<Task> work)
        {
            // Returns at once instead of waiting for the running job.
            if (_busy) return;
            _busy = true;
            _activate.IsEnabled = _deactivate.IsEnabled = false;
            Cursor = Cursors.Wait;
            try { await work(); }
            catch (System.OperationCanceledException) { }
            catch (Exception ex) { Log.Error("Lỗi cửa sổ kích hoạt", ex); Say("Lỗi: " + ex.Message, false); }
            finally
            {
                _busy = false;
                Cursor = null;
                // Once the window has closed, IsLoaded is false and the controls are left
                // untouched. Otherwise the buttons are re-enabled and the view is rebuilt, keeping
                // the message text.
                if (IsLoaded) { _activate.IsEnabled = _deactivate.IsEnabled = true; var m = _msg.Text; Refresh(); _msg.Text = m; }
            }
        }

        private Task ActivateAsync() => RunAsync(async () =>
        {
            // Strips spaces and tabs anywhere in the input but keeps hyphens, so "AB 12\tCD"
            // becomes "AB12CD"; the box has already upper-cased it.
            var code = _code.Text.Replace(" ", "").Replace("\t", "").Trim();
            // Input that is empty after stripping gets a prompt and no server call; RunAsync's
            // finally still re-enables the buttons.
            if (code.Length == 0) { Say("Nhập mã kích hoạt.", false); _code.Focus(); return; }
            Say("Đang kích hoạt...", true);
            var r = await LicenseManager.ActivateAsync(code, _cts.Token);
            Say(r.Ok ? "Kích hoạt thành công. Các lệnh ZALDELIA CAD đã dùng được." : r.Message, r.Ok);
        });

        private Task DeactivateAsync() => RunAsync(async () =>
        {
            // Any answer other than Yes, including closing the box, returns before any server
            // call.
            if (MessageBox.Show(this,
                    "Hủy kích hoạt ZALDELIA CAD trên máy này?\n\n" +
                    "Mã được trả lại một suất máy (dùng để kích hoạt máy khác). Máy này sẽ phải nhập mã lại mới dùng được.",
                    "ZALDELIA CAD", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Say("Đang hủy kích hoạt...", true);
            var r = await LicenseManager.DeactivateAsync(_cts.Token);
            // The server's message is shown whether or not the call succeeded; the Refresh that
            // follows then shows the resulting state.
            Say(r.Message, r.Ok);
        });
    }
}

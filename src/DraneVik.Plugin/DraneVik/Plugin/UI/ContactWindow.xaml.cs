/*
 * Builds the contact dialog entirely in code: a gradient band and a white card stacked in a
 * column, with a round animated avatar laid over both in a shared grid cell, then a hint line and
 * two buttons. Images are read from manifest resources by Load; a missing image is logged and its
 * element is left out, so the dialog still opens. The feedback button closes the dialog and, after
 * a short timer, sends a command string. The file also holds ContextualPanelGuard, which hides the
 * host's merged contextual ribbon panels while one of the given tabs is active and restores them
 * afterwards, plus two one-way visibility converters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using DraneVik.Plugin.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ADocument = Autodesk.AutoCAD.ApplicationServices.Document;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Cửa sổ "Liên hệ": Mã QR Telegram + ảnh hoạt hình của tác giả.
    /// </summary>
    public sealed class ContactWindow : Window
    {
        /// <summary>
        /// Manifest resource names passed to Load; AnimPrefix gets a three-digit frame index
        /// appended, so frames are looked up as the prefix plus 000, 001, 002 and so on.
        /// </summary>
        private const string QrResource = "ZALDELIA.Contact.Qr";
        private const string AnimPrefix = "ZALDELIA.Contact.Anim.f";
        /// <summary>
        /// Outer diameter of the avatar border; the image inside is drawn 8px smaller to leave room
        /// for the 4px white ring on each side.
        /// </summary>
        private const double AvatarSize = 120;
        /// <summary>
        /// Sets both the total loop length and each frame's start time in Avatar.
        /// </summary>
        private const double FramesPerSecond = 25.0;

        public ContactWindow()
        {
            Title = "ZALDELIA CAD - Liên hệ";
            Width = 440;
            // Width stays fixed at 440 while height follows the content, so the window grows or
            // shrinks when the QR image or avatar is missing.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 13;
            // The theme dictionary supplies the "Zaldelia.Bg" and "Zaldelia.Hint" keys referenced below;
            // without it those references find nothing and the defaults remain.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative),
            });
            SetResourceReference(BackgroundProperty, "Zaldelia.Bg");

            // Dải màu + ảnh hoạt hình nổi trên viền.
            var band = new Border
            {
                Height = 96,
                CornerRadius = new CornerRadius(10, 10, 0, 0),
                Background = new LinearGradientBrush(
                    Color.FromRgb(0x2A, 0x1B, 0x4D), Color.FromRgb(0x5B, 0x3C, 0x9E), 20),
            };

            // The 68px top margin leaves room for the avatar. It sits 36px from the top and is
            // 120px tall, so it ends at 156, which is 60px into the card (the band is 96px tall),
            // leaving an 8px gap above the first line of text.
            var panel = new StackPanel { Margin = new Thickness(24, 68, 24, 22) };
            panel.Children.Add(new TextBlock
            {
                Text = "Trần Văn Bình",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x22, 0x18, 0x48)),
            });
            panel.Children.Add(new TextBlock
            {
                Text = "Tác giả ZALDELIA CAD",
                FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 14),
                Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x63, 0x80)),
            });

            // The QR image is optional: if Load returns null, no Image is added and the hint text
            // below it moves up.
            var qr = Load(QrResource);
            if (qr != null)
            {
                panel.Children.Add(new Image
                {
                    Source = qr,
                    Width = 250,
                    Height = 255,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }

            panel.Children.Add(new TextBlock
            {
                Text = "Mở Telegram trên điện thoại → quét mã để nhắn tin",
                FontSize = 12.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x3C, 0x9E)),
                FontWeight = FontWeights.SemiBold,
            });

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(0, 0, 10, 10),
                Child = panel,
            };
            var column = new StackPanel();
            column.Children.Add(band);
            column.Children.Add(card);

            // Column and avatar share the grid's single cell, so the avatar is drawn on top of the
            // band and card. The drop shadow applies to the whole layer, avatar included.
            var layer = new Grid { Margin = new Thickness(18, 18, 18, 0) };
            layer.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 2, Opacity = 0.35,
            };
            layer.Children.Add(column);

            // Avatar returns null when there is no first animation frame, and nothing is added in
            // that case.
            var avatar = Avatar();
            if (avatar != null) layer.Children.Add(avatar);

            var body = new TextBlock
            {
                Text = "Báo lỗi, góp ý tính năng: dùng nút Góp ý — tự gửi kèm ảnh màn "
                       + "hình và nhật ký lỗi, tác giả nhận ngay.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(20, 14, 20, 0),
            };
            body.SetResourceReference(FrameworkElement.StyleProperty, "Zaldelia.Hint");

            var feedback = new Button
            {
                Content = "Gửi góp ý",
                MinWidth = 100,
                Margin = new Thickness(0, 0, 8, 0),
            };
            // The dialog is closed first, and the command is sent only after 400ms from a one-shot
            // timer. The timer stops itself on its first tick, so the command is sent exactly once
            // per click.
            feedback.Click += (_, _) =>
            {
                Close();
                // Gửi command VỀ dòng lệnh (sau khi cửa sổ đóng) thay vì gọi
                // hộp thoại trực tiếp — ShowDialog AutoCAD cần ngữ cảnh lệnh,
                // gọi trực tiếp từ nút Ribbon "im lặng" không hiện gì.
                var tmr = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(400),
                };
                tmr.Tick += (_, _) => { tmr.Stop(); Core.AcadCommand.Send("ZALDELIA_GOPY"); };
                tmr.Start();
            };

            // With both IsCancel and IsDefault set, Esc and Enter both close the dialog.
            var close = new Button { Content = "Đóng", IsCancel = true, IsDefault = true, MinWidth = 90 };
            close.Click += (_, _) => Close();

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(20, 12, 20, 16),
            };
            buttons.Children.Add(feedback);
            buttons.Children.Add(close);

            var root = new StackPanel();
            root.Children.Add(layer);
            root.Children.Add(body);
            root.Children.Add(buttons);
            Content = root;
            ZaldeliaPalette.ReturnFocusOnLeave(this);
        }

        /// <summary>Ảnh hoạt hình tròn ở giữa trên — mỗi 40ms một khung
        /// (25fps). Thiếu ảnh → bỏ qua, không lỗi.</summary>
        private static FrameworkElement Avatar()
        {
            var frames = new List<BitmapImage>();
            // Frames are loaded in index order until the first missing one. With resources f000
            // through f049, the loop stops at i = 50 and leaves 50 frames. A gap in the numbering
            // cuts the animation off at that point.
            for (int i = 0; ; i++)
            {
                // Only the first frame is loaded non-quietly, so a missing f000 is logged. The
                // missing frame that ends the sequence is the normal stop condition and is not
                // logged.
                var frame = Load(AnimPrefix + i.ToString("D3"), quiet: i > 0);
                if (frame == null) break;
                frames.Add(frame);
            }
            if (frames.Count == 0) return null;
            // 120 - 8 = 112px. The ellipse clip uses the same size, with centre (56, 56) and
            // radius 56, so the picture comes out as a circle inside the white ring.
            const double avatarRender = AvatarSize - 8;   // trừ 4px viền trắng mỗi bên

            var image = new Image
            {
                Source = frames[0],
                Width = avatarRender,
                Height = avatarRender,
                Stretch = Stretch.UniformToFill,
                Clip = new EllipseGeometry(
                    new Point(avatarRender / 2, avatarRender / 2),
                    avatarRender / 2, avatarRender / 2),
            };
            // Ảnh bị thu nhỏ — bật nội suy chất lượng cao.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                image, System.Windows.Media.BitmapScalingMode.HighQuality);
            // A single frame stays as a still image. No animation is created for it.
            if (frames.Count > 1)
            {
                // Loop length is the frame count divided by the rate: 50 frames at 25 fps gives 2
                // seconds, then it repeats.
                var anim = new ObjectAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromSeconds(frames.Count / FramesPerSecond),
                    RepeatBehavior = RepeatBehavior.Forever,
                };
                // Frame i starts at i/25 seconds; frame 10, for example, starts at 0.4s. The
                // discrete key frames switch the Source without blending, and each frame holds
                // until the next key time or until the loop ends.
                for (int i = 0; i < frames.Count; i++)
                    anim.KeyFrames.Add(new DiscreteObjectKeyFrame(
                        frames[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(i / FramesPerSecond))));
                image.BeginAnimation(Image.SourceProperty, anim);
            }
            return new Border
            {
                Width = AvatarSize,
                Height = AvatarSize,
                CornerRadius = new CornerRadius(AvatarSize / 2),
                BorderThickness = new Thickness(4),
                BorderBrush = Brushes.White,
                Background = Brushes.White,
                Child = image,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 36, 0, 0),
            };
        }

        /// <summary>
        /// Returns a frozen bitmap or null, and never throws. A missing resource with quiet false
        /// throws inside the try, so it reaches the catch, is logged and yields null. Decode errors
        /// take the same path.
        /// </summary>
        private static BitmapImage Load(string name, bool quiet = false)
        {
            try
            {
                // The stream is disposed when the method returns, which works only because OnLoad
                // makes EndInit read all pixels into memory first.
                using var stream = typeof(ContactWindow).Assembly.GetManifestResourceStream(name);
                if (stream == null)
                {
                    if (quiet) return null;
                    throw new FileNotFoundException(name);
                }
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = stream;
                bmp.EndInit();
                // Freezing makes the bitmap read-only, so one instance can safely serve as the key
                // frame value and the initial Source.
                bmp.Freeze();
                return bmp;
            }
            catch (Exception ex)
            {
                Log.Error("Không đọc được ảnh Liên hệ " + name, ex);
                return null;
            }
        }

        /// <summary>
        /// Opens a new dialog each time, shown modally through the host application so it blocks
        /// until closed.
        /// </summary>
        public static void Open()
        {
            Application.ShowModalWindow(new ContactWindow());
        }
    }

    /// <summary>Ẩn các panel ngữ cảnh gộp của AutoCAD khi một tab ZALDELIA đang
    /// kích hoạt; trả lại khi rời tab ZALDELIA hoặc khi panel rời danh sách gộp.
    ///
    /// Theo dõi: ActiveTab của ribbon + IsActive của từng tab ZALDELIA + thay đổi
    /// danh sách panel gộp.</summary>
    internal static class ContextualPanelGuard
    {
        /// <summary>
        /// Holds only the panels this class hid itself. Panels that were already invisible are
        /// never added, so they are never made visible by a restore.
        /// </summary>
        private static readonly HashSet<Autodesk.Windows.RibbonPanel> Hidden =
            new HashSet<Autodesk.Windows.RibbonPanel>();
        /// <summary>
        /// Tabs whose IsActive decides whether hiding applies. Attach replaces this list on every
        /// call.
        /// </summary>
        private static readonly List<Autodesk.Windows.RibbonTab> ZaldeliaTabs =
            new List<Autodesk.Windows.RibbonTab>();
        /// <summary>
        /// Ribbon and merged collection currently subscribed to. Both are null until a successful
        /// attach, and Apply does nothing while either is null.
        /// </summary>
        private static Autodesk.Windows.RibbonControl _ribbon;
        private static Autodesk.Windows.RibbonPanelCollection _merged;

        /// <summary>
        /// Tab handlers are always swapped first, so a repeated Attach never double-subscribes. For
        /// the same ribbon it only re-applies. For a new ribbon, Detach restores the old state
        /// before the merged list is fetched.
        /// </summary>
        public static void Attach(Autodesk.Windows.RibbonControl ribbon,
                                   IEnumerable<Autodesk.Windows.RibbonTab> zaldeliaTabs)
        {
            foreach (var old in ZaldeliaTabs)
                old.PropertyChanged -= OnTabProperty;
            ZaldeliaTabs.Clear();
            ZaldeliaTabs.AddRange(zaldeliaTabs);
            foreach (var t in ZaldeliaTabs)
                t.PropertyChanged += OnTabProperty;

            if (ribbon == _ribbon) { Apply(); return; }
            Detach();
            // MergedContextualPanels: đọc qua reflection (public hoặc non-public).
            var merged = typeof(Autodesk.Windows.RibbonControl)
                .GetProperty("MergedContextualPanels",
                    System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic
                    | System.Reflection.BindingFlags.Instance)?
                .GetValue(ribbon) as Autodesk.Windows.RibbonPanelCollection;
            // If the property cannot be read, the guard stays detached, and tab events still reach
            // Apply, which returns at once.
            if (merged == null)
            {
                Core.Log.Info("Ribbon: không đọc được danh sách panel ngữ "
                    + "cảnh gộp — không ẩn panel AutoCAD trên tab ZALDELIA.");
                return;
            }
            _ribbon = ribbon;
            _merged = merged;
            ribbon.PropertyChanged += OnRibbonProperty;
            merged.CollectionChanged += OnMergedChanged;
            Apply();
        }

        /// <summary>
        /// Unsubscribes from the ribbon and collection and makes every panel this class hid visible
        /// again before forgetting them.
        /// </summary>
        private static void Detach()
        {
            if (_ribbon != null)
                _ribbon.PropertyChanged -= OnRibbonProperty;
            if (_merged != null)
                _merged.CollectionChanged -= OnMergedChanged;
            foreach (var p in Hidden) p.IsVisible = true;
            Hidden.Clear();
            _ribbon = null;
            _merged = null;
        }

        /// <summary>
        /// Only ActiveTab changes matter here; other property names are ignored.
        /// </summary>
        private static void OnRibbonProperty(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        { if (e.PropertyName == "ActiveTab") Schedule(); }

        private static void OnTabProperty(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        { if (e.PropertyName == "IsActive") Schedule(); }

        private static void OnMergedChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        { Schedule(); }

        /// <summary>AutoCAD gán ActiveTab + gộp panel rồi mới đồng bộ IsVisible —
        /// áp ngay + lần nữa qua dispatcher sau khi ribbon nhả lượt.</summary>
        private static void Schedule()
        {
            // Apply runs immediately and then again at Background priority, after the ribbon has
            // finished its own visibility updates. This way a panel the host re-shows afterwards
            // is hidden again.
            Core.UiGuard.Run("ẩn panel ngữ cảnh AutoCAD", Apply);
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
            {
                Core.UiGuard.Run("ẩn panel ngữ cảnh AutoCAD", Apply);
            }));
        }

        /// <summary>
        /// Apply is idempotent: calling it twice in a row changes nothing the second time, which is
        /// why Schedule can run it twice.
        /// </summary>
        private static void Apply()
        {
            if (_ribbon == null || _merged == null) return;
            // The restore pass runs before hiding. Restoring a panel and taking it out of Hidden
            // is what lets the hide pass pick it up again if it is still merged.
            bool zaldelia = ZaldeliaTabs.Any(t => t.IsActive);
            // Trả lại panel đã ẩn khi không còn ở tab ZALDELIA hoặc panel không
            // còn trong danh sách gộp.
            foreach (var p in Hidden.Where(p => !zaldelia || !_merged.Contains(p)).ToList())
            {
                p.IsVisible = true;
                Hidden.Remove(p);
            }
            if (!zaldelia) return;
            // The snapshot with ToList lets IsVisible change while iterating. Only panels visible
            // at this moment are hidden and recorded.
            foreach (var p in _merged.Where(p => p.IsVisible).ToList())
            {
                p.IsVisible = false;
                Hidden.Add(p);
            }
        }

        /// <summary>
        /// Gives a short status text: either "not attached" or the merged panel count plus how many
        /// panels are currently hidden.
        /// </summary>
        internal static string TestSummary()
        {
            return _merged == null ? "panel ngữ cảnh: chưa gắn"
                : $"panel ngữ cảnh gộp: {_merged.Count}, "
                  + $"đang ẩn {Hidden.Count}";
        }
    }

    /// <summary>
    /// True maps to Collapsed; false, null and any non-bool value map to Visible. It is one-way
    /// only.
    /// </summary>
    public sealed class InverseBoolToVisibility : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Only FrameRuleKind.SampleLayout gives Visible; every other value, including null, gives
    /// Collapsed. It is one-way only.
    /// </summary>
    public sealed class SampleKindToVisibility : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => value is Features.Printing.Logic.FrameRuleKind k
               && k == Features.Printing.Logic.FrameRuleKind.SampleLayout
               ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

}

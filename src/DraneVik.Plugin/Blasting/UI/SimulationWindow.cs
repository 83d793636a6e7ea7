/*
 * Animates a blast's firing sequence by treating the slider value as the current time in
 * milliseconds. The constructor wires up the slider, the speed list and a 40 ms DispatcherTimer;
 * each tick advances the slider, and every slider change calls Paint. Rebuild lays out the links,
 * holes and start arrows once per canvas size and stores each hole's shapes in _shapes. Paint then
 * only recolours those shapes, so it relies on Rebuild having run; until then it updates only the
 * time text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DraneVik.Plugin.Features.Blasting.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;   // ColorRamp

namespace DraneVik.Plugin.Features.Blasting.UI;

/// <summary>
/// Mô phỏng nổ theo thời gian: Play/Pause, 3 tốc độ, kéo slider đến giây bất kỳ. Lỗ đã nổ chuyển
/// màu theo thời điểm nổ (màu cầu vồng), lỗ chưa nổ màu xám; có vòng "quét" gợn quanh lỗ vừa nổ.
/// </summary>
public sealed class SimulationWindow : Window
{
    private readonly BlastSite _s;
    private readonly TimingResult _t;

    private readonly Canvas _canvas = new() { ClipToBounds = true };
    private readonly Slider _slider = new() { Minimum = 0, Width = 560, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _time = BlastUi.Lbl("");
    private readonly Button _play;
    private readonly ComboBox _speed = new() { Width = 120 };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    private readonly double _max;

    // lỗ → (vòng nền, vòng "vừa nổ", số ms)
    private readonly Dictionary<string, (Ellipse Body, Ellipse Pop, TextBlock Ms)> _shapes = new(StringComparer.OrdinalIgnoreCase);

    private SimulationWindow(BlastSite s, TimingResult t)
    {
        _s = s; _t = t;
        BlastUi.Theme(this, $"Bãi nổ — mô phỏng thứ tự nổ", 900, 680);
        // Flooring at 1 keeps t / _max in Paint finite; if MaxTime is 0, _max becomes 1 and every
        // hole gets ColorRamp.At(0).
        _max = Math.Max(1, t.MaxTime);
        // The extra 20 lets playback run past the last firing, so that hole's ring still shows for
        // 20 of its 25 visible units before the end.
        _slider.Maximum = _max + 20;          // để "Nổ cả bãi" còn nằm trong thanh trượt
        _slider.TickFrequency = 25;
        _slider.ValueChanged += (_, _) => Paint();

        // Each multiplier is the number of slider units added per 40 ms tick: 1.0 gives 25 units
        // per real second, 0.4 gives 10 and 4.0 gives 100.
        foreach (var (label, mult) in new[] { ("Chậm 1/100", 0.4), ("Chậm 1/40", 1.0), ("Chậm 1/10", 4.0) })
            _speed.Items.Add(new ComboBoxItem { Content = label, Tag = mult });
        _speed.SelectedIndex = 1;

        _play = BlastUi.Btn("▶ Chạy", Toggle);
        _timer.Tick += (_, _) =>
        {
            // Falls back to 1.0 when nothing is selected.
            double mult = (_speed.SelectedItem as ComboBoxItem)?.Tag is double m ? m : 1.0;
            // Stopping through Toggle rather than _timer.Stop also resets the button label.
            if (_slider.Value >= _slider.Maximum) { Toggle(); return; }
            _slider.Value = Math.Min(_slider.Maximum, _slider.Value + mult);
        };
        // Stops the timer so its ticks no longer change the slider of a closed window.
        Closed += (_, _) => _timer.Stop();

        var top = new StackPanel();
        top.Children.Add(BlastUi.Section($"MÔ PHỎNG NỔ — BÃI NỔ {s.Name.ToUpperInvariant()}"));
        top.Children.Add(BlastUi.Row(_play, BlastUi.Btn("⟲ Về 0", () => _slider.Value = 0),
            BlastUi.Lbl("Tốc độ "), _speed, BlastUi.Lbl("   "), _slider));
        top.Children.Add(_time);

        var frame = new Border { BorderThickness = new Thickness(1), Margin = new Thickness(0, 8, 0, 0), Child = _canvas };
        frame.SetResourceReference(Border.BorderBrushProperty, "Zaldelia.Border");
        frame.Background = new SolidColorBrush(Color.FromRgb(0x1B, 0x1E, 0x24));
        var root = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(frame);
        Content = root;

        // Rebuild runs on every resize, including the first layout, when ActualWidth and
        // ActualHeight first become non-zero.
        _canvas.SizeChanged += (_, _) => Rebuild();
    }

    public static SimulationWindow Build(BlastSite s, TimingResult t) => new(s, t);

    // ----------------------------------------------------------------------------------------

    private void Toggle()
    {
        if (_timer.IsEnabled) { _timer.Stop(); _play.Content = "▶ Chạy"; return; }
        // Pressing play at the end restarts the animation from zero.
        if (_slider.Value >= _slider.Maximum) _slider.Value = 0;
        _timer.Start();
        _play.Content = "⏸ Dừng";
    }

    /// <summary>Dựng cố định mạng lưới + lỗ một lần (theo kích thước canvas); chỉ còn đổi màu/plot khi kéo.</summary>
    private void Rebuild()
    {
        _canvas.Children.Clear();
        _shapes.Clear();
        double w = _canvas.ActualWidth, h = _canvas.ActualHeight;
        // A canvas under 50 px in either direction, or a site with no holes, stays empty, and
        // Paint then finds no shapes to colour.
        if (w < 50 || h < 50 || _s.Holes.Count == 0) return;

        var frame = BlastLayout.Frame(_s);
        // Hole positions are centred on their mean, then projected onto the frame's R and F
        // components; V is negated.
        double cx = _s.Holes.Average(x => x.X), cy = _s.Holes.Average(x => x.Y);
        (double U, double V) Pt(BlastHoleRec x) =>
            ((x.X - cx) * frame.Rx + (x.Y - cy) * frame.Ry, -((x.X - cx) * frame.Fx + (x.Y - cy) * frame.Fy));
        // ToDictionary throws if two hole names differ only in case or are equal.
        var pos = _s.Holes.ToDictionary(x => x.Name, Pt, StringComparer.OrdinalIgnoreCase);

        double u0 = pos.Values.Min(p => p.U), u1 = pos.Values.Max(p => p.U);
        double v0 = pos.Values.Min(p => p.V), v1 = pos.Values.Max(p => p.V);
        double pad = 40;
        // A single scale keeps the aspect ratio, and Math.Max(1, span) avoids dividing by zero
        // when all holes share a U or V. For example, w = 900 and a U span of 41 gives (900 - 80)
        // / 41 = 20.
        double sc = Math.Min((w - 2 * pad) / Math.Max(1, u1 - u0), (h - 2 * pad) / Math.Max(1, v1 - v0));
        // The leftover space is split evenly to centre the pattern, and screen Y is flipped so
        // that larger V plots higher.
        Point ToS((double U, double V) p) => new(pad + (p.U - u0) * sc + (w - 2 * pad - (u1 - u0) * sc) / 2,
                                                  h - pad - (p.V - v0) * sc - (h - 2 * pad - (v1 - v0) * sc) / 2);
        // The radius is 18% of the smaller of A and B in screen units, clamped to 5 to 14 px. For
        // example, sc = 10, A = 3 and B = 4 give 5.4.
        double rad = Math.Max(5, Math.Min(14, sc * Math.Min(_s.A, _s.B) * 0.18));

        // mạng lớn: đường nối
        var linkBrush = new SolidColorBrush(Color.FromRgb(0x5A, 0x63, 0x70));
        // Links whose endpoints are not among the holes are skipped.
        foreach (var lk in _s.Links)
            if (pos.TryGetValue(lk.From, out var a) && pos.TryGetValue(lk.To, out var b))
            { var pa = ToS(a); var pb = ToS(b); _canvas.Children.Add(new Line { X1 = pa.X, Y1 = pa.Y, X2 = pb.X, Y2 = pb.Y, Stroke = linkBrush, StrokeThickness = 1.2 }); }
        // Near pairs are drawn after the links, so their dashed lines sit on top.
        foreach (var nw in _t.Near)
            if (pos.TryGetValue(nw.A.Name, out var a) && pos.TryGetValue(nw.B.Name, out var b))
            { var pa = ToS(a); var pb = ToS(b); _canvas.Children.Add(new Line { X1 = pa.X, Y1 = pa.Y, X2 = pb.X, Y2 = pb.Y, Stroke = Brushes.OrangeRed, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 3, 2 } }); }

        // mặt tự do
        var fs = new Line { X1 = pad / 2, X2 = w - pad / 2, Y1 = h - pad / 3, Y2 = h - pad / 3, Stroke = Brushes.SteelBlue, StrokeThickness = 2 };
        // The free-face line is fixed near the bottom edge, whatever the hole layout.
        _canvas.Children.Add(fs);
        var fsl = new TextBlock { Text = "mặt tự do", Foreground = Brushes.SteelBlue, FontSize = 11 };
        Canvas.SetLeft(fsl, pad / 2); Canvas.SetTop(fsl, h - pad / 3 - 16);
        _canvas.Children.Add(fsl);

        // lỗ
        foreach (var r in _s.Holes)
        {
            // The lookup cannot miss, because pos was built from the same hole list.
            var p = ToS(pos[r.Name]);
            // The ring has 1.6 times the body radius and is offset by rad * 1.6 so it is centred
            // on the hole; Paint decides when it shows.
            var pop = new Ellipse { Width = rad * 3.2, Height = rad * 3.2, Stroke = Brushes.Gold, StrokeThickness = 2, Visibility = Visibility.Hidden };
            var body = new Ellipse { Width = rad * 2, Height = rad * 2, Stroke = Brushes.Gainsboro, StrokeThickness = 1.2 };
            var label = new TextBlock { Text = r.Name, Foreground = Brushes.Gainsboro, FontSize = 10 };
            var ms = new TextBlock { Foreground = Brushes.White, FontSize = 10, FontWeight = FontWeights.SemiBold };
            Canvas.SetLeft(pop, p.X - rad * 1.6); Canvas.SetTop(pop, p.Y - rad * 1.6);
            Canvas.SetLeft(body, p.X - rad); Canvas.SetTop(body, p.Y - rad);
            Canvas.SetLeft(label, p.X - rad); Canvas.SetTop(label, p.Y - rad - 14);
            Canvas.SetLeft(ms, p.X + rad + 2); Canvas.SetTop(ms, p.Y - 6);
            // Adding the ring before the body makes the body draw over the inner part of the ring.
            _canvas.Children.Add(pop); _canvas.Children.Add(body); _canvas.Children.Add(label); _canvas.Children.Add(ms);
            _shapes[r.Name] = (body, pop, ms);
        }

        // mũi tên lỗ khởi nổ
        foreach (var st in _s.Starts)
            if (pos.TryGetValue(st, out var q))
            {
                var p = ToS(q);
                // The triangles are added after the holes, so they outline each start hole on top,
                // with no fill.
                var arr = new Polygon { Points = new PointCollection { new(p.X, p.Y - rad * 2.4), new(p.X - rad * 2.1, p.Y + rad * 1.3), new(p.X + rad * 2.1, p.Y + rad * 1.3) }, Stroke = Brushes.Red, StrokeThickness = 1.5 };
                _canvas.Children.Add(arr);
            }

        // Paints at once, so freshly built shapes match the current slider time.
        Paint();
    }

    /// <summary>Tô màu/hiện số theo thời điểm đang trượt (không dựng lại hình).</summary>
    private void Paint()
    {
        double now = _slider.Value;
        int done = 0;
        foreach (var h in _t.Holes)
            if (_shapes.TryGetValue(h.Hole.Name, out var sh))
            {
                // The 1e-9 tolerance counts a hole firing exactly at the slider value as fired.
                if (h.Fire is { } t && t <= now + 1e-9)
                {
                    done++;
                    // The ramp runs from 0 at time 0 to 1 at the latest firing.
                    var (R, G, B) = ColorRamp.At(t / _max);
                    sh.Body.Fill = new SolidColorBrush(Color.FromRgb(R, G, B));
                    sh.Ms.Text = BlastTiming.Ms(t);
                    // The ring shows for less than 25 units after firing, which is 25 ticks, or
                    // about 1 s, at the 1.0 speed.
                    sh.Pop.Visibility = (now - t) < 25 ? Visibility.Visible : Visibility.Hidden;   // gợn "vừa nổ"
                }
                else
                {
                    // A hole with no firing time stays dim grey with "?", while a hole that fires
                    // later stays transparent and blank.
                    sh.Body.Fill = h.Fire == null ? Brushes.DimGray : Brushes.Transparent;
                    sh.Ms.Text = h.Fire == null ? "?" : "";
                    sh.Pop.Visibility = Visibility.Hidden;
                }
            }
        // done counts only holes that have shapes, so it reads 0 until Rebuild has drawn them.
        _time.Text = $"t = {BlastTiming.Ms(now)} ms — đã nổ {done} / {_t.Holes.Count} lỗ" +
                     (_t.Unreached > 0 ? $" ({_t.Unreached} lỗ chưa đấu nối, xám)" : "") +
                     $" · nổ cả bãi {BlastTiming.Ms(_t.MaxTime)} ms";
    }
}

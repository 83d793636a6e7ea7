/*
 * Lists every available map symbol under disabled group header rows, each with a small vector
 * preview, and collects the chosen symbol, its size in paper millimetres, its rotation in degrees
 * and an optional label. Preview turns a symbol's primitives into WPF shapes on a canvas, scaling
 * unit coordinates around the canvas centre. Each symbol row carries its MapSymbol in Tag, and Ok
 * reads it back from the selected item. Ok checks the numeric fields and only then sets the public
 * results and closes the window. Show returns the dialog when Ok succeeded and null otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Hộp thoại chèn ký hiệu bản đồ có xem trước từng ký hiệu.</summary>
public sealed class SymbolDialog : Window
{
    private readonly ListBox _list = new() { Height = 360 };
    private readonly TextBox _size = new() { Width = 50 }, _rot = new() { Width = 50 }, _label = new() { Width = 200 };
    private readonly TextBlock _status = DlgUtil.Error();
    public MapSymbol? Symbol { get; private set; }
    public double SizeMm { get; private set; }
    public double Rotation { get; private set; }
    public string LabelText { get; private set; } = "";

    /// <summary>Ô xem trước một ký hiệu (nét sáng trên nền trong suốt).</summary>
    public static Canvas Preview(MapSymbol s, double px = 36)
    {
        var cv = new Canvas { Width = px, Height = px, Background = Brushes.Transparent };
        var brush = new SolidColorBrush(Color.FromRgb(0xE6, 0xE6, 0xE6));
        // k maps one symbol unit to 80% of the cell, and o is the centre. At px 36, k is 28.8 and
        // o is 18, so a symbol spanning -0.5 to 0.5 fills the middle 28.8 pixels.
        double k = px * 0.8, o = px / 2;
        // Y is negated because canvas Y grows downward. At px 36 the point (0.5, 0.5) lands at
        // (32.4, 3.6).
        Point p(double x, double y) => new(o + x * k, o - y * k);
        foreach (var pr in s.Prims)
        {
            Shape? shp = pr.Kind switch
            {
                SymPrimKind.Line => new Line { X1 = p(pr.X1, pr.Y1).X, Y1 = p(pr.X1, pr.Y1).Y, X2 = p(pr.X2, pr.Y2).X, Y2 = p(pr.X2, pr.Y2).Y },
                SymPrimKind.Circle => new Ellipse { Width = 2 * pr.R * k, Height = 2 * pr.R * k, Fill = pr.Filled ? brush : null },
                SymPrimKind.Poly or SymPrimKind.Fill when pr.Pts is not null
                    => new Polyline
                    {
                        Points = new PointCollection(pr.Pts.Select(q => p(q.X, q.Y))
                            .Concat(pr.Closed ? new[] { p(pr.Pts[0].X, pr.Pts[0].Y) } : Array.Empty<Point>())),
                        Fill = pr.Kind == SymPrimKind.Fill ? brush : null,
                    },
                _ => null,
            };
            if (pr.Kind == SymPrimKind.Text)
            {
                var tb = new TextBlock
                {
                    Text = pr.Text, Foreground = brush, FontSize = Math.Max(6, pr.R * k * 1.3),
                };
                Canvas.SetLeft(tb, p(pr.X1, pr.Y1).X);
                // Raising the text by its height keeps it above the anchor point.
                Canvas.SetTop(tb, p(pr.X1, pr.Y1).Y - pr.R * k * 1.3);
                cv.Children.Add(tb);
                continue;
            }
            if (shp is null) continue;
            shp.Stroke = brush; shp.StrokeThickness = 1.2;
            // Canvas places an ellipse by its top-left corner, so the radius is subtracted to
            // centre it on (X1, Y1).
            if (shp is Ellipse) { Canvas.SetLeft(shp, p(pr.X1, pr.Y1).X - pr.R * k); Canvas.SetTop(shp, p(pr.X1, pr.Y1).Y - pr.R * k); }
            cv.Children.Add(shp);
        }
        return cv;
    }

    private SymbolDialog(double sizeMm)
    {
        DialogKit.ApplyTheme(this, "Chèn ký hiệu bản đồ", 560);
        foreach (var grp in MapSymbols.Available().GroupBy(s => s.Group))
        {
            // Header rows are disabled and have no Tag, so they cannot be picked and Ok rejects
            // them.
            _list.Items.Add(new ListBoxItem { Content = DialogKit.Section(grp.Key.ToUpperInvariant()), IsEnabled = false });
            foreach (var s in grp)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Tag = s };
                // The preview canvas is transparent, so this border supplies the backdrop behind
                // the light strokes.
                row.Children.Add(new Border { Child = Preview(s), Margin = new Thickness(0, 2, 10, 2),
                    Background = new SolidColorBrush(Color.FromRgb(0x25, 0x27, 0x2B)) });
                row.Children.Add(DialogKit.Label($"{s.Name}  ·  layer {s.Layer}"));
                ((TextBlock)row.Children[1]).VerticalAlignment = VerticalAlignment.Center;
                _list.Items.Add(new ListBoxItem { Content = row, Tag = s });
            }
        }
        // A double-click runs the same validation as the insert button.
        _list.MouseDoubleClick += (_, _) => Ok();
        _size.Text = GridKit.S(sizeMm, 1);
        _rot.Text = "0";

        var stack = new StackPanel { Margin = new Thickness(12) };
        stack.Children.Add(DialogKit.Hint(
            "Ký hiệu vẽ lại theo dạng thường gặp trên bản đồ địa hình / mỏ (bộ chuẩn của phòng " +
            "thay sau). Cỡ tính theo mm trên giấy × tỷ lệ bản đồ (Hệ toạ độ → tỷ lệ). Chọn ký hiệu " +
            "rồi bấm Chèn → bấm điểm trên bản vẽ, chèn nhiều lần, Enter để xong."));
        stack.Children.Add(_list);
        stack.Children.Add(GridKit.Wrap(
            DialogKit.Label("Cỡ (mm giấy) "), _size, DialogKit.Label("   Góc xoay (°) "), _rot,
            DialogKit.Label("   Nhãn kèm "), _label));
        stack.Children.Add(_status);
        var (ok, _, feet) = DlgUtil.Buttons("Chèn");
        ok.Click += (_, _) => Ok();
        stack.Children.Add(feet);
        Content = stack;
        // Index 1 is the first symbol, just below the first group header.
        _list.SelectedIndex = 1;
    }
    private void Ok()
    {
        if ((_list.SelectedItem as ListBoxItem)?.Tag is not MapSymbol s) { _status.Text = "Chọn một ký hiệu."; return; }
        var b = new List<string>();
        // Null results fall back to 2.5 mm and 0°, and parse errors collect in b.
        double size = GridKit.Num(_size.Text, "Cỡ", b) ?? 2.5, rot = GridKit.Num(_rot.Text, "Góc xoay", b) ?? 0;
        // Any rotation is accepted, but the size must be positive. The public results stay
        // unchanged when validation fails.
        if (b.Count > 0 || size <= 0) { _status.Text = "Cỡ / góc xoay không hợp lệ."; return; }
        Symbol = s; SizeMm = size; Rotation = rot; LabelText = _label.Text.Trim();
        DialogResult = true;
    }
    public static SymbolDialog? Show(double sizeMm)
    {
        var w = new SymbolDialog(sizeMm);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w) == true ? w : null;
    }
}

/*
 * Draws a fixed sample cut-and-fill section onto a canvas of fixed size, laid out from one
 * SectionStyle value. Render clears the canvas and rebuilds everything on each call. It first
 * works out the plot frame's margins from the ruler, legend, band and table settings, then maps
 * the sample data into that frame through a local Map function. Later steps draw into the space
 * left above and below the frame. The small helpers all add to the same canvas, and the ones that
 * take ACI numbers turn them into WPF colors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
   public sealed class SectionStylePreview : Border
   {

      /// <summary>
      /// Canvas size in device-independent pixels; every margin and offset below is fixed against
      /// these two numbers.
      /// </summary>
      const double W = 440, H = 250;
      /// <summary>
      /// ClipToBounds hides anything laid out past the edges, for example an area box that rises
      /// above y = 0.
      /// </summary>
      readonly Canvas _c = new Canvas { Width = W, Height = H, ClipToBounds = true };

      /// <summary>
      /// Sample ground before excavation as (station 0..100, elevation) pairs. It starts at (0, 80)
      /// and ends at (100, 47), the same points that After starts and ends with, so the two lines
      /// close a ring.
      /// </summary>
      static readonly (double, double)[] Before =
      {
         (0, 80), (20, 80.5), (40, 80), (55, 79), (70, 70), (85, 60), (100, 47)
      };
      static readonly (double, double)[] After =
      {
         (0, 80), (12, 70), (30, 70), (40, 60), (62, 60), (75, 50), (85, 47), (100, 47)
      };

      static readonly Brush White    = new SolidColorBrush(Color.FromRgb(232, 235, 240));
      static readonly Brush Gray     = new SolidColorBrush(Color.FromRgb(154, 164, 178));
      static readonly Brush DarkGray = new SolidColorBrush(Color.FromRgb(70, 80, 97));

      public SectionStylePreview()
      {
         Background          = new SolidColorBrush(Color.FromRgb(30, 33, 39));
         BorderBrush         = new SolidColorBrush(Color.FromRgb(70, 80, 97));
         BorderThickness     = new Thickness(1);
         HorizontalAlignment = HorizontalAlignment.Left;
         Margin              = new Thickness(0, 4, 0, 4);
         Child               = _c;
      }

      /// <summary>
      /// Rebuilds the preview from scratch, so calling it again after any settings change never
      /// leaves old shapes behind. A null style shows only a message.
      /// </summary>
      public void Render(SectionStyle s)
      {
         _c.Children.Clear();
         if (s == null)
         {
            Text("(ô nhập chưa đúng — chưa xem trước được)", 10, 125, 11, Gray);
            return;
         }

         bool band   = s.Band;
         bool table  = s.Area == SectionAreaDisplay.Table;
         bool legend = s.Legend;
         // A 46 px margin leaves room for elevation labels on any side that shows the ruler, and
         // 18 px is used otherwise. The legend takes another 90 px on the right.
         double left   = s.Ruler == SectionRulerSide.Right ? 18 : 46;
         double right  = W - (s.Ruler != SectionRulerSide.Left ? 46 : 18) - (legend ? 90 : 0);
         // Space under the frame is 30 px for the two bands, or 6 px without them, plus 30 px for
         // the table. With bands and no table, bottom = 250 - 30 - 4 = 216.
         double bands  = (band ? 30 : 6) + (table ? 30 : 0);
         double top    = 62;
         double bottom = H - bands - 4;
         // With no title, subtitle or area box above the frame, the frame moves up from 62 to 20
         // px.
         if (s.Title == SectionTitleKind.None && !Sub(s) && s.Area != SectionAreaDisplay.Box) top = 20;
         double zMin = 40, zMax = 90;

         // Maps station 0..100 and elevation 40..90 linearly into the frame, with y pointing down.
         // Example with left 46, right 422, top 62, bottom 216: station 50 at z 65 gives (234,
         // 139).
         Point Map(double sx, double z)
            => new Point(left + sx / 100 * (right - left),
                         bottom - (z - zMin) / (zMax - zMin) * (bottom - top));

         // cut ring: ground before, then ground after walked backwards
         var cut = new List<Point>();
         foreach (var (x, z) in Before) cut.Add(Map(x, z));
         // After is walked backwards so the polygon runs along Before and then returns along After
         // without crossing itself.
         for (int i = After.Length - 1; i >= 0; i--) cut.Add(Map(After[i].Item1, After[i].Item2));
         // The fill triangle sits on After's flat bottom at elevation 47 and has a small peak at
         // station 92.
         var fill = new List<Point> { Map(85, 47), Map(92, 49.5), Map(100, 47) };
         // Shading is drawn before the frame, grid and ground lines so they stay on top of it.
         Shade(s, cut, s.CutColor);
         Shade(s, fill, s.FillColor);

         _c.Children.Add(new Rectangle
         { Width = right - left, Height = bottom - top, Stroke = Gray, StrokeThickness = 1 }.At(left, top));

         Point v;
         // Gives six steps, z = 40 through 90. The 1e-6 slack keeps the last step despite
         // floating-point error in the repeated sum.
         for (double z = zMin; z <= zMax + 1e-6; z += 10)
         {
            v = Map(0, z);
            double y = v.Y;
            // Grid lines skip the lowest and highest step because the frame's edges already lie
            // there.
            if (s.Grid == SectionGridMode.Lines && z > zMin && z < zMax)
               Line(left, y, right, y, DarkGray, .7);
            if (s.Grid == SectionGridMode.Ticks)
            {
               if (s.Ruler != SectionRulerSide.Right) Line(left, y, left + 6, y, Gray, 1);
               if (s.Ruler != SectionRulerSide.Left)  Line(right - 6, y, right, y, Gray, 1);
            }
            string label = "+" + z.ToString("0");
            if (s.Ruler != SectionRulerSide.Right) Text(label, left - 30, y - 7, 9, Gray);
            if (s.Ruler != SectionRulerSide.Left)  Text(label, right + 4, y - 7, 9, Gray);
         }

         // Line width is 4 px per millimetre, with a 0.6 px minimum: 0.25 mm gives 1 px, and 0.1
         // mm gives 0.4 px, which is raised to 0.6.
         Poly(Before.Select(p => Map(p.Item1, p.Item2)), Aci(s.BeforeColor, 7), System.Math.Max(.6, s.BeforeWidthMm * 4));
         Poly(After.Select(p => Map(p.Item1, p.Item2)),  Aci(s.AfterColor, 1),  System.Math.Max(.6, s.AfterWidthMm * 4));

         string title;
         switch (s.Title)
         {
            case SectionTitleKind.Full:     title = "MẶT CẮT 12 - 12'"; break;
            case SectionTitleKind.Short:    title = "Mặt cắt 12 - 12'"; break;
            case SectionTitleKind.Code:     title = "MC 12 - 12'";      break;
            case SectionTitleKind.NameOnly: title = "12 - 12'";         break;
            default:                        title = "";                 break;
         }
         // Title size is 3.2 px per millimetre, clamped to 9..20: 3.5 mm gives 11.2, and 7 mm
         // gives 22.4, which is clamped to 20.
         double size = System.Math.Max(9, System.Math.Min(20, s.TitleMm * 3.2));

         var parts = new List<string>();
         if (s.SubStation) parts.Add("Lý trình 220 m");
         if (s.SubScale)   parts.Add("Tỷ lệ 1:1000");
         if (s.Area == SectionAreaDisplay.Text) parts.Add("Đào 1 972.6 m² · Đắp 0.8 m²");
         if (s.SubCoal)    parts.Add("Than 312.4 m²");
         string sub = string.Join(" · ", parts);

         if (title.Length > 0)
         {
            // The text is placed at the origin first and then moved with Canvas.SetLeft and
            // SetTop. The -90° layout transform makes it read from bottom to top along the left
            // edge.
            if (s.TitlePlace == SectionTitlePlace.LeftSide)
            {
               var t = Text(title, 0, 0, size, White);
               t.LayoutTransform = new RotateTransform(-90);
               Canvas.SetLeft(t, 2);
               Canvas.SetTop(t, top + 10);
            }
            else if (s.TitlePlace == SectionTitlePlace.TopLeft)
               Text(title, left, top - size - (sub.Length > 0 ? 18 : 6), size, White);
            else
               Center(title, (left + right) / 2, top - size - (sub.Length > 0 ? 18 : 6), size, White);
         }
         if (sub.Length > 0)
         {
            if (s.TitlePlace == SectionTitlePlace.TopLeft)
               Text(sub, left, top - 15, 9, Gray);
            else
               Center(sub, (left + right) / 2, top - 15, 9, Gray);
         }

         if (s.Area == SectionAreaDisplay.Box)
         {
            // Each row is 13 px plus 4 px padding. With four rows the box is 56 px tall and its
            // top is at 62 - 60 = 2, so it fits only because the frame keeps top at 62 whenever
            // the box is shown.
            int rows = s.AreaVolume ? 4 : 2;
            double bw = 190;
            double bh = rows * 13 + 4;
            double bx = right - bw;
            double by = top - bh - 4;
            _c.Children.Add(new Rectangle
            { Width = bw, Height = bh, Stroke = Gray, StrokeThickness = .8 }.At(bx, by));
            Swatch(bx + 4, by + 4, s.CutColor, s);
            Text("Diện tích đào", bx + 18, by + 1, 10, White);
            Text("1 972.56 m²", bx + 120, by + 1, 10, White);
            Swatch(bx + 4, by + 17, s.FillColor, s);
            Text("Diện tích đắp", bx + 18, by + 14, 10, White);
            Text("0.77 m²", bx + 120, by + 14, 10, White);
            if (s.AreaVolume)
            {
               Text("Khối lượng đào tới 13", bx + 18, by + 27, 10, White);
               Text("38 425 m³", bx + 120, by + 27, 10, White);
               Text("Khối lượng đắp tới 13", bx + 18, by + 40, 10, White);
               Text("15 m³", bx + 120, by + 40, 10, White);
            }
         }

         // row tracks the next free y below the frame. The steps for bands, drop lines and table
         // each start from it.
         double row = bottom;
         if (band)
         {
            // Each band is 14 px tall, and its labels sit at stations 0, 20 … 100 mapped through
            // Map. Two bands plus 2 px use exactly the 30 px reserved earlier.
            foreach (var name in new[] { "Cao độ T8", "Khoảng cách" })
            {
               Line(4, row + 14, right, row + 14, DarkGray, .7);
               Text(name, 6, row + 1, 8, Gray);
               for (int i = 0; i <= 5; i++)
               {
                  string txt = (i * 20).ToString();
                  v = Map(i * 20, zMin);
                  Text(txt, v.X - 5, row + 1, 8, Gray);
               }
               row += 14;
            }
            row += 2;
         }

         if (s.DropLines == SectionDropLines.Stations)
         {
            for (int i = 1; i <= 4; i++)
            {
               double x = i * 20;
               // Each line starts on whichever ground line is higher at that station. For example,
               // at station 40 Before gives 80 and After gives 60, so the line starts at 80.
               double z = System.Math.Max(ZAt(Before, x), ZAt(After, x));
               v = Map(x, z);
               // With bands, row - 2 is the bottom of the second band, so the line passes through
               // both bands.
               Line(v.X, v.Y, v.X, band ? row - 2 : bottom, DarkGray, .7);
            }
         }

         if (table)
         {
            // The 26 px table starts 2 px under the bands, inside the 30 px reserved for it. It is
            // split at 45% of its width into a label column and a value column.
            double tw = right - 4;
            _c.Children.Add(new Rectangle
            { Width = tw, Height = 26, Stroke = Gray, StrokeThickness = .8 }.At(4, row + 2));
            Line(4, row + 15, 4 + tw, row + 15, Gray, .6);
            Line(4 + tw * .45, row + 2, 4 + tw * .45, row + 28, Gray, .6);
            Center("Diện tích đào", 4 + tw * .225, row + 2, 9, White);
            Center("1 972.56", 4 + tw * .725, row + 2, 9, White);
            Center("Diện tích đắp", 4 + tw * .225, row + 15, 9, White);
            Center("0.77", 4 + tw * .725, row + 15, 9, White);
         }

         if (legend)
         {
            // The legend box has a fixed x and starts level with the frame's top edge.
            double lx = 354, ly = top;
            _c.Children.Add(new Rectangle
            { Width = 82, Height = 70, Stroke = Gray, StrokeThickness = .8 }.At(lx, ly));
            Text("CHÚ GIẢI", lx + 4, ly + 2, 9, White);
            Line(lx + 4, ly + 22, lx + 22, ly + 22, new SolidColorBrush(Aci(s.BeforeColor, 7)), 1.5);
            Text("Trước", lx + 26, ly + 15, 9, Gray);
            Line(lx + 4, ly + 36, lx + 22, ly + 36, new SolidColorBrush(Aci(s.AfterColor, 1)), 1.5);
            Text("Sau", lx + 26, ly + 29, 9, Gray);
            Swatch(lx + 6, ly + 44, s.CutColor, s);
            Text("Đào", lx + 26, ly + 42, 9, Gray);
            Swatch(lx + 6, ly + 57, s.FillColor, s);
            Text("Đắp", lx + 26, ly + 55, 9, Gray);
         }
      }

      /// <summary>
      /// Linear interpolation of elevation at station s along a polyline whose stations increase.
      /// The first segment that contains s wins, so at a shared vertex the left segment's end value
      /// is used. Stations past the last point return the last elevation. The 1e-9 floor avoids
      /// dividing by zero on a segment with two equal stations.
      /// </summary>
      static double ZAt((double, double)[] line, double s)
      {
         for (int i = 0; i + 1 < line.Length; i++)
            if (s >= line[i].Item1 && s <= line[i + 1].Item1)
               return line[i].Item2 + (line[i + 1].Item2 - line[i].Item2) * (s - line[i].Item1)
                      / System.Math.Max(1e-9, line[i + 1].Item1 - line[i].Item1);
         return line[line.Length - 1].Item2;
      }

        /// <summary>
        /// True when any subtitle part is turned on. Layout uses it to decide whether the frame
        /// keeps its 62 px top.
        /// </summary>
        static bool Sub(SectionStyle s)
            => s.SubStation || s.SubScale || s.SubCoal || s.SubNotes || s.Area == SectionAreaDisplay.Text;

        /// <summary>
        /// Fill mode None adds nothing to the canvas. An ACI number outside 1..255 is drawn in red.
        /// </summary>
        void Shade(SectionStyle s, List<Point> ring, short aci)
        {
            if (s.Fill == SectionFillMode.None) return;
            var c = AciColor(aci, Colors.Red);
            var p = new Polygon { Points = new PointCollection(ring) };
            switch (s.Fill)
            {
                case SectionFillMode.Hatch: p.Fill = Hatch(c); break;
                case SectionFillMode.Tint:
                    // Alpha 70 of 255 gives a faint tint, with a thin outline in the full color.
                    p.Fill = new SolidColorBrush(Color.FromArgb(70, c.R, c.G, c.B));
                    p.Stroke = new SolidColorBrush(c); p.StrokeThickness = .6; break;
                case SectionFillMode.Outline:
                    p.Stroke = new SolidColorBrush(c); p.StrokeThickness = 1; break;
            }
            _c.Children.Add(p);
        }

      void Swatch(double x, double y, short aci, SectionStyle s)
      {
         var c       = AciColor (aci, Colors.Red);
         var r       = new Rectangle { Width = 10, Height = 10, Stroke = new SolidColorBrush (c), StrokeThickness = .8 };
         // The swatch follows the section's fill mode, but its tint is stronger (alpha 110) so a
         // 10 px square stays visible.
         r.Fill = s.Fill == SectionFillMode.Hatch  ? (Brush) Hatch (c) : 
                  s.Fill == SectionFillMode.Tint   ? new SolidColorBrush (Color.FromArgb (110, c.R, c.G, c.B)) : 
                  s.Fill == SectionFillMode.None   ? (Brush) Brushes.Transparent                               :
                                                     (Brush) Brushes.Transparent;
         _c.Children.Add (r.At (x, y));
      }

      /// <summary>
      /// Each 6×6 px tile holds one diagonal line. Absolute viewport units keep the hatch spacing
      /// the same whatever the size of the polygon it fills.
      /// </summary>
      static Brush Hatch(Color c)
            => new DrawingBrush(new GeometryDrawing(null, new Pen(new SolidColorBrush(c), .8),
                   new LineGeometry(new Point(0, 6), new Point(6, 0))))
            { TileMode = TileMode.Tile, Viewport = new System.Windows.Rect(0, 0, 6, 6),
              ViewportUnits = BrushMappingMode.Absolute };

      void Line(double x1, double y1, double x2, double y2, Brush b, double t)
            => _c.Children.Add(new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = b, StrokeThickness = t });

      void Poly(IEnumerable<Point> pts, Color c, double t)
            => _c.Children.Add(new Polyline
            { Points = new PointCollection(pts), Stroke = new SolidColorBrush(c), StrokeThickness = t });

      /// <summary>
      /// Returns the TextBlock so the caller can change it further, as the rotated side title does.
      /// </summary>
      TextBlock Text(string s, double x, double y, double size, Brush b)
      {
         var t = new TextBlock { Text = s, FontSize = size, Foreground = b };
         _c.Children.Add(t.At(x, y)); return t;
      }

      void Center(string s, double cx, double y, double size, Brush b)
      {
         var t = new TextBlock { Text = s, FontSize = size, Foreground = b };
         // Measuring with unlimited space gives the text's natural width, which is then used to
         // center it on cx.
         t.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
         _c.Children.Add(t.At(cx - t.DesiredSize.Width / 2, y));
      }

      /// <summary>
      /// Uses the fallback ACI number when aci is zero or negative. A result still outside 1..255
      /// becomes white.
      /// </summary>
      static Color Aci(short aci, short fallback)
            => AciColor(aci > 0 ? aci : fallback, Colors.White);

      internal static Color AciColor(short aci, Color fallback)
      {
            // Zero, negatives and values above 255 have no palette entry, so the caller's fallback
            // color is returned.
            if (aci <= 0 || aci > 255) return fallback;
            // ACI 7 is mapped straight to light gray rather than taken from the palette lookup.
            if (aci == 7) return Color.FromRgb(240, 240, 240);
            int rgb = Autodesk.AutoCAD.Colors.EntityColor.LookUpRgb((byte)aci);
            // The lookup packs red, green and blue into one int, 8 bits each. The shifts and byte
            // casts unpack them.
            return Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }

    internal static class CanvasAt
    {
        /// <summary>
        /// Sets the element's Canvas position and returns the same element, so it can be positioned
        /// inside a Children.Add call.
        /// </summary>
        public static T At<T>(this T e, double x, double y) where T : UIElement
        {
            Canvas.SetLeft(e, x); Canvas.SetTop(e, y); return e;
        }
    }
}

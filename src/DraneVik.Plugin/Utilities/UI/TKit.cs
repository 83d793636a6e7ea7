/*
 * Small builders shared by the Utilities and Tables dialogs, beside UKit: a button, a fixed or an
 * editable drop-down, a horizontal gap, a hint text, the names of the standard hatch patterns, and
 * the layer-name check.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Utilities.UI
{
    internal static class TKit
    {
        public static Button Btn(string text, RoutedEventHandler click, string tip = null)
        {
            var b = new Button { Content = text, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 2, 6, 2), ToolTip = tip };
            b.SetResourceReference(FrameworkElement.StyleProperty, "Zaldelia.Button");
            b.Click += click;
            return b;
        }

        public static ComboBox Combo(IEnumerable<string> items, int selected, double width = 200)
        {
            var c = new ComboBox { Width = width, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 2) };
            foreach (var i in items) c.Items.Add(i);
            c.SelectedIndex = selected;
            return c;
        }

        /// <summary>Ô chọn cho phép gõ giá trị ngoài danh sách.</summary>
        public static ComboBox Editable(IEnumerable<string> items, string text, double width = 120)
        {
            var c = Combo(items, -1, width);
            c.IsEditable = true;
            c.Text = text;
            return c;
        }

        public static FrameworkElement Gap(double width = 8) => new Border { Width = width };

        public static TextBlock Note(string text)
        {
            var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(FrameworkElement.StyleProperty, "Zaldelia.Hint");
            return t;
        }

        /// <summary>Tên các mẫu tô chuẩn của AutoCAD hay dùng trên bản vẽ mỏ.</summary>
        public static IEnumerable<string> Patterns() => new[]
        {
            "SOLID", "ANSI31", "ANSI32", "ANSI33", "ANSI34", "ANSI35", "ANSI36", "ANSI37", "ANSI38",
            "AR-CONC", "AR-SAND", "AR-HBONE", "EARTH", "GRAVEL", "DOTS", "NET", "CROSS", "HONEY", "LINE", "SQUARE", "SWAMP"
        };

        /// <summary>True khi tên layer rỗng hoặc có ký tự AutoCAD không cho.</summary>
        public static bool BadLayer(string name) =>
            string.IsNullOrWhiteSpace(name) || !SymbolUtilityServices.IsSymbolNameValid(name, false);
    }
}

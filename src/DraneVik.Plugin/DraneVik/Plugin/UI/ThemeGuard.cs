/*
 * Installs process-wide class handlers so that every themed Window or UserControl gets a light
 * text brush, an oversized themed window is shrunk into the work area with scrolling, and a
 * checkbox cell in a themed grid toggles on a single click. An element counts as themed when
 * resource lookup finds a Brush under the background key. Register must run before those windows
 * load. The handlers then fire for every instance, and each one filters by OriginalSource and by
 * theme. A UserControl inside a themed window is left to the window handler, so the two handlers never
 * both set the brush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Giữ cho mọi cửa sổ / bảng dùng giao diện ZALDELIA (có tài nguyên "Zaldelia.Bg") hiển thị chữ sáng trên nền tối.
    ///
    /// Lý do: các ControlTemplate ZALDELIA không đặt TextElement.Foreground, trong khi WPF mặc định chữ ĐEN ⇒ chữ đen
    /// hiện ngay trên nền tối.
    ///
    /// Phương pháp: đăng ký xử lý chung cho sự kiện Loaded của Window và UserControl. Khi một cửa sổ / bảng giao diện
    /// ZALDELIA được nạp mà người viết CHƯA tự đặt màu chữ, gắn Foreground = Zaldelia.Text để cây con tự kế thừa chữ sáng.
    ///
    /// Thêm: cửa sổ lớn hơn vùng làm việc thì co lại và bọc ScrollViewer; ô Có/Không của DataGrid chỉnh ngay khi bấm 1 lần.
    /// </summary>
    internal static class ThemeGuard
    {
        /// <summary>
        /// Guards Register so repeat calls do not attach the class handlers twice, because
        /// EventManager offers no way to remove a class handler.
        /// </summary>
        static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            // Class handlers run for every instance of the type and its subclasses, so derived
            // windows and user controls are covered without wiring each control.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
            EventManager.RegisterClassHandler(typeof(UserControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnUserControlLoaded));

            // Cột Có/Không (DataGridCheckBoxColumn): bấm 1 lần vào ô không kích hoạt chỉnh sửa → phải bấm 2 lần.
            // Sửa bằng cách bắt PreviewMouseLeftButtonDown: bấm vào ô → focus ô + chọn hàng + chỉnh sửa ngay.
            EventManager.RegisterClassHandler(typeof(DataGridCell), UIElement.PreviewMouseLeftButtonDownEvent,
                new MouseButtonEventHandler(OnCellMouseDown), handledEventsToo: false);
        }

        static void OnCellMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only editable checkbox cells not already in edit mode are handled. Any other cell
            // keeps normal DataGrid clicking, and a cell that is already editing lets the click
            // reach its checkbox directly.
            if (!(sender is DataGridCell cell) || cell.IsEditing || cell.IsReadOnly || !(cell.Column is DataGridCheckBoxColumn)) return;
            if (!IsZaldelia(cell)) return;                                  // chỉ bảng giao diện ZALDELIA
            // A read-only grid wins over a writable column, so the grid itself is checked as well.
            var grid = Parent<DataGrid>(cell);
            if (grid == null || grid.IsReadOnly) return;

            if (!cell.IsFocused) cell.Focus();                         // chỉ focus ô; chọn hàng theo kiểu chọn hiện có:
            // Selection follows the grid's SelectionUnit: in FullRow mode the containing row is
            // selected, otherwise only the cell, so the click fits the selection model already in
            // use.
            if (grid.SelectionUnit == DataGridSelectionUnit.FullRow)
            {
                var row = Parent<DataGridRow>(cell);
                if (row != null && !row.IsSelected) row.IsSelected = true;
            }
            else if (!cell.IsSelected) cell.IsSelected = true;

            // Passing the mouse event lets the checkbox column see the click that started editing,
            // so one click both enters edit mode and flips the value.
            grid.BeginEdit(e);                                         // hộp Có/Không hiện ngay
        }

        /// <summary>
        /// Walks visual parents upward from the element above d and returns the nearest ancestor of
        /// type T, or null at the root; d itself is never returned.
        /// </summary>
        static T Parent<T>(DependencyObject d) where T : DependencyObject
        {
            for (var p = VisualTreeHelper.GetParent(d); p != null; p = VisualTreeHelper.GetParent(p))
                if (p is T t) return t;
            return null;
        }

        /// <summary>
        /// Resource lookup climbs the element tree and then the application resources, so any
        /// element inside a themed resource scope qualifies; a value under the key that is not a
        /// Brush does not.
        /// </summary>
        static bool IsZaldelia(FrameworkElement e) => e.TryFindResource("Zaldelia.Bg") is Brush;

        static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Handles only a Loaded raised on the window itself, and only for themed windows.
            if (!(sender is Window w) || e.OriginalSource != w || !IsZaldelia(w)) return;
            UseLightText(w);
            try
            {
                // Sizing runs on Loaded so that ActualWidth and ActualHeight hold the measured
                // layout; a failure is logged and the window still opens.
                FitToWorkArea(w);
            }
            catch (System.Exception ex)
            {
                DraneVik.Plugin.Core.Log.Error("ThemeGuard: co cửa sổ " + w.GetType().Name, ex);
            }
        }

        /// <summary>
        /// SetResourceReference keeps the brush dynamic, so a later change to the text resource
        /// repaints the control. A Foreground set locally, including one set as a XAML attribute,
        /// counts as set and is kept.
        /// </summary>
        static void UseLightText(Control c)
        {
            // Chỉ đặt khi người viết chưa tự đặt màu chữ (không có giá trị cục bộ).
            if (c.ReadLocalValue(Control.ForegroundProperty) == DependencyProperty.UnsetValue)
                c.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
        }

        static void OnUserControlLoaded(object sender, RoutedEventArgs e)
        {
            if (!(sender is UserControl uc) || e.OriginalSource != uc || !IsZaldelia(uc)) return;
            // A themed Window ancestor means the window handler already set the inherited brush, so only
            // free-standing panels, such as those hosted in a palette or an unthemed window, get their own.
            for (var p = VisualTreeHelper.GetParent(uc); p != null; p = VisualTreeHelper.GetParent(p))
                if (p is Window pw && IsZaldelia(pw)) return;          // đã là con bên trong một cửa sổ xử lý ở trên
            UseLightText(uc);                                          // bảng nhúng trong PaletteSet
        }

        /// <summary>
        /// Cửa sổ ZALDELIA lớn hơn vùng làm việc: tắt tự co theo chiều bị tràn, đặt kích thước bằng vùng làm việc và bọc nội dung
        /// bằng ScrollViewer để không mất nút. Sau đó dời cửa sổ vào trong vùng làm việc.
        /// </summary>
        internal static void FitToWorkArea(Window w)
        {
            // For example, a work area 1040 high gives maxH 1032; the extra 1 in the test means a
            // window 1033 high is left alone, while one 1034 high is shrunk.
            var wa = WorkAreaOf(w);
            double maxH = wa.Height - 8, maxW = wa.Width - 8;
            bool tooTall = w.ActualHeight > maxH + 1;
            bool tooWide = w.ActualWidth > maxW + 1;
            if (tooTall || tooWide)
            {
                // Bọc ScrollViewer khi cửa sổ tự co theo nội dung hoặc không kéo giãn được
                if (w.SizeToContent != SizeToContent.Manual || w.ResizeMode == ResizeMode.NoResize)
                {
                    // Content is detached first because a UIElement can have only one logical
                    // parent, so it must leave the window before the ScrollViewer takes it.
                    // Content that is already a ScrollViewer, or is not an element, stays as it
                    // is.
                    if (w.Content is UIElement ui && !(ui is ScrollViewer))
                    {
                        w.Content = null;
                        w.Content = new ScrollViewer
                        {
                            Content = ui,
                            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                            HorizontalScrollBarVisibility = tooWide ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                        };
                    }
                }
                if (tooTall)
                {
                    // SizeToContent is relaxed only on the overflowing axis, so the other axis
                    // keeps sizing to its content.
                    if (w.SizeToContent == SizeToContent.Height) w.SizeToContent = SizeToContent.Manual;
                    else if (w.SizeToContent == SizeToContent.WidthAndHeight) w.SizeToContent = SizeToContent.Width;
                    w.MinHeight = System.Math.Min(w.MinHeight, maxH);   // nới MinHeight nếu nó đang ép cao hơn màn hình
                    w.Height = maxH;
                }
                if (tooWide)
                {
                    if (w.SizeToContent == SizeToContent.Width) w.SizeToContent = SizeToContent.Manual;
                    else if (w.SizeToContent == SizeToContent.WidthAndHeight) w.SizeToContent = SizeToContent.Height;
                    w.MinWidth = System.Math.Min(w.MinWidth, maxW);     // nới MinWidth nếu nó đang ép rộng hơn màn hình
                    w.Width = maxW;
                }
                DraneVik.Plugin.Core.Log.Info($"ThemeGuard: {w.GetType().Name} lớn hơn màn hình ({w.ActualWidth:0}×{w.ActualHeight:0} > {wa.Width:0}×{wa.Height:0}) → co lại, cuộn được");
            }
            // Giữ toàn bộ cửa sổ trong vùng làm việc
            double h = System.Math.Min(w.ActualHeight, maxH), wd = System.Math.Min(w.ActualWidth, maxW);
            // Clamping uses the capped size. Bottom and right are fixed first, then top and left,
            // so a window larger than the area still ends with its top-left corner 4 units inside
            // it.
            if (w.Top + h > wa.Bottom) w.Top = wa.Bottom - h - 4;
            if (w.Top  < wa.Top)  w.Top  = wa.Top  + 4;
            if (w.Left + wd > wa.Right) w.Left = wa.Right - wd - 4;
            if (w.Left < wa.Left) w.Left = wa.Left + 4;
        }

        /// <summary>
        /// Work area of the monitor nearest to the window, in device-independent units; falls back
        /// to the primary work area when the window has no handle or source yet.
        /// </summary>
        internal static Rect WorkAreaOf(Window w)
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            var src = PresentationSource.FromVisual(w);
            if (hwnd == System.IntPtr.Zero || src?.CompositionTarget == null)
                return SystemParameters.WorkArea;
            var r = System.Windows.Forms.Screen.FromHandle(hwnd).WorkingArea;
            var m = src.CompositionTarget.TransformFromDevice;
            return new Rect(m.Transform(new Point(r.Left, r.Top)),
                            m.Transform(new Point(r.Right, r.Bottom)));
        }
    }
}

/*
 * Wires the print panel's buttons and grid to the shared print controller. The scan, pick, plot
 * and zoom buttons only send command names to the CAD command line, while the list buttons call
 * the controller directly. The controller is the DataContext, so the grid's Frames and the status
 * text both come from that one instance, and setting C.Status is how list errors and hints reach
 * the user. Removing and moving act on whichever grid rows are highlighted when the button is
 * clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Printing.UI
{
    /// <summary>
    /// Bảng In ấn — các nút quét/chọn/in gửi lệnh vào Command Line;
    /// các nút danh sách thao tác trực tiếp trên bộ điều khiển In ấn.
    /// </summary>
    public partial class PrintPanel : UserControl
    {
        /// <summary>
        /// Every use reads the singleton, so the panel keeps no frame list of its own.
        /// </summary>
        private static PrintController C => PrintController.Instance;

        public PrintPanel()
        {
            InitializeComponent();
            DataContext = C;
            ZaldeliaPalette.AttachKeyboardFix(this); // phím đi đúng editor; WPF giữ phím gõ/chọn ô
        }

        // ---------------- cài đặt ----------------
        private void Settings_Click(object sender, RoutedEventArgs e) => ProfileSettingsWindow.ShowDialog();

        // hướng dẫn ngay trong bảng — mở mục "Bắt đầu nhanh"
        private void Guide_Click(object sender, RoutedEventArgs e)
            => GuideWindow.Open("Bắt đầu nhanh");

        // ---------------- lệnh đứng (gửi vào dòng lệnh) ----------------
        // Mỗi nút = 1 lệnh; lỗi/hỏi hiển thị trong CAD.

        private void SelectRegion_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_IN_CHONVUNG");
        private void Scan_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_IN_QUET");
        private void PickFrames_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_IN_CHONKHUNG");
        private void PickWindow_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_IN_2GOC");
        private void Plot_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_IN_PDF");
        private void Zoom_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_IN_ZOOM");
        /// <summary>
        /// Double-clicking sends the same zoom command as the button; no row is passed, only the
        /// command name.
        /// </summary>
        private void FramesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e) => AcadCommand.Send("ZALDELIA_IN_ZOOM");

        // mở tệp / thư mục vừa xuất
        private void OpenFolder_Click(object sender, RoutedEventArgs e) => Guard(C.OpenLastFolder);
        private void OpenFile_Click(object sender, RoutedEventArgs e) => Guard(C.OpenLastFile);

        private void SelectAll_Click(object sender, RoutedEventArgs e) => Guard(() => C.SelectAll(true));
        private void SelectNone_Click(object sender, RoutedEventArgs e) => Guard(() => C.SelectAll(false));
        private void Clear_Click(object sender, RoutedEventArgs e) => Guard(C.ClearList);

        private void Remove_Click(object sender, RoutedEventArgs e) => Guard(RemoveSelected);
        private void MoveUp_Click(object sender, RoutedEventArgs e) => Guard(() => MoveSelected(-1));
        private void MoveDown_Click(object sender, RoutedEventArgs e) => Guard(() => MoveSelected(+1));

        // Menu phụ (ContextMenu gắn trong XAML, mở ngay dưới nút).
        private void MoreSelect_Click(object sender, RoutedEventArgs e) => OpenMenu(sender);
        private void MoreList_Click(object sender, RoutedEventArgs e) => OpenMenu(sender);

        /// <summary>
        /// Senders that are not buttons, or buttons without a menu, are ignored; the target and
        /// placement are set before IsOpen so the menu opens under the clicked button.
        /// </summary>
        private static void OpenMenu(object sender)
        {
            if (sender is not Button button || button.ContextMenu == null) return;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void RemoveSelected()
        {
            // The selection is copied to a list first, since removing frames can change
            // SelectedItems while it is being read.
            var selected = FramesGrid.SelectedItems.Cast<PlotFrame>().ToList();
            if (selected.Count > 0)
            {
                C.Remove(selected);
                return;
            }
            // không bôi dòng nào — "Xóa tờ" xóa cả danh sách, nhưng phải xác nhận rõ ràng
            var total = C.Frames.Count;
            // An empty list only gets a status message and never shows the confirm dialog.
            if (total == 0)
            {
                C.Status = "Danh sách trống — chưa có tờ nào để xóa.";
                return;
            }
            // With 12 frames and no highlighted row the question names 12 sheets; if Ask returns
            // true all are cleared, otherwise only a hint is shown and nothing is removed.
            if (Core.Dialogs.Ask(
                    $"Chưa bôi dòng nào — xóa cả danh sách {total} tờ?\n\n" +
                    "(Muốn bỏ vài tờ: bôi các dòng đó — Ctrl / Shift chọn nhiều — rồi bấm \"Xóa tờ\".)"))
                C.ClearList();
            else
                C.Status = "Chưa xóa. Bôi các dòng cần bỏ (Ctrl / Shift chọn nhiều) rồi bấm \"Xóa tờ\".";
        }

        private void MoveSelected(int delta)
        {
            // Only the primary selected row moves, even when several are highlighted; with none
            // selected nothing happens.
            if (FramesGrid.SelectedItem is not PlotFrame frame) return;
            C.Move(frame, delta);
            // Reselecting and scrolling keep the same frame highlighted at its new position, so
            // repeated Up or Down clicks keep moving it.
            FramesGrid.SelectedItem = frame;
            FramesGrid.ScrollIntoView(frame);
        }

        private static void Guard(Action action)
        {
            // Exceptions are logged and their message, prefixed with a warning sign, is shown as
            // status, so a failed list action does not escape the click handler.
            try { action(); }
            catch (System.Exception ex)
            {
                Log.Error("Lỗi bảng In ấn", ex);
                C.Status = "⚠ " + ex.Message;
            }
        }
    }
}

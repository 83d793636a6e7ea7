/*
 * Side panel whose buttons and grids only queue AutoCAD commands; the panel performs no drawing
 * work itself. Selection is handed over through shared state: the OpenPitController singleton, or
 * SectionSetCommands.Requested. That state is set immediately before each command is sent, so the
 * command sees the row chosen on the panel. Double-click and issue-list handlers use
 * SendAfterInput, while button clicks use Send.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    public partial class OpenPitPanel : UserControl
    {
        public OpenPitPanel()
        {
            InitializeComponent();
            // Every panel instance binds to the same controller singleton, so the grids show
            // shared state. DataContext is set before Refresh fills that state.
            DataContext = OpenPitController.Instance;
            OpenPitController.Instance.Refresh(null);
            DraneVik.Plugin.UI.ZaldeliaPalette.AttachKeyboardFix(this);
        }

        // Mở hệ tuyến đang chọn trên bảng
        private void Sections_Click(object sender, RoutedEventArgs e) => OpenSections("ZALDELIA_LT_QLTUYEN");

        // Double-click may dispatch while WPF delivers the row/control event. Let it return before any modal.
        private void SectionSet_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Holds the selected set's name, or null when no row is selected. It is set before
            // queuing so the value is in place when the command runs.
            SectionSetCommands.Requested = OpenPitController.Instance.SelectedSectionSet?.Name;
            AcadCommand.SendAfterInput("ZALDELIA_LT_QLTUYEN");
        }
        private void DrawSections_Click(object sender, RoutedEventArgs e) => OpenSections("ZALDELIA_LT_MATCAT");
        private void UpdateSections_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_LT_CAPNHATMC");
        /// <summary>
        /// Same hand-over as the double-click handler, but it uses Send because a button click does
        /// not arrive inside a row event.
        /// </summary>
        private static void OpenSections(string command)
        { SectionSetCommands.Requested = OpenPitController.Instance.SelectedSectionSet?.Name; AcadCommand.Send(command); }

        private void Guide_Click(object sender, RoutedEventArgs e) => DraneVik.Plugin.UI.GuideWindow.Open("Bắt đầu nhanh — bề mặt 3D");

        private void Create_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_LT_TAO");

        private void Edit_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_SUA");

        private void Surface_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenPitController.RequestFromPanel();
            AcadCommand.SendAfterInput("ZALDELIA_LT_SUA");
        }
        private void Rebuild_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_CAPNHAT");

        private void RebuildAll_Click(object sender, RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_LT_CAPNHATTATCA");

        private void Boundary_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_RANHGIOI");
        private void Delete_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_XOA");
        private void View3D_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_XEM3D");
        private void Mesh_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_MAT3D");
        private void Contours_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_DONGMUC");
        private void Points_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_DIEMCOS");
        private void Check_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_KIEMTRA");
        private void Clear_Click(object sender, RoutedEventArgs e) => SendForSelected("ZALDELIA_LT_XOAHINH");

        /// <summary>
        /// RequestFromPanel must run before the command is queued so the command acts on the
        /// panel's selected surface.
        /// </summary>
        private static void SendForSelected(string command)
        {
            OpenPitController.RequestFromPanel();
            AcadCommand.Send(command);
        }

        // Kết quả kiểm tra: phóng vào vị trí lỗi hoặc sửa nét trùng
        private void Issue_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => AcadCommand.SendAfterInput("ZALDELIA_LT_ZOOMLOI");
        /// <summary>
        /// The context-menu zoom and the row double-click queue the same command.
        /// </summary>
        private void IssueZoom_Click(object sender, RoutedEventArgs e) => AcadCommand.SendAfterInput("ZALDELIA_LT_ZOOMLOI");
        private void IssueFixDup_Click(object sender, RoutedEventArgs e) => AcadCommand.SendAfterInput("ZALDELIA_LT_SUATRUNG");
    }
}

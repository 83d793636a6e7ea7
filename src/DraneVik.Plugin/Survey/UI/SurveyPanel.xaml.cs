/*
 * Code-behind for a three-tab surveying panel. Each button and double-click handler forwards a
 * fixed command string through AcadCommand, so the panel itself holds no survey logic. The
 * constructor binds the view to the shared SurveyController instance and asks it to refresh. It
 * also records itself in a static field, so the static ShowDrifts can later switch the tab control
 * of the most recently created panel.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI;

public partial class SurveyPanel
{
    // Panel tạo gần nhất — ShowDrifts dùng để chuyển sang tab lò.
    private static SurveyPanel _current;
    /// <summary>
    /// This is static so callers without a panel reference can use it. It does nothing if no panel
    /// has been constructed yet.
    /// </summary>
    public static void ShowDrifts()
    {
        // Index 1 is the second TabItem in the XAML ("Lò"), so reordering the tabs there changes
        // which page this selects.
        if (_current != null) _current.Tabs.SelectedIndex = 1;
    }

    public SurveyPanel()
    {
        InitializeComponent();
        // This runs after InitializeComponent, so Tabs already exists when ShowDrifts uses it.
        // Each new panel overwrites the previous reference, and only the latest panel responds to
        // ShowDrifts.
        _current = this;
        // Every panel gets the same controller singleton as its DataContext, so all panels bind to
        // one shared state. Refresh is called here with a null argument, before the panel is first
        // shown.
        DataContext = SurveyController.Instance;
        SurveyController.Instance.Refresh(null);
        // Panel nhúng trong palette: gắn xử lý bàn phím để các ô nhập nhận phím.
        ZaldeliaPalette.AttachKeyboardFix(this);
    }

    private void Guide_Click(object s, System.Windows.RoutedEventArgs e) => GuideWindow.Open("Trắc địa: bắt đầu nhanh");

    private void System_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_HETOADO");
    private void Add_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_THEMMOC");
    private void Import_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_NHAPMOC");
    private void Read_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_DOCMOC");
    private void Export_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_XUATMOC");
    private void Edit_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_SUAMOC");
    /// <summary>
    /// This sends the same command as Zoom_Click, but through SendAfterInput instead of Send. The
    /// grid is read-only, so a double-click does not start cell editing.
    /// </summary>
    private void Row_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e) => AcadCommand.SendAfterInput("ZALDELIA_TD_ZOOMMOC");
    private void Zoom_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_ZOOMMOC");
    private void Draw_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_VEMOC");
    private void Delete_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_XOAMOC");
    private void Label_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_GHITOADO");
    private void Table_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_BANGTOADO");
    private void Inverse_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_NGHICH");
    private void Forward_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_THUAN");
    private void Intersect_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_GIAOHOI");
    private void Convert_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_CHUYENDOI");
    private void Face_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_GUONG");
    private void NewDrift_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_LOMOI");
    private void Report_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_METLO");
    /// <summary>
    /// Unlike the other handlers, this command string carries a trailing argument " T" after the
    /// command name. Keep it attached if the command is renamed.
    /// </summary>
    private void RedrawAll_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_VELO T");
    private void EditFaces_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_SUAGUONG");
    private void ZoomDrift_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_ZOOMLO");
    private void DeleteDrift_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_XOALO");
    private void HoleThrough_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_DOIHUONG");
    private void SourceRecalc_Click(object s, System.Windows.RoutedEventArgs e) => AcadCommand.Send("ZALDELIA_TD_TINHLAIDO");
    /// <summary>
    /// This is the drift-grid counterpart of Row_DoubleClick. It sends the same command as
    /// ZoomDrift_Click, through SendAfterInput.
    /// </summary>
    private void Drift_DoubleClick(object s, System.Windows.Input.MouseButtonEventArgs e) => AcadCommand.SendAfterInput("ZALDELIA_TD_ZOOMLO");
}

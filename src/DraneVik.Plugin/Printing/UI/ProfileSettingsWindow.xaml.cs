/*
 * A modal dialog whose bound fields and buttons all act directly on the shared PrintController
 * instance, so every edit changes controller state at once and nothing is applied on close.
 * Profile, rule and folder buttons run through Guard, which turns failures into warnings so the
 * dialog stays open. The three sample-pick buttons cannot select in the drawing from inside a WPF
 * handler, so they store an AutoCAD command name and close the window. ShowDialog sends that
 * command once, and only after the modal window has returned.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
namespace DraneVik.Plugin.Features.Printing.UI;

/// <summary>
/// Hộp thoại thiết lập: HỒ SƠ – KẾT QUẢ – VỊ TRÍ KHUNG – QUY TẮC. Các lệnh AutoCAD (lấy
/// khung/block/layer mẫu) chạy SAU khi đóng, một lần: chọn trên đồ họa không thể diễn ra
/// bên trong trình xử lý WPF.
/// </summary>
public partial class ProfileSettingsWindow : Window
{
    /// <summary>
    /// Stays null unless a pick button closed the window, so closing by any other route sends
    /// nothing.
    /// </summary>
    private string _pendingCommand;

    private static PrintController C => PrintController.Instance;

    private ProfileSettingsWindow(int tab)
    {
        InitializeComponent();
        // Because the DataContext is the controller itself, the
        // UpdateSourceTrigger=PropertyChanged bindings write the profile name and folders on every
        // keystroke.
        DataContext = C;
        // The index follows the TabControl order: 0 profile, 1 output, 2 frame position, 3 rules.
        Tabs.SelectedIndex = tab;
    }

    public static void ShowDialog(int tab = 0)
    {
        var window = new ProfileSettingsWindow(tab);
        // Blocks until the window closes, so the stored command is read only after the dialog is
        // gone.
        AcApp.ShowModalWindow(window);
        if (window._pendingCommand != null) AcadCommand.Send(window._pendingCommand);
    }

    private void RunAfterClose(string command)
    {
        // Must be set before Close, because ShowDialog reads it as soon as the modal call returns.
        _pendingCommand = command;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Save_Click(object sender, RoutedEventArgs e) => Guard(C.SaveProfile);
    private void SaveAs_Click(object sender, RoutedEventArgs e) => Guard(C.SaveProfileAs);
    private void Revert_Click(object sender, RoutedEventArgs e) => Guard(C.RevertProfile);
    private void Delete_Click(object sender, RoutedEventArgs e) => Guard(C.DeleteProfile);

    private void QuickStyle_Click(object sender, RoutedEventArgs e)
        => Guard(() => C.QuickStyle((string)((Button)sender).Tag));

    private void PickSample_Click(object sender, RoutedEventArgs e) => RunAfterClose("ZALDELIA_IN_KHUNGMAU");
    private void PickBlock_Click(object sender, RoutedEventArgs e) => RunAfterClose("ZALDELIA_IN_BLOCKMAU");
    private void PickLayer_Click(object sender, RoutedEventArgs e) => RunAfterClose("ZALDELIA_IN_LAYERMAU");

    private void AddBlock_Click(object sender, RoutedEventArgs e)
        => Guard(() => { C.AddBlockRule(BlockNameBox.Text); BlockNameBox.Clear(); });

    private void RemoveRule_Click(object sender, RoutedEventArgs e)
        => Guard(() => { if (((Button)sender).Tag is FrameRule r) C.RemoveRule(r); });

    private void Import_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Hồ sơ in ZALDELIA (*.json)|*.json",
            Title = "Nhập hồ sơ in",
        };
        if (dialog.ShowDialog(this) == true) C.ImportProfiles(dialog.FileName);
    });

    private void Export_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Hồ sơ in ZALDELIA (*.json)|*.json",
            Title = "Xuất hồ sơ in",
            FileName = FileNameBuilder.Sanitize(C.SelectedProfile.Name) + ".json",
        };
        if (dialog.ShowDialog(this) == true) C.ExportProfile(dialog.FileName);
    });

    private void BrowseOutput_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var path = DraneVik.Plugin.UI.FolderPicker.Pick(this, "Chọn thư mục lưu PDF", C.OutputFolder);
        // A null result means the picker was cancelled, so the current folder is kept.
        if (path != null) C.OutputFolder = path;
    });

    private void BrowseShared_Click(object sender, RoutedEventArgs e) => Guard(() =>
    {
        var path = DraneVik.Plugin.UI.FolderPicker.Pick(this, "Chọn thư mục hồ sơ dùng chung", C.SharedProfileFolder);
        if (path != null) C.SharedProfileFolder = path;
    });

    private static void Guard(Action action)
    {
        // InvalidOperationException carries a message meant for the user and is shown without
        // logging. Every other exception is logged first and then shown with a prefix.
        try { action(); }
        catch (InvalidOperationException ex) { Dialogs.Warn(ex.Message); }
        catch (Exception ex)
        {
            Log.Error("Lỗi hộp thoại thiết lập hồ sơ", ex);
            Dialogs.Warn("Lỗi: " + ex.Message);
        }
    }
}

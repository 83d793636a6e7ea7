/*
 * The support profile catalogue window: one editable ProfileRow per profile, rows can be added and
 * deleted. "Tính lại" checks every row and refreshes the computed areas, "Xuất…" writes the
 * catalogue to a JSON file to share, and the save button checks every row, sorts the catalogue,
 * stores it through ProfileStore and returns it. Rows without a code are dropped.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Passport.UI;

/// <summary>Danh mục tiết diện lò: sửa, thêm dòng, tính lại, xuất.</summary>
public sealed class ProfileDialog : Window
{
    readonly ObservableCollection<ProfileRow> _rows;
    readonly DataGrid _grid;
    readonly TextBlock _error = DlgUtil.Error();
    List<SupportProfile> _saved;

    ProfileDialog(List<SupportProfile> profiles)
    {
        DialogKit.ApplyTheme(this, "Danh mục tiết diện lò", 1200);
        _rows = new ObservableCollection<ProfileRow>(profiles.Select(ProfileRow.From));
        _grid = new DataGrid
        {
            ItemsSource = _rows, AutoGenerateColumns = false, CanUserAddRows = true, CanUserDeleteRows = true,
            HeadersVisibility = DataGridHeadersVisibility.Column, Height = 420,
        };
        Text("Mã", nameof(ProfileRow.Code));
        Combo("Hình dạng", nameof(ProfileRow.Kind), [ProfileRow.Vom, ProfileRow.Thang]);
        Text("Sđ (m²)", nameof(ProfileRow.Sd));
        Text("B", nameof(ProfileRow.B));
        Text("H", nameof(ProfileRow.H));
        Text("R vòm", nameof(ProfileRow.Rn));
        Text("R vai", nameof(ProfileRow.Rv));
        Text("Rộng đỉnh", nameof(ProfileRow.Bt));
        Combo("Thép", nameof(ProfileRow.Steel), ProfileCatalog.Steels.Keys.ToList());
        Text("Hs", nameof(ProfileRow.Hs));
        Text("Ws", nameof(ProfileRow.Ws));
        Text("T", nameof(ProfileRow.T));
        Text("M chôn", nameof(ProfileRow.Embed));
        Text("N giao", nameof(ProfileRow.Overlap));
        Text("Phóng đỉnh", nameof(ProfileRow.CrownAngle));
        Text("Gông/mối", nameof(ProfileRow.JointGongs));
        Check("Gông đỉnh", nameof(ProfileRow.CrownGong));
        Check("Gông cột", nameof(ProfileRow.ColumnGong));
        Check("Văng", nameof(ProfileRow.Vang));
        Check("Giằng", nameof(ProfileRow.Giang));
        Text("Nhóm", nameof(ProfileRow.Group));
        Check("Đã đối chiếu", nameof(ProfileRow.Verified));
        Text("Ghi chú", nameof(ProfileRow.Note));
        Text("Sđ tính", nameof(ProfileRow.SdCalc), true);
        Text("Ssd", nameof(ProfileRow.Ssd), true);
        Text("T tính", nameof(ProfileRow.TUsed), true);

        var panel = new StackPanel { Margin = new Thickness(14, 6, 14, 14) };
        panel.Children.Add(DialogKit.Hint("Kích thước mặt trong vì (mm). Sđ, T để trống thì tính từ hình học; R vai trống = R vòm."));
        panel.Children.Add(_grid);
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        tools.Children.Add(Button("Tính lại", () => Read()));
        tools.Children.Add(Button("Xuất…", Export));
        panel.Children.Add(tools);
        panel.Children.Add(_error);
        var (okBtn, _, buttons) = DlgUtil.Buttons("Lưu danh mục");
        okBtn.Click += (_, _) => Accept();
        panel.Children.Add(buttons);
        Content = panel;
    }

    void Text(string header, string path, bool readOnly = false) =>
        _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), IsReadOnly = readOnly });

    void Combo(string header, string path, List<string> items) =>
        _grid.Columns.Add(new DataGridComboBoxColumn { Header = header, ItemsSource = items, SelectedItemBinding = new Binding(path) });

    void Check(string header, string path) =>
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = header, Binding = new Binding(path) });

    static Button Button(string text, System.Action click)
    {
        var b = DialogKit.Styled(new Button { Content = text, Padding = new Thickness(10, 3, 10, 3), Margin = new Thickness(0, 0, 6, 0) }, "Zaldelia.Flat");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>Dựng profile từ mọi dòng có mã, tính lại các ô xem trước và báo lỗi; null nếu có lỗi.</summary>
    List<SupportProfile> Read()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var err = new List<string>();
        var list = new List<SupportProfile>();
        foreach (var row in _rows.Where(r => r.Code.Trim().Length > 0))
        {
            var p = row.To(err);
            row.Compute(p);
            list.Add(p);
        }
        _grid.Items.Refresh();
        _error.Text = string.Join("; ", err);
        return err.Count == 0 ? list : null;
    }

    void Export()
    {
        var list = Read();
        if (list == null) return;
        var sfd = new Microsoft.Win32.SaveFileDialog { Title = "Xuất danh mục tiết diện", Filter = "Danh mục tiết diện (*.json)|*.json", FileName = "tiet-dien-lo.json" };
        if (sfd.ShowDialog(this) != true) return;
        try
        {
            System.IO.File.WriteAllText(sfd.FileName, JsonSerializer.Serialize(list,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        catch (System.Exception ex) { _error.Text = "Không ghi được tệp: " + ex.Message; }
    }

    void Accept()
    {
        var list = Read();
        if (list == null) return;
        _saved = ProfileCatalog.Sorted(list);
        ProfileStore.Save(_saved);
        DialogResult = true;
    }

    /// <summary>Danh mục đã lưu, hoặc null nếu không lưu.</summary>
    public static List<SupportProfile> Show(List<SupportProfile> profiles)
    {
        var dlg = new ProfileDialog(profiles);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._saved;
    }
}

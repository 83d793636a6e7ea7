/*
 * Edits the drawing's layer groups in a grid (name, patterns, note, matching layer count) and
 * switches the layers of the selected group on or off, frozen, locked or isolated at once. Group
 * suggestions from the layer names can be added. Show returns the edited list on Save, or null
 * when the window is closed; layer changes made from the window stay either way.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Layers.UI;

/// <summary>Nhóm layer của bản vẽ (<c>ZALDELIA_LAYER_NHOM</c>): sửa danh sách, bật / tắt / khóa theo nhóm.</summary>
public sealed class LayerGroupDialog : Window
{
    private readonly Document _doc;
    private readonly ObservableCollection<LayerGroupRow> _rows = new();
    private readonly DataGrid _grid;
    private readonly ComboBox _action = new() { Width = 220, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _status = DlgUtil.Error();
    private List<LayerGroup>? _result;

    private LayerGroupDialog(Document doc, IReadOnlyList<LayerGroup> groups)
    {
        DialogKit.ApplyTheme(this, "Nhóm layer", 760);
        _doc = doc;
        foreach (var g in groups) _rows.Add(new LayerGroupRow { Name = g.Name, Patterns = g.Patterns, Note = g.Note });
        _grid = GridKit.Table(_rows, false, ("TÊN NHÓM", nameof(LayerGroupRow.Name), 160),
            ("MẪU TÊN LAYER (; ngăn cách, ! loại trừ)", nameof(LayerGroupRow.Patterns), 0),
            ("SỐ LAYER", nameof(LayerGroupRow.Count), 70), ("GHI CHÚ", nameof(LayerGroupRow.Note), 140));
        _grid.Height = 320;
        _grid.Columns[2].IsReadOnly = true;
        _grid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(new Action(Recount));
        foreach (LayerGroupAction a in Enum.GetValues(typeof(LayerGroupAction)))
            _action.Items.Add(new ComboBoxItem { Content = LayerGroups.Describe(a), Tag = a });
        _action.SelectedIndex = 0;

        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(DialogKit.Hint("Mẫu tên: * và ? như tên tệp, # là chữ số, vd \"NC-*;ME-*\"; mẫu bắt đầu bằng ! loại layer khớp khỏi nhóm. "
            + "Chọn một nhóm rồi bấm \"Làm\" để áp lên các layer của nhóm ngay trong bản vẽ."));
        root.Children.Add(_grid);
        root.Children.Add(GridKit.Wrap(DialogKit.Label("Nhóm đang chọn:  "), _action, GridKit.Btn("Làm", ApplyAction),
            GridKit.Gap(24), GridKit.Btn("Gợi ý nhóm theo tên layer", Suggest)));
        root.Children.Add(_status);
        var (save, _, buttons) = DlgUtil.Buttons("Lưu nhóm");
        save.Click += (_, _) => Save();
        root.Children.Add(buttons);
        Content = root;
        Recount();
    }

    private List<string> LayerNames() => LayerGroupService.Layers(_doc.Database).Select(l => l.Name).ToList();

    private void Recount()
    {
        var names = LayerNames();
        foreach (var r in _rows) r.Count = LayerGroups.Members(names, r.Patterns).Count;
    }

    private void ApplyAction()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        if (_grid.SelectedItem is not LayerGroupRow row) { _status.Text = "Chọn một nhóm trong bảng."; return; }
        var a = (LayerGroupAction)((ComboBoxItem)_action.SelectedItem).Tag;
        var (changed, skipped) = LayerGroupService.Apply(_doc, row.Patterns, a);
        _status.Text = $"Nhóm \"{row.Name}\": {LayerGroups.Describe(a)} — đổi {changed} layer"
            + (skipped > 0 ? $", bỏ {skipped} layer đang hiện hành" : "") + ".";
    }

    private void Suggest()
    {
        var added = LayerGroups.Suggest(LayerNames(), _rows.Select(r => r.Name));
        foreach (var g in added) _rows.Add(new LayerGroupRow { Name = g.Name, Patterns = g.Patterns, Note = g.Note });
        Recount();
        _status.Text = added.Count > 0 ? $"Thêm {added.Count} nhóm gợi ý (chưa lưu)." : "Không có nhóm gợi ý mới.";
    }

    private void Save()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var list = _rows.Where(r => (r.Name ?? "").Trim().Length > 0)
            .Select(r => new LayerGroup { Name = r.Name.Trim(), Patterns = (r.Patterns ?? "").Trim(), Note = (r.Note ?? "").Trim() }).ToList();
        var dup = list.GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (dup != null) { _status.Text = $"Trùng tên nhóm \"{dup.Key}\"."; return; }
        _result = list;
        DialogResult = true;
    }

    public static List<LayerGroup>? Show(Document doc, IReadOnlyList<LayerGroup> groups)
    {
        var d = new LayerGroupDialog(doc, groups);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d);
        return d._result;
    }
}

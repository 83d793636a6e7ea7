/*
 * Lets the user pick which blocks to replace and which block replaces them, and returns the choice
 * as a BlockSwapSettings plus an optional drawing-file path. The block list passed in fills both
 * the multi-select target list and the editable combo of replacement names. The browse button can
 * load a replacement from a .dwg file instead, and the file name then becomes the block name. Ok
 * turns the selected items plus any typed name patterns into one semicolon-separated Targets
 * string. Show returns the settings and path together, or null on cancel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Utilities.Logic;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.Utilities.UI;

/// <summary>Hộp thoại cho ZALDELIA_HOAN_DOI_BLOCK.</summary>
public sealed class BlockSwapDialog : Window
{
    public BlockSwapSettings Result { get; private set; } = null!;
    /// <summary>
    /// Assigned by the browse handler and cleared by Ok when the new block name no longer matches
    /// the file name. While it is non-null, Ok skips the check that the new block already exists.
    /// </summary>
    public string? ImportPath { get; private set; }

    private readonly ListBox _targets = new() { Height = 200, SelectionMode = SelectionMode.Multiple, Margin = new Thickness(0, 2, 0, 2) };
    private readonly TextBox _pattern = UKit.Box("", 300), _layer = UKit.Box("", 200);
    private readonly ComboBox _new = new() { Width = 300, IsEditable = true, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly RadioButton _all = UKit.Radio("Cả bản vẽ (Model + mọi Layout)", "p"), _space = UKit.Radio("Không gian đang mở", "p"),
        _sel = UKit.Radio("Chọn vùng trên bản vẽ", "p");
    private readonly CheckBox _scale = UKit.Check("Giữ tỷ lệ", true), _rot = UKit.Check("Giữ góc xoay", true),
        _keepLayer = UKit.Check("Giữ layer", true), _attrs = UKit.Check("Chép thuộc tính trùng tag", true);
    /// <summary>
    /// Holds the block names in the order given. They fill the replacement combo and are used for
    /// case-insensitive membership tests.
    /// </summary>
    private readonly List<string> _names;

    private BlockSwapDialog(BlockSwapSettings s, IReadOnlyList<(string Name, int Count)> blocks)
    {
        DialogKit.ApplyTheme(this, "Thay block hàng loạt", 560);
        Result = s;
        _names = blocks.Select(b => b.Name).ToList();
        // Splits the saved Targets on ';', trims each part and removes duplicates
        // case-insensitively, so "Van; van;DEN" becomes {Van, DEN}.
        HashSet<string> cur = new(s.Targets.Split(';').Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
        foreach ((string name, int count) in blocks)
        {
            ListBoxItem item = new() { Content = $"{name}   ({count})", Tag = name };
            _targets.Items.Add(item);
            // Pre-selects each listed block whose name appears in the saved set, ignoring case.
            if (cur.Contains(name)) { item.IsSelected = true; }
        }
        // Saved entries that match no listed block, such as name patterns, go back into the
        // pattern box. For example, Targets "A;VAN_*" with blocks A and B selects A and shows
        // "VAN_*". Empty parts are dropped.
        _pattern.Text = string.Join(";", cur.Where(c => c.Length > 0 && !_names.Contains(c, StringComparer.OrdinalIgnoreCase)));
        foreach (string n in _names) { _new.Items.Add(n); }
        _new.Text = s.NewBlock;
        (s.Scope == BlockSwapScope.Selection ? _sel : s.Scope == BlockSwapScope.CurrentSpace ? _space : _all).IsChecked = true;
        _scale.IsChecked = s.KeepScale;
        _rot.IsChecked = s.KeepRotation;
        _keepLayer.IsChecked = s.KeepLayer;
        _attrs.IsChecked = s.CopyAttributes;
        _layer.Text = s.Layer;

        // Cancelling the file dialog leaves both the path and the typed name as they were. Picking
        // VAN_2.dwg sets the name to VAN_2.
        Button browse = TKit.Btn("Nạp từ tệp .dwg…", (_, _) =>
        {
            OpenFileDialog dlg = new() { Title = "Chọn bản vẽ làm block mới (tên block = tên tệp)", Filter = "Bản vẽ (*.dwg)|*.dwg" };
            if (dlg.ShowDialog() != true) { return; }
            ImportPath = dlg.FileName;
            _new.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
        });

        StackPanel panel = new();
        panel.Children.Add(DialogKit.Section("BLOCK CẦN THAY (chọn nhiều — số trong ngoặc là số lần chèn)"));
        panel.Children.Add(_targets);
        panel.Children.Add(DialogKit.Form(200, ("Thêm mẫu tên (vd VAN_*)", _pattern)));
        panel.Children.Add(DialogKit.Section("THAY BẰNG"));
        panel.Children.Add(UKit.Wrap(_new, TKit.Gap(6), browse));
        panel.Children.Add(DialogKit.Section("PHẠM VI & TÙY CHỌN"));
        panel.Children.Add(UKit.Wrap(_all, _space, _sel));
        panel.Children.Add(UKit.Wrap(_scale, _rot, _keepLayer, _attrs));
        panel.Children.Add(DialogKit.Form(200, ("Layer khi không giữ (trống = hiện hành)", _layer)));
        panel.Children.Add(DialogKit.Hint("Block được đổi tại chỗ: giữ điểm chèn, handle, XData, thứ tự vẽ. Block động tìm theo tên gốc. Hoàn tác: U."));

        UKit.Frame(this, panel, "Thay", Ok);
    }

    private bool Ok(TextBlock status)
    {
        // Reads the raw name from Tag rather than Content, because Content also carries the insert
        // count.
        List<string> targets = _targets.Items.Cast<ListBoxItem>().Where(i => i.IsSelected).Select(i => (string)i.Tag).ToList();
        // Non-empty trimmed patterns are appended after the selected names. Duplicates are not
        // removed.
        targets.AddRange(_pattern.Text.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0));
        if (targets.Count == 0) { status.Text = "Chọn block cần thay (hoặc gõ mẫu tên)."; return false; }
        string newBlock = _new.Text.Trim();
        if (newBlock.Length == 0) { status.Text = "Chọn block mới."; return false; }
        if (ImportPath is not null && !string.Equals(Path.GetFileNameWithoutExtension(ImportPath), newBlock, StringComparison.OrdinalIgnoreCase))
        {
            ImportPath = null;
        }
        // Without an imported file, the new name must match a block in the list, ignoring case.
        if (ImportPath is null && !_names.Contains(newBlock, StringComparer.OrdinalIgnoreCase))
        {
            status.Text = $"Bản vẽ chưa có block \"{newBlock}\" — chọn trong danh sách hoặc nạp từ tệp .dwg.";
            return false;
        }
        // The comparison is literal, so a pattern such as VAN_* is not expanded against the new
        // name.
        if (targets.Any(n => string.Equals(n, newBlock, StringComparison.OrdinalIgnoreCase)))
        {
            status.Text = "Block mới không được trùng block cần thay.";
            return false;
        }
        // The layer is validated only when layers are not kept and the box is not empty. An empty
        // box stands for the current layer.
        if (_keepLayer.IsChecked != true && _layer.Text.Trim().Length > 0 && TKit.BadLayer(_layer.Text.Trim()))
        {
            status.Text = "Tên layer không hợp lệ.";
            return false;
        }
        Result = new BlockSwapSettings
        {
            Targets = string.Join(";", targets),
            NewBlock = newBlock,
            Scope = _sel.IsChecked == true ? BlockSwapScope.Selection : _space.IsChecked == true ? BlockSwapScope.CurrentSpace : BlockSwapScope.Everywhere,
            KeepScale = _scale.IsChecked == true,
            KeepRotation = _rot.IsChecked == true,
            KeepLayer = _keepLayer.IsChecked == true,
            CopyAttributes = _attrs.IsChecked == true,
            Layer = _layer.Text.Trim()
        };
        return true;
    }

    public static (BlockSwapSettings Settings, string? ImportPath)? Show(BlockSwapSettings s, IReadOnlyList<(string Name, int Count)> blocks)
    {
        BlockSwapDialog dlg = new(s, blocks);
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg) == true ? (dlg.Result, dlg.ImportPath) : null;
    }

    /// <summary>
    /// Builds the window without showing it, using two fixed sample blocks, A with one insert and B
    /// with two.
    /// </summary>
    internal static Window Build(BlockSwapSettings s) => new BlockSwapDialog(s, new[] { ("A", 1), ("B", 2) });
}

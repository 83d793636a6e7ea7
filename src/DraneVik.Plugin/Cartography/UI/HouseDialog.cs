/*
 * Lets the user pick a house type, the floor count, the label size and the map scale, and edit the
 * table of house types (code, floors shown, hatch, border, layer), which is saved for the next
 * run. Each action button calls Done, which validates the inputs, saves the house settings, fills
 * Type, Instance and Action and closes the window with a true result. Show opens the dialog
 * modally inside AutoCAD and returns it only when it was confirmed.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Cartography.UI;

/// <summary>Hộp thoại nhà theo loại (<c>ZALDELIA_TD_NHA</c>).</summary>
public sealed class HouseDialog : Window
{
	public CartoAction Action { get; private set; }
	public HouseType Type { get; private set; } = null!;
	public HouseInstance Instance { get; private set; } = null!;

	private readonly HouseSettings _settings;
	private readonly ObservableCollection<HouseType> _types;
	private readonly DataGrid _grid;
	private readonly ComboBox _type = new() { Width = 320, DisplayMemberPath = nameof(HouseType.Name) };
	private readonly ComboBox _scale;
	private readonly TextBox _floors = new() { Width = 60 };
	private readonly TextBox _text = new() { Width = 60 };
	private readonly TextBlock _status = DlgUtil.Error();

	private HouseDialog(HouseSettings hs, int scale)
	{
		DialogKit.ApplyTheme(this, "Nhà theo loại", 860);
		_settings = hs;
		_types = new ObservableCollection<HouseType>(hs.Types);
		_type.ItemsSource = _types;
		_type.SelectedItem = hs.Find(hs.Type) ?? _types.FirstOrDefault();
		_scale = ScaleBox.Make(scale);
		_floors.Text = hs.Floors.ToString(GridKit.Inv);
		_text.Text = GridKit.S(hs.TextMm);
		_grid = GridKit.Table(_types, false, ("KHÓA", nameof(HouseType.Key), 90), ("TÊN LOẠI", nameof(HouseType.Name), 0),
			("CHỮ", nameof(HouseType.Code), 45), ("LAYER", nameof(HouseType.Layer), 150), ("MÀU", nameof(HouseType.Color), 45),
			("TÔ (mm)", nameof(HouseType.HatchMm), 60), ("GÓC TÔ", nameof(HouseType.HatchAngle), 60), ("BIÊN (mm)", nameof(HouseType.BorderMm), 65));
		_grid.Height = 170;
		_grid.Columns.Insert(3, new DataGridCheckBoxColumn { Header = "GHI TẦNG", Binding = new Binding(nameof(HouseType.ShowFloors)) });
		_grid.Columns.Insert(6, new DataGridCheckBoxColumn { Header = "TÔ", Binding = new Binding(nameof(HouseType.Hatch)) });

		var root = new StackPanel { Margin = new Thickness(12) };
		root.Children.Add(DialogKit.Hint("Trong nhà ghi chữ loại + số tầng (K3, B1, T), tô nét theo loại, biên đậm; nhà nhỏ chữ tự thu nhỏ cho vừa. "
			+ "Bảng loại nhà là đề xuất ZALDELIA — sửa ngay dưới đây, lưu cho lần sau."));
		root.Children.Add(DialogKit.Form(170,
			("Loại nhà", _type),
			("Số tầng / cỡ chữ (mm giấy)", GridKit.Wrap(_floors, DialogKit.Label("   "), _text)),
			("Tỷ lệ 1:", _scale)));
		root.Children.Add(DialogKit.Section("Bảng loại nhà"));
		root.Children.Add(_grid);
		root.Children.Add(_status);
		var bar = new StackPanel
		{
			Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 12, 0, 0),
		};
		bar.Children.Add(GridKit.Btn("Thống kê nhà…", () => Done(CartoAction.Stats)));
		bar.Children.Add(GridKit.Btn("Đổi loại nhà đã vẽ…", () => Done(CartoAction.Restyle)));
		bar.Children.Add(GridKit.Btn("Bấm các góc…", () => Done(CartoAction.Corners)));
		bar.Children.Add(SurveyDialogKit.Primary("Chọn polyline nhà…", () => Done(CartoAction.Apply)));
		bar.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
		root.Children.Add(bar);
		Content = root;
	}

	private void Done(CartoAction a)
	{
		_grid.CommitEdit(DataGridEditingUnit.Row, true);
		var err = new List<string>();
		int? sc = ScaleBox.Read(_scale, err);
		if (!int.TryParse(_floors.Text.Trim(), out int floors) || floors is < 0 or > 200) err.Add("Số tầng 0 … 200.");
		double tm = GridKit.Num(_text.Text, "Cỡ chữ", err) ?? 2;
		if (tm <= 0 || tm > 20) err.Add("Cỡ chữ 0 … 20 mm.");
		if (_types.Any(t => string.IsNullOrWhiteSpace(t.Key)))
			err.Add("Mỗi loại nhà cần khóa.");
		if (_type.SelectedItem is not HouseType type) { err.Add("Chọn loại nhà."); type = null!; }
		if (err.Count > 0 || sc == null) { _status.Text = string.Join(" ", err); return; }
		_settings.Types = _types.ToList();
		_settings.Type = type.Key;
		_settings.Floors = floors;
		_settings.TextMm = tm;
		CartographySettings.Save(_settings.Normalize());
		Type = type;
		Instance = new HouseInstance(type.Key, floors, sc.Value, tm);
		Action = a;
		DialogResult = true;
	}

	public static HouseDialog? Show(HouseSettings hs, int scale)
	{
		var d = new HouseDialog(hs, scale);
		return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? d : null;
	}
}

/*
 * Lets the user pick an area symbol from a list grouped by style group, each row showing a preview,
 * the name and the layer, and set the scale, size factor, fill (spread symbols, hatch lines or
 * border only), hatch spacing and angle, border style and keep option. Each action button calls
 * Done, which validates the inputs, fills Chosen, Instance and Action, and closes the window with
 * a true result. Show opens the dialog modally inside AutoCAD and returns it only when confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Cartography.UI;

/// <summary>Hộp thoại chọn ký hiệu vùng (<c>ZALDELIA_TD_KYHIEUVUNG</c>).</summary>
public sealed class AreaSymbolDialog : Window
{
	/// <summary>Border choice that takes the chosen style's own border.</summary>
	private const string StyleBorder = "*";

	public CartoAction Action { get; private set; }
	public AreaStyle Chosen { get; private set; } = null!;
	public AreaInstance Instance { get; private set; } = null!;

	private readonly ComboBox _scale;
	private readonly ListBox _list = new() { Height = 360 };
	private readonly TextBox _size = new() { Width = 60 };
	private readonly ComboBox _fill = new() { Width = 170, ItemsSource = new[] { "Rải ký hiệu", "Tô nét song song", "Chỉ biên" } };
	private readonly TextBox _hatchMm = new() { Width = 60 };
	private readonly TextBox _hatchAngle = new() { Width = 60 };
	private readonly CheckBox _cross = new() { Content = "Nét kép (chéo)", VerticalAlignment = VerticalAlignment.Center };
	private readonly ComboBox _border = new() { Width = 320 };
	private readonly CheckBox _keep = new() { Content = "Giữ nguyên đường biên gốc (không đổi layer / bề rộng)", Margin = new(0, 4, 0, 0) };
	private readonly TextBlock _status = DlgUtil.Error();

	/// <summary>Fill choices in the order of the combo box.</summary>
	private static readonly AreaFill[] Fills = [AreaFill.Symbols, AreaFill.Hatch, AreaFill.None];

	private AreaSymbolDialog(CartoState s, int scale)
	{
		DialogKit.ApplyTheme(this, "Ký hiệu vùng", 640);
		_scale = ScaleBox.Make(scale);
		ListBoxItem? sel = null;
		foreach (var grp in AreaSymbols.All.GroupBy(x => x.Group))
		{
			_list.Items.Add(new ListBoxItem { Content = DialogKit.Section(grp.Key.ToUpperInvariant()), IsEnabled = false });
			foreach (var it in grp)
			{
				var row = new StackPanel { Orientation = Orientation.Horizontal };
				row.Children.Add(new Border { Child = CartoPreview.Area(it, 60, 36), Margin = new(0, 2, 10, 2) });
				var name = DialogKit.Label(it.Name + "  ·  " + it.Layer);
				name.VerticalAlignment = VerticalAlignment.Center;
				row.Children.Add(name);
				var li = new ListBoxItem { Content = row, Tag = it };
				_list.Items.Add(li);
				if (string.Equals(it.Key, s.AreaStyle, StringComparison.OrdinalIgnoreCase)) sel = li;
			}
		}
		_list.SelectedItem = sel ?? _list.Items.OfType<ListBoxItem>().First(i => i.Tag != null);
		_list.MouseDoubleClick += (_, _) => Done(CartoAction.Apply);
		var style = (AreaStyle)((ListBoxItem)_list.SelectedItem).Tag;
		// A state saved before any area was drawn has no fill; the style's own default is used.
		_fill.SelectedIndex = Array.IndexOf(Fills, s.AreaFill switch
		{
			"sym" => AreaFill.Symbols, "hatch" => AreaFill.Hatch, "none" => AreaFill.None, _ => style.DefaultFill,
		});
		_size.Text = GridKit.S(s.Size);
		_hatchMm.Text = GridKit.S(s.HatchMm);
		_hatchAngle.Text = GridKit.S(s.HatchAngle);
		_cross.IsChecked = s.Cross;
		_keep.IsChecked = s.Keep;
		_border.Items.Add(new ComboBoxItem { Content = "Theo kiểu vùng", Tag = StyleBorder });
		_border.Items.Add(new ComboBoxItem { Content = "Nét liền (giữ đường biên)", Tag = "" });
		foreach (var ls in LineSymbols.Available())
			_border.Items.Add(new ComboBoxItem { Content = ls.Name, Tag = ls.Key });
		_border.SelectedItem = _border.Items.OfType<ComboBoxItem>()
			.FirstOrDefault(i => string.Equals((string)i.Tag, s.Border, StringComparison.OrdinalIgnoreCase)) ?? _border.Items[0];

		var root = new StackPanel { Margin = new Thickness(12) };
		root.Children.Add(DialogKit.Hint("Biên vùng là polyline kín; chọn cả vùng ngoài và các lỗ bên trong một lần. Kích thước theo mm giấy × tỷ lệ "
			+ "bản đồ. Ký hiệu rải theo lưới so le neo theo toạ độ, không vượt biên, né lỗ."));
		root.Children.Add(_list);
		root.Children.Add(GridKit.Wrap(
			DialogKit.Label("Tỷ lệ 1:"), _scale,
			DialogKit.Label("   Hệ số cỡ "), _size));
		root.Children.Add(DialogKit.Form(150,
			("Cách tô", _fill),
			("Tô nét: cách (mm) / góc (°)", GridKit.Wrap(_hatchMm, DialogKit.Label("  "), _hatchAngle, GridKit.Gap(12), _cross)),
			("Kiểu biên", _border)));
		root.Children.Add(_keep);
		root.Children.Add(_status);
		var bar = new StackPanel
		{
			Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 12, 0, 0),
		};
		bar.Children.Add(GridKit.Btn("Vẽ lại vùng đã có…", () => Done(CartoAction.Redraw)));
		bar.Children.Add(GridKit.Btn("Đổi sang kiểu này…", () => Done(CartoAction.Restyle)));
		bar.Children.Add(SurveyDialogKit.Primary("Chọn vùng và vẽ…", () => Done(CartoAction.Apply)));
		bar.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
		root.Children.Add(bar);
		Content = root;
	}

	private void Done(CartoAction a)
	{
		var err = new List<string>();
		int? sc = ScaleBox.Read(_scale, err);
		double sz = GridKit.Num(_size.Text, "Hệ số cỡ", err) ?? 1;
		if (sz <= 0 || sz > 20) err.Add("Hệ số cỡ 0 … 20.");
		double mm = GridKit.Num(_hatchMm.Text, "Cách nét", err) ?? 2;
		if (mm <= 0) err.Add("Cách nét tô phải dương.");
		double ang = GridKit.Num(_hatchAngle.Text, "Góc nét", err) ?? 45;
		var st = (_list.SelectedItem as ListBoxItem)?.Tag as AreaStyle;
		if (st == null)
		{
			if (a != CartoAction.Redraw) err.Add("Chọn một kiểu ký hiệu vùng.");
			st = AreaSymbols.All[0];
		}
		if (err.Count > 0 || sc == null) { _status.Text = string.Join(" ", err); return; }
		var border = (string)((ComboBoxItem)_border.SelectedItem).Tag;
		Chosen = st;
		Instance = new AreaInstance(st.Key, sc.Value, sz, Fills[Math.Max(0, _fill.SelectedIndex)], mm, ang,
			_cross.IsChecked == true, Array.Empty<string>(), border == StyleBorder ? st.Border : border, _keep.IsChecked == true);
		Action = a;
		DialogResult = true;
	}

	public static AreaSymbolDialog? Show(CartoState s, int scale)
	{
		var d = new AreaSymbolDialog(s, scale);
		return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? d : null;
	}
}

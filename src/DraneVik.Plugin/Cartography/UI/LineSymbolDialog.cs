/*
 * Lets the user pick a line symbol from a list grouped by style group, each row showing a preview,
 * the name and the layer. The user also sets the scale, size factor, flip and keep options. Each
 * action button calls Done, which validates the inputs, fills Chosen, Instance and Action, and
 * closes the window with a true result. Show opens the dialog modally inside AutoCAD and returns
 * it only when it was confirmed.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Features.Cartography.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Cartography.UI;

/// <summary>Hộp thoại chọn ký hiệu dạng đường; mỗi kiểu có hình xem trước vẽ bằng
/// LineSymbolBuilder trên Canvas kèm tên + Layer.</summary>
public sealed class LineSymbolDialog : Window
{
	private readonly ComboBox _scale;
	public CartoAction Action { get; private set; }
	public LineStyle Chosen { get; private set; } = null!;
	/// <summary>
	/// Placeholder value, replaced when Done succeeds.
	/// </summary>
	public LineInstance Instance { get; private set; } = new("", 1000, 1, false, false);

	private readonly ListBox _list = new() { Height = 380 };
	private readonly TextBox _size = new() { Width = 60 };
	private readonly CheckBox _flip = new() { Content = "Đổi phía (vạch / nét đứt sang bên kia đường)", Margin = new(0, 4, 0, 0) };
	private readonly CheckBox _keep = new() { Content = "Giữ nguyên đường gốc (không đổi layer / bề rộng — ký hiệu vẽ kèm)", Margin = new(0, 4, 0, 0) };
	private readonly TextBlock _status = DlgUtil.Error();

	private LineSymbolDialog(CartoState s, int scale)
	{
		DialogKit.ApplyTheme(this, "Ký hiệu dạng đường", 640);
		_scale = ScaleBox.Make(scale);
		LineStyle? sel = null;
		foreach (var grp in LineSymbols.Available().GroupBy(x => x.Group))
		{
			// Group headers are disabled items with no Tag. Later code relies on the Tag to tell
			// symbol rows from headers.
			_list.Items.Add(new ListBoxItem
			{
				Content = DialogKit.Section(grp.Key.ToUpperInvariant()), IsEnabled = false,
			});
			foreach (var it in grp)
			{
				var row = new StackPanel { Orientation = Orientation.Horizontal };
				row.Children.Add(new Border
				{
					Child = CartoPreview.Line(it),
					Margin = new(0, 2, 10, 2),
				});
				var name = DialogKit.Label(it.Name + "  ·  " + it.Layer);
				name.VerticalAlignment = VerticalAlignment.Center;
				row.Children.Add(name);
				var li = new ListBoxItem { Content = row, Tag = it };
				_list.Items.Add(li);
				// Styles are matched by Key against the saved state. If several styles match, the
				// last one wins.
				if (it.Key == s.LineStyle) sel = it;
			}
		}
		// Falls back to the first item with a Tag, which skips the group headers.
		_list.SelectedItem = _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag != null && i.Tag == sel)
			?? _list.Items.OfType<ListBoxItem>().FirstOrDefault(i => i.Tag != null);
		_list.MouseDoubleClick += (_, _) => Done(CartoAction.Apply);
		_size.Text = GridKit.S(s.Size);
		_flip.IsChecked = s.Flip;
		_keep.IsChecked = s.Keep;

		var root = new StackPanel { Margin = new Thickness(12) };
		root.Children.Add(DialogKit.Hint("Mỗi kiểu = nét chính + nét song song + ký hiệu lặp; kích thước theo mm giấy × tỷ lệ bản "
			+ "đồ. Ký hiệu ZALDELIA tự vẽ theo quy ước bản đồ địa hình tỷ lệ lớn (theo TT 68/2015/TT-BTNMT — kiểm lại với bộ ký hiệu của "
			+ "phòng). Ký hiệu đường tự định nghĩa: ZALDELIA_TD_KYHIEUMOI. Polyline 2D / 3D luôn giữ nguyên, ký hiệu vẽ kèm."));
		root.Children.Add(_list);
		root.Children.Add(GridKit.Wrap(
			DialogKit.Label("Tỷ lệ 1:"), _scale,
			DialogKit.Label("   Hệ số cỡ "), _size,
			DialogKit.Label("  (1 = đúng cỡ mm đề xuất)")));
		root.Children.Add(_flip);
		root.Children.Add(_keep);
		root.Children.Add(_status);
		var bar = new StackPanel
		{
			Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0, 12, 0, 0),
		};
		bar.Children.Add(GridKit.Btn("Vẽ lại ký hiệu đã có…", () => Done(CartoAction.Redraw)));
		bar.Children.Add(GridKit.Btn("Đổi sang kiểu này…", () => Done(CartoAction.Restyle)));
		bar.Children.Add(SurveyDialogKit.Primary("Vẽ lên đường chọn…", () => Done(CartoAction.Apply)));
		// IsCancel closes the dialog with a non-true result, so Show returns null.
		bar.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
		root.Children.Add(bar);
		Content = root;
	}

	private void Done(CartoAction a)
	{
		var err = new List<string>();
		int? sc = ScaleBox.Read(_scale, err);
		// If the size text cannot be read, the factor falls back to 1. The accepted range is
		// greater than 0 and at most 20.
		double sz = GridKit.Num(_size.Text, "Hệ số cỡ", err) ?? 1;
		if (sz <= 0 || sz > 20) err.Add("Hệ số cỡ 0 … 20.");
		var st = (_list.SelectedItem as ListBoxItem)?.Tag as LineStyle;
		// Redraw does not need a selection. It still gets LineSymbols.All[0] so that Chosen is
		// never null.
		if (st == null)
		{
			if (a != CartoAction.Redraw) err.Add("Chọn một kiểu ký hiệu.");
			st = LineSymbols.All[0];
		}
		// Any error keeps the dialog open and shows all messages in one line. The sc null check
		// also lets sc.Value below be read.
		if (err.Count > 0 || sc == null) { _status.Text = string.Join(" ", err); return; }
		Chosen = st;
		Instance = new(st.Key, sc.Value, sz, _flip.IsChecked == true, _keep.IsChecked == true);
		Action = a;
		// Setting DialogResult closes the modal window, and ShowModalWindow then returns true.
		DialogResult = true;
	}

	public static LineSymbolDialog? Show(CartoState s, int scale)
	{
		var d = new LineSymbolDialog(s, scale);
		return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true ? d : null;
	}
}

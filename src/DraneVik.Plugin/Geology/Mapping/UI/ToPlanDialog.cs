/*
 * Collects the settings for projecting geological section boundaries onto the plan and returns
 * them as a ToPlanStyle, or null when the user cancels. Show builds the dialog from an existing
 * style, the list of line sets and the section count, fills every control from that style, and
 * runs it modally inside AutoCAD. The OK handler checks the two numeric fields, writes _result and
 * then closes the window. Build makes an instance with a default style and sample data without
 * showing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Geology.Mapping.UI;

/// <summary>Chiếu ranh giới mặt cắt địa chất ra bình đồ — chế độ / tầng / layer / cao chữ.</summary>
public sealed class ToPlanDialog : Window
{
	/// <summary>
	/// This stays null unless Ok passes validation, so Show returns null both for a cancel and for
	/// a closed window.
	/// </summary>
	private ToPlanStyle? _result;
	private readonly ComboBox _mode = new ComboBox();
	private readonly ComboBox _set = new ComboBox();
	private readonly TextBox _level = new TextBox();
	private readonly TextBox _layers = new TextBox();
	private readonly TextBox _ground = new TextBox();
	private readonly TextBox _h = new TextBox();
	private readonly CheckBox _regions = new CheckBox
	{
		Content = "Thêm ranh giới các vùng tô nham thạch (ZALDELIA_DC_TONHAMTHACH)",
		Margin = new Thickness(0, 4, 0, 4),
	};
	private readonly CheckBox _join = new CheckBox
	{
		Content = "Nối điểm cùng ranh giới qua các mặt cắt liền nhau thành đường",
		Margin = new Thickness(0, 4, 0, 4),
	};
	private readonly CheckBox _labels = new CheckBox
	{
		Content = "Ghi nhãn (ranh giới, cao độ, mặt cắt)",
		Margin = new Thickness(0, 4, 0, 4),
	};
	private readonly TextBlock _error = DlgUtil.Error();

	/// <summary>
	/// The combo box index is the position in this array, and Ok maps the selected index back
	/// through it, so each label must stay paired with its mode.
	/// </summary>
	private static readonly (PlanProjectMode Mode, string Label)[] Modes =
	{
		(PlanProjectMode.Level, "Theo mức cao: ranh giới cắt mức z (đường vỉa, ranh giới nham thạch)"),
		(PlanProjectMode.Ground, "Theo mặt đất: ranh giới cắt đường mặt đất (lộ vỉa)"),
		(PlanProjectMode.Points, "Cả đường ranh giới: mọi điểm → đường 3D (vách / trụ 3D)"),
	};

	private ToPlanDialog(ToPlanStyle s, IReadOnlyList<string> sets, int frames)
	{
		DialogKit.ApplyTheme(this, "Chiếu ranh giới mặt cắt ra bình đồ", 740);
		_mode.ItemsSource = Modes.Select(m => m.Label).ToList();
		// FindIndex returns -1 when the style's mode is not in the table, and Max clamps that to
		// the first entry (Level).
		_mode.SelectedIndex = Math.Max(0, Array.FindIndex(Modes, m => m.Mode == s.Mode));
		_set.ItemsSource = new[] { "(mọi hệ tuyến)" }.Concat(sets).ToList();
		// Index 0 is the "all line sets" placeholder, so real sets are shifted by one. An empty or
		// unknown Set gives IndexOf -1, which becomes 0. For sets ["A","B"] with Set "B", the
		// index is 1+1=2.
		_set.SelectedIndex = Math.Max(0, sets.ToList().IndexOf(s.Set) + 1);
		// The invariant culture keeps '.' as the decimal separator, and "0.##" drops trailing
		// zeros, so 12.50 shows as "12.5" and 3 shows as "3".
		_level.Text = s.Level.ToString("0.##", CultureInfo.InvariantCulture);
		_layers.Text = s.Layers;
		_ground.Text = s.GroundLayers;
		_h.Text = s.TextHeight.ToString("0.##", CultureInfo.InvariantCulture);
		_regions.IsChecked = s.Regions;
		_join.IsChecked = s.Join;
		_labels.IsChecked = s.Labels;

		var c = new StackPanel { Margin = new Thickness(14) };
		c.Children.Add(DialogKit.Hint(
			$"{frames} mặt cắt địa chất trong bản vẽ. Ranh giới = đường vách / trụ ZALDELIA vẽ + các đường trên layer ranh giới (người làm tự vẽ SPLINE vỉa) "
			+ "+ biên vùng tô nham thạch; mặt cắt có sẵn dùng thêm các layer làm biên (ZALDELIA_DC_NHANMC) và tuyến đã gióng ở ZALDELIA_DC_CHIEUTD. "
			+ "Điểm chiếu nằm trên tuyến ở bình đồ (S dọc tuyến)."));
		c.Children.Add(DialogKit.Form(210, ("Cách chiếu", _mode), ("Hệ tuyến", _set), ("Mức cao z (m)", _level),
			("Layer ranh giới (cách \";\")", _layers), ("Layer mặt đất (cách \";\")", _ground), ("Cao chữ (m bản vẽ)", _h)));
		foreach (var ck in new[] { _regions, _join, _labels }) c.Children.Add(ck);
		c.Children.Add(_error);
		var (ok, _, btns) = DlgUtil.Buttons("Chiếu");
		ok.Click += (_, _) => Ok();
		c.Children.Add(btns);
		Content = c;
	}

	private void Ok()
	{
		// The checks short-circuit, so the text height is parsed only when the level parses. A
		// height of zero or less is rejected. On failure the message is shown and the dialog stays
		// open.
		if (!DialogKit.Num(_level, out var lv) || !DialogKit.Num(_h, out var h) || h <= 0)
		{
			_error.Text = "Mức cao là số, cao chữ > 0.";
			return;
		}
		_result = new ToPlanStyle
		{
			Mode = Modes[Math.Max(0, _mode.SelectedIndex)].Mode,
			Level = lv,
			Set = _set.SelectedIndex <= 0 ? "" : (_set.SelectedItem as string ?? ""),
			Layers = _layers.Text.Trim(),
			GroundLayers = _ground.Text.Trim(),
			TextHeight = h,
			Regions = _regions.IsChecked == true,
			Join = _join.IsChecked == true,
			Labels = _labels.IsChecked == true
		};
		// Setting DialogResult closes the modal window. It happens only after _result is assigned,
		// so Show sees the new style.
		DialogResult = true;
	}

	/// <summary>Null khi hủy.</summary>
	public static ToPlanStyle? Show(ToPlanStyle s, IReadOnlyList<string> sets, int frames)
	{
		var dlg = new ToPlanDialog(s, sets, frames);
		Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
		return dlg._result;
	}

	/// <summary>
	/// This creates the dialog with a default style, one sample set and two sections, without
	/// showing it.
	/// </summary>
	internal static System.Windows.Window Build() => new ToPlanDialog(new ToPlanStyle(), new[] { "Hệ 1" }, 2);
}

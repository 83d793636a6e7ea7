/*
 * Provides the map-scale input: an editable combo box prefilled with common scales, and a parser
 * that returns the scale or records an error message.
 */
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Tỷ lệ bản đồ 1:? — combobox có gợi ý các tỷ thường dùng VN (500–10000).</summary>
internal static class ScaleBox
{
	public static ComboBox Make(int scale) => new()
	{
		Width = 90,
		IsEditable = true,
		ItemsSource = new[] { "500", "1000", "2000", "5000", "10000" },
		Text = scale.ToString(System.Globalization.CultureInfo.InvariantCulture),
	};

	public static int? Read(ComboBox cb, List<string> err)
	{
		// The text is trimmed before the "1:" prefix is removed. For example, " 1:2000 " becomes
		// 2000. Values outside 50…100000 are rejected.
		if (int.TryParse(cb.Text.Trim().Replace("1:", ""),
			System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int s)
			&& s is >= 50 and <= 100000) return s;
		err.Add($"Tỷ lệ \"{cb.Text}\" không hợp lệ (50 … 100 000).");
		return null;
	}
}

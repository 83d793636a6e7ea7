/*
 * Pairs a value with its display label; ToString returns the label, which WPF shows when no item
 * template is set.
 */
namespace DraneVik.Plugin.UI;

/// <summary>
/// Cặp giá trị/nhãn cho ô <c>ComboBox</c> trong hộp thoại WPF — WPF vẽ được nút thu gọn có
/// viền bo tròn như Revit, điều mà viền <c>ListBox</c> mặc định không làm được.
/// </summary>
public sealed record Option<T>(T Value, string Text)
{
    public override string ToString() => this.Text;
}

using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Geology.Drift.UI
{
    /// <param name="Nullable">Column whose number may be empty (empty binds as null).</param>
    /// <param name="Check">Boolean column.</param>
    internal readonly record struct Col(string Header, string Prop, double Width = 0, bool Nullable = false, bool Check = false);
}

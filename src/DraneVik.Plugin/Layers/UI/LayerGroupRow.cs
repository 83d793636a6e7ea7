/*
 * Holds one row of a layer-groups grid. Name, Patterns and Note are plain properties, and only
 * Count notifies a bound view. Setting Count to its current value raises nothing.
 */
using System.ComponentModel;

namespace DraneVik.Plugin.Features.Layers.UI
{
	/// <summary>One row of the layer groups grid — a named layer group with its pattern text.</summary>
	public sealed class LayerGroupRow : INotifyPropertyChanged
	{
		public string Name { get; set; } = "";
		public string Patterns { get; set; } = "";
		private int _count;

		/// <summary>Matching layer count; raises PropertyChanged when it changes.</summary>
		public int Count { get => _count; set { if (_count == value) return; _count = value; PropertyChanged?.Invoke(this, new(nameof(Count))); } }

		public string Note { get; set; } = "";

		public event PropertyChangedEventHandler? PropertyChanged;
	}
}

/*
 * Mutable holder pairing a filter value with its label, tooltip text and shortcut key.
 */
using System.Windows.Input;

namespace ElnoNex.UI
{
	public class FilterItem<T> : IReadOnlyFilterItem<T>
	{
		public string Text { get; set; }
		public T Filter { get; set; }
		public string ToolTipText { get; set; }
		
		public Key ShortcutKey { get; set; }
	}
}

/*
 * Read-only view of one filter menu entry: its label, filter value, tooltip and keyboard shortcut.
 */
using System.Windows.Input; // Key
using System.Windows.Media; // ImageSource

namespace ElnoNex.UI
{
    public interface IReadOnlyFilterItem<T>
    {
        string Text { get; }
        T Filter { get; } // FILTER_OUTPUTS or FILTER_BRANCHES
        string ToolTipText { get; }
        Key ShortcutKey { get; }
    }
}

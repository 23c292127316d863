/*
 * A DataGrid whose begin-edit command is always reported as executable and marked handled, so the
 * base grid's own check on whether editing may start is skipped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ElnoNex;
using static ElnoNex.UI.TExtension;

namespace ElnoNex.UI
{
    public class UIDataGrid : DataGrid
    {
        protected override void OnCanExecuteBeginEdit(CanExecuteRoutedEventArgs e)
        {
            e.CanExecute    = true;
            e.Handled       = true;
        }

        public UIDataGrid() 
        {
        }
    }
}

/*
 * Shared helpers for the WPF windows: bilingual value tables that fill the color scheme and
 * language combo boxes, a GridView column auto-resizer, a builder of operand-type filter items
 * with Ctrl+digit shortcuts, and a routine that selects, scrolls to and keyboard-focuses one
 * DataGrid cell. The class holds no state of its own. The combo box setters read the active
 * language from SettingManager to choose between the JP and EN display members.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UTILS;

namespace ElnoNex.UI
{
  public static class DWC
  {
    /// <summary>
    /// Entries stay in enum order from DEFAULT to USER, because SetCbColorScheme_ItemSource uses
    /// the enum value cast to int as the selected index.
    /// </summary>
    public static readonly ValueToEnJpText<ColorSchemeType>[] VTColorShemeType = new ValueToEnJpText<ColorSchemeType>[]
    {
        new ValueToEnJpText<ColorSchemeType>(ColorSchemeType.DEFAULT, "Default", "デフォルト"),
        new ValueToEnJpText<ColorSchemeType>(ColorSchemeType.CLASSIC, "Classic", "クラシック"),
        new ValueToEnJpText<ColorSchemeType>(ColorSchemeType.DARK, "Dark", "ダーク"),
        new ValueToEnJpText<ColorSchemeType>(ColorSchemeType.USER, "User", "ユーザー")
    };

    /// <summary>
    /// Each entry names both languages with the display language first; index 0 is English and
    /// index 1 Japanese, which SetCbLanguage_ItemSource relies on.
    /// </summary>
    public static readonly ValueToEnJpText<Language>[] VTLanguage = new ValueToEnJpText<Language>[]
    {
        new ValueToEnJpText<Language>(Language.English, "English | 英語", " 英語 | English"),
        new ValueToEnJpText<Language>(Language.Japanese, "Japanese | 日本語", "日本語 | Japanese")
    };

    public static void GridViewAutoResizeColumns(GridView gv)
    {
      if (gv == null)
        return;
      foreach (GridViewColumn column in gv.Columns)
      {
        // An auto-sized (NaN) column is first pinned to its actual width, so the following NaN
        // assignment is a real value change and the column measures its content again; columns
        // with a fixed width simply become auto-sized.
        if (double.IsNaN(column.Width))
          column.Width = column.ActualWidth;
        column.Width = double.NaN;
      }
    }

    public static List<IReadOnlyFilterItem<PLC_Operand.OpType>> PrepareOpFilterItems(bool withoutOpTypeNumber = false)
    {
      List<IReadOnlyFilterItem<PLC_Operand.OpType>> filterStateList = new List<IReadOnlyFilterItem<PLC_Operand.OpType>>();
      List<PLC_Operand.OpType> operTypesListFromMask = PLC_Operand.GetOperTypesListFromMask(uint.MaxValue);
      Key key = Key.D0;
      foreach (var opt in operTypesListFromMask)
      {
        if ((byte)opt > 0 && (byte)opt < (byte)PLC_Operand.OpType.OPTYPE_LIMIT)
        {
          // The N ("All") entry is left out but still uses up its key, so every other type keeps
          // the same Ctrl+digit it has when N is included.
          if (withoutOpTypeNumber && opt == PLC_Operand.OpType.N)
          {
            ++key;
          }
          else
          {
            var opInfo = PLC_Operand.opInfo_[(byte)opt];
            // The tooltip digit comes from the key: Key.D0 is 34 in WPF, so Key.D3 (37) gives 37 -
            // 34 = 3 and char 48 + 3 = '3', producing "Ctrl + 3".
            FilterItem<PLC_Operand.OpType> ofi = new FilterItem<PLC_Operand.OpType>
            {
              Text = opInfo.opt == PLC_Operand.OpType.N ? new EnJpText("All", "全").Text : opInfo.opName,
              Filter = opInfo.opt,
              ShortcutKey = key,
              ToolTipText = (opInfo.opt == PLC_Operand.OpType.N ? new EnJpText("Show All", "すべて表示").Text : opInfo.comment.Text) + Environment.NewLine + "Ctrl + " + ((char)(48 + (key - 34))).ToString()
            };
            ++key;
            filterStateList.Add(ofi);
          }
        }
        else
          continue;
      }

      return filterStateList;
    }

    public static void FocusDataGridandSelectCell(DataGrid dataGrid, int idxRow, int idxCol)
    {
      if (dataGrid.Columns.Count < 1 || dataGrid.Items.Count < 1)
        dataGrid.Focus();
      else
      {
        // Out-of-range indices are clamped: for example, row 5 on a grid with 3 items becomes row
        // 2. The column index is a display position.
        idxRow = Utils.Limit<int>(idxRow, 0, dataGrid.Items.Count - 1);
        dataGrid.CurrentColumn = dataGrid.ColumnFromDisplayIndex(Utils.Limit<int>(idxCol, 0, dataGrid.Columns.Count - 1));
        dataGrid.SelectedCells.Clear();
        dataGrid.CurrentCell = new DataGridCellInfo(dataGrid.Items[idxRow], dataGrid.CurrentColumn);
        dataGrid.SelectedCells.Add(dataGrid.CurrentCell);
        dataGrid.ScrollIntoView(dataGrid.Items[idxRow], dataGrid.CurrentColumn);
        dataGrid.Focus();
        // Keyboard focus goes to the cell container when its content has been generated; otherwise
        // it falls back to the grid.
        if (!(dataGrid.CurrentColumn?.GetCellContent(dataGrid.CurrentCell.Item)?.Parent is DataGridCell dataGridCell))
          Keyboard.Focus(dataGrid);
        else
          Keyboard.Focus(dataGridCell);
        // Starting and then cancelling an edit leaves the grid out of edit mode; the first
        // CancelEdit ends the cell edit and the second ends the row edit.
        dataGrid.BeginEdit();
        dataGrid.CancelEdit();
        dataGrid.CancelEdit();
      }
    }

    public static void SetCbColorScheme_ItemSource(ComboBox cbColorSheme, ColorSchemeType cstSelected)
    {
      cbColorSheme.ItemsSource = VTColorShemeType;
      cbColorSheme.DisplayMemberPath = SettingManager.ActiveLanguage_ == Language.Japanese ? "JP" : "EN";
      cbColorSheme.SelectedValuePath = "Value";
      cbColorSheme.SelectedIndex = !Utils.IsInInterval(cstSelected, ColorSchemeType.DEFAULT, ColorSchemeType.USER) ? 0 : (int)cstSelected;
    }

    public static void SetCbLanguage_ItemSource(ComboBox cbLanguage)
    {
      cbLanguage.ItemsSource = VTLanguage;
      cbLanguage.DisplayMemberPath = SettingManager.ActiveLanguage_ == Language.Japanese ? "JP" : "EN";
      cbLanguage.SelectedValuePath = "Value";
      cbLanguage.SelectedIndex = SettingManager.ActiveLanguage_ == Language.Japanese ? 1 : 0;
    }
  }
}

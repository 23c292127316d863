/*
 * A window that shows every valid operand of one operand type in a grid laid out by number, with
 * each cell holding that operand's usage info, and a panel listing where the selected operand is
 * used. Assigning UILadder binds ProjectData to that view's project. Each ProjectData change moves
 * the DataUpdated subscription to the new ladder, rebuilds the table and selects the first cell.
 * Filter buttons or Ctrl+digit switch the type and rebuild the table, while ladder updates only
 * refresh the existing view and restore the selection. Clicking a usage entry moves the ladder
 * cursor to that block.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;
using UTILS;

namespace ElnoNex.UI
{
  /// <summary>
  /// デバイス使用状況の表示
  /// </summary>
  public partial class UILdwDeviceUsageStatus : UIWindow, IDisposable
  {
    #region - 質問/表示用

    /// <summary>
    /// True while UpdateDataTable or RefreshData is working on the grid.
    /// </summary>
    protected bool refreshingData_ = false;

    /// <summary>
    /// Table behind the grid: column 0 "H" holds the row key, and the other columns hold one
    /// operand per cell. It is reused across rebuilds and released in Dispose(bool).
    /// </summary>
    protected DataTable dt_ = null;
    /// <summary>
    /// Static, so the template is read from the resources of the first window constructed and is
    /// shared by later instances.
    /// </summary>
    private static DataTemplate dataTemplate_ = null;

    /// <summary>
    /// Records whether focus last left from a DataGridCell; set by dw_LostFocus and read by
    /// dgDeviceUsageStatus_GotFocus.
    /// </summary>
    private bool dataGridCellHadFocus_ = true;

    /// <summary>
    /// Serializes UpdateDataTable and RefreshData, which both rework dt_ and the grid.
    /// </summary>
    private readonly object padlock_ = new object();

    /// <summary>
    /// Operand type on display; values outside the open range between N and OPTYPE_LIMIT are
    /// replaced by X before use.
    /// </summary>
    protected PLC_Operand.OpType activeFilter = PLC_Operand.OpType.X;

    #endregion - 質問/表示用
    // --------------------------------------------------------------------
    #region - 表示用

    private OperandUsageMonitorReadOnly oum_ = null;
    /// <summary>
    /// Kept so that the DataUpdated handler can be removed from this ladder when ProjectData
    /// changes.
    /// </summary>
    private Ladder ladder_ = null;

    #endregion - 表示用
    // -------------------------------------------------------------------
    #region - マウスが乗ったセル列番号

    public static readonly DependencyProperty MouseOverColumnIndex_Property =
        DependencyProperty.Register("MouseOverColumnIndex_", typeof(int), typeof(UILdwDeviceUsageStatus),
                                    new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));

    #endregion - マウスが乗ったセル列番号
    // ------------------------------------------------------------
    #region - ラダードキュメントデータ

    internal static readonly DependencyProperty ProjectData_Property =
        DependencyProperty.Register(nameof(ProjectData), typeof(ProjectData), typeof(UILdwDeviceUsageStatus),
                                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ProjectDataORUILadder_Property_Changed));

    public ProjectData ProjectData
    {
      get { return (ProjectData)GetValue(ProjectData_Property); }
      protected set { SetValue(ProjectData_Property, value); }
    }

    #endregion - ラダードキュメントデータ
    // ------------------------------------------------------------
    #region - ラダー画面

    public static readonly DependencyProperty UILadder_Property =
        DependencyProperty.Register(nameof(UILadder), typeof(UILadder), typeof(UILdwDeviceUsageStatus),
                                    new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, ProjectDataORUILadder_Property_Changed));

    /// <summary>
    /// Assigning this binds ProjectData one-way to the view's own ProjectData, so the displayed
    /// project follows the ladder view.
    /// </summary>
    public UILadder UILadder
    {
      get { return (UILadder)GetValue(UILadder_Property); }
      set { SetValue(UILadder_Property, value); }
    }

    #endregion - ラダー画面
    // --------------------------------------------------------------------
    #region - Public

    public UILdwDeviceUsageStatus() : base()
    {
      // Must run first, because the template resource and icOPType used below are created by it.
      InitializeComponent();

      // ProjectData is still null here, so the project name part of the title is empty.
      UpdateTitle();

      if (dataTemplate_ == null)
        dataTemplate_ = (DataTemplate)(Resources["templUsageCount"]);

      CommandBindings.Add(new CommandBinding(InternalCommands.CommandClose, CommandClose_Executed, Command_CanExecute_True));

      PrepareFilterButtons();
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
      // Clearing all bindings also removes the ProjectData binding to the ladder view.
      BindingOperations.ClearAllBindings(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (disposed_)
        return;

      if (disposing && dt_ != null)
      {
        dt_.Rows.Clear();
        dt_.Columns.Clear();
        dt_.Dispose();
        dt_ = null;
      }

      disposed_ = true;
    }

    public override UIWindowType WindowType
    {
      get
      {
        return UIWindowType.DEVICE_USAGE_STATUS;
      }
    }

    #endregion - Public
    // ------------------------------------------------------------
    #region - イベント

    private void dw_Closed(object sender, EventArgs e)
    {
      Dispose();
    }

    private void dw_Loaded(object sender, RoutedEventArgs e)
    {
      // Selects and focuses the top-left cell once the window is shown.
      DWC.FocusDataGridandSelectCell(dgDeviceUsageStatus, 0, 0);
    }

    private void dw_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Ctrl+Enter is always marked handled, even when CommandOK cannot execute.
      if (e.Key == Key.Return && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
      {
        // 「Ctrl+ Enter」: [OK|閉じる]
        e.Handled = true;

        if (InternalCommands.CommandOK.CanExecute(null, this))
          InternalCommands.CommandOK.Execute(null, this);
        return;
      }

      // The pressed digit is matched against the ShortcutKey of each filter item held in
      // icOPType.DataContext; the digit of the omitted N item matches nothing.
      if (Utils.IsInInterval(e.Key, Key.D0, Key.D9) && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
      {
        // 「Ctrl + 0」～「Ctrl + 9」: フィルターを切り替える
        if (!(icOPType.DataContext is List<IReadOnlyFilterItem<PLC_Operand.OpType>> oftl))
          return;

        foreach (FilterItem<PLC_Operand.OpType> ofi in oftl)
        {
          if (ofi != null && ofi.ShortcutKey == e.Key)
          {
            activateFilter(ofi);
            return;
          }
        }
      }
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
      // Each button's Tag carries its FilterItem; a missing Tag gives null, which activateFilter
      // ignores.
      activateFilter((sender as Button)?.Tag as FilterItem<PLC_Operand.OpType>);
    }

    private void dw_LostFocus(object sender, RoutedEventArgs e)
    {
      dataGridCellHadFocus_ = e.OriginalSource is DataGridCell;
    }

    private void dgDeviceUsageStatus_GotFocus(object sender, RoutedEventArgs e)
    {
      // 前フォーカスが DataGridCell にあれば、何もしません。
      if (dataGridCellHadFocus_)
        return;

      DataGridCell dataGridCell = e.OriginalSource as DataGridCell;

      // When focus returns from outside the grid and lands on a cell that is not selected, the
      // current cell is moved back to the first selected cell, so the selection stays the anchor.
      if (dgDeviceUsageStatus.SelectedCells?.Count > 0)
      {
        DataGridCellInfo dataGridCellInfo = dgDeviceUsageStatus.SelectedCells[0];

        if (dataGridCell == null || dataGridCell.IsSelected == false)
        {
          dgDeviceUsageStatus.CurrentCell = dataGridCellInfo;
        }
      }
    }

    private void dgDeviceUsageStatus_MouseMove(object sender, MouseEventArgs e)
    {
      // Finds the cell under the pointer through the visual tree; a position outside any cell
      // resets the index to -1.
      DataGridCell dgc = Utils.FindVisualParent<DataGridCell>(e.OriginalSource as Visual);
      if (dgc?.Column == null)
      {
        SetValue(MouseOverColumnIndex_Property, -1);
        return;
      }

      SetValue(MouseOverColumnIndex_Property, dgc.Column.DisplayIndex);
    }

    private void dgDeviceUsageStatus_MouseLeave(object sender, MouseEventArgs e)
    {
      // マウスが DataGrid を離れた時に、Column index を -1 にします (セルのハイライト外しのため)。
      if (e.OriginalSource == dgDeviceUsageStatus)
      {
        SetValue(MouseOverColumnIndex_Property, -1);
      }
    }

    /// <summary>
    /// H stays in dt_ as the key that GetDataRow searches, but it gets no grid column.
    /// </summary>
    private void dgDeviceUsageStatus_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
      // PropertyName = "H" [行見出し]
      if ("H".Equals(e.PropertyName))
        e.Cancel = true;
    }

    private void dgDeviceUsageStatus_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
      // The first selected cell is also kept in Tag, so the usage panel keeps the last cell when
      // the selection empties. The panel looks the value up by the column header (e.g. "07");
      // slots with no operand hold DBNull and give a null DataContext.
      if (dgDeviceUsageStatus.SelectedCells?.Count > 0)
      {
        dgDeviceUsageStatus.CurrentCell = dgDeviceUsageStatus.SelectedCells[0];
        dgDeviceUsageStatus.Tag = dgDeviceUsageStatus.SelectedCells[0];
      }

      // 選択セルのオペランドの使用情報 → [使用回数], [使用箇所]
      gbUseInfo.DataContext = dgDeviceUsageStatus.Tag is DataGridCellInfo ci && ci.Column?.Header is string colName
        ? (ci.Item as DataRowView)?.Row[colName] as OperandUseInfo : null;
    }

    private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (!(sender is ListBoxItem lbi) || lbi.Content == null)
        return;

      // The item's block is shown by moving the ladder cursor to it and scrolling the ladder view
      // to its position.
      Block block = ((OperandUseInfo.BlockAndOpIdx)(lbi.Content)).Block;

      if (block == null)
        return;

      ProjectData?.ldr.MoveCursorToBlock(block);
      UILadder?.MakePositionVisibleAndUpdate(block.Pos_);
    }

    private static void ProjectDataORUILadder_Property_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      if (!(d is UILdwDeviceUsageStatus i))
        return;

      // Both properties share this callback. A UILadder change only rebinds ProjectData, and the
      // rebinding re-enters here through the ProjectData branch when the bound value changes.
      if (e.Property == UILadder_Property)
      {
        // UILadder -> ProjectData [Bind]

        // UILadder_Property が変わりましたら、
        // `UILadder` の `ProjectData` に Bind させます。

        if (!(e.NewValue is UILadder uiLadder))
        {
          // Without a ladder view the project is cleared, which runs the ProjectData branch and
          // leaves the grid empty.
          i.ProjectData = null;
          return;
        }

        Binding binding = new Binding(nameof(UILadder.ProjectData));
        binding.Source = uiLadder;
        binding.Mode = BindingMode.OneWay;
        binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
        i.SetBinding(ProjectData_Property, binding);

        return;
      }

      // else => ProjectData_Property
      if (i.ladder_ != null)
      {
        // The previous ladder is unhooked first so it no longer triggers RefreshData on this
        // window.
        i.ladder_.DataUpdated -= i.Ladder__DataUpdated;
      }

      // oum_ and ladder_ both become null when the new value is not a ProjectData.
      i.oum_ = (e.NewValue as ProjectData)?.oum;

      i.ladder_ = ((e.NewValue as ProjectData)?.ldr);

      if (i.ladder_ != null)
      {
        i.ladder_.DataUpdated += i.Ladder__DataUpdated;
      }

      // Data
      i.UpdateDataTable();
      i.UpdateTitle();

      DWC.FocusDataGridandSelectCell(i.dgDeviceUsageStatus, 0, 0);
    }

    private bool disposed_ = false;

    private void Ladder__DataUpdated(object sender, EventArgs e)
    {
      // Ladder edits keep the table layout and only refresh the cell contents and the usage list.
      RefreshData();
    }

    /// <summary>
    /// Command(Default): → true
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Command_CanExecute_True(object sender, CanExecuteRoutedEventArgs e)
    {
      e.CanExecute = true;
    }

    /// <summary>
    /// CommandClose を実行する
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void CommandClose_Executed(object sender, ExecutedRoutedEventArgs e)
    {
      // DialogResult is only set when the window was shown modally, which is the only case where
      // WPF allows it.
      if (IsModal)
      {
        DialogResult = true;
      }
      Close();
    }

    #endregion - イベント
    // ---------------------------------------------------------------------------
    #region - メソッド

    protected void PrepareFilterButtons()
    {
      // Passing true leaves out the N ("All") item, since the table shows one operand type at a
      // time. The items are rebuilt on every language change.
      icOPType.DataContext = DWC.PrepareOpFilterItems(true);
    }

    protected void activateFilter(FilterItem<PLC_Operand.OpType> ofi)
    {
      if (ofi == null)
        return;

      // The two CommitEdit calls end any cell edit and then the row edit before the table is
      // rebuilt.
      dgDeviceUsageStatus.CommitEdit();
      dgDeviceUsageStatus.CommitEdit();

      // Only types strictly between N and OPTYPE_LIMIT are accepted; anything else falls back to
      // X.
      activeFilter = (byte)ofi.Filter > (byte)PLC_Operand.OpType.N && (byte)ofi.Filter < (byte)PLC_Operand.OpType.OPTYPE_LIMIT ? ofi.Filter : PLC_Operand.OpType.X;

      UpdateDataTable();

      DWC.FocusDataGridandSelectCell(dgDeviceUsageStatus, 0, 0);
    }

    protected void UpdateDataTable()
    {
      lock (padlock_)
      {
        refreshingData_ = true;

        // Dispatcher processing is suspended while columns and rows are rebuilt, so no layout or
        // rendering runs on a half-built table.
        using (Dispatcher.DisableProcessing())
        {
          if (dt_ == null)
            dt_ = new DataTable();

          // The grid is detached before clearing and reattached only at the end, so every early
          // return leaves it without data.
          dgDeviceUsageStatus.DataContext = null;

          dt_.Rows.Clear();
          dt_.Columns.Clear();

          if (oum_ == null || oum_.IsDead)
            return;

          // 列 [H] (行見出し), [00], [01] ... (operand 数値の下位桁)

          dt_.Columns.Add(new DataColumn("H"));

          if ((byte)activeFilter <= (byte)PLC_Operand.OpType.N || (byte)activeFilter >= (byte)PLC_Operand.OpType.OPTYPE_LIMIT)
            activeFilter = PLC_Operand.OpType.X;

          // Types flagged isAMG16 use 16 columns with a new row every 100 numbers; other types use
          // 10 columns with a new row every 10 numbers.
          var isAMG16 = PLC_Operand.opInfo_[(byte)activeFilter].isAMG16;

          var noOfColumns = isAMG16 ? 16 : 10;
          var rowStep = isAMG16 ? 100 : 10;
          var opTypeName = PLC_Operand.opInfo_[(byte)activeFilter].opName;

          for (int i = 0; i < noOfColumns; i++)
          {
            // Column names run "00" to "09" or "00" to "15"; the object DataType lets cells hold
            // OperandUseInfo values.
            var col = new DataColumn(i.ToString("D2"));
            col.DataType = typeof(object);
            dt_.Columns.Add(col);
          }

          var validOPforOPT = new List<PLC_Operand>();
          if (validOPforOPT == null)
            return;
          // The callback collects every valid operand of the active type; its value argument is
          // ignored.
          OperandLabelManager.doAddAllValidOpsForOPT<int>(activeFilter, (op, val) => { validOPforOPT.Add(op); }, 0);

          if (validOPforOPT.Count < 1)
            return;

          Dictionary<PLC_Operand, OperandUseInfo> dictionaryOfUsed;
          dictionaryOfUsed = oum_.GetDictionaryOfUsed(activeFilter);
          if (dictionaryOfUsed == null)
            return;

          foreach (PLC_Operand k in validOPforOPT)
          {
            if (k == null)
              continue;

            int operandValue = k.Value_;
            // Example with 10 columns: value 37 gives the row key name + "30" and column index 37
            // % 10 + 1 = 8, which is "07", because "H" sits at index 0. With 16 columns, 115 gives
            // name + "100" and index 115 % 100 + 1 = 16, which is "15".
            string rowKey = opTypeName + ((operandValue / rowStep) * rowStep).ToString(isAMG16 ? "D3" : "D2");
            int columnIdx = operandValue % rowStep + 1;

            // GetDataRow creates rows on demand, so rows appear in the order of their first listed
            // operand.
            DataRow dataRow = GetDataRow(rowKey);
            if (dataRow != null)
            {
              OperandUseInfo oui = null;

              // Operands that appear in the used dictionary get that entry; every other operand
              // takes the value from oum_'s indexer.
              dictionaryOfUsed?.TryGetValue(k, out oui);
              if (oui == null)
                dataRow[columnIdx] = oum_[k];
              else
                dataRow[columnIdx] = oui;
            }
          }

          dgDeviceUsageStatus.DataContext = dt_;
        }
        refreshingData_ = false;
      }
    }

    /// <summary>
    /// 参照のみ、監視状態は更新しない、データグリッド表示を更新する
    /// </summary>
    protected void RefreshData()
    {
      lock (padlock_)
      {
        refreshingData_ = true;

        // The first selected cell, or the current cell when nothing is selected, is remembered so
        // it can be restored after Items.Refresh.
        DataGridCellInfo oldDataGridCellInfo =
            dgDeviceUsageStatus.SelectedCells?.Count > 0
            ? dgDeviceUsageStatus.SelectedCells[0]
            : dgDeviceUsageStatus.CurrentCell;

        dgDeviceUsageStatus.Items.Refresh();

        dgDeviceUsageStatus.CurrentCell = oldDataGridCellInfo;
        dgDeviceUsageStatus.SelectedCells?.Clear();
        dgDeviceUsageStatus.SelectedCells?.Add(oldDataGridCellInfo);
        dgDeviceUsageStatus.ScrollIntoView(oldDataGridCellInfo);

        // Get Used Times & Used Times Before End
        runUsedTimesBeforeEND.GetBindingExpression(Run.TextProperty)?.UpdateTarget();
        // Together with the run above, this makes both usage counts re-read their bound values.
        runUsedTimes.GetBindingExpression(Run.TextProperty)?.UpdateTarget();

        // The previously selected usage entry is the fallback selection.
        var obj = lbOPUsage.SelectedItem;

        lbOPUsage.Items.Refresh();

        Block block = ladder_.GetBlock();

        if (block != null)
        {
          // The cursor block is replaced by its multi-block head before matching, and a matching
          // entry takes priority over the previous selection.
          if (block.IsMultiBlock_ && block.MB_.Head_ != null)
            block = block.MB_.Head_;

          foreach (OperandUseInfo.BlockAndOpIdx o in lbOPUsage.Items)
          {
            if (block == o.Block)
            {
              obj = o;
              break;
            }
          }
        }

        if (obj != null)
        {
          lbOPUsage.SelectedItem = obj;
          lbOPUsage.ScrollIntoView(obj);
        }

        refreshingData_ = false;
      }
    }

    protected DataRow GetDataRow(string rowHeader)
    {
      // A null or empty header returns null, and UpdateDataTable then skips that operand.
      if (rowHeader == null || rowHeader == string.Empty)
        return null;

      // Searches column 0 linearly; a missing row is created, given the header and appended.
      foreach (DataRow dataRow in dt_.Rows)
      {
        if (rowHeader.Equals(dataRow[0]))
          return dataRow;
      }

      DataRow dr = dt_.NewRow();
      dr[0] = rowHeader;
      dt_.Rows.Add(dr);

      return dr;
    }

    protected void UpdateTitle()
    {
      // A null ProjectData leaves the project name part of both texts empty.
      title_ = new EnJpText(
        string.Format("{0} - Device Usage Status - {1}", "FS Ladder", ProjectData?.ProjectName),
        string.Format("{0} - デバイス使用状況 - {1}", "FS Ladder", ProjectData?.ProjectName)
        );
      Title = title_.Text;
    }

    protected override void SettingManager_LanguageChanged()
    {
      // Filter buttons and the title are rebuilt so their texts are created again; the grid
      // content is left unchanged.
      base.SettingManager_LanguageChanged();
      PrepareFilterButtons();
      UpdateTitle();
    }

    #endregion メソッド
  }
}

/*
 * Shows a list of errors and lets a click on a row move to the error's location. Each UpdateErrors
 * overload sets one navigation target: either a ladder view with its ladder data, or a text
 * viewer/editor. GenerateErrorLog then wraps each ErrorLog in an ErrorLogViewData row, binds the
 * rows to lvErrors and sets the read-only error count. A left click routes by position type:
 * ladder rung positions move the ladder cursor, and text positions move the viewer caret. Resizing
 * or rebinding stretches the last grid column, and a language change rebuilds the rows.
 */
using ElnoNex;
using static ElnoNex.MPErrorLoger;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using UTILS;

namespace ElnoNex.UI
{
    /// <summary>
    /// UIErrorList.xaml の相互作用ロジック
    /// </summary>
    public partial class UIErrorList : UIUserControl
    {
        /// <summary>
        /// Only this class can set the value, through the private setter with this key, while
        /// outside code can still read and bind it; it starts at 0.
        /// </summary>
        public static readonly DependencyPropertyKey NumberOfErrorsInListPropertyKey =
            DependencyProperty.RegisterReadOnly(
                "NumberOfErrorsInList",
                typeof(int),
                typeof(UIErrorList),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.None));

        public static readonly DependencyProperty NumberOfErrorsInListProperty =
            NumberOfErrorsInListPropertyKey.DependencyProperty;


        /// <summary>
        /// Only the UIladder overload of UpdateErrors sets these ladder fields, and the text
        /// overload nulls them, so just one kind of click target is active at a time.
        /// </summary>
        protected Ladder ldr_ = null;
        protected UILadder uiLadder_ = null;
        protected IReadOnlyList<ErrorLog> errorList_ = null;
        protected UIMPViewer uiMPViewerOrEditor_ = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public UIErrorList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Error の数
        /// </summary>
        [Description("Number of Errors in the List (Read Only)")]
        [Category("Default")]
        public int NumberOfErrorsInList
        {
            get { return (int)GetValue(NumberOfErrorsInListProperty); }
            private set { SetValue(NumberOfErrorsInListPropertyKey, value); }
        }

        /// <summary>
        /// Error List をセットし、リストを更新する
        /// </summary>
        /// <param name="errorList"></param>
        public void UpdateErrors(UILadder uiLadder, IReadOnlyList<ErrorLog> errorList)
        {
            // Clearing the text target means that, after a switch to a ladder source, clicks on
            // text-position rows do nothing.
            uiMPViewerOrEditor_ = null;
            uiLadder_ = uiLadder;
            // This is null when there is no ladder view or no project data, and then clicks on
            // ladder rows return early.
            ldr_ = uiLadder_?.ProjectData?.ldr;
            errorList_ = errorList;
            GenerateErrorLog();
        }

        public void UpdateErrors(UIMPViewer uiMPViewerOrEditor, IReadOnlyList<ErrorLog> errorList)
        {
            uiMPViewerOrEditor_ = uiMPViewerOrEditor;
            uiLadder_ = null;
            ldr_ = null;
            errorList_ = errorList;
            GenerateErrorLog();
        }

        /// <summary>
        /// サイズを変更された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A sender that is not a ListView becomes null, and UpdateListViewSize returns at
            // once.
            UpdateListViewSize(sender as ListView);
        }

        /// <summary>
        /// ListView の ItemSourceが変更された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lvErrors_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            UpdateListViewSize(sender as ListView);
        }

        /// <summary>
        /// 左クリックを押した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var lvi = sender as ListViewItem;
            if (lvi == null)
            {
                return;
            }

            // The item's Content is the bound ErrorLogViewData row built in GenerateErrorLog.
            var sr = (lvi.Content as ErrorLogViewData);
            if (sr == null)
            {
                return;
            }

            var pos = sr.Position;
            if (pos.IsNotValid)
            {
                return;
            }

            // A valid position that is neither a ladder rung nor text matches neither branch, so
            // the click is ignored.
            if (pos.Type == SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG)
            {
                // ラダー図のエラー
                if (ldr_ == null || uiLadder_ == null)
                {
                    return;
                }
                LadderPosition ldrPos = pos.ToLadderPosition(ldr_);
                ldr_.MoveCursorToPosition(ldrPos, true, true);
                uiLadder_.MakePositionVisibleAndUpdate(ldrPos);
                // Focus is deferred to Background priority so that it runs after this mouse press
                // has finished routing, and the list item does not take focus back.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback((x) =>
                {
                    uiLadder_.Focus();
                    Keyboard.Focus(uiLadder_);
                }), null);
            }
            else if (pos.Type == SourceReferencePosition.SourceReferencePositionType.TEXT)
            { 
                // テキストビューア/エディタのエラー
                if (uiMPViewerOrEditor_ == null)
                {
                    return;
                }
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new SendOrPostCallback((x) =>
                {
                    uiMPViewerOrEditor_.Focus();
                    Keyboard.Focus(uiMPViewerOrEditor_);
                    uiMPViewerOrEditor_.MoveCaret(new TextPosition(pos.Row, pos.Col));
                }), null);
            }
        }

        protected void GenerateErrorLog()
        {
            // WPF rejects changes to Items while ItemsSource is set, so items added directly are
            // cleared only when no source is bound.
            if (lvErrors.ItemsSource == null)
            {
                lvErrors.Items.Clear();
            }

            // A null list gives a count of zero and an empty view.
            if (errorList_ == null)
            {
                NumberOfErrorsInList = 0;
                lvErrors.ItemsSource = null;
                return;
            }

            // The rows are rebuilt from errorList_ on every call, which lets a language change
            // pick up new message text.
            var BL = new BindingList<ErrorLogViewData>();
            foreach (var el in errorList_)
            {
                BL.Add(new ErrorLogViewData(el));
            }

            NumberOfErrorsInList = BL.Count;
            lvErrors.ItemsSource = BL;
        }


        /// <summary>
        /// リストビューのサイズを最適化する
        /// </summary>
        /// <param name="listView"></param>
        protected void UpdateListViewSize(ListView listView)
        {
            if (listView == null)
            {
                return;
            }
            var gridView = listView.View as GridView;
            if (gridView == null)
            {
                return;
            }

            var columnCount = gridView.Columns.Count;
            // スクロールバーの有無による幅の変化を見る
            var verticalScrollBarWidth = (Visibility)listView.GetValue(ScrollViewer.ComputedVerticalScrollBarVisibilityProperty) == Visibility.Visible ?
                                          SystemParameters.VerticalScrollBarWidth : 0.0;

            // This is the width left for the columns. For example, ActualWidth 500, a visible
            // scrollbar of width 17 and zero padding give 500 - 17 - 0 - 0 - 13 = 470.
            var width = listView.ActualWidth - verticalScrollBarWidth -
                        listView.Padding.Left - listView.Padding.Right - 13;

            if (columnCount < 1 || width < 1)
            {
                return;
            }

            // Every column except the last is subtracted. With columns of 100 and 150, the 470
            // left becomes 220 for the last column.
            for (var i = 0; i < gridView.Columns.Count - 1; ++i)
            {
                width -= gridView.Columns[i].ActualWidth;
            }
            // If the earlier columns already use more than the space, width drops below 1 and the
            // last column keeps its current width.
            if (double.IsNaN(width) || Utils.IsNotInInterval(width, 1.0, listView.ActualWidth))
            {
                return;
            }

            // Last() is the same column the loop skipped, so it fills the remaining space.
            gridView.Columns.Last().Width = width;
        }

        /// <summary>
        /// 表示の言語設定が変更された
        /// </summary>
        protected override void SettingManager_LanguageChanged()
        {
            // Rows are regenerated so their Message text is produced again after the language
            // change.
            GenerateErrorLog();
        }

        // *************************************************************************
        //                          構造体の定義
        // ------------------------------------------------------------------------

        /// <summary>
        /// ViewData用のErrorLog
        /// </summary>
        protected class ErrorLogViewData
        {
            /// <summary>
            /// The click handler reads this position to choose between ladder and text navigation.
            /// </summary>
            public SourceReferencePosition Position { get; private set; }

            public string RungString { get; private set; }

            public string ColString { get; private set; }

            public string Message { get; private set; }

            public string Detail { get; private set; }

            public ErrorLogViewData(ErrorLog el, string detail = null)
            {
                Position = el.Position;

                // The row and column cells stay blank for other position types or negative
                // coordinates. Otherwise they are shown one-based, so Row 4, Col 0 displays as "5"
                // and "1".
                var isNull = (Position.Type != SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG &&
                           Position.Type != SourceReferencePosition.SourceReferencePositionType.TEXT) ||
                          Position.Row < 0 ||
                          Position.Col < 0;
                RungString = isNull ? "" : (Position.Row + 1).ToString();
                ColString = isNull ? "" : (Position.Col + 1).ToString();

                // An invalid-text-line error that carries an instruction return code takes its
                // message from that code in the active language. Every other error uses its error
                // code's text.
                if (el.ErrorCode == RetCode.MP_INV_TEXT_LINE && el.ReferenceObject is PLC_Instruction.PLCInsRetCode)
                {
                    Message = PLC_Instruction.GetMessageFromRetCode((PLC_Instruction.PLCInsRetCode)el.ReferenceObject, SettingManager.ActiveLanguage_);
                }
                else
                {
                    Message = el.ErrorCode.GetText();
                }
                // GenerateErrorLog never passes a detail, so Detail stays null for the rows it
                // builds.
                Detail = detail;
            }
        }
    }
}

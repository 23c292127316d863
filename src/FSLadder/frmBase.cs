/*
 * Main window of a ladder-diagram editor: Block controls on panelBlocks form a grid of rows and
 * columns 0 to 9, which is edited through toolbar buttons, a context menu and a shortcut table,
 * and is saved, loaded, printed or compiled into a PLC program. Edit methods such as
 * setInstruction, action_removeBlock and actions_horizontalLine follow one order: take the
 * selection from Block.getLastBlock, snapshot it in undoMaster_, change it, register a redo lambda
 * that repeats the call, then call documentChanged(true). The static document path and the
 * documentHasBeenChanged flag decide whether Save is enabled and when the unsaved-changes prompt
 * appears. Operand comment names reach blocks when a file loads and through PLC_Operand's change
 * event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.IO;
using System.ComponentModel;
using UTILS;

namespace ElnoNex
{
    /// <summary>
    /// The form owns the editing helpers (clipboard, undo history, printing, status and help
    /// windows) and passes toolbar, menu and key commands to its action methods. panelBlocks is the
    /// shared surface that Block, CommentRow, UndoMaster and PrinterMaster all work on.
    /// </summary>
    public class frmBase : MLForm
    {
        /// <summary>
        /// Last size of the operand comment editor dialog. It starts at -1 by -1 and is applied
        /// back only when its Height exceeds 100, so the first opening uses the dialog's own size.
        /// </summary>
        private Size sizeFRMopCommNamesEditor_;
        /// <summary>
        /// Remembered size of the instruction dialog in palette mode (allInsMode true). It is kept
        /// separate from the operand-only size below, and both follow the same -1 start and Height
        /// &gt; 100 rule.
        /// </summary>
        private Size sizeFRMinstrOperandsFullSize_;
        /// <summary>
        /// Remembered size of the instruction dialog when it is opened from a single-instruction
        /// button or key (allInsMode false).
        /// </summary>
        private Size sizeFRMinstrOperandsOpOnly_;

        /// <summary>
        /// Holds what cut and copy saved. action_paste works on a DeepCopy of it, so one copied
        /// selection can be pasted many times.
        /// </summary>
        private BlockClipboard clipBoard_;
        /// <summary>
        /// Status window, shown modeless and owned by this form. UpdateData is called on it after
        /// edits that change block contents, so its figures follow the grid.
        /// </summary>
        private frmStatusOfUse frmStatus_;
        /// <summary>
        /// Help window built from shortcuts_, so it has to be created after InitShortcuts has
        /// filled the table. setAppLanguage asks it to relocalize.
        /// </summary>
        private frmHelp frmHelp_;
        // UndoまたはReDoに必要な操作を記録しておくインスタンス
        private UndoMaster undoMaster_;
        // 印刷を扱うインスタンス
        private PrinterMaster printerMaster_;
        /// <summary>
        /// Unsaved-edits flag. It is written only through documentChanged, which keeps the Save
        /// button and menu item in step with it, and it is read by
        /// canActionContinue_FileChangedCheck.
        /// </summary>
        private bool documentHasBeenChanged;
        /// <summary>
        /// The value 10 has three roles here: the number of rows added when the grid is extended
        /// near its end, the exclusive upper column bound in loops over a row (columns 0 to 9), and
        /// the row count action_deleteRow resets to when the last row is deleted.
        /// </summary>
        private const int appendLines_ = 10;
        /// <summary>
        /// Extension that frmBase_Shown uses to pick a document out of the command-line arguments.
        /// </summary>
        private const string defFileExtention = ".fsb";
        // アクティブ文書のファイル名を取得
        public static string activeFileName_ { get { return Path.GetFileName(fullFileNameWithPath_); } }
        /// <summary>
        /// Product name used as the bare window title. getFName treats a title equal to it as no
        /// file open.
        /// </summary>
        private static string appName_ = frmHelp.AssemblyProduct_;
        /// <summary>
        /// Full path of the current document, shared statically. Empty means untitled, which
        /// disables plain Save and makes action_saveFile show the Save As dialog. It is set by the
        /// open dialog, by a successful save and by a command-line open, and action_newFile resets
        /// it.
        /// </summary>
        private static string fullFileNameWithPath_ { get; set; } = "";
        /// <summary>
        /// One shortcut entry: the action that ProcessCmdKey runs and the localized text that the
        /// help form lists for it.
        /// </summary>
        public struct ActionData
        {
            public System.Action action;
            public string text;
        }
        /// <summary>
        /// Parameterless delegate passed to BeginInvoke to defer work until the current message has
        /// been handled, as clear and action_openFile do.
        /// </summary>
        public delegate void InvokeActionDelegate();
        /// <summary>
        /// Delegate with the same signature as updateAllBlockOpCommentName.
        /// </summary>
        public delegate void updateAllContCoilBlockOpCommentNameDelegate(bool allowImportFromBlock);
        /// <summary>
        /// Key table that ProcessCmdKey consults. Lookups rely on KeyShortcut equality, and because
        /// Dictionary.Add throws on a key that is already present, InitShortcuts clears the table
        /// before refilling it.
        /// </summary>
        private Dictionary<KeyShortcut, ActionData> shortcuts_ = new Dictionary<KeyShortcut, ActionData>();

        public frmBase()
        {
            // DPI scaling is set to a 96 DPI base before the designer code runs, so sizes loaded
            // from resources are scaled against that base.
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            InitializeComponent();
            //フォームタイトルをローカライズ
            this.Text = appName_;
            // ラダー内に配置されている符号のコメント名が変更の場合は、該当する命令ブロックに反映する
            PLC_Operand.OpCommentNameChanged += OpCommentName_Changed;
            // マウスホィールイベントを捕捉
            MouseWheel += frmBase_MouseWheel;
            // PLC_DisplayToolTipのクラスはstaticクラスなので、設定情報からEnableShowNValue_を取得しておく
            PLC_DisplayToolTip.EnableShowNValue_ = Properties.Settings.Default.EnableToolTipCharacterDisplay;
            // 説明文のON/OFFボタンの画像を適用
            toolStripButtonSwitchToolTipDisplay.Image = PLC_DisplayToolTip.EnableShowNValue_ ?
                Properties.Resources.icon32x32_ToolTipDiplay_OFF : Properties.Resources.icon32x32_ToolTipDiplay_ON;
            // The language button shows the language a click switches to: the Japanese icon while
            // English is active, and the English icon otherwise.
            toolStripButtonSwitchLanguage.Image = Program.ActiveLanguage_ == Language.English ? Properties.Resources.icon32x32_Lang_JP : Properties.Resources.icon32x32_Lang_EN;
            // 符号コメント編集フォームのサイズを保管しておく変数サイズの初期化
            sizeFRMopCommNamesEditor_ = new Size() { Height = -1, Width = -1 };
            sizeFRMinstrOperandsFullSize_ = new Size() { Height = -1, Width = -1 };
            sizeFRMinstrOperandsOpOnly_ = new Size() { Height = -1, Width = -1 };
            // クリップボーへの処理クラス
            clipBoard_ = new BlockClipboard();
            // ステータス表示クラス
            frmStatus_ = new frmStatusOfUse(panelBlocks);
            // UnDo/ReDoクラス
            undoMaster_ = new UndoMaster(panelBlocks);
            // Keeps the Undo and Redo buttons and menu items enabled in step with the undo
            // history.
            undoMaster_.PropertyChanged += UndoMaster_PropertyChanged;
            // PrintMasterクラス
            printerMaster_ = new PrinterMaster();
            // 印刷用の背景データ配列を空にしておく
            Block.newSIDE();
            CommentRow.newBlockSIDE();
            // ショートカットテーブルの設定
            InitShortcuts();
            // ヘルプフォームをインスタンス化
            frmHelp_ = new frmHelp(shortcuts_);
            // フォームタイトルに文書が変更されていないことを示している＊印を付けておく
            documentChanged(false);
            // Called once directly with no event data to set the first enabled state of Undo and
            // Redo, because no PropertyChanged has been raised yet.
            UndoMaster_PropertyChanged(this, null);
        }
        /// <summary>
        /// Shows a save or open dialog rooted at the remembered folder and returns the chosen path,
        /// or an empty string on cancel. The extension comes from the last four characters of
        /// defaultFN, so 'newFile.fsb' gives '.fsb', which means the name has to end in a dot and
        /// three letters. The chosen folder is written back to PassSetting and saved, so the next
        /// dialog starts there.
        /// </summary>
        public static string getPath(bool isSave, string defPath = "", string defaultFN = "newFile.fsb")
        {
            // A non-empty defPath skips the dialog and the folder fallback below, and returns the
            // remembered folder joined with defPath.
            if (!string.IsNullOrEmpty(defPath))
                return Properties.Settings.Default.PassSetting + "\\" + defPath;

            string defaultPath = Properties.Settings.Default.PassSetting;
            // No folder has been saved yet, so the dialog starts in the user's Documents folder.
            if (string.IsNullOrEmpty(defaultPath))
                defaultPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            // File.Exists is false for a folder, so CreateDirectory runs on each call. It returns
            // quietly when the folder already exists, and any exception it throws makes the dialog
            // fall back to Documents.
            if (!File.Exists(defaultPath))
            {
                try
                { Directory.CreateDirectory(defaultPath); }
                catch
                {
                    defaultPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                }
            }
            string extention = defaultFN.Substring(defaultFN.Length - 4);
            if (isSave)
            {
                using (SaveFileDialog save = new SaveFileDialog())
                {
                    save.InitialDirectory = defaultPath;
                    // DefaultExt takes the extension without its dot, for example 'fsb'.
                    save.DefaultExt = extention.Substring(1);
                    save.FileName = defaultFN;
                    // For '.fsb' the filter becomes '(*.fsb)|*.fsb|', then the localized all-files
                    // label, then '|*'.
                    save.Filter = "(*" + extention + ")|*" + extention + "|" + Properties.Resources.frmBase_getPath_AllFiles + "|*";
                    save.FilterIndex = 0;
                    save.Title = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SaveAs;
                    save.RestoreDirectory = true;
                    // Save branch: the typed name goes through makeFileName to force the
                    // extension. fullFileNameWithPath_ is not set here; action_saveFile sets it
                    // after the write succeeds.
                    if (save.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Properties.Settings.Default.PassSetting = Path.GetDirectoryName(save.FileName);
                        Properties.Settings.Default.Save();
                        return makeFileName(save.FileName, extention);
                    }
                }
            }
            else
            {
                using (OpenFileDialog open = new OpenFileDialog())
                {
                    open.InitialDirectory = defaultPath;
                    open.DefaultExt = extention.Substring(1);
                    open.Filter = "(*" + extention + ")|*" + extention;
                    open.Title = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Open;
                    open.CheckFileExists = true;
                    open.CheckPathExists = true;
                    open.RestoreDirectory = true;
                    open.FilterIndex = 0;
                    // Open branch: unlike the save branch, the current document path is set at
                    // once, before the file has been read.
                    if (open.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Properties.Settings.Default.PassSetting = Path.GetDirectoryName(open.FileName);
                        Properties.Settings.Default.Save();
                        fullFileNameWithPath_ = open.FileName;
                        return open.FileName;
                    }
                }
            }
            // Reached on cancel. Callers treat an empty result as a request to do nothing.
            return "";
        }
        /// <summary>
        /// Forces a file name to end with the given extension. For example, 'C:\work\prog.txt' with
        /// '.fsb' keeps its folder and becomes 'C:\work\prog.fsb'. 'C:\work\prog' gets '.fsb'
        /// appended. A name that already ends in '.fsb' is returned unchanged.
        /// </summary>
        private static string makeFileName(string fName, string extention)
        {
            if (fName.Substring(fName.Length - 4, 4) != extention)
            {
                // The search starts just after the last backslash, so dots in folder names are
                // ignored. The first dot of the file name is used, so 'my.prog.txt' becomes
                // 'my.fsb'.
                int sel = fName.IndexOf(".", fName.LastIndexOf("\\") + 1);
                if (sel == -1)
                    return fName + extention;
                return fName.Substring(0, sel) + extention;
            }
            return fName;
        }
        /// <summary>
        /// Reads '&lt;fName&gt;.txt' and '&lt;fName&gt;x.txt' from the remembered folder. It
        /// reports whether their texts are equal according to string.CompareTo, which compares
        /// culture-aware rather than ordinally.
        /// </summary>
        private static bool cmpPlc(string fName)
        {
            string result = getTxtFile(fName);
            string ok = getTxtFile(fName + "x");
            int i = result.CompareTo(ok);
            return i == 0;
        }
        /// <summary>
        /// Reads a whole text file from the remembered folder, decoding it as Shift_JIS.
        /// </summary>
        private static string getTxtFile(string fName)
        {
            string fn = Properties.Settings.Default.PassSetting + "\\" + fName + ".txt";
            StreamReader sr = new StreamReader(fn, System.Text.Encoding.GetEncoding("Shift_JIS"));
            string result = sr.ReadToEnd();
            sr.Close();
            return result;
        }
        // 操作対象ブロックの行（＝回路）から下にAppendLinesで指示している行数（＝10行）の範囲にわたって
        // 横長ブロックから縦線を描いたり消したりしたときの処理
        public static void fixSideLines(int row, int startCol, bool theRowIsMaster)
        {
            // Keeps the vertical-line flags of one row consistent with the rows above and below,
            // column by column. As master, the row pushes its state outward: the row above gets
            // isRightDown_ equal to this row's isRightUp_, and the row below gets isRightUp_ equal
            // to this row's isRightDown_. Otherwise the row pulls its state in: its isRightUp_
            // copies the upper row's isRightDown_, and its isRightDown_ copies the lower row's
            // isRightUp_.
            int i;
            // appendLines_ (10) is used as the column count here, so columns startCol to 9 are
            // visited. startCol 0 covers the whole row.
            for (i = startCol; i < appendLines_; ++i)
            {
                Block top = Block.getBlock(row - 1, i);
                Block current = Block.getBlock(row, i);
                Block bottom = Block.getBlock(row + 1, i);
                // A missing block leaves that column untouched. In pull mode, a missing neighbour
                // at the grid edge clears the matching flag instead of copying it.
                if (current != null)
                {
                    if (theRowIsMaster)
                    {
                        if (top != null)
                        {
                            top.isRightDown_ = current.isRightUp_;
                            top.Refresh();
                        }
                        if (bottom != null)
                        {
                            bottom.isRightUp_ = current.isRightDown_;
                            bottom.Refresh();
                        }
                    }
                    else
                    {
                        if (top == null)
                            current.isRightUp_ = false;
                        else
                            current.isRightUp_ = top.isRightDown_;
                        if (bottom == null)
                            current.isRightDown_ = false;
                        else
                            current.isRightDown_ = bottom.isRightUp_;
                        current.Refresh();
                    }
                }
            }
        }
        /// <summary>
        /// Exposes the block panel. updateAllBlockOpCommentName iterates over its controls.
        /// </summary>
        public Panel getPanel()
        {
            return panelBlocks;
        }
        // 現在のラダープログラム全体に設定されている符号コメントを個別ブロックに反映させる
        public void updateAllBlockOpCommentName(bool allowImportFromBlock)
        {
            // The selected block is looked up once, so updateBlockOpCommentName can reselect it
            // instead of only repainting it.
            Block lastBlock = Block.getLastBlock("");
            // Controls that are not Blocks become null through 'as', and updateBlockOpCommentName
            // skips null blocks.
            foreach (Control c in getPanel().Controls)
            {
                Block blk = c as Block;
                updateBlockOpCommentName(blk, allowImportFromBlock, lastBlock);
            }
        }
        /// <summary>
        /// Synchronizes one block's comment with the comment table that PLC_Operand keeps for the
        /// block's first operand. Comment rows, empty blocks, invalid instructions and instructions
        /// without a valid first operand are skipped. Counter and timer blocks are looked up under
        /// a C or T operand, and other instructions with more than one operand are left alone.
        /// </summary>
        public static void updateBlockOpCommentName(Block blk, bool allowImportFromBlock, Block lastBlock)
        {
            if (blk == null || blk is CommentRow ||
                blk.StrIns_ == null || string.IsNullOrEmpty(blk.StrIns_[0]))
                return;
            PLC_Instruction ins = PLC_Instruction.GetNewInstruction(blk.StrIns_);
            if (ins == null || !ins.IsValid_ || ins.NumOfOperands() < 1 ||
                ins.Oper1_ == null || ins.Oper1_.Type_ == PLC_Operand.OpType.invalid)
                return;
            // Copied so that forcing the operand type below does not change the instruction's own
            // operand.
            PLC_Operand op = ins.Oper1_.Copy();
            // For example, a CNT block whose first operand has value 5 is looked up as operand C
            // with value 5. Any other type in GroupCounterTimer_ is looked up as T with the same
            // value.
            if (PLC_Instruction.GroupCounterTimer_.Contains(ins.Type_))
            {
                if (ins.Type_ == PLC_Instruction.InsType.CNT)
                    op.Type_ = PLC_Operand.OpType.C;
                else
                    op.Type_ = PLC_Operand.OpType.T;
            }
            else if (ins.NumOfOperands() > 1)
                return;
            string comment = PLC_Operand.GetOpCommentName(op);
            // When import is allowed and no name is stored, the flow is reversed: the block's own
            // comment text fills the empty table entry, and the block itself is left as it is.
            if (allowImportFromBlock && string.IsNullOrEmpty(comment))
            {
                if (!string.IsNullOrEmpty(blk.Comment_))
                {
                    PLC_Operand.SetOpCommentName(op, blk.Comment_, false);
                }
            }
            else
            {
                // Otherwise the table wins and overwrites the block. A missing entry clears the
                // block comment to an empty string.
                blk.Comment_ = comment == null ? "" : comment;
            }
            // The selected block is reselected so its displayed state follows the new comment.
            // Other blocks are only repainted.
            if (blk == lastBlock)
                lastBlock.doSelect(true, true);
            else
                blk.Refresh();
        }
        // あたらしいインストラクションをブロックにはめ込む
        public bool setInstruction(Block block, PLC_Instruction ins, string blockComment)
        {
            // 召喚条件を確認
            if (block == null || block is CommentRow || ins == null || ins.Type_ == PLC_Instruction.InsType.invalid)
                return false;

            // Places ins on the grid starting at block and returns whether it did. There are three
            // layouts. Multi-block instructions span several rows placed at column 9. Instructions
            // in GroupHasToGoToTheLastColumn_ are moved to column 9 of the row, with horizontal
            // wire drawn up to them. Everything else fills the block itself. Each branch records
            // undo data before drawing, and a successful call ends by registering a redo that
            // repeats the same call.
            int rw = block.getRow();
            int cl = block.getCol();
            // Comment text to show on the block, produced by the instruction from the given
            // comment. A null comment becomes an empty string first.
            string r_Comment = ins.GetBlockComment(blockComment == null ? "" : blockComment);
            if (ins.IsMultiBlock_)
            {
                // 既存の複数ハイトの命令があればコメントと計器記号を最新のものに変更
                PLC_Instruction oldIns = PLC_Instruction.GetNewInstruction(block.StrIns_);
                // The cell already holds a multi-block instruction of the same type. In that case
                // only the text and comment of each linked block are refreshed, and nothing moves.
                if (oldIns.Type_ == ins.Type_)
                {
                    undoMaster_.ActionChangeBlocks(new List<Block>() { block });
                    // Walks the linked blocks from the parent down through getChild until the
                    // chain ends.
                    for (Block tb = block.getParent(); tb != null; tb = tb.getChild())
                    {
                        tb.StrIns_ = new string[] {
                            ins.InsName(), ins.Oper1_?.ToString(),
                            ins.Oper2_?.ToString(), ins.Oper3_?.ToString() };
                        tb.Comment_ = r_Comment;
                        tb.Refresh();
                    }
                }
                else
                {
                    // nblocks is the number of rows the instruction spans, and the grid is capped
                    // at 200 rows. For example, with rw 195 and nblocks 6, the sum 201 exceeds the
                    // cap and the call is refused.
                    int setBlocks = PLC_Instruction.multiBlockInstructions_[ins.Type_].nblocks;
                    if ((rw + setBlocks) > 200)
                    {
                        MessageBox.Show(ElnoNex.Properties.Resources.frmBase_setInstruction_MaxRowReached, // 最大行（200行）を超えてしまいます。
                            frmHelp.AssemblyProduct_ + " - " + ElnoNex.Properties.Resources.frmBase_setInstruction_InsertInstruction,
                            MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return false;
                    }
                    List<Block> blks = new List<Block>();
                    Block tb = block;
                    // fillRows counts the rows inserted to push a comment row out of the
                    // instruction's span. It stays 0 when no comment row is in the way.
                    int fillRows = 0;
                    { //正しいインストラクションの書式を確認
                        // Scans the rows the instruction would cover after its first one. At the
                        // first row that holds comment rows, fillRows is the number of covered
                        // rows from there on. For example, with rw 10, nblocks 4 and a comment row
                        // at row 12, fillRows is 14 - 12 = 2. The topmost comment row on that row
                        // (lowest Top) then gets two rows inserted at it, and the scan stops.
                        for (int t = rw + 1; t < rw + setBlocks; ++t)
                        {
                            if (CommentRow.GetNumOfCommentRowsOnTheRow(t) > 0)
                            {
                                // 一行または多行のコメント行に出会ったら
                                fillRows = rw + setBlocks - t;
                                tb = CommentRow.getCommentRow(CommentRow.cntRow_.Where(x => x.Value == t)
                                    .OrderBy(x => CommentRow.getCommentRow(x.Key)?.Top).ElementAt(0).Key);
                                if (tb == null)
                                    return false;
                                // The cap is checked against the whole grid, because inserting
                                // rows grows MAX_ROW by fillRows.
                                if ((Block.MAX_ROW + fillRows) > 200)
                                {
                                    MessageBox.Show(ElnoNex.Properties.Resources.frmBase_setInstruction_MaxRowReached, // 最大行（200行）を超えてしまいます。
                                        frmHelp.AssemblyProduct_ + " - " + ElnoNex.Properties.Resources.frmBase_setInstruction_InsertInstruction,
                                        MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    return false;
                                }
                                tb.insertRow(false, fillRows);
                                // この行に複数ブロックに調整する余裕ができたので抜ける
                                break;
                            }
                        }
                    }
                    // Extends the grid when the instruction's last row reaches or passes MAX_ROW,
                    // so that the blocks collected below exist.
                    if ((rw + setBlocks) >= Block.MAX_ROW)
                        Block.spread(rw + setBlocks, true);

                    // Undoの準備
                    for (int ci = cl; ci < appendLines_; ci++)
                    {
                        // Collection runs column by column from cl to 9, and row by row within the
                        // span in each column. A missing block ends the rows of that column only.
                        for (int ri = rw; ri < rw + setBlocks; ri++)
                        {
                            tb = Block.getBlock(ri, ci);
                            if (tb == null)
                                break;
                            blks.Add(tb);
                        }
                    }
                    // All collected blocks are snapshotted together with fillRows before anything
                    // is drawn, so a single undo can restore the whole area.
                    undoMaster_.ActionChangeBlocks(blks, fillRows);

                    // The last setBlocks - fillRows entries are kept out; when every row exists,
                    // these are the column 9 cells. The remaining entries are cleared and redrawn
                    // as horizontal wire. For example, cl 7, nblocks 3 and fillRows 0 collect 9
                    // blocks: columns 7 and 8 become wire and column 9 is left for the
                    // instruction. A start at column 9 collects no more than that, so nothing is
                    // cleared.
                    if (blks.Count > setBlocks - fillRows)
                    {
                        for (int i = 0; i < setBlocks - fillRows; i++)
                        {
                            tb = blks.Last();
                            blks.Remove(tb);
                        }
                        foreach (Block blk in blks)
                        {
                            // The vertical-line flags are saved before the erase and put back
                            // after it, so lines to neighbouring rows survive the redraw.
                            bool up = blk.isRightUp_, down = blk.isRightDown_;
                            blk.symbol(false, new string[] { "", "erase" }, Bias.none, true);
                            blk.isRightUp_ = up;
                            blk.isRightDown_ = down;
                            blk.drawHorizon();
                            blk.Refresh();
                        }
                    }
                    // The instruction is anchored at column 9 of the starting row. If that block
                    // is missing, the recorded undo step is dropped and nothing is placed.
                    tb = Block.getBlock(rw, 9);
                    if (tb == null)
                    {
                        undoMaster_.Clear(true, false);
                        return false;
                    }
                    tb.symbol(true, new string[] {
                        r_Comment, ins.InsName(), ins.Oper1_?.ToString(), ins.Oper2_?.ToString(),
                        ins.Oper3_?.ToString() }, Bias.none, true);
                }
            }
            else if (PLC_Instruction.GroupHasToGoToTheLastColumn_.Contains(ins.Type_))
            {
                // For example, cl 6 collects columns 6 to 9 of the row. Columns 6 to 8 are cleared
                // into horizontal wire, and column 9 receives the instruction.
                List<Block> blks = new List<Block>();
                Block lastblt;
                for (int c = cl; c < appendLines_; c++)
                {
                    lastblt = Block.getBlock(rw, c);
                    if (lastblt == null)
                        break;
                    blks.Add(lastblt);
                }
                // The snapshot is taken before the last block is split off, so undo covers the
                // wire blocks too.
                undoMaster_.ActionChangeBlocks(blks);
                lastblt = blks.Last();
                blks.Remove(lastblt);
                foreach (Block blk in blks)
                {
                    bool up = blk.isRightUp_, down = blk.isRightDown_;
                    blk.symbol(false, new string[] { "", "erase" }, Bias.none, true);
                    blk.drawHorizon();
                    blk.isRightUp_ = up;
                    blk.isRightDown_ = down;
                    blk.Refresh();
                }
                lastblt.symbol(true, new string[] {
                        r_Comment, ins.InsName(), ins.Oper1_?.ToString(), ins.Oper2_?.ToString(),
                        ins.Oper3_?.ToString() }, Bias.none, true);
            }
            else
            {
                // Single-cell case: only the target block changes, so only it is snapshotted.
                undoMaster_.ActionChangeBlocks(new List<Block>() { block });
                block.symbol(true, new string[] {
                        r_Comment, ins.InsName(), ins.Oper1_?.ToString(), ins.Oper2_?.ToString(),
                        ins.Oper3_?.ToString() }, Bias.none, true);
            }
            // すべての操作における共通のRedoの準備
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { return setInstruction(block, ins, blockComment); }));

            // 文書の更新
            documentChanged(true);
            frmStatus_.UpdateData();
            return true;
        }
        // 命令入力ポップアップ表示
        public void addInstructionWithDialog(PLC_Instruction requestedIns, bool allInsMode)
        {
            // A private undo history used only for this dialog. It snapshots the target block so
            // that a preview symbol or a rejected entry can be rolled back without touching the
            // main history. The main history receives the real change through setInstruction.
            UndoMaster localUndoMaster = new UndoMaster(panelBlocks);

            Block targetBlock = Block.getLastBlock("");
            if (targetBlock == null)
                return;
            // Comment rows are edited in their own editor instead of the instruction dialog.
            if (targetBlock is CommentRow)
            {
                action_editCommentRow();
                return;
            }
            // The instruction already in the target block. An invalid type means the block holds
            // no instruction.
            PLC_Instruction ins = PLC_Instruction.GetNewInstruction(targetBlock.StrIns_);
            panelBlocks.ScrollControlIntoView(targetBlock);
            // LDP and LDF may only start a row, so they are refused when the selection is beyond
            // column 0.
            if (targetBlock.getCol() > 0)
            {
                // LDP/LDFは、横移動して列の途中から入力することはできない
                if (requestedIns.Type_ == PLC_Instruction.InsType.LDF || requestedIns.Type_ == PLC_Instruction.InsType.LDP)
                {
                    MessageBox.Show(ElnoNex.Properties.Resources.frmBase_addInstructionWithDialog_LDPandLDPonlyOnMostLeft,
                        frmHelp.AssemblyProduct_, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
            }
            //最右列にはコイルのブロックしか入れられないので、ファンクションの場合は終了
            if (!allInsMode && targetBlock.getCol() >= 9 && PLC_Instruction.GroupContact_.Contains(requestedIns.Type_))
            {
                MessageBox.Show(ElnoNex.Properties.Resources.frmBase_addInstructionWithDialog_ContactsCanNotBeMostRight,
                    frmHelp.AssemblyProduct_, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // The snapshot is taken before any preview is drawn, and redo is set to null for this
            // temporary step.
            localUndoMaster.ActionChangeBlocks(new List<Block>() { targetBlock });
            localUndoMaster.setReDoPreparation(null);
            // True when the requested instruction has been drawn into the empty block as a preview
            // while the dialog is open.
            bool presymbol = false;
            frmInstrOperands frmOp;
            // For an empty block, single-block requests are previewed in place and the dialog
            // starts a new entry. Otherwise the existing instruction is edited. A toolbar request
            // (allInsMode false) swaps in the requested type first, so pressing the LDB button on
            // an LD block opens the dialog with LDB and that block's operands.
            if (ins.Type_ == PLC_Instruction.InsType.invalid)
            {
                if (!requestedIns.IsMultiBlock_)
                {
                    targetBlock.symbol(true, new string[] {
                        "", requestedIns.InsName(), requestedIns.Oper1_?.ToString(), requestedIns.Oper2_?.ToString(),
                        requestedIns.Oper3_?.ToString() }, Bias.none, false);
                    presymbol = true;
                }
                frmOp = new frmInstrOperands(requestedIns, allInsMode, false);
            }
            else
            { // 既存のインストラクションを編集
                if (!allInsMode)
                    ins.Type_ = requestedIns.Type_;
                frmOp = new frmInstrOperands(ins, allInsMode, true);
            }
            // ポップアプウインドウのサイズを変更されていたら反映しておく
            if (allInsMode)
            {
                // A stored height of 100 or less, including the -1 start value, means no saved
                // size, and the dialog keeps its own size.
                if (sizeFRMinstrOperandsFullSize_.Height > 100)
                    frmOp.Size = sizeFRMinstrOperandsFullSize_;
            }
            else
            {
                if (sizeFRMinstrOperandsOpOnly_.Height > 100)
                    frmOp.Size = sizeFRMinstrOperandsOpOnly_;
            }
            // ポップアップウインドウの表示位置
            Rectangle workingScreen = Screen.FromControl(this).WorkingArea;
            Point blkLocation = panelBlocks.PointToScreen(targetBlock.Location);
            Point popupLocation = new Point();
            // Vertical placement: the dialog goes below the block if its bottom stays inside the
            // working area height, otherwise above the block with a 1-pixel gap. For example, with
            // block top 800, block height 40, dialog height 300 and working height 1040: 800 + 40
            // + 300 = 1140 is not below 1040, so Y = 800 - 300 - 1 = 499.
            popupLocation.Y = blkLocation.Y + targetBlock.Height + frmOp.Size.Height < workingScreen.Height ?
                blkLocation.Y + targetBlock.Height : blkLocation.Y - frmOp.Size.Height - 1;
            // If the dialog does not fit above either, it is pinned to the top edge and moved
            // beside the block instead: to the right if it fits there, otherwise to the left.
            if (popupLocation.Y < 0)
            {
                popupLocation.Y = 0;
                popupLocation.X = blkLocation.X + targetBlock.Width + frmOp.Size.Width < workingScreen.Width ?
                    blkLocation.X + targetBlock.Width : blkLocation.X - frmOp.Size.Width;
            }
            else
            {
                // Normal case: the dialog is left-aligned with the block, or right-aligned to the
                // block's right edge when it would run past the working area width.
                popupLocation.X = blkLocation.X + frmOp.Size.Width < workingScreen.Width ?
                    blkLocation.X : blkLocation.X + targetBlock.Width - frmOp.Size.Width;
            }
            // Final clamp so the dialog does not start left of the screen origin.
            if (popupLocation.X < 0)
            {
                popupLocation.X = 0;
            }
            frmOp.StartPosition = FormStartPosition.Manual;
            frmOp.DesktopLocation = popupLocation;

            // A block that has a comment pre-fills the dialog's comment box.
            if (targetBlock.Comment_ != null)
                frmOp.Comment_ = targetBlock.Comment_;
            // The dialog can change the instruction type, so both placement rules are checked
            // again on its result. A rejected result rolls the target block back through the
            // private history.
            if (frmOp.ShowDialog() == DialogResult.OK)
            {
                // LDP/LDFは、横移動して列の途中から入力することはできない
                if (targetBlock.getCol() > 0 &&
                    (frmOp.Ins_.Type_ == PLC_Instruction.InsType.LDF || frmOp.Ins_.Type_ == PLC_Instruction.InsType.LDP))
                {
                    // Undoの準備
                    localUndoMaster.DoUndo();
                    MessageBox.Show(ElnoNex.Properties.Resources.frmBase_addInstructionWithDialog_LDPandLDPonlyOnMostLeft,
                        frmHelp.AssemblyProduct_, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                //最右列にはコイルのブロックしか入れられないので、操作対象列を見て終了
                else if (targetBlock.getCol() >= 9 && PLC_Instruction.GroupContact_.Contains(frmOp.Ins_.Type_))
                {
                    // Undoの準備
                    localUndoMaster.DoUndo();
                    MessageBox.Show(ElnoNex.Properties.Resources.frmBase_addInstructionWithDialog_ContactsCanNotBeMostRight,
                        frmHelp.AssemblyProduct_, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                else
                {
                    // The preview is rolled back before setInstruction runs, so the main undo
                    // snapshot taken there records the original empty block rather than the
                    // preview.
                    if (presymbol) // 入力のため無効なインストラクションを記号化していたらUndoで削除しておく
                    { // ポップアップメニュー展開時に記号化したブロックを削除しておく
                        localUndoMaster.DoUndo();
                    }
                    setInstruction(targetBlock, frmOp.Ins_, frmOp.Comment_);
                }
            }
            else // 入力はキャンセル
            {
                // Undoの準備
                localUndoMaster.DoUndo();
            }
            // The dialog size is stored for its mode whatever the outcome. The dialog is then
            // disposed, because forms shown with ShowDialog are not disposed when they close.
            if (allInsMode)
                sizeFRMinstrOperandsFullSize_ = frmOp.Size;
            else
                sizeFRMinstrOperandsOpOnly_ = frmOp.Size;
            frmOp.Dispose();
        }
        // カーソルキーによるブロック選択移動
        public void selectNextBlock(Bias dir, bool doMultiselectMove = false)
        {
            // Moves the selection, or in multi-select mode the multi-select cursor, one step in an
            // arrow direction. Any other Bias value is ignored.
            if (dir != Bias.left && dir != Bias.right && dir != Bias.upper && dir != Bias.lower)
                return;
            Block block = Block.getLastBlock("");
            if (block == null)
                return;
            // In multi-select mode movement starts from the cursor, falling back to the selected
            // block when no cursor is set.
            Block Blk = doMultiselectMove ? Block.multiSelectCursor_ : block;
            if (Blk == null)
                Blk = block;
            // The loop repeats only for downward moves that land on another linked block, so a
            // multi-row instruction is passed in one keypress rather than row by row.
            do
            {
                if (Blk.Linked_ == null)
                    return;
                // From a linked block, the downward step jumps past the linked group by bottom_ -
                // parentAbove_ + 1 rows.
                if (dir == Bias.lower && Blk.Linked_.parentChild_ != ParentChild.unlinked)
                { // 子供や横長ブロックなどを持つブロックを下矢印で選択するとその下部に移動する処理
                    Blk = Blk.getNext(Bias.lower, Blk.Linked_.bottom_ - Blk.Linked_.parentAbove_ + 1);
                }
                else
                {
                    // Multi-select up and down moves go to the block or comment row directly below
                    // or above, so comment rows can join the selection. The continue statement
                    // jumps straight to the loop test.
                    if (doMultiselectMove && (dir == Bias.lower || dir == Bias.upper))
                    { // 複数選択モードでの上下キーに対する処理
                        Blk = Blk.getBlockOrCommentRowDirectlyBelowOrAbove(dir == Bias.lower);
                        continue;
                    }
                    // On row 0 the panel is scrolled to the very top before moving up.
                    if (dir == Bias.upper && Blk.getRow() == 0)
                    { // 行頭では、ブロックが複数あると、上矢印キーを押しても選択がきちんと移動できないことがあるので対策
                        panelBlocks.AutoScrollPosition = new Point(0, 0);
                    }
                    Blk = Blk.getNext(dir, 1);
                }
            } while (Blk != null && dir == Bias.lower && (Blk.Linked_.parentChild_ != default(ParentChild) && Blk.Linked_.parentChild_ != ParentChild.unlinked));

            // Null means the move left the grid, so nothing changes.
            if (Blk != null)
            {
                if (doMultiselectMove)
                {
                    Block.setMulitiselectCursor(Blk);
                    panelBlocks.ScrollControlIntoView(Blk);
                }
                else
                    Blk.doSelect(true, true);
            }
        }
        // 文書の変更状態に応じて保存ボタンの有効・無効を切り替える
        private void documentChanged(bool changed)
        {
            // Save stays disabled for an untitled document even when it has changes, because plain
            // Save needs fullFileNameWithPath_. Such documents are saved through Save As.
            documentHasBeenChanged = changed;
            if (documentHasBeenChanged && !string.IsNullOrEmpty(fullFileNameWithPath_))
            {
                toolStripMenuItemFileSave.Enabled = true;
                toolStripButtonSave.Enabled = true;
            }
            else
            {
                toolStripMenuItemFileSave.Enabled = false;
                toolStripButtonSave.Enabled = false;
            }
        }
        /// <summary>
        /// Returns the text after the last space of the title. openFile2Text builds the title as
        /// the product name, a colon, two spaces and the file name, so a title ending in 'prog'
        /// gives 'prog'. A title equal to the bare product name gives an empty string.
        /// </summary>
        private string getFName()
        {
            if (this.Text == appName_)
                return "";
            int cur = this.Text.LastIndexOf(' ') + 1;
            return this.Text.Substring(cur, this.Text.Length - cur);
        }
        /// <summary>
        /// Empties the grid. The undo history goes first; then all panel controls are detached and
        /// the comment-row index is cleared; finally the row count is reset. Disposal of the
        /// detached controls is posted with BeginInvoke, so it runs after the current UI work
        /// rather than during the removal.
        /// </summary>
        public void clear()
        {
            undoMaster_.ClearAll();
            // 背後処理で大量のブロックを削除すると、稀に異常終了するので、UI処理とクリアを非同期処理にする
            Stack<Control> delStack = new Stack<Control>();
            // Controls are collected before Controls.Clear empties the collection; otherwise
            // nothing would be left to dispose.
            foreach (Control c in panelBlocks.Controls)
            {
                if (c != null)
                    delStack.Push(c);
            }
            panelBlocks.Controls.Clear();
            CommentRow.cntRow_.Clear();
            this.BeginInvoke(new InvokeActionDelegate(() =>
            {
                while (delStack.Count() > 0)
                {
                    delStack.Pop().Dispose();
                }
            }));
            Block.initMaxRow();
        }
        private void openFile2Text(String fName)
        {
            if (!string.IsNullOrEmpty(fName))
                this.Text = appName_ + ":  " + fName;
        }
        /// <summary>
        /// Returns true when the caller may go on and discard the current document. An unchanged
        /// document passes at once. Yes saves the document, asking for a name only when it is
        /// untitled, and passes only if the save cleared the changed flag, so cancelling the Save
        /// As dialog keeps the document. No passes without saving. Cancel returns false.
        /// </summary>
        private bool canActionContinue_FileChangedCheck(string caption)
        {
            if (!documentHasBeenChanged) return true;
            DialogResult res = MessageBox.Show(
                ElnoNex.Properties.Resources.frmBase_canActionContinue_FileChangedCheck_ChangedFileSaveIt + Environment.NewLine,
                appName_ + " - " + caption, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (res == DialogResult.Yes)
            {
                action_saveFile(false);
                return !documentHasBeenChanged;
            }
            else if (res == DialogResult.No)
                return true;
            return false;
        }
        /// <summary>
        /// Switches the UI language. The thread culture is set before anything is reloaded, so the
        /// form, the context menu, the instruction and operand tables, the shortcut texts, and the
        /// help and status windows all take their resources for the new language.
        /// </summary>
        private void setAppLanguage(Language lang)
        {
            Program.setLanguage(lang);
            System.Threading.Thread.CurrentThread.CurrentCulture = Program.Culture_;
            System.Threading.Thread.CurrentThread.CurrentUICulture = Program.Culture_;
            toolStripButtonSwitchLanguage.Image = Program.ActiveLanguage_ == Language.English ? Properties.Resources.icon32x32_Lang_JP : Properties.Resources.icon32x32_Lang_EN;
            MLForm.localizeForm(this);
            // The context menu is reapplied from this form's resources separately: first the
            // strip, then its items.
            var resources = new ComponentResourceManager(this.GetType());
            resources.ApplyResources(this.contextMenuStrip, this.contextMenuStrip.Name);
            MLForm.applyResources(resources, this.contextMenuStrip.Items);

            // The instruction and operand tables are rebuilt after the culture change, and
            // InitShortcuts then recreates the shortcut texts.
            PLC_Instruction.Init();
            PLC_Operand.Init();
            // ショートカットテーブルの設定
            InitShortcuts();
            // ヘルプフォームをインスタンス化
            if (frmHelp_ == null) frmHelp_ = new frmHelp(shortcuts_);
            frmHelp_.SetLanguage();
            if (frmStatus_ == null) frmStatus_ = new frmStatusOfUse(panelBlocks);
            frmStatus_.SetLanguage();
            // Focus returns to the main form after the language switch.
            this.Focus();
        }
        // ショートカットテーブルの設定
        private void InitShortcuts()
        {
            // Cleared first so that setAppLanguage can call this again; Dictionary.Add would throw
            // on the keys already present.
            shortcuts_.Clear();
            // ファンクションキーⅠ
            shortcuts_.Add(new KeyShortcut(Keys.F1, false, false, false),
                new ActionData { action = action_Help, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Help });
            // Each KeyShortcut takes a key and three modifier flags. The same key with different
            // flags is a separate entry, as with F1 for help and F1 with the first flag set for
            // switching the language.
            shortcuts_.Add(new KeyShortcut(Keys.F2, false, false, false),
                new ActionData { action = action_StatusOfUse, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_StatusOfUse });
            shortcuts_.Add(new KeyShortcut(Keys.F3, false, false, false),
                new ActionData { action = action_OperCommEditor, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_EditCommentsOfOperands });
            shortcuts_.Add(new KeyShortcut(Keys.F1, true, false, false),
                new ActionData { action = action_SwitchLanguage, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SwitchLanguage });
            shortcuts_.Add(new KeyShortcut(Keys.F4, true, false, false),
                new ActionData { action = action_SwitchToolTipDisplay, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SwitchToolTipDisplay });
            // Ctl＋アルファベットキー
            shortcuts_.Add(new KeyShortcut(Keys.N, false, false, true),
                new ActionData { action = action_newFile, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_newFile });
            shortcuts_.Add(new KeyShortcut(Keys.O, false, false, true),
                new ActionData { action = action_openFile, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Open });
            // The S key appears twice: without the first flag it asks for a file name, and with
            // the first flag it saves to the current path.
            shortcuts_.Add(new KeyShortcut(Keys.S, false, false, true),
                new ActionData { action = () => action_saveFile(true), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SaveAs });
            shortcuts_.Add(new KeyShortcut(Keys.S, true, false, true),
                new ActionData { action = () => action_saveFile(false), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Save });
            // Printing hands the whole block panel to PrinterMaster.
            shortcuts_.Add(new KeyShortcut(Keys.P, true, false, true),
                new ActionData { action = () => printerMaster_.Print(panelBlocks), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Print });
            shortcuts_.Add(new KeyShortcut(Keys.X, false, false, true),
                new ActionData { action = action_cut, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Cut });
            shortcuts_.Add(new KeyShortcut(Keys.C, false, false, true),
                new ActionData { action = action_copy, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Copy });
            // Paste from a shortcut starts from the clipboard. In this form, only redo passes a
            // non-null argument.
            shortcuts_.Add(new KeyShortcut(Keys.V, false, false, true),
                new ActionData { action = () => action_paste(null), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Paste });
            shortcuts_.Add(new KeyShortcut(Keys.Z, false, false, true),
                new ActionData { action = action_Undo, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Undo });
            shortcuts_.Add(new KeyShortcut(Keys.Y, false, false, true),
                new ActionData { action = action_Redo, text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Redo });
            // F5 builds the PLC program. makePlcProgram does not read its sender or event
            // arguments, so nulls are passed.
            shortcuts_.Add(new KeyShortcut(Keys.F5, false, false, false),
                new ActionData { action = () => makePlcProgram(null, null), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_MakeProgram });
            // リターンキー
            shortcuts_.Add(new KeyShortcut(Keys.Return, false, false, false),
                new ActionData { action = () => addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LD, null, null, null), true),
                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Pallet });
            // Tab swaps the selected instruction for its complement type.
            shortcuts_.Add(new KeyShortcut(Keys.Tab, false, false, false),
                new ActionData { action = action_switchInstr2Complement,
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_ContactChange });
            // Insert adds a comment row, and with the first flag it inserts a grid row instead.
            // Delete pairs the same way: block removal without the flag, row deletion with it.
            shortcuts_.Add(new KeyShortcut(Keys.Insert, false, false, false),
                new ActionData { action = () => action_insertCommentRow(),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_InsertCommentRow });
            shortcuts_.Add(new KeyShortcut(Keys.Delete, false, false, false),
                new ActionData { action = action_removeBlock,
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Delete });
            shortcuts_.Add(new KeyShortcut(Keys.Insert, true, false, false),
                new ActionData { action = action_insertRow,
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_InsertRow });
            shortcuts_.Add(new KeyShortcut(Keys.Delete, true, false, false),
                new ActionData { action = action_deleteRow,
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_DeleteRow });
            // F9 and the minus key both draw a horizontal line at the selection and then move
            // right.
            shortcuts_.Add(new KeyShortcut(Keys.F9, false, false, false),
                new ActionData { action = () => actions_horizontalLine(false /* 補完 */, true /* 右方向 */),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_HorizontalLine });
            shortcuts_.Add(new KeyShortcut(Keys.OemMinus, false, false, false),
                new ActionData { action = () => actions_horizontalLine(false /* 補完 */, true /* 右方向 */),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_HorizontalLine });
            shortcuts_.Add(new KeyShortcut(Keys.F6, false, false, false),
                new ActionData { action = () => actions_verticalLine(false /* 補完 */, false /* 下方向 */),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_LeftVerticalLine });
            // F6 with the first flag removes the left vertical line instead of drawing it.
            shortcuts_.Add(new KeyShortcut(Keys.F6, true, false, false),
                new ActionData { action = () => actions_verticalLine(false /* 補完 */, false /* 下方向 */, false /* 削除 */),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_LeftVerticalLineDelete });
            // マウススクロール操作に関するショートカット
            shortcuts_.Add(new KeyShortcut(Keys.Home, false, false, false),
                new ActionData { action = action_GoAndScrollTop,
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_GoToTop });
            shortcuts_.Add(new KeyShortcut(Keys.End, false, false, false),
                new ActionData { action = action_GoAndScrollEnd,
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_End });
            // カーソルキー操作に関するショートカット
            shortcuts_.Add(new KeyShortcut(Keys.Up, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.upper, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectUpperBlock });
            // Both the arrow keys and numeric keypad keys 8, 2, 4 and 6 move the single selection.
            shortcuts_.Add(new KeyShortcut(Keys.Down, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.lower, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectLowerBlock });
            shortcuts_.Add(new KeyShortcut(Keys.Left, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.left, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectLeftBlock });
            shortcuts_.Add(new KeyShortcut(Keys.Right, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.right, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectRightBlock });
            // テンキー操作に関するショートカット
            shortcuts_.Add(new KeyShortcut(Keys.NumPad8, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.upper, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectUpperBlock });
            shortcuts_.Add(new KeyShortcut(Keys.NumPad2, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.lower, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectLowerBlock });
            shortcuts_.Add(new KeyShortcut(Keys.NumPad4, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.left, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectLeftBlock });
            shortcuts_.Add(new KeyShortcut(Keys.NumPad6, false, false, false),
                new ActionData { action = () => selectNextBlock(Bias.right, false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectRightBlock });
            // マルチブロック選択モードのショートカット
            shortcuts_.Add(new KeyShortcut(Keys.Up, true, false, false),
                new ActionData { action = () => selectNextBlock(Bias.upper, true),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectMultipleBlocksAbove });
            // With the first flag set, the arrows move the multi-select cursor instead of the
            // selection.
            shortcuts_.Add(new KeyShortcut(Keys.Down, true, false, false),
                new ActionData { action = () => selectNextBlock(Bias.lower, true),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectMultipleBlocksBelow });
            shortcuts_.Add(new KeyShortcut(Keys.Left, true, false, false),
                new ActionData { action = () => selectNextBlock(Bias.left, true),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectMultipleBlocksLeft });
            shortcuts_.Add(new KeyShortcut(Keys.Right, true, false, false),
                new ActionData { action = () => selectNextBlock(Bias.right, true),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectMultipleBlocksRight });
            // コメント行・マルチ行選択ショートカット
            shortcuts_.Add(new KeyShortcut(Keys.Up, false, false, true),
                new ActionData { action = () => Block.selectCommentRow(true),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectCommentLineAbove });
            // With the third flag set, up and down jump between comment rows. With the first and
            // third flags together, they extend a row selection.
            shortcuts_.Add(new KeyShortcut(Keys.Down, false, false, true),
                new ActionData { action = () => Block.selectCommentRow(false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectCommentLineBelow });
            shortcuts_.Add(new KeyShortcut(Keys.Up, true, false, true),
                new ActionData { action = () => Block.doSelectRow(true),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectMultipleRowsAbove });
            shortcuts_.Add(new KeyShortcut(Keys.Down, true, false, true),
                new ActionData { action = () => Block.doSelectRow(false),
                                    text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_SelectMultipleRowsBelow });
            // Ctl＋シフトキー操作に関するショートカット
            shortcuts_.Add(new KeyShortcut(Keys.Left, false, true, false),
                new ActionData { action = () => actions_horizontalLine(true /* 補完 */, false /* 左方向 */), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_LeftHorizontalLine });
            // With the second flag the arrows become toggles: left and right flip a horizontal
            // line, and up and down flip a vertical line above or below.
            shortcuts_.Add(new KeyShortcut(Keys.Right, false, true, false),
                new ActionData { action = () => actions_horizontalLine(true /* 補完 */, true /* 右方向 */), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_HorizontalLine });
            shortcuts_.Add(new KeyShortcut(Keys.Up, false, true, false),
                new ActionData { action = () => actions_verticalLine(true /* 補完 */, true /* 上方向 */), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_LeftUpperVerticalLine });
            shortcuts_.Add(new KeyShortcut(Keys.Down, false, true, false),
                new ActionData { action = () => actions_verticalLine(true /* 補完 */, false /* 下方向 */), text = ElnoNex.Properties.Resources.frmBase_Shortcut_Text_LeftLowerVerticalLine });
        }
        /// <summary>
        /// Starts an empty document after the unsaved-changes check. The panel is hidden while it
        /// is cleared and rebuilt, and the operand comment table and file path are reset, so
        /// nothing from the previous document carries over.
        /// </summary>
        private void action_newFile()
        {
            if (!canActionContinue_FileChangedCheck(ElnoNex.Properties.Resources.frmBase_action_newFile_newFileCreation)) return;
            panelBlocks.Visible = false;
            clear();
            Block.init(this);
            PLC_Operand.resetOpCommentName();
            Block.defaultScreen(7);
            this.Text = appName_;
            fullFileNameWithPath_ = "";
            documentChanged(false);
            frmStatus_.UpdateData();
            panelBlocks.Visible = true;
        }
        /// <summary>
        /// Asks for a file and loads it. The toolbars are repainted right after the dialog closes,
        /// and the load itself is posted with BeginInvoke so it runs afterwards. setFormFromSB
        /// returns the name shown in the title, and the file's block comments then fill empty
        /// operand table entries.
        /// </summary>
        private void action_openFile()
        {
            if (!canActionContinue_FileChangedCheck(ElnoNex.Properties.Resources.frmBase_Shortcut_Text_Open)) return;
            string fName = getPath(false, "", "newFile.fsb");
            if (string.IsNullOrEmpty(fName)) return;
            toolStripMain.Refresh();
            toolStripInstructions.Refresh();
            this.BeginInvoke(new InvokeActionDelegate(() =>
            {
                undoMaster_.ClearAll();
                this.openFile2Text(SerializeBlock.setFormFromSB(fName));
                updateAllBlockOpCommentName(true);
                frmStatus_.UpdateData();
                documentChanged(false);
            }));
        }
        /// <summary>
        /// Saves to the current path, or asks for a path when doAskForFileName is set or the
        /// document is untitled.
        /// </summary>
        private void action_saveFile(bool doAskForFileName)
        {
            string aFN = activeFileName_;
            string fName = doAskForFileName || string.IsNullOrEmpty(fullFileNameWithPath_) ?
                getPath(true, "", !string.IsNullOrEmpty(aFN) ? aFN : "newFile.fsb") : fullFileNameWithPath_;
            if (string.IsNullOrEmpty(fName)) return;
            // Name for the title: the file name without its folder and without its last four
            // characters. For example, 'C:\work\prog.fsb' gives 'prog'.
            aFN = fName.Substring(fName.LastIndexOf("\\") + 1);
            aFN = aFN.Substring(0, aFN.Length - 4);
            // The path and the clean state are recorded only when the write succeeds.
            if (SerializeBlock.saveSB2File(fName))
            {
                fullFileNameWithPath_ = fName;
                documentChanged(false);
                this.openFile2Text(aFN);
            }
        }
        /// <summary>
        /// Cut is a copy followed by a removal. A multi-selection made of whole rows deletes those
        /// rows; any other selection is only blanked, which keeps the grid's shape.
        /// </summary>
        private void action_cut()
        {
            if (Block.isMultiSelection_)
            {
                clipBoard_.saveMultiSelection();
                if (clipBoard_.IsCompleteRowInMultiSelection_)
                    action_deleteRow();
                else
                    action_removeBlock();
            }
            else
            {
                clipBoard_.saveSelectedBlock();
                action_removeBlock();
            }
        }
        private void action_copy()
        {
            if (Block.isMultiSelection_)
                clipBoard_.saveMultiSelection();
            else
                clipBoard_.saveSelectedBlock();
        }
        /// <summary>
        /// Pastes at the selected block. It normally works on a deep copy of the clipboard, so the
        /// clipboard stays reusable, and redo passes that same copy back in.
        /// </summary>
        private void action_paste(BlockClipboard bclip = null)
        {
            bool isCommentWithBlocks = false;
            Block blk = Block.getLastBlock("");
            if (blk == null) return;
            // クリップボードの中身を利用するためのディープコピー
            BlockClipboard bc = bclip == null ? clipBoard_.DeepCopy() : bclip;
            int row = blk.getRow();
            // Refuses pastes that would push the grid past 200 rows. For example, a 7-row
            // multi-block pasted at row 195 would need rows up to 202. Whole-row selections are
            // inserted as new rows, so they are checked against the total row count instead of the
            // start row.
            if ((bc.IsMultiBlock_ && (row + bc.NumOfSavedBlocks_) > 200) ||
                (bc.IsMultiSelection_ && (row + bc.MultiSelectionBlocksHeight_ > 200)) ||
                (bc.IsCompleteRowInMultiSelection_ && (Block.MAX_ROW + bc.MultiSelectionBlocksHeight_ > 200)))
            {
                string msgHandle = frmHelp.AssemblyProduct_;
                if (bc.IsMultiBlock_)
                    msgHandle += string.Format(Properties.Resources.frmBase_action_paste_PastingWH, 1, bc.NumOfSavedBlocks_);
                else
                    msgHandle += string.Format(Properties.Resources.frmBase_action_paste_PastingWH,
                        bc.MultiSelectionBlocksWidth_, bc.MultiSelectionBlocksHeight_);
                MessageBox.Show(ElnoNex.Properties.Resources.frmBase_action_paste_MaxRowsCanNotInsertRow, // 最大行（200行）を超えてしまうので、挿入できません。
                    msgHandle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // コメント行を貼り付ける行数も最大値を超えていたらエラー通知のうえ終了
            if ((bc.IsCommentRow_ && CommentRow.cntRow_.Count >= 400) ||
                    (bc.IsMultiSelection_ && (CommentRow.cntRow_.Count + bc.MultiSelectionNumCommentRows_) > 400))
            {
                // The comment-row cap is 400. A single comment row is refused once 400 exist, and
                // a multi-selection is refused when existing plus pasted comment rows exceed 400.
                string msgHandle = frmHelp.AssemblyProduct_;
                if (bc.IsCommentRow_)
                    msgHandle += " - " + ElnoNex.Properties.Resources.frmBase_action_paste_Paste1CommentLine;
                else
                    msgHandle += " - " + string.Format(ElnoNex.Properties.Resources.frmBase_action_paste_PasteCommentLineNWH,
                        bc.MultiSelectionNumCommentRows_, bc.MultiSelectionBlocksWidth_, bc.MultiSelectionBlocksHeight_);
                MessageBox.Show(ElnoNex.Properties.Resources.frmBase_action_paste_MaxCommentLinesCanNotInsertNext, // コメント行の最大数（400行）を超えてしまうので、挿入できません。
                    msgHandle, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            // ActionPaste records the undo step. When it reports comment rows together with
            // blocks, this method does nothing more.
            if (undoMaster_.ActionPaste(bc, null, out isCommentWithBlocks))
            {
                if (!isCommentWithBlocks)
                {
                    // If placing the blocks fails, a single-selection paste is rolled back through
                    // the undo just recorded, with redo cleared first. In either case the undo
                    // step is then discarded.
                    if (!bc.pasteToBlock(blk, true, false, true, false, true, true))
                    {
                        if (!bc.IsMultiSelection_)
                        {
                            undoMaster_.setReDoPreparation(null);
                            undoMaster_.DoUndo();
                        }
                        undoMaster_.Clear(true, true);
                        return;
                    }
                    // Extra undo data kept for pastes of multi-selected rows.
                    undoMaster_.saveMultiSelectionForUnDoOfPasteMutiselectedRows();
                    // すべての操作における共通のRedoの準備
                    undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_paste(bc); return true; }));
                    documentChanged(true);
                    frmStatus_.UpdateData();
                }
            }
        }
        /// <summary>
        /// A successful undo marks the document changed, even when it brings the grid back to its
        /// saved state.
        /// </summary>
        private void action_Undo()
        {
            if (undoMaster_.DoUndo())
                documentChanged(true);
            frmStatus_.UpdateData();
        }
        private void action_Redo()
        {
            if (undoMaster_.DoReDo())
                documentChanged(true);
            frmStatus_.UpdateData();
        }
        /// <summary>
        /// Blanks the selected block or multi-selection, or deletes a selected comment row. A
        /// single comment row is removed outright and the selection moves to the block below it. If
        /// nothing lies below, the undo step is dropped and nothing is deleted.
        /// </summary>
        public void action_removeBlock()
        {
            Block blk = Block.getLastBlock("");
            if (blk == null) return;
            // コメント行の削除
            CommentRow cr;
            if ((cr = blk as CommentRow) != null && !Block.isMultiSelection_)
            {
                Block nextToTarget = cr.getBlockOrCommentRowDirectlyBelowOrAbove(true /* BELOW */);
                if (nextToTarget == null)
                {
                    undoMaster_.Clear(true, false);
                    return;
                }
                if (!undoMaster_.ActionDeleteCommentRow(cr, nextToTarget))
                    return;
                Block.deleteRowComment(cr);
                nextToTarget.doSelect(true, true);
                // Redoの準備
                undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_removeBlock(); return true; }));
                documentChanged(true);
                return;
            }
            // The multi-selection data gives the selected blocks and their bounding box.
            MultiSelectionData multiSelectionData = Block.getMultiSelectionData();
            int top = blk.getRow();
            int left = blk.getCol();
            int rows = 1;
            int cols = 1;
            Block multiSelectCursor = Block.multiSelectCursor_;
            // Multi-selection: each physical block is erased, and comment rows inside the
            // selection are deleted. Vertical flags survive only on the box edges: top-row blocks
            // keep isRightUp_ and bottom-row blocks keep isRightDown_. For rows 4 to 6, row 4
            // keeps its up flag, row 6 keeps its down flag, and row 5 loses both.
            if (multiSelectionData.getNumOfBlocksInSelection() > 0)
            { // すべての選択ブロックが物理的なブロックである
                if (!undoMaster_.ActionChangeBlocks(multiSelectionData.selectedBlocks))
                    return;
                top = multiSelectionData.topLeft.row;
                left = multiSelectionData.topLeft.col;
                rows = multiSelectionData.blocksHeight;
                cols = multiSelectionData.blocksWidth;
                int bottom = top + rows - 1;
                foreach (Block sBlock in multiSelectionData.selectedBlocks)
                {
                    if (sBlock != null)
                    {
                        CommentRow cBlock = sBlock as CommentRow;
                        if (cBlock == null)
                        { // 普通に削除
                            bool up00 = sBlock.isRightUp_;
                            bool down00 = sBlock.isRightDown_;
                            sBlock.symbol(false, new string[] { "", "erase" }, Bias.none, true);
                            sBlock.isRightUp_ = sBlock.getRow() == top ? up00 : false;
                            sBlock.isRightDown_ = sBlock.getRow() == bottom ? down00 : false;
                        }
                        else // コメント行
                        {
                            // When the deleted comment row is the selected row or the multi-select
                            // cursor, the selection moves to the top-left block of the box and the
                            // cursor to its bottom-right block.
                            if (cBlock == cr || cBlock == multiSelectCursor)
                            {
                                blk = Block.getBlock(top, left);
                                multiSelectCursor = Block.getBlock(top + rows - 1, left + cols - 1);
                            }
                            Block.deleteRowComment(cBlock);
                        }
                    }
                }
            }
            else
            { // 通常の単数選択
                // Single block: it is cleared, and both of its vertical flags are restored.
                if (!undoMaster_.ActionChangeBlocks(new List<Block>() { blk }))
                    return;
                bool up = blk.isRightUp_;
                bool down = blk.isRightDown_;
                blk.symbol(false, new string[] { "", "erase" }, Bias.none, true);
                blk.isRightUp_ = up;
                blk.isRightDown_ = down;
            }
            // Redoの準備
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_removeBlock(); return true; }));
            documentChanged(true);
            frmStatus_.UpdateData();
            // getBlock can return null for the new anchor; in that case the selection is left as
            // it is.
            if (blk == null)
                return;
            blk.doSelect(true, true);
            Block.setMulitiselectCursor(multiSelectCursor);
        }
        // 縦線操作
        private void actions_verticalLine(bool doComplement, bool directionUp, bool doSet = true)
        {
            // Draws, removes or toggles the vertical line on the left edge of the selection. The
            // line is stored on the block to the left, at its right-lower corner. Downward it
            // joins the selected row to the row below. Upward it uses the block above as t1, which
            // joins that row to the selected one.
            Block targetBlk = Block.getLastBlock("");
            if (targetBlk == null)
                return;
            Block t1 = directionUp ? targetBlk.getNext(Bias.upper, 1) : targetBlk;
            if (t1 == null)
                return;
            int row = t1.getRow();
            // On the last row of a full 200-row grid there is no row below to join, so the command
            // is refused.
            if (row == Block.MAX_ROW - 1 && Block.MAX_ROW >= 200)
            {
                MessageBox.Show(Properties.Resources.frmBase_actions_verticalLine_MaxRowCanNotInsertVerticalLine,
                    frmHelp.AssemblyProduct_ + " - " + Properties.Resources.frmBase_actions_verticalLine_InsertLeftVerticalLine,
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // For example, MAX_ROW 60 with t1 on row 59 grows the grid to 70 rows, while MAX_ROW
            // 195 grows only to the 200-row cap.
            if (row == Block.MAX_ROW - 1 && Block.MAX_ROW < 200)
            { // Block.MAX_ROWそのものに入力中の場合は、Undo処理用のオブジェクトが登録できないので、Block.drawVerticalDirで先にフィールド拡張しておく
                int newRows = Block.MAX_ROW + appendLines_;
                Block.spread(newRows < 200 ? newRows : 200, true);
            }
            panelBlocks.ScrollControlIntoView(t1);
            // Undoの準備
            if (!undoMaster_.ActionDrawOrRemoveVertical(t1))
                return;

            Block t2 = t1.getNext(Bias.left, 1);
            if (t2 == null)
                return;
            // In toggle mode the new state is the opposite of IsTheVerticalLine_, which was read
            // by the undo step above; otherwise doSet decides. When t1 has no left neighbour,
            // getNext gives null and nothing is drawn.
            t2.addVirticalLeft(Bias.rightLower, doComplement ? !undoMaster_.IsTheVerticalLine_ : doSet, true);
            // undoのreDo処理を確定
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { actions_verticalLine(doComplement, directionUp, doSet); return true; }));
            documentChanged(true);
            // After a downward line the selection moves down one row; after an upward line it
            // moves to t1, the row above.
            Block t3 = directionUp ? t1 : t1.getNext(Bias.lower, 1);
            if (t3 == null)
                return;
            t3.doSelect(true, true);
        }
        // 横線操作
        private void actions_horizontalLine(bool doComplement, bool directionRight, bool doSet = true)
        {
            // Draws, removes or toggles a horizontal line. Rightward it acts on the selected block
            // and then selects the block to its right. Leftward it acts on the left neighbour and
            // selects that block.
            Block block = Block.getLastBlock("");
            if (block == null) return;
            Block target = directionRight ? block : block.getNext(Bias.left, 1);
            if (target == null) return;
            // The same grid growth as in actions_verticalLine (10 rows, up to 200) happens when
            // the target is on the last row.
            if (target.getRow() == Block.MAX_ROW - 1 && Block.MAX_ROW < 200)
            {  // Block.MAX_ROWそのものに入力中の場合は、Undo処理用のオブジェクトが登録できないので、Block.drawVerticalDirで先にフィールド拡張しておく
                int newRows = Block.MAX_ROW + appendLines_;
                Block.spread(newRows < 200 ? newRows : 200, true);
            }
            panelBlocks.ScrollControlIntoView(target);
            // Undoの準備
            if (!undoMaster_.ActionChangeBlocks(new List<Block>() { target }))
                return;
            // Toggle mode reads the block's current line state; otherwise doSet decides.
            bool LineDrawing = doComplement ? !target.isHorLine() : doSet;
            bool down = target.isRightDown_;
            bool up = target.isRightUp_;
            target.symbol(true, new String[] { "", "erase" }, Bias.none, true); // 線が引いてあっても、インストラクションがセットされていても消す処理
            target.isRightDown_ = down;
            target.isRightUp_ = up;
            if (LineDrawing)
                target.drawHorizon();
            target.Refresh();
            // undoのreDo処理を確定
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { actions_horizontalLine(doComplement, directionRight, doSet); return true; }));
            documentChanged(true);
            Block next = directionRight ? block.getNext(Bias.right, 1) : target;
            if (next != null)
                next.doSelect(true, true);
        }
        // 行挿入操作
        private void action_insertRow()
        {
            // Inserts one empty row at the selected row, and refuses when the grid already has 200
            // rows. After the insertion, the block now at the original row index is selected.
            // fixSideLines then pulls vertical flags from the neighbouring rows, so a line from
            // the row above continues through the new row.
            Block block = Block.getLastBlock("");
            if (block == null)
                return;
            int row = block.getRow();
            if (Block.MAX_ROW >= 200)
            {
                MessageBox.Show(ElnoNex.Properties.Resources.frmBase_action_paste_MaxRowsCanNotInsertRow, // 最大行（200行）を超えてしまうので、挿入できません。
                    frmHelp.AssemblyProduct_ + " - " + ElnoNex.Properties.Resources.frmBase_action_insertRow_InsertRow,
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Undo
            if (!undoMaster_.ActionInsertRow(block))
                return;
            panelBlocks.ScrollControlIntoView(block);
            // 行の挿入作業は複数行複数ブロック選択中は無効
            Block.removeSlectionFromLastBlock(null, true, false);
            block.insertRow(true, 1);
            Block newPos = Block.getBlock(row, block.getCol());
            if (newPos != null)
                newPos.doSelect(true, true);
            else
                block.doSelect(true, true);
            // undoのreDo処理を確定
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_insertRow(); return true; }));
            documentChanged(true);
            // 真上の行から伸びた横線がある場合の処理を行う
            fixSideLines(row /* 既存の選択行 */, 0 /* 横幅の先頭 */, false /* 消す側に回る行 */);
            panelBlocks.ScrollControlIntoView(block);
        }
        // 行削除操作
        private void action_deleteRow()
        {
            // Deletes the selected row or the multi-selected rows. A selected comment row is
            // handed to action_removeBlock. When only one row is left, the grid is reset to 10
            // empty rows and the top-left block is selected instead of deleting the row.
            Block block = Block.getLastBlock("");
            if (block == null)
                return;
            if (Block.isMultiSelection_)
            {
                // Undo実行準備と実施
                if (!undoMaster_.ActionDeleteMultiSelectedRowsAndFixSideLines())
                    return;
                Block.deleteMultiSelectedRows();
            }
            else
            {
                if (block is CommentRow)
                {
                    action_removeBlock();
                    return;
                }
                // Undo
                if (!undoMaster_.ActionDeleteRowAndFixSideLines(block))
                    return;
                if (Block.MAX_ROW > 1)
                { // 行削除の動作
                    block.deleteRow();
                }
                else
                { // 最後の行削除
                    Block.reSpread(appendLines_);  // 通常の行数の最小値の行数にリセットする
                    Block t = Block.getBlock(0, 0);
                    if (t != null)
                        t.doSelect(true, true);
                }
            }
            // undoのreDo処理を確定
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_deleteRow(); return true; }));
            documentChanged(true);
            frmStatus_.UpdateData();
            panelBlocks.Refresh();  // 行のズレが発生する場合があるので
        }
        // コメント行挿入
        private void action_insertCommentRow(string forceComment = null)
        {
            // Inserts a comment row and edits it. On redo, forceComment carries the text entered
            // the first time, so the editor dialog is not shown again. Cancelling the editor
            // undoes the insertion.
            Block block = Block.getLastBlock("");
            if (block == null)
                return;
            // The grid holds at most 400 comment rows.
            if (CommentRow.cntRow_.Count >= 400)
            {
                MessageBox.Show(ElnoNex.Properties.Resources.frmBase_action_paste_MaxCommentLinesCanNotInsertNext,
                    frmHelp.AssemblyProduct_ + " - " + ElnoNex.Properties.Resources.frmBase_action_insertCommentRow_InsertCommentLine,
                    MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            if (!undoMaster_.ActionInsertCommentRow("", null))
                return;
            // action_editCommentRow returns null unless the selection is a comment row, so this
            // step depends on the insertion having selected the new row. Undo is turned off in
            // that call because the insertion has already been recorded.
            CommentRow cr = action_editCommentRow(false /*prepareForUndo*/, forceComment);
            if (cr == null)
            {
                undoMaster_.setReDoPreparation(null);
                undoMaster_.DoUndo();
                return;
            }
            string comment = cr.Comment_;
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_insertCommentRow(comment); return true; }));
            documentChanged(true);
        }
        // コメント行の編集・追加
        private CommentRow action_editCommentRow(bool prepareForUndo = true, string forceComment = null)
        {
            // Edits the selected comment row and returns null for any other selection. With
            // forceComment the text is applied directly, as redo does. Otherwise an editor placed
            // exactly over the row, at the row's size, asks for the text. Cancel drops the pending
            // undo step and returns null.
            Block block = Block.getLastBlock("");
            if (block == null)
                return null;
            CommentRow cr = block as CommentRow;
            if (cr == null)
                return null;
            if (prepareForUndo)
            {
                if (!undoMaster_.ActionEditCommentRow(ref cr))
                    return null;
            }
            panelBlocks.ScrollControlIntoView(cr);
            if (forceComment != null)
            {
                cr.replaceRowComment(forceComment);
                if (prepareForUndo)
                    undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_editCommentRow(prepareForUndo, forceComment); return true; }));
                return cr;
            }

            frmCommentRowEditor frmCommentEditor = new frmCommentRowEditor();
            frmCommentEditor.Location = panelBlocks.PointToScreen(cr.Location);
            frmCommentEditor.Size = cr.Size;
            frmCommentEditor.Comment_ = cr.Comment_;

            if (frmCommentEditor.ShowDialog() == DialogResult.OK)
            {
                string comment = frmCommentEditor.Comment_;
                cr.replaceRowComment(comment);
                if (prepareForUndo)
                    undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_editCommentRow(prepareForUndo, comment); return true; }));
                documentChanged(true);
                return cr;
            }
            if (prepareForUndo)
                undoMaster_.Clear(true, true);
            return null;
        }
        // a接点とb接点、LDP(立ち上がりパルス)とLDF(立下りパルス)を入れる！
        public void action_switchInstr2Complement()
        {
            // Replaces the selected instruction with its complement type and keeps its operands.
            // Types for which GetInsComplementType returns invalid are left alone.
            Block block = Block.getLastBlock("");
            if (block == null || block is CommentRow)
                return;
            PLC_Instruction ins = PLC_Instruction.GetNewInstruction(block.StrIns_);
            if (ins == null || ins.Type_ == PLC_Instruction.InsType.invalid)
                return;
            PLC_Instruction.InsType complementType = PLC_Instruction.GetInsComplementType(ins.Type_);
            if (complementType == PLC_Instruction.InsType.invalid)
                return;
            ins.Type_ = complementType;
            // The block comment is rebuilt for the new type from the block's current comment.
            string r_Comment = ins.GetBlockComment(block.Comment_);
            // Undoの準備
            if (!undoMaster_.ActionChangeBlocks(new List<Block>() { block }))
                return;

            block.symbol(true, new string[] { r_Comment, ins.InsName(), ins.Oper1_?.ToString(), ins.Oper2_?.ToString(),
                ins.Oper3_?.ToString() }, Bias.none, false);
            // undoのreDo処理を確定
            undoMaster_.setReDoPreparation(new UndoReDoAction(() => { action_switchInstr2Complement(); return true; }));
            documentChanged(true);
        }
        /// <summary>
        /// Selects the first block and scrolls to the top of the panel.
        /// </summary>
        private void action_GoAndScrollTop()
        {
            Block block = Block.getBlock(0, 0);
            if (block == null) return;
            block.doSelect(true, true);
            panelBlocks.AutoScrollPosition = new Point(0, 0);
        }
        private void action_GoAndScrollEnd()
        {
            // Selects the first block of the last row. The scroll position is given as
            // int.MaxValue, and the panel limits it to its bottom.
            Block block = Block.getBlock(Block.MAX_ROW - 1, 0);
            if (block == null) return;
            block.doSelect(true, true);
            panelBlocks.AutoScrollPosition = new Point(0, int.MaxValue);
        }
        /// <summary>
        /// Opens the operand comment editor modally, restoring its last size first and keeping its
        /// new size afterwards.
        /// </summary>
        private void action_OperCommEditor()
        {
            using (frmOperandCommNamesEditor frm = new frmOperandCommNamesEditor())
            {
                if (sizeFRMopCommNamesEditor_.Height > 100)
                    frm.Size = sizeFRMopCommNamesEditor_;
                frm.ShowDialog(this);
                sizeFRMopCommNamesEditor_ = frm.Size;
            }
        }
        /// <summary>
        /// The status window is reused: it is shown owned by this form the first time and activated
        /// on later calls.
        /// </summary>
        private void action_StatusOfUse()
        {
            if (!frmStatus_.Visible)
                frmStatus_.Show(this);
            else
                frmStatus_.Activate();
        }
        /// <summary>
        /// Toggles operand tooltips. The button image shows the state a click will switch to, and
        /// the choice is stored in settings, which FormClosing saves.
        /// </summary>
        private void action_SwitchToolTipDisplay()
        {
            if (PLC_DisplayToolTip.EnableShowNValue_)
            {
                toolStripButtonSwitchToolTipDisplay.Image = Properties.Resources.icon32x32_ToolTipDiplay_ON;
                PLC_DisplayToolTip.EnableShowNValue_ = false;
            }
            else
            {
                toolStripButtonSwitchToolTipDisplay.Image = Properties.Resources.icon32x32_ToolTipDiplay_OFF;
                PLC_DisplayToolTip.EnableShowNValue_ = true;
            }
            Properties.Settings.Default.EnableToolTipCharacterDisplay = PLC_DisplayToolTip.EnableShowNValue_;
        }
        /// <summary>
        /// Default and Japanese switch to English, and English switches to Japanese. Any other
        /// language value leaves everything as it is.
        /// </summary>
        private void action_SwitchLanguage()
        {
            Language lang = Language.English;
            switch (Program.ActiveLanguage_)
            {
                case Language.Default:
                case Language.Japanese:
                    lang = Language.English;
                    break;
                case Language.English:
                    lang = Language.Japanese;
                    break;
                default:
                    return;
            }
            setAppLanguage(lang);
        }
        /// <summary>
        /// The help window is reused: it is shown the first time and brought forward on later
        /// calls.
        /// </summary>
        private void action_Help()
        {
            if (!frmHelp_.Visible)
                frmHelp_.Show(this);
            else
                frmHelp_.Activate();
        }
        // フォームロード
        private void frmBase_Load(object sender, EventArgs e)
        {
            // The grid and the row-number column are created when the form loads, before Shown
            // selects the first block.
            Block.init(this);
            RowNumber.init(this);
        }
        // フォームが表示された後
        private void frmBase_Shown(object sender, EventArgs e)
        {
            {// ここのブロックは初期化中にブロックそのものを使うので、undoMaster_の処理に入れない
                Block.getBlock(0, 0).doSelect(true, true);
                Block.defaultScreen(7);
            }
            //*********************************************
            // ファイルがダブルクリックで開かれた時の処理
            //*********************************************
            string[] cmdLine = Environment.GetCommandLineArgs();
            // cmdLineでは、[0]番目にはElnoNex.exeを含むパスが入り、[1]番目にファイル情報、[2]番目以降は"マルチとなる"
            if (cmdLine.Length < 2) return;
            // Takes the first argument that ends in the document extension. The comparison is
            // case-sensitive, so '.FSB' is not picked.
            string fName = cmdLine.FirstOrDefault(x => x.EndsWith(defFileExtention));
            if (!string.IsNullOrEmpty(fName) && File.Exists(fName))
            {
                // The same load sequence as action_openFile, run directly here instead of through
                // BeginInvoke.
                undoMaster_.ClearAll();
                string aFName = SerializeBlock.setFormFromSB(fName);
                this.openFile2Text(aFName);
                updateAllBlockOpCommentName(true);
                frmStatus_.UpdateData();
                documentChanged(false);
                // The file's path and folder are stored only when loading produced a name for the
                // title.
                if (!string.IsNullOrEmpty(aFName))
                {
                    fullFileNameWithPath_ = fName;
                    Properties.Settings.Default.PassSetting = Path.GetDirectoryName(fullFileNameWithPath_);
                    Properties.Settings.Default.Save();
                }
            }
        }
        // 終了時処理
        private void frmBase_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling at the save prompt keeps the form open. Settings are saved whether or not
            // the form goes on to close.
            if (!canActionContinue_FileChangedCheck(ElnoNex.Properties.Resources.frmBase_frmBase_FormClosing_END))
                e.Cancel = true;
            Properties.Settings.Default.Save();
        }
        // マウスホィール処理：画面内にフォーカスがないときも、全体を上下に移動できてしまうことの再現防止策
        private void frmBase_MouseWheel(object sender, MouseEventArgs e)
        {
            panelBlocks.Focus();
        }
        // Undo関連のプロパティのアクティブ状態が変わったときの処理
        private void UndoMaster_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Buttons and menu items mirror IsReadyForUndo_ and IsReadyForReDo_. The event data is
            // not read, so the constructor can pass null.
            toolStripButtonUndo.Enabled = undoMaster_.IsReadyForUndo_;
            toolStripButtonReDo.Enabled = undoMaster_.IsReadyForReDo_;
            ToolStripMenuItemUndo.Enabled = undoMaster_.IsReadyForUndo_;
            ToolStripMenuItemReDo.Enabled = undoMaster_.IsReadyForReDo_;
        }
        // 符号コメント名が変更された時に、個別ブロックに反映させる
        private void OpCommentName_Changed(object sender, EventArgs e)
        {
            // Applies a changed operand comment to every block that uses that operand. Matching
            // follows updateBlockOpCommentName: CNT blocks match only C operands and other
            // counter/timer blocks only T operands, both compared by Value_. Other blocks match
            // only when they have exactly one operand and it equals the changed one.
            PLC_Operand.OpCommentNameChangedEventArgs opCommentChangedArgs = e as PLC_Operand.OpCommentNameChangedEventArgs;
            if (opCommentChangedArgs == null || opCommentChangedArgs.op_ == null || opCommentChangedArgs.op_.Type_ == PLC_Operand.OpType.invalid)
                return;
            Block lastBlock = Block.getLastBlock("");
            foreach (Control c in panelBlocks.Controls)
            {
                Block blk = c as Block;
                if (blk != null && !(blk is CommentRow) && blk.StrIns_ != null && !string.IsNullOrEmpty(blk.StrIns_[0]))
                {
                    PLC_Instruction ins = PLC_Instruction.GetNewInstruction(blk.StrIns_);
                    if (ins.Type_ != PLC_Instruction.InsType.invalid && ins.NumOfOperands() >= 1)
                    {
                        if (PLC_Instruction.GroupCounterTimer_.Contains(ins.Type_))
                        {
                            if (ins.Type_ == PLC_Instruction.InsType.CNT)
                            {
                                if (opCommentChangedArgs.op_.Type_ != PLC_Operand.OpType.C)
                                    continue;
                            }
                            else if (opCommentChangedArgs.op_.Type_ != PLC_Operand.OpType.T)
                                continue;
                            if (opCommentChangedArgs.op_.Value_ != ins.Oper1_.Value_)
                                continue;
                        }
                        else if (!(ins.NumOfOperands() == 1 && PLC_Operand.Equals(ins.Oper1_, opCommentChangedArgs.op_)))
                            continue;
                        // The selected block is reselected so its displayed state follows the new
                        // comment. The document is marked changed even when no block matched.
                        blk.Comment_ = opCommentChangedArgs.newCommentName_;
                        if (blk == lastBlock)
                            lastBlock.doSelect(true, true);
                        else
                            blk.Refresh();
                    }
                }
            }
            documentChanged(true);
        }
        /// <summary>
        /// The toolbar and menu handlers below only forward to the action methods.
        /// </summary>
        private void 新規作成NToolStripButton_Click(object sender, EventArgs e)
        {
            action_newFile();
        }

        private void 開くOToolStripButton_Click(object sender, EventArgs e)
        {
            action_openFile();
        }

        /// <summary>
        /// This button and the Save As menu item ask for a file name. toolStripButtonSave and the
        /// Save menu item write to the current path.
        /// </summary>
        private void 上書き保存SToolStripButton_Click(object sender, EventArgs e)
        {
            action_saveFile(true);
        }
        private void toolStripButtonSave_Click(object sender, EventArgs e)
        {
            action_saveFile(false);
        }
        private void ヘルプLToolStripButton_Click(object sender, EventArgs e)
        {
            action_Help();
        }
        private void toolStripButtonOperCommEditor_Click(object sender, EventArgs e)
        {
            action_OperCommEditor();
        }
        private void toolStripButtonStatusOfUse_Click(object sender, EventArgs e)
        {
            action_StatusOfUse();
        }
        /// <summary>
        /// Each instruction button passes an empty instruction of one type with allInsMode false,
        /// so the dialog opens in its single-type mode at the operand-only size.
        /// </summary>
        private void toolStripButtonContNO_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LD, null, null, null), false);
        }

        private void toolStripButtonContNC_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LDB, null, null, null), false);
        }

        private void toolStripButtonEdgeUp_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LDP, null, null, null), false);
        }

        private void toolStripButtonEdgeDown_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LDF, null, null, null), false);
        }

        private void toolStripButtonCoil_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.OUT, null, null, null), false);
        }

        private void toolStripButtonCoilBar_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.OUB, null, null, null), false);
        }

        private void toolStripButtonCNT_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.CNT, null, null, null), false);
        }

        private void toolStripButtonTMR_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.TMR, null, null, null), false);
        }

        private void toolStripButtonTMH_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.TMH, null, null, null), false);
        }

        private void toolStripButtonTMS_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.TMS, null, null, null), false);
        }

        private void toolStripButtonTMI_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.TMI, null, null, null), false);
        }
        private void toolStripButtonPulse_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.PLS, null, null, null), false);
        }

        private void toolStripButtonJOG_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.JOG, null, null, null), false);
        }

        private void toolStripButtonEND_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.END, null, null, null), false);
        }

        private void toolStripButtonDIFU_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.DIFU, null, null, null), false);
        }

        private void toolStripButtonDIFD_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.DIFD, null, null, null), false);
        }

        private void toolStripButtonKEEP_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.KEEP, null, null, null), false);
        }

        private void toolStripButtonSET_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.SET, null, null, null), false);
        }

        private void toolStripButtonRES_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.RES, null, null, null), false);
        }

        private void toolStripButtonLDA_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LDA, null, null, null), false);
        }

        private void toolStripButtonSTA_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.STA, null, null, null), false);
        }

        private void toolStripButtonMOV_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.MOV, null, null, null), false);
        }

        private void toolStripButtonCMP_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.CMP, null, null, null), false);
        }

        private void toolStripButtonINC_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.INC, null, null, null), false);
        }

        private void toolStripButtonDEC_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.DEC, null, null, null), false);
        }

        private void toolStripButtonADD_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.ADD, null, null, null), false);
        }

        private void toolStripButtonSUB_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.SUB, null, null, null), false);
        }

        private void toolStripButtonMUL_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.MUL, null, null, null), false);
        }

        private void toolStripButtonDIV_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.DIV, null, null, null), false);
        }

        private void toolStripButtonRemoveBlock_Click(object sender, EventArgs e)
        {
            action_removeBlock();
        }
        /// <summary>
        /// The palette button opens the full dialog (allInsMode true) with LD preselected, the same
        /// as the Return key.
        /// </summary>
        private void toolStripButtonRelayPallet_Click(object sender, EventArgs e)
        {
            addInstructionWithDialog(new PLC_Instruction(PLC_Instruction.InsType.LD, null, null, null), true);
        }
        private void toolStripButtonDrawVertical_Click(object sender, EventArgs e)
        {
            actions_verticalLine(false /* 補完 */, false /* 下方向 */);
        }
        /// <summary>
        /// Removal is the same vertical-line command called with doSet false.
        /// </summary>
        private void toolStripButtonRemoveVertical_Click(object sender, EventArgs e)
        {
            actions_verticalLine(false /* 補完 */, false /* 下方向 */, false /* 消す側 */);
        }
        private void toolStripButtonRelayHorizon_Click(object sender, EventArgs e)
        {
            actions_horizontalLine(false /* 補完 */, true /* 右方向 */);
        }
        private void toolStripButtonInsertRow_Click(object sender, EventArgs e)
        {
            action_insertRow();
        }
        /// <summary>
        /// Handler for the delete-row button, wired in InitializeComponent.
        /// </summary>
        private void deleteRow(object sender, EventArgs e)
        {
            action_deleteRow();
        }
        private void toolStripButtonInsertCommentRow_Click(object sender, EventArgs e)
        {
            action_insertCommentRow();
        }
        private void toolStripButtonEditCommentRow_Click(object sender, EventArgs e)
        {
            action_editCommentRow();
        }
        /// <summary>
        /// Builds the PLC program from the grid in a fixed order: reset RgList, build nodes, build
        /// relay groups, then generate. An errMsgException can carry the block where the error was
        /// found; that block is selected before the message box appears. The wait cursor is reset
        /// both on success and on that error.
        /// </summary>
        private void makePlcProgram(object sender, EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                RgList.init();
                Node.set();
                RelayGroup.set();
                RgList.makePLC("", false);
                Cursor.Current = Cursors.Default;
            }
            catch (errMsgException err)
            {
                Cursor.Current = Cursors.Default;
                if (err.blk_ != null)
                    err.blk_.doSelect(true, true);
                MessageBox.Show(err.Message, ElnoNex.Properties.Resources.frmBase_makePlcProgram_ErrorMessage, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        private void 切り取りUToolStripButton_Click(object sender, EventArgs e)
        {
            action_cut();
        }

        private void コピーCToolStripButton_Click(object sender, EventArgs e)
        {
            action_copy();
        }

        private void 貼り付けPToolStripButton_Click(object sender, EventArgs e)
        {
            action_paste();
        }
        private void toolStripButtonUndo_Click(object sender, EventArgs e)
        {
            action_Undo();
        }

        private void toolStripButtonReDo_Click(object sender, EventArgs e)
        {
            action_Redo();
        }
        private void toolStripButtonPrint_Click(object sender, EventArgs e)
        {
            printerMaster_.Print(panelBlocks);
        }
        private void toolStripButtonSwitchToolTipDisplay_Click(object sender, EventArgs e)
        {
            action_SwitchToolTipDisplay();
        }
        private void toolStripButtonSwitchLanguage_Click(object sender, EventArgs e)
        {
            action_SwitchLanguage();
        }
        // ショートカットキー処理
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // アプリケーションメニュー(C# Menu key)はContextMenuStripを開く
            if ((keyData & Keys.KeyCode) == Keys.Apps)
            {
                // The Apps (menu) key opens the context menu at the mouse position.
                contextMenuStrip.Show(Cursor.Position);
                return true;
            }

            // A key that KeyShortcut cannot map is reported as not handled right away, without
            // passing it to the base class.
            KeyShortcut shortcut = KeyShortcut.getShortcut(keyData);
            ActionData actionData;
            if (shortcut == null) return false;

            // Table entries take precedence over instruction keys. An entry with a null action
            // falls through to the next check.
            if (shortcuts_.TryGetValue(shortcut, out actionData) && actionData.action != null)
            {
                actionData.action();
                return true;
            }

            // A key with no table entry can still map to an instruction type, which opens the
            // single-type dialog.
            PLC_Instruction.InsType insType = PLC_Instruction.GetInsType(shortcut);
            if (insType != PLC_Instruction.InsType.invalid)
            {
                addInstructionWithDialog(new PLC_Instruction(insType, null, null, null), false);
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// printerMaster_ is disposed together with the designer components when the form is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (printerMaster_ != null)
                    printerMaster_.Dispose();
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Designer-generated layout. The context menu items reuse the toolbar's Click handlers for
        /// New, Open, Save As, Save, Print, Cut, Copy, Paste, Remove, Undo, Redo and Palette, so
        /// both paths run the same action methods. The tooltip and language images set here are
        /// replaced in the constructor according to the saved setting and the active language.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmBase));
            this.toolStripMain = new System.Windows.Forms.ToolStrip();
            this.新規作成NToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.開くOToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.上書き保存SToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSave = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonPrint = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.切り取りUToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.コピーCToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.貼り付けPToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonRemoveBlock = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonUndo = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonReDo = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonRelayPallet = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonDrawVertical = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonRemoveVertical = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonRelayHorizon = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonInsertRow = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDeleteRow = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonInsertCommentRow = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEditCommentRow = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonOperCommEditor = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonStatusOfUse = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonMakeProgram = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonSwitchToolTipDisplay = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator16 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonSwitchLanguage = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator17 = new System.Windows.Forms.ToolStripSeparator();
            this.ヘルプLToolStripButton = new System.Windows.Forms.ToolStripButton();
            this.panelBlocks = new System.Windows.Forms.Panel();
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.ファイルToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemNewFile = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemOpenFile = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemFileSaveAs = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemFileSave = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemPrint = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator15 = new System.Windows.Forms.ToolStripSeparator();
            this.ToolStripMenuItemCut = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemCopy = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemPaste = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemRemoveBlock = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
            this.ToolStripMenuItemUndo = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripMenuItemReDo = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.ToolStripMenuItemPallet = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripInstructions = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonContNO = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonContNC = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEdgeUp = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonEdgeDown = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonCoil = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonCoilBar = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonCNT = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonTMR = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonTMH = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonTMS = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonTMI = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonPulse = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonJOG = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonEND = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonDIFU = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDIFD = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonKEEP = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSET = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonRES = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonLDA = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSTA = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonMOV = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonCMP = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonINC = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDEC = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonADD = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSUB = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonMUL = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonDIV = new System.Windows.Forms.ToolStripButton();
            this.toolStripMain.SuspendLayout();
            this.contextMenuStrip.SuspendLayout();
            this.toolStripInstructions.SuspendLayout();
            this.SuspendLayout();

            resources.ApplyResources(this.toolStripMain, "toolStripMain");
            this.toolStripMain.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.toolStripMain.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.新規作成NToolStripButton,
                this.開くOToolStripButton,
                this.上書き保存SToolStripButton,
                this.toolStripButtonSave,
                this.toolStripButtonPrint,
                this.toolStripSeparator2,
                this.切り取りUToolStripButton,
                this.コピーCToolStripButton,
                this.貼り付けPToolStripButton,
                this.toolStripButtonRemoveBlock,
                this.toolStripSeparator,
                this.toolStripButtonUndo,
                this.toolStripButtonReDo,
                this.toolStripSeparator12,
                this.toolStripButtonRelayPallet,
                this.toolStripSeparator3,
                this.toolStripButtonDrawVertical,
                this.toolStripButtonRemoveVertical,
                this.toolStripButtonRelayHorizon,
                this.toolStripButtonInsertRow,
                this.toolStripButtonDeleteRow,
                this.toolStripSeparator4,
                this.toolStripButtonInsertCommentRow,
                this.toolStripButtonEditCommentRow,
                this.toolStripButtonOperCommEditor,
                this.toolStripSeparator11,
                this.toolStripButtonStatusOfUse,
                this.toolStripSeparator5,
                this.toolStripButtonMakeProgram,
                this.toolStripSeparator1,
                this.toolStripButtonSwitchToolTipDisplay,
                this.toolStripSeparator16,
                this.toolStripButtonSwitchLanguage,
                this.toolStripSeparator17,
                this.ヘルプLToolStripButton});
            this.toolStripMain.Name = "toolStripMain";

            resources.ApplyResources(this.新規作成NToolStripButton, "新規作成NToolStripButton");
            this.新規作成NToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.新規作成NToolStripButton.Name = "新規作成NToolStripButton";
            this.新規作成NToolStripButton.Click += new System.EventHandler(this.新規作成NToolStripButton_Click);

            resources.ApplyResources(this.開くOToolStripButton, "開くOToolStripButton");
            this.開くOToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.開くOToolStripButton.Name = "開くOToolStripButton";
            this.開くOToolStripButton.Click += new System.EventHandler(this.開くOToolStripButton_Click);

            resources.ApplyResources(this.上書き保存SToolStripButton, "上書き保存SToolStripButton");
            this.上書き保存SToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.上書き保存SToolStripButton.Name = "上書き保存SToolStripButton";
            this.上書き保存SToolStripButton.Click += new System.EventHandler(this.上書き保存SToolStripButton_Click);

            resources.ApplyResources(this.toolStripButtonSave, "toolStripButtonSave");
            this.toolStripButtonSave.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSave.Name = "toolStripButtonSave";
            this.toolStripButtonSave.Click += new System.EventHandler(this.toolStripButtonSave_Click);

            resources.ApplyResources(this.toolStripButtonPrint, "toolStripButtonPrint");
            this.toolStripButtonPrint.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPrint.Name = "toolStripButtonPrint";
            this.toolStripButtonPrint.Click += new System.EventHandler(this.toolStripButtonPrint_Click);

            resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
            this.toolStripSeparator2.Name = "toolStripSeparator2";

            resources.ApplyResources(this.切り取りUToolStripButton, "切り取りUToolStripButton");
            this.切り取りUToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.切り取りUToolStripButton.Name = "切り取りUToolStripButton";
            this.切り取りUToolStripButton.Click += new System.EventHandler(this.切り取りUToolStripButton_Click);

            resources.ApplyResources(this.コピーCToolStripButton, "コピーCToolStripButton");
            this.コピーCToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.コピーCToolStripButton.Name = "コピーCToolStripButton";
            this.コピーCToolStripButton.Click += new System.EventHandler(this.コピーCToolStripButton_Click);

            resources.ApplyResources(this.貼り付けPToolStripButton, "貼り付けPToolStripButton");
            this.貼り付けPToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.貼り付けPToolStripButton.Name = "貼り付けPToolStripButton";
            this.貼り付けPToolStripButton.Click += new System.EventHandler(this.貼り付けPToolStripButton_Click);

            resources.ApplyResources(this.toolStripButtonRemoveBlock, "toolStripButtonRemoveBlock");
            this.toolStripButtonRemoveBlock.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRemoveBlock.Name = "toolStripButtonRemoveBlock";
            this.toolStripButtonRemoveBlock.Click += new System.EventHandler(this.toolStripButtonRemoveBlock_Click);

            resources.ApplyResources(this.toolStripSeparator, "toolStripSeparator");
            this.toolStripSeparator.Name = "toolStripSeparator";

            resources.ApplyResources(this.toolStripButtonUndo, "toolStripButtonUndo");
            this.toolStripButtonUndo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonUndo.Name = "toolStripButtonUndo";
            this.toolStripButtonUndo.Click += new System.EventHandler(this.toolStripButtonUndo_Click);

            resources.ApplyResources(this.toolStripButtonReDo, "toolStripButtonReDo");
            this.toolStripButtonReDo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonReDo.Name = "toolStripButtonReDo";
            this.toolStripButtonReDo.Click += new System.EventHandler(this.toolStripButtonReDo_Click);

            resources.ApplyResources(this.toolStripSeparator12, "toolStripSeparator12");
            this.toolStripSeparator12.Name = "toolStripSeparator12";

            resources.ApplyResources(this.toolStripButtonRelayPallet, "toolStripButtonRelayPallet");
            this.toolStripButtonRelayPallet.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRelayPallet.Name = "toolStripButtonRelayPallet";
            this.toolStripButtonRelayPallet.Click += new System.EventHandler(this.toolStripButtonRelayPallet_Click);

            resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
            this.toolStripSeparator3.Name = "toolStripSeparator3";

            resources.ApplyResources(this.toolStripButtonDrawVertical, "toolStripButtonDrawVertical");
            this.toolStripButtonDrawVertical.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDrawVertical.Name = "toolStripButtonDrawVertical";
            this.toolStripButtonDrawVertical.Click += new System.EventHandler(this.toolStripButtonDrawVertical_Click);

            resources.ApplyResources(this.toolStripButtonRemoveVertical, "toolStripButtonRemoveVertical");
            this.toolStripButtonRemoveVertical.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRemoveVertical.Name = "toolStripButtonRemoveVertical";
            this.toolStripButtonRemoveVertical.Click += new System.EventHandler(this.toolStripButtonRemoveVertical_Click);

            resources.ApplyResources(this.toolStripButtonRelayHorizon, "toolStripButtonRelayHorizon");
            this.toolStripButtonRelayHorizon.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRelayHorizon.Name = "toolStripButtonRelayHorizon";
            this.toolStripButtonRelayHorizon.Click += new System.EventHandler(this.toolStripButtonRelayHorizon_Click);

            resources.ApplyResources(this.toolStripButtonInsertRow, "toolStripButtonInsertRow");
            this.toolStripButtonInsertRow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonInsertRow.Name = "toolStripButtonInsertRow";
            this.toolStripButtonInsertRow.Click += new System.EventHandler(this.toolStripButtonInsertRow_Click);

            resources.ApplyResources(this.toolStripButtonDeleteRow, "toolStripButtonDeleteRow");
            this.toolStripButtonDeleteRow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDeleteRow.Name = "toolStripButtonDeleteRow";
            this.toolStripButtonDeleteRow.Click += new System.EventHandler(this.deleteRow);

            resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
            this.toolStripSeparator4.Name = "toolStripSeparator4";

            resources.ApplyResources(this.toolStripButtonInsertCommentRow, "toolStripButtonInsertCommentRow");
            this.toolStripButtonInsertCommentRow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonInsertCommentRow.Name = "toolStripButtonInsertCommentRow";
            this.toolStripButtonInsertCommentRow.Click += new System.EventHandler(this.toolStripButtonInsertCommentRow_Click);

            resources.ApplyResources(this.toolStripButtonEditCommentRow, "toolStripButtonEditCommentRow");
            this.toolStripButtonEditCommentRow.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEditCommentRow.Name = "toolStripButtonEditCommentRow";
            this.toolStripButtonEditCommentRow.Click += new System.EventHandler(this.toolStripButtonEditCommentRow_Click);

            resources.ApplyResources(this.toolStripButtonOperCommEditor, "toolStripButtonOperCommEditor");
            this.toolStripButtonOperCommEditor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonOperCommEditor.Name = "toolStripButtonOperCommEditor";
            this.toolStripButtonOperCommEditor.Click += new System.EventHandler(this.toolStripButtonOperCommEditor_Click);

            resources.ApplyResources(this.toolStripSeparator11, "toolStripSeparator11");
            this.toolStripSeparator11.Name = "toolStripSeparator11";

            resources.ApplyResources(this.toolStripButtonStatusOfUse, "toolStripButtonStatusOfUse");
            this.toolStripButtonStatusOfUse.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonStatusOfUse.Name = "toolStripButtonStatusOfUse";
            this.toolStripButtonStatusOfUse.Click += new System.EventHandler(this.toolStripButtonStatusOfUse_Click);

            resources.ApplyResources(this.toolStripSeparator5, "toolStripSeparator5");
            this.toolStripSeparator5.Name = "toolStripSeparator5";

            resources.ApplyResources(this.toolStripButtonMakeProgram, "toolStripButtonMakeProgram");
            this.toolStripButtonMakeProgram.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonMakeProgram.Name = "toolStripButtonMakeProgram";
            this.toolStripButtonMakeProgram.Click += new System.EventHandler(this.makePlcProgram);

            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.toolStripSeparator1.Name = "toolStripSeparator1";

            resources.ApplyResources(this.toolStripButtonSwitchToolTipDisplay, "toolStripButtonSwitchToolTipDisplay");
            this.toolStripButtonSwitchToolTipDisplay.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSwitchToolTipDisplay.Image = global::ElnoNex.Properties.Resources.icon32x32_ToolTipDiplay_ON;
            this.toolStripButtonSwitchToolTipDisplay.Name = "toolStripButtonSwitchToolTipDisplay";
            this.toolStripButtonSwitchToolTipDisplay.Click += new System.EventHandler(this.toolStripButtonSwitchToolTipDisplay_Click);

            resources.ApplyResources(this.toolStripSeparator16, "toolStripSeparator16");
            this.toolStripSeparator16.Name = "toolStripSeparator16";

            resources.ApplyResources(this.toolStripButtonSwitchLanguage, "toolStripButtonSwitchLanguage");
            this.toolStripButtonSwitchLanguage.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSwitchLanguage.Image = global::ElnoNex.Properties.Resources.icon32x32_Lang_EN;
            this.toolStripButtonSwitchLanguage.Name = "toolStripButtonSwitchLanguage";
            this.toolStripButtonSwitchLanguage.Click += new System.EventHandler(this.toolStripButtonSwitchLanguage_Click);

            resources.ApplyResources(this.toolStripSeparator17, "toolStripSeparator17");
            this.toolStripSeparator17.Name = "toolStripSeparator17";

            resources.ApplyResources(this.ヘルプLToolStripButton, "ヘルプLToolStripButton");
            this.ヘルプLToolStripButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.ヘルプLToolStripButton.Name = "ヘルプLToolStripButton";
            this.ヘルプLToolStripButton.Click += new System.EventHandler(this.ヘルプLToolStripButton_Click);

            resources.ApplyResources(this.panelBlocks, "panelBlocks");
            this.panelBlocks.CausesValidation = false;
            this.panelBlocks.Name = "panelBlocks";

            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.ファイルToolStripMenuItem,
                this.toolStripSeparator15,
                this.ToolStripMenuItemCut,
                this.ToolStripMenuItemCopy,
                this.ToolStripMenuItemPaste,
                this.ToolStripMenuItemRemoveBlock,
                this.toolStripSeparator13,
                this.ToolStripMenuItemUndo,
                this.ToolStripMenuItemReDo,
                this.toolStripSeparator14,
                this.ToolStripMenuItemPallet});
            this.contextMenuStrip.Name = "contextMenuStrip";

            resources.ApplyResources(this.ファイルToolStripMenuItem, "ファイルToolStripMenuItem");
            this.ファイルToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.ToolStripMenuItemNewFile,
                this.ToolStripMenuItemOpenFile,
                this.ToolStripMenuItemFileSaveAs,
                this.toolStripMenuItemFileSave,
                this.ToolStripMenuItemPrint});
            this.ファイルToolStripMenuItem.Name = "ファイルToolStripMenuItem";

            resources.ApplyResources(this.ToolStripMenuItemNewFile, "ToolStripMenuItemNewFile");
            this.ToolStripMenuItemNewFile.Name = "ToolStripMenuItemNewFile";
            this.ToolStripMenuItemNewFile.Click += new System.EventHandler(this.新規作成NToolStripButton_Click);

            resources.ApplyResources(this.ToolStripMenuItemOpenFile, "ToolStripMenuItemOpenFile");
            this.ToolStripMenuItemOpenFile.Name = "ToolStripMenuItemOpenFile";
            this.ToolStripMenuItemOpenFile.Click += new System.EventHandler(this.開くOToolStripButton_Click);

            resources.ApplyResources(this.ToolStripMenuItemFileSaveAs, "ToolStripMenuItemFileSaveAs");
            this.ToolStripMenuItemFileSaveAs.Name = "ToolStripMenuItemFileSaveAs";
            this.ToolStripMenuItemFileSaveAs.Click += new System.EventHandler(this.上書き保存SToolStripButton_Click);

            resources.ApplyResources(this.toolStripMenuItemFileSave, "toolStripMenuItemFileSave");
            this.toolStripMenuItemFileSave.Name = "toolStripMenuItemFileSave";
            this.toolStripMenuItemFileSave.Click += new System.EventHandler(this.toolStripButtonSave_Click);

            resources.ApplyResources(this.ToolStripMenuItemPrint, "ToolStripMenuItemPrint");
            this.ToolStripMenuItemPrint.Name = "ToolStripMenuItemPrint";
            this.ToolStripMenuItemPrint.Click += new System.EventHandler(this.toolStripButtonPrint_Click);

            resources.ApplyResources(this.toolStripSeparator15, "toolStripSeparator15");
            this.toolStripSeparator15.Name = "toolStripSeparator15";

            resources.ApplyResources(this.ToolStripMenuItemCut, "ToolStripMenuItemCut");
            this.ToolStripMenuItemCut.Name = "ToolStripMenuItemCut";
            this.ToolStripMenuItemCut.Click += new System.EventHandler(this.切り取りUToolStripButton_Click);

            resources.ApplyResources(this.ToolStripMenuItemCopy, "ToolStripMenuItemCopy");
            this.ToolStripMenuItemCopy.Name = "ToolStripMenuItemCopy";
            this.ToolStripMenuItemCopy.Click += new System.EventHandler(this.コピーCToolStripButton_Click);

            resources.ApplyResources(this.ToolStripMenuItemPaste, "ToolStripMenuItemPaste");
            this.ToolStripMenuItemPaste.Name = "ToolStripMenuItemPaste";
            this.ToolStripMenuItemPaste.Click += new System.EventHandler(this.貼り付けPToolStripButton_Click);

            resources.ApplyResources(this.ToolStripMenuItemRemoveBlock, "ToolStripMenuItemRemoveBlock");
            this.ToolStripMenuItemRemoveBlock.Name = "ToolStripMenuItemRemoveBlock";
            this.ToolStripMenuItemRemoveBlock.Click += new System.EventHandler(this.toolStripButtonRemoveBlock_Click);

            resources.ApplyResources(this.toolStripSeparator13, "toolStripSeparator13");
            this.toolStripSeparator13.Name = "toolStripSeparator13";

            resources.ApplyResources(this.ToolStripMenuItemUndo, "ToolStripMenuItemUndo");
            this.ToolStripMenuItemUndo.Name = "ToolStripMenuItemUndo";
            this.ToolStripMenuItemUndo.Click += new System.EventHandler(this.toolStripButtonUndo_Click);

            resources.ApplyResources(this.ToolStripMenuItemReDo, "ToolStripMenuItemReDo");
            this.ToolStripMenuItemReDo.Name = "ToolStripMenuItemReDo";
            this.ToolStripMenuItemReDo.Click += new System.EventHandler(this.toolStripButtonReDo_Click);

            resources.ApplyResources(this.toolStripSeparator14, "toolStripSeparator14");
            this.toolStripSeparator14.Name = "toolStripSeparator14";

            resources.ApplyResources(this.ToolStripMenuItemPallet, "ToolStripMenuItemPallet");
            this.ToolStripMenuItemPallet.Name = "ToolStripMenuItemPallet";
            this.ToolStripMenuItemPallet.Click += new System.EventHandler(this.toolStripButtonRelayPallet_Click);

            resources.ApplyResources(this.toolStripInstructions, "toolStripInstructions");
            this.toolStripInstructions.ImageScalingSize = new System.Drawing.Size(24, 24);
            this.toolStripInstructions.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.toolStripButtonContNO,
                this.toolStripButtonContNC,
                this.toolStripButtonEdgeUp,
                this.toolStripButtonEdgeDown,
                this.toolStripSeparator6,
                this.toolStripButtonCoil,
                this.toolStripButtonCoilBar,
                this.toolStripSeparator7,
                this.toolStripButtonCNT,
                this.toolStripButtonTMR,
                this.toolStripButtonTMH,
                this.toolStripButtonTMS,
                this.toolStripButtonTMI,
                this.toolStripButtonPulse,
                this.toolStripButtonJOG,
                this.toolStripSeparator8,
                this.toolStripButtonEND,
                this.toolStripSeparator9,
                this.toolStripButtonDIFU,
                this.toolStripButtonDIFD,
                this.toolStripButtonKEEP,
                this.toolStripButtonSET,
                this.toolStripButtonRES,
                this.toolStripSeparator10,
                this.toolStripButtonLDA,
                this.toolStripButtonSTA,
                this.toolStripButtonMOV,
                this.toolStripButtonCMP,
                this.toolStripButtonINC,
                this.toolStripButtonDEC,
                this.toolStripButtonADD,
                this.toolStripButtonSUB,
                this.toolStripButtonMUL,
                this.toolStripButtonDIV});
            this.toolStripInstructions.Name = "toolStripInstructions";

            resources.ApplyResources(this.toolStripButtonContNO, "toolStripButtonContNO");
            this.toolStripButtonContNO.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonContNO.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonContNO.Name = "toolStripButtonContNO";
            this.toolStripButtonContNO.Click += new System.EventHandler(this.toolStripButtonContNO_Click);

            resources.ApplyResources(this.toolStripButtonContNC, "toolStripButtonContNC");
            this.toolStripButtonContNC.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonContNC.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonContNC.Name = "toolStripButtonContNC";
            this.toolStripButtonContNC.Click += new System.EventHandler(this.toolStripButtonContNC_Click);

            resources.ApplyResources(this.toolStripButtonEdgeUp, "toolStripButtonEdgeUp");
            this.toolStripButtonEdgeUp.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonEdgeUp.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEdgeUp.Name = "toolStripButtonEdgeUp";
            this.toolStripButtonEdgeUp.Click += new System.EventHandler(this.toolStripButtonEdgeUp_Click);

            resources.ApplyResources(this.toolStripButtonEdgeDown, "toolStripButtonEdgeDown");
            this.toolStripButtonEdgeDown.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonEdgeDown.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEdgeDown.Name = "toolStripButtonEdgeDown";
            this.toolStripButtonEdgeDown.Click += new System.EventHandler(this.toolStripButtonEdgeDown_Click);

            resources.ApplyResources(this.toolStripSeparator6, "toolStripSeparator6");
            this.toolStripSeparator6.BackColor = System.Drawing.Color.Transparent;
            this.toolStripSeparator6.Name = "toolStripSeparator6";

            resources.ApplyResources(this.toolStripButtonCoil, "toolStripButtonCoil");
            this.toolStripButtonCoil.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonCoil.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCoil.Name = "toolStripButtonCoil";
            this.toolStripButtonCoil.Click += new System.EventHandler(this.toolStripButtonCoil_Click);

            resources.ApplyResources(this.toolStripButtonCoilBar, "toolStripButtonCoilBar");
            this.toolStripButtonCoilBar.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonCoilBar.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCoilBar.Name = "toolStripButtonCoilBar";
            this.toolStripButtonCoilBar.Click += new System.EventHandler(this.toolStripButtonCoilBar_Click);

            resources.ApplyResources(this.toolStripSeparator7, "toolStripSeparator7");
            this.toolStripSeparator7.BackColor = System.Drawing.Color.Transparent;
            this.toolStripSeparator7.Name = "toolStripSeparator7";

            resources.ApplyResources(this.toolStripButtonCNT, "toolStripButtonCNT");
            this.toolStripButtonCNT.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonCNT.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCNT.Name = "toolStripButtonCNT";
            this.toolStripButtonCNT.Click += new System.EventHandler(this.toolStripButtonCNT_Click);

            resources.ApplyResources(this.toolStripButtonTMR, "toolStripButtonTMR");
            this.toolStripButtonTMR.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonTMR.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonTMR.Name = "toolStripButtonTMR";
            this.toolStripButtonTMR.Click += new System.EventHandler(this.toolStripButtonTMR_Click);

            resources.ApplyResources(this.toolStripButtonTMH, "toolStripButtonTMH");
            this.toolStripButtonTMH.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonTMH.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonTMH.Name = "toolStripButtonTMH";
            this.toolStripButtonTMH.Click += new System.EventHandler(this.toolStripButtonTMH_Click);

            resources.ApplyResources(this.toolStripButtonTMS, "toolStripButtonTMS");
            this.toolStripButtonTMS.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonTMS.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonTMS.Name = "toolStripButtonTMS";
            this.toolStripButtonTMS.Click += new System.EventHandler(this.toolStripButtonTMS_Click);

            resources.ApplyResources(this.toolStripButtonTMI, "toolStripButtonTMI");
            this.toolStripButtonTMI.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonTMI.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonTMI.Name = "toolStripButtonTMI";
            this.toolStripButtonTMI.Click += new System.EventHandler(this.toolStripButtonTMI_Click);

            resources.ApplyResources(this.toolStripButtonPulse, "toolStripButtonPulse");
            this.toolStripButtonPulse.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonPulse.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonPulse.Name = "toolStripButtonPulse";
            this.toolStripButtonPulse.Click += new System.EventHandler(this.toolStripButtonPulse_Click);

            resources.ApplyResources(this.toolStripButtonJOG, "toolStripButtonJOG");
            this.toolStripButtonJOG.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonJOG.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonJOG.Name = "toolStripButtonJOG";
            this.toolStripButtonJOG.Click += new System.EventHandler(this.toolStripButtonJOG_Click);

            resources.ApplyResources(this.toolStripSeparator8, "toolStripSeparator8");
            this.toolStripSeparator8.BackColor = System.Drawing.Color.Transparent;
            this.toolStripSeparator8.Name = "toolStripSeparator8";

            resources.ApplyResources(this.toolStripButtonEND, "toolStripButtonEND");
            this.toolStripButtonEND.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonEND.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonEND.Name = "toolStripButtonEND";
            this.toolStripButtonEND.Click += new System.EventHandler(this.toolStripButtonEND_Click);

            resources.ApplyResources(this.toolStripSeparator9, "toolStripSeparator9");
            this.toolStripSeparator9.BackColor = System.Drawing.Color.Transparent;
            this.toolStripSeparator9.Name = "toolStripSeparator9";

            resources.ApplyResources(this.toolStripButtonDIFU, "toolStripButtonDIFU");
            this.toolStripButtonDIFU.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonDIFU.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDIFU.Name = "toolStripButtonDIFU";
            this.toolStripButtonDIFU.Click += new System.EventHandler(this.toolStripButtonDIFU_Click);

            resources.ApplyResources(this.toolStripButtonDIFD, "toolStripButtonDIFD");
            this.toolStripButtonDIFD.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonDIFD.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDIFD.Name = "toolStripButtonDIFD";
            this.toolStripButtonDIFD.Click += new System.EventHandler(this.toolStripButtonDIFD_Click);

            resources.ApplyResources(this.toolStripButtonKEEP, "toolStripButtonKEEP");
            this.toolStripButtonKEEP.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonKEEP.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonKEEP.Name = "toolStripButtonKEEP";
            this.toolStripButtonKEEP.Click += new System.EventHandler(this.toolStripButtonKEEP_Click);

            resources.ApplyResources(this.toolStripButtonSET, "toolStripButtonSET");
            this.toolStripButtonSET.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonSET.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSET.Name = "toolStripButtonSET";
            this.toolStripButtonSET.Click += new System.EventHandler(this.toolStripButtonSET_Click);

            resources.ApplyResources(this.toolStripButtonRES, "toolStripButtonRES");
            this.toolStripButtonRES.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonRES.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonRES.Name = "toolStripButtonRES";
            this.toolStripButtonRES.Click += new System.EventHandler(this.toolStripButtonRES_Click);

            resources.ApplyResources(this.toolStripSeparator10, "toolStripSeparator10");
            this.toolStripSeparator10.BackColor = System.Drawing.Color.Transparent;
            this.toolStripSeparator10.Name = "toolStripSeparator10";

            resources.ApplyResources(this.toolStripButtonLDA, "toolStripButtonLDA");
            this.toolStripButtonLDA.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonLDA.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonLDA.Name = "toolStripButtonLDA";
            this.toolStripButtonLDA.Click += new System.EventHandler(this.toolStripButtonLDA_Click);

            resources.ApplyResources(this.toolStripButtonSTA, "toolStripButtonSTA");
            this.toolStripButtonSTA.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonSTA.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSTA.Name = "toolStripButtonSTA";
            this.toolStripButtonSTA.Click += new System.EventHandler(this.toolStripButtonSTA_Click);

            resources.ApplyResources(this.toolStripButtonMOV, "toolStripButtonMOV");
            this.toolStripButtonMOV.BackColor = System.Drawing.Color.Transparent;
            this.toolStripButtonMOV.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonMOV.Name = "toolStripButtonMOV";
            this.toolStripButtonMOV.Click += new System.EventHandler(this.toolStripButtonMOV_Click);

            resources.ApplyResources(this.toolStripButtonCMP, "toolStripButtonCMP");
            this.toolStripButtonCMP.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonCMP.Name = "toolStripButtonCMP";
            this.toolStripButtonCMP.Click += new System.EventHandler(this.toolStripButtonCMP_Click);

            resources.ApplyResources(this.toolStripButtonINC, "toolStripButtonINC");
            this.toolStripButtonINC.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonINC.Name = "toolStripButtonINC";
            this.toolStripButtonINC.Click += new System.EventHandler(this.toolStripButtonINC_Click);

            resources.ApplyResources(this.toolStripButtonDEC, "toolStripButtonDEC");
            this.toolStripButtonDEC.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDEC.Name = "toolStripButtonDEC";
            this.toolStripButtonDEC.Click += new System.EventHandler(this.toolStripButtonDEC_Click);

            resources.ApplyResources(this.toolStripButtonADD, "toolStripButtonADD");
            this.toolStripButtonADD.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonADD.Name = "toolStripButtonADD";
            this.toolStripButtonADD.Click += new System.EventHandler(this.toolStripButtonADD_Click);

            resources.ApplyResources(this.toolStripButtonSUB, "toolStripButtonSUB");
            this.toolStripButtonSUB.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonSUB.Name = "toolStripButtonSUB";
            this.toolStripButtonSUB.Click += new System.EventHandler(this.toolStripButtonSUB_Click);

            resources.ApplyResources(this.toolStripButtonMUL, "toolStripButtonMUL");
            this.toolStripButtonMUL.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonMUL.Name = "toolStripButtonMUL";
            this.toolStripButtonMUL.Click += new System.EventHandler(this.toolStripButtonMUL_Click);

            resources.ApplyResources(this.toolStripButtonDIV, "toolStripButtonDIV");
            this.toolStripButtonDIV.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButtonDIV.Name = "toolStripButtonDIV";
            this.toolStripButtonDIV.Click += new System.EventHandler(this.toolStripButtonDIV_Click);

            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.panelBlocks);
            this.Controls.Add(this.toolStripInstructions);
            this.Controls.Add(this.toolStripMain);
            this.DoubleBuffered = true;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "frmBase";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmBase_FormClosing);
            this.Load += new System.EventHandler(this.frmBase_Load);
            this.Shown += new System.EventHandler(this.frmBase_Shown);
            this.toolStripMain.ResumeLayout(false);
            this.toolStripMain.PerformLayout();
            this.contextMenuStrip.ResumeLayout(false);
            this.toolStripInstructions.ResumeLayout(false);
            this.toolStripInstructions.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ToolStrip toolStripMain;
        private System.Windows.Forms.ToolStripButton toolStripButtonRemoveBlock;
        private System.Windows.Forms.ToolStripButton 新規作成NToolStripButton;
        private System.Windows.Forms.ToolStripButton 開くOToolStripButton;
        /// <summary>
        /// Wired to action_saveFile(true), which asks for a file name.
        /// </summary>
        private System.Windows.Forms.ToolStripButton 上書き保存SToolStripButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator;
        private System.Windows.Forms.ToolStripButton 切り取りUToolStripButton;
        private System.Windows.Forms.ToolStripButton コピーCToolStripButton;
        private System.Windows.Forms.ToolStripButton 貼り付けPToolStripButton;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripButton ヘルプLToolStripButton;
        private System.Windows.Forms.ToolStripButton toolStripButtonRelayPallet;
        private System.Windows.Forms.ToolStripButton toolStripButtonDrawVertical;
        private System.Windows.Forms.ToolStripButton toolStripButtonInsertCommentRow;
        private System.Windows.Forms.ToolStripButton toolStripButtonEditCommentRow;
        private System.Windows.Forms.ToolStripButton toolStripButtonMakeProgram;
        private System.Windows.Forms.ToolStripButton toolStripButtonRelayHorizon;
        private System.Windows.Forms.ToolStripButton toolStripButtonInsertRow;
        private System.Windows.Forms.ToolStripButton toolStripButtonRemoveVertical;
        /// <summary>
        /// Surface for all Block and CommentRow controls. UndoMaster, frmStatusOfUse and
        /// PrinterMaster all receive it, and printing and clearing work on its controls.
        /// </summary>
        private System.Windows.Forms.Panel panelBlocks;
        private System.Windows.Forms.ToolStripButton toolStripButtonDeleteRow;
        private System.Windows.Forms.ToolStripButton toolStripButtonOperCommEditor;
        private System.Windows.Forms.ToolStrip toolStripInstructions;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripButton toolStripButtonContNO;
        private System.Windows.Forms.ToolStripButton toolStripButtonContNC;
        private System.Windows.Forms.ToolStripButton toolStripButtonEdgeUp;
        private System.Windows.Forms.ToolStripButton toolStripButtonEdgeDown;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.ToolStripButton toolStripButtonCoil;
        private System.Windows.Forms.ToolStripButton toolStripButtonCoilBar;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripButton toolStripButtonCNT;
        private System.Windows.Forms.ToolStripButton toolStripButtonTMR;
        private System.Windows.Forms.ToolStripButton toolStripButtonTMH;
        private System.Windows.Forms.ToolStripButton toolStripButtonTMS;
        private System.Windows.Forms.ToolStripButton toolStripButtonPulse;
        private System.Windows.Forms.ToolStripButton toolStripButtonJOG;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ToolStripButton toolStripButtonEND;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private System.Windows.Forms.ToolStripButton toolStripButtonDIFU;
        private System.Windows.Forms.ToolStripButton toolStripButtonDIFD;
        private System.Windows.Forms.ToolStripButton toolStripButtonKEEP;
        private System.Windows.Forms.ToolStripButton toolStripButtonSET;
        private System.Windows.Forms.ToolStripButton toolStripButtonRES;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.ToolStripButton toolStripButtonLDA;
        private System.Windows.Forms.ToolStripButton toolStripButtonSTA;
        private System.Windows.Forms.ToolStripButton toolStripButtonMOV;
        private System.Windows.Forms.ToolStripButton toolStripButtonCMP;
        private System.Windows.Forms.ToolStripButton toolStripButtonINC;
        private System.Windows.Forms.ToolStripButton toolStripButtonDEC;
        private System.Windows.Forms.ToolStripButton toolStripButtonADD;
        private System.Windows.Forms.ToolStripButton toolStripButtonSUB;
        private System.Windows.Forms.ToolStripButton toolStripButtonMUL;
        private System.Windows.Forms.ToolStripButton toolStripButtonDIV;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
        private System.Windows.Forms.ToolStripButton toolStripButtonStatusOfUse;
        /// <summary>
        /// Enabled state is set by UndoMaster_PropertyChanged, together with the Redo button and
        /// the matching menu items.
        /// </summary>
        private System.Windows.Forms.ToolStripButton toolStripButtonUndo;
        private System.Windows.Forms.ToolStripButton toolStripButtonReDo;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        /// <summary>
        /// Public. It is shown by the Apps key and relocalized by setAppLanguage.
        /// </summary>
        public System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCut;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemCopy;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemPaste;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemRemoveBlock;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator13;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemUndo;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemReDo;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator14;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemPallet;
        private System.Windows.Forms.ToolStripMenuItem ファイルToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemNewFile;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemOpenFile;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemFileSaveAs;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator15;
        /// <summary>
        /// Enabled by documentChanged only for a changed document with a known path, the same as
        /// toolStripMenuItemFileSave.
        /// </summary>
        private System.Windows.Forms.ToolStripButton toolStripButtonSave;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemFileSave;
        private System.Windows.Forms.ToolStripButton toolStripButtonPrint;
        private System.Windows.Forms.ToolStripMenuItem ToolStripMenuItemPrint;
        /// <summary>
        /// The image is set in the constructor from the saved setting and swapped by
        /// action_SwitchToolTipDisplay.
        /// </summary>
        private System.Windows.Forms.ToolStripButton toolStripButtonSwitchToolTipDisplay;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator16;
        /// <summary>
        /// The image shows the language a click switches to; the constructor and setAppLanguage set
        /// it.
        /// </summary>
        private System.Windows.Forms.ToolStripButton toolStripButtonSwitchLanguage;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator17;
        /// <summary>
        /// Opens the instruction dialog for TMI.
        /// </summary>
        private System.Windows.Forms.ToolStripButton toolStripButtonTMI;
    }
}

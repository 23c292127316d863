/*
 * Modeless window that counts how often each operand of one type is used in the ladder's blocks.
 * scanBlocks parses each top-level instruction block into used_, a map from normalized operand to
 * its Usage entries; buildGrid lays out one white cell per existing address of the chosen type,
 * and UpdateData puts each cell's count in it. Choosing a cell lists its usages through
 * showUsedIn, and clicking a listed usage scrolls to and selects that block. Closing only hides
 * the window; nothing rescans while it is hidden, and showing it again rescans.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using UTILS;

namespace ElnoNex
{
    // デバイス使用状況の表示（モードレス）：ラダーのブロックで使われている符号を種類ごとの表で示す
    // 表の1行は10個（X, Y, M, CRは16個）のアドレス、セルは使用回数。選んだ符号の使用箇所を下に一覧表示し、クリックでそのブロックを選択
    public class frmStatusOfUse : MLForm
    {
        /// <summary>
        /// One place where an operand is used: the block and the list text; ToString lets the
        /// ListBox show that text.
        /// </summary>
        private struct Usage
        {
            public Block block;
            public string text;
            public override string ToString() { return text; }
        }

        private Panel panelBlocks_;
        /// <summary>
        /// Rebuilt from scratch by each scan; keys are normalized operands, so differently written
        /// forms of one address share an entry.
        /// </summary>
        private Dictionary<PLC_Operand, List<Usage>> used_ = new Dictionary<PLC_Operand, List<Usage>>();
        private PLC_Operand.OpType opType_ = PLC_Operand.OpType.X;
        private FlowLayoutPanel flowLayoutPanelOpTypes;
        private DataGridView dataGridViewUsage;
        private Label labelUsedTimes;
        private ListBox listBoxUsedIn;
        private ToolTip toolTip;

        public frmStatusOfUse(Panel panelBlocks)
        {
            panelBlocks_ = panelBlocks;

            toolTip = new ToolTip();
            flowLayoutPanelOpTypes = new FlowLayoutPanel() { Name = "flowLayoutPanelOpTypes", Dock = DockStyle.Top, AutoSize = true };
            foreach (PLC_Operand.OpType opt in PLC_Operand.GetOperTypesListFromMask(uint.MaxValue))
            {
                if (opt == PLC_Operand.OpType.N)
                    continue;
                RadioButton rb = new RadioButton() { Name = "radioButton" + opt, Text = PLC_Operand.GetOpName(opt), Tag = opt, Appearance = Appearance.Button, AutoSize = true, Checked = opt == opType_ };
                // Only the newly checked button acts; switching type rescans and rebuilds the grid
                // through UpdateData.
                rb.CheckedChanged += (s, e) => { if (rb.Checked) { opType_ = (PLC_Operand.OpType)rb.Tag; UpdateData(); } };
                flowLayoutPanelOpTypes.Controls.Add(rb);
            }
            dataGridViewUsage = new DataGridView()
            {
                Name = "dataGridViewUsage", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false, RowHeadersWidth = 70,
            };
            dataGridViewUsage.CurrentCellChanged += (s, e) => showUsedIn();
            labelUsedTimes = new Label() { Name = "labelUsedTimes", Dock = DockStyle.Top, AutoSize = false, Height = 20, TextAlign = ContentAlignment.MiddleLeft };
            listBoxUsedIn = new ListBox() { Name = "listBoxUsedIn", Dock = DockStyle.Top, Height = 100, IntegralHeight = false };
            listBoxUsedIn.Click += (s, e) => selectBlock();
            Panel panelUsedIn = new Panel() { Dock = DockStyle.Bottom, Height = 120 };
            panelUsedIn.Controls.Add(listBoxUsedIn);
            panelUsedIn.Controls.Add(labelUsedTimes);

            Controls.Add(dataGridViewUsage);
            Controls.Add(panelUsedIn);
            Controls.Add(flowLayoutPanelOpTypes);
            ClientSize = new Size(760, 520);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;

            SetLanguage();
        }

        // ブロックを走査し直して表を更新する（表示中のみ）
        public void UpdateData()
        {
            if (!Visible)
                return;
            scanBlocks();
            // The grid's Tag records the type it was built for; it is rebuilt only when the type
            // changes, otherwise only the counts are refreshed and the current cell stays.
            if (dataGridViewUsage.Tag == null || (PLC_Operand.OpType)dataGridViewUsage.Tag != opType_)
                buildGrid();
            foreach (DataGridViewRow row in dataGridViewUsage.Rows)
            {
                foreach (DataGridViewCell cell in row.Cells)
                {
                    List<Usage> l;
                    if (cell.Tag != null)
                        cell.Value = used_.TryGetValue((PLC_Operand)cell.Tag, out l) ? (object)l.Count : "";
                }
            }
            showUsedIn();
        }

        // 選んだ種類の表：行見出しは行の先頭アドレス、有効でないアドレスは灰色
        private void buildGrid()
        {
            dataGridViewUsage.Tag = opType_;
            dataGridViewUsage.Rows.Clear();
            dataGridViewUsage.Columns.Clear();
            bool isAMG16 = PLC_Operand.opInfo_[(int)opType_].isAMG16;
            // For a 10-column type, value 37 goes to the row headed with the type name and 30,
            // column 07; for a 16-column type, value 112 goes to the row headed with 100, column
            // 12.
            int cols = isAMG16 ? 16 : 10, rowStep = isAMG16 ? 100 : 10;
            for (int c = 0; c < cols; c++)
            {
                dataGridViewUsage.Columns.Add(c.ToString("D2"), c.ToString("D2"));
                dataGridViewUsage.Columns[c].Width = 42;
                dataGridViewUsage.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
            }
            DataGridViewRow row = null;
            int rowValue = -1;
            PLC_Operand.DoOperationOnOperandsOfOPT(opType_, (op, p) =>
            {
                // A new row starts whenever the quotient differs from the previous operand's, so
                // addresses of one row must come one after another; row ranges without any address
                // get no row.
                if (row == null || op.Value_ / rowStep != rowValue)
                {
                    rowValue = op.Value_ / rowStep;
                    row = dataGridViewUsage.Rows[dataGridViewUsage.Rows.Add()];
                    row.HeaderCell.Value = PLC_Operand.GetOpName(opType_) + (rowValue * rowStep).ToString(isAMG16 ? "D3" : "D2");
                    // A new row starts grey; only cells that receive an operand turn white and get
                    // it as Tag.
                    foreach (DataGridViewCell c in row.Cells)
                        c.Style.BackColor = SystemColors.ControlLight;
                }
                DataGridViewCell cell = row.Cells[op.Value_ % rowStep];
                cell.Tag = op;
                cell.Style.BackColor = SystemColors.Window;
            });
        }

        // 言語を切り替えた後
        public void SetLanguage()
        {
            Text = frmHelp.AssemblyProduct_ + new EnJpText(" - Device Usage Status", " - デバイス使用状況").Text;
            foreach (Control c in flowLayoutPanelOpTypes.Controls)
                toolTip.SetToolTip(c, PLC_Operand.GetComment((PLC_Operand.OpType)c.Tag));
            // Refreshes the usage label, whose format text depends on the language.
            showUsedIn();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // Also fires on hide, where UpdateData returns at once.
            UpdateData();
        }

        // 閉じる操作では隠すだけ（frmBaseが同じインスタンスを再表示する）。キー入力はfrmBaseに戻す
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling and hiding keeps this instance and its state; other close reasons go
                // ahead and close it.
                e.Cancel = true;
                Hide();
                Owner?.Focus();
            }
            base.OnFormClosing(e);
        }

        // 各ブロックの命令のオペランドを集計（タイマ・カウンタの番号はT・C、32ビット(L)は2ワード）
        private void scanBlocks()
        {
            used_.Clear();
            foreach (Control c in panelBlocks_.Controls)
            {
                Block blk = c as Block;
                // Skips controls that are not blocks, comment rows, child blocks and blocks
                // without instruction text.
                if (blk == null || blk is CommentRow || blk.isChild() || blk.StrIns_ == null || string.IsNullOrEmpty(blk.StrIns_[0]))
                    continue;
                PLC_Instruction ins = PLC_Instruction.GetNewInstruction(blk.StrIns_);
                if (ins.Type_ == PLC_Instruction.InsType.invalid)
                    continue;
                var ops = ins.GetOperands();
                for (int i = 0; i < ops.Count; i++)
                {
                    // The operand index is passed so timer and counter numbers map to T or C; N
                    // constants are not counted.
                    PLC_Operand op = ops[i]?.GetTimerCounterHackOperand(ins.Type_, i, false);
                    if (op == null || op.Type_ == PLC_Operand.OpType.N)
                        continue;
                    // The row is padded to three digits, so row 7, column 2 gives "007 - 2:  "
                    // followed by the instruction text.
                    var usage = new Usage() { block = blk, text = string.Format("{0:000} - {1}:  {2}", blk.getRow(), blk.getCol(), ins.ToString()) };
                    // An operand appearing twice in one instruction adds two usages and counts
                    // twice.
                    addUsage(op.GetNormalizedOperand(false), usage);
                    if (op.IsLong_)
                        addUsage(op.GetNormalizedOperand(true), usage);
                }
            }
        }
        private void addUsage(PLC_Operand op, Usage usage)
        {
            // A null normalized operand is not counted.
            if (op == null)
                return;
            List<Usage> l;
            if (!used_.TryGetValue(op, out l))
                used_[op] = l = new List<Usage>();
            l.Add(usage);
        }

        // 選択したセルの符号の使用箇所
        private void showUsedIn()
        {
            PLC_Operand op = dataGridViewUsage.CurrentCell?.Tag as PLC_Operand;
            List<Usage> l = null;
            if (op != null)
                used_.TryGetValue(op, out l);
            labelUsedTimes.Text = op == null ? "" : string.Format(new EnJpText("{0}: used {1} times  {2}", "{0}：{1}回使用  {2}").Text,
                op, l == null ? 0 : l.Count, PLC_Operand.GetOpCommentName(op));
            listBoxUsedIn.BeginUpdate();
            listBoxUsedIn.Items.Clear();
            if (l != null)
                foreach (Usage u in l)
                    listBoxUsedIn.Items.Add(u);
            listBoxUsedIn.EndUpdate();
        }

        // 使用箇所のブロックを選択
        private void selectBlock()
        {
            object item = listBoxUsedIn.SelectedItem;
            if (item == null)
                return;
            Usage u = (Usage)item;
            // The list dates from the last scan, so a block deleted or moved off the panel since
            // then is ignored.
            if (u.block.IsDisposed || u.block.Parent != panelBlocks_)
                return;
            panelBlocks_.ScrollControlIntoView(u.block);
            // Scrolls first so the selected block is in view.
            u.block.doSelect(true, true);
        }
    }
}

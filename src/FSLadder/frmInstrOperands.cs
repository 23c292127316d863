/*
 * Modal dialog that builds one instruction from up to three operand text boxes, either choosing
 * the instruction from palette tabs or a combo box, or entering only the operands of a fixed
 * instruction. Every change to an operand box runs validate, which parses and checks each operand
 * and then the whole instruction, colours the boxes, shows the first error or a warning, enables
 * OK, and leaves ins_ set only when there is no error. selectType switches the instruction type,
 * shows as many operand rows as that type takes and validates again. ok writes edited comment
 * names and closes with OK, after which Ins_ holds the result. For some instructions a character
 * table and display let operand 1 be entered as display characters, and updating_ stops the text
 * box and the display from rebuilding each other.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using UTILS;
using IT = ElnoNex.PLC_Instruction.InsType;

namespace ElnoNex
{
    // 命令の入力（モーダル）：allInsMode = true はリレーパレット（命令を選ぶ）、false は指定された命令のオペランドだけを入力する
    // （editExisting：ブロックにある命令の編集。どちらでもinsのオペランドを表示し、第1オペランドから入力する）
    // オペランドは入力のたびに検査し、エラーがあればOKできない。符号のコメント名はその場で編集できる（OKで書き込む）
    // 表示文字を使える命令では、第1オペランドのN値を表示器の文字で示し、文字表から入力できる
    public class frmInstrOperands : MLForm
    {
        // パレットの命令（ツールバーの命令ボタンと同じ）
        private static readonly IT[][] palette_ = {
            new[] { IT.LD, IT.LDB, IT.LDP, IT.LDF, IT.CNT, IT.TMR, IT.TMH, IT.TMS, IT.TMI },
            new[] { IT.OUT, IT.OUB, IT.DIFU, IT.DIFD, IT.KEEP, IT.SET, IT.RES },
            new[] { IT.LDA, IT.STA, IT.MOV, IT.CMP, IT.INC, IT.DEC, IT.ADD, IT.SUB, IT.MUL, IT.DIV },
            new[] { IT.PLS, IT.JOG, IT.END } };
        private static readonly EnJpText[] paletteNames_ = {
            new EnJpText("Basic", "基本"), new EnJpText("Output", "出力"), new EnJpText("Operation", "演算"), new EnJpText("Special", "特殊") };

        /// <summary>
        /// When true, the palette tabs and combo box are shown and the type can change; when false,
        /// only the operands of the given type are entered.
        /// </summary>
        private bool allInsMode_;
        /// <summary>
        /// Current instruction type; in palette mode a type that is on no tab falls back to LD in
        /// the constructor.
        /// </summary>
        private IT type_;
        /// <summary>
        /// Instruction built by the last validate, or null while an error is shown, so ok does
        /// nothing until the input is valid.
        /// </summary>
        private PLC_Instruction ins_;
        /// <summary>
        /// Operand whose comment name each label box shows, or null when that operand is missing,
        /// invalid or an N constant; ok writes a box back only for a non-null entry.
        /// </summary>
        private PLC_Operand[] labelOps_ = new PLC_Operand[3];
        /// <summary>
        /// Set while code writes the combo text or operand 1, so the combo handler does not call
        /// selectType again and validate does not redraw the display from text that came from it.
        /// </summary>
        private bool updating_;
        /// <summary>
        /// Whether the character panel applies to the current type; validate touches the display
        /// only when it does.
        /// </summary>
        private bool showChars_;

        private TableLayoutPanel tableLayoutPanel;
        private TabControl tabControlIns;
        private ComboBox comboBoxIns;
        private Label labelInsInfo;
        private Label[] labelOperands = new Label[3];
        private TextBox[] textBoxOperands = new TextBox[3];
        private TextBox[] textBoxLabels = new TextBox[3];
        private Label labelError;
        private Label labelWarning;
        private Panel panelChars;
        private PLC_Display plcDisplay;
        private DataGridView dataGridViewChars;
        private Button buttonBackspace;
        private Label labelComment;
        private TextBox textBoxComment;
        private Button buttonOK;
        private Button buttonCancel;

        public frmInstrOperands(PLC_Instruction ins, bool allInsMode, bool editExisting)
        {
            allInsMode_ = allInsMode;
            type_ = ins == null ? IT.invalid : ins.Type_;
            // Palette mode can only show palette types, so a null instruction (invalid) or a type
            // on no tab starts as LD.
            if (allInsMode_ && !palette_.Any(g => g.Contains(type_)))
                type_ = IT.LD;

            tableLayoutPanel = new TableLayoutPanel() { Name = "tableLayoutPanel", Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(4), AutoScroll = true };
            int tabIndex = 0;
            // Each control becomes the next row of the one-column layout, and TabIndex follows the
            // order of adding, which is also the order Enter moves through in ProcessCmdKey.
            Action<Control> add = c => { c.TabIndex = tabIndex++; tableLayoutPanel.Controls.Add(c); };

            tabControlIns = new TabControl() { Name = "tabControlIns", Dock = DockStyle.Fill, Height = 92, Visible = allInsMode_ };
            for (int p = 0; p < palette_.Length; p++)
            {
                FlowLayoutPanel flp = new FlowLayoutPanel() { Dock = DockStyle.Fill };
                foreach (IT it in palette_[p])
                {
                    Button b = new Button() { Name = "buttonIns" + it, Text = PLC_Instruction.GetInsName(it), Tag = it, Size = new Size(52, 26) };
                    // The type travels in the button's Tag; focus moves to operand 1 so operands
                    // can be typed right after choosing.
                    b.Click += (s, e) => { selectType((IT)((Control)s).Tag); textBoxOperands[0].Select(); };
                    flp.Controls.Add(b);
                }
                TabPage tp = new TabPage() { Name = "tabPageIns" + p };
                tp.Controls.Add(flp);
                tabControlIns.TabPages.Add(tp);
            }
            add(tabControlIns);
            comboBoxIns = new ComboBox() { Name = "comboBoxIns", Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDown, Visible = allInsMode_ };
            comboBoxIns.TextChanged += (s, e) =>
            {
                // Only the first word counts, because list items are the name, two spaces and the
                // comment, so typing "mov" or picking the MOV item both give MOV; a word that
                // names no palette type leaves the type unchanged.
                IT it = PLC_Instruction.GetInsType(comboBoxIns.Text.Split(' ')[0].Trim().ToUpperInvariant());
                if (!updating_ && palette_.Any(g => g.Contains(it)))
                    selectType(it);
            };
            add(comboBoxIns);
            labelInsInfo = new Label() { Name = "labelInsInfo", Dock = DockStyle.Fill, AutoSize = true };
            add(labelInsInfo);

            TableLayoutPanel tableOperands = new TableLayoutPanel() { Name = "tableOperands", Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true };
            tableOperands.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tableOperands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            tableOperands.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            for (int i = 0; i < 3; i++)
            {
                labelOperands[i] = new Label() { Name = "labelOperand" + (i + 1), Text = "#" + (i + 1), AutoSize = true, Anchor = AnchorStyles.Left };
                textBoxOperands[i] = new TextBox() { Name = "textBoxOperand" + (i + 1), Dock = DockStyle.Fill, TabIndex = i };
                // Pre-fills from the given instruction; with a null ins or a missing operand the
                // box starts empty.
                textBoxOperands[i].Text = i == 0 ? ins?.Oper1_?.ToString() : i == 1 ? ins?.Oper2_?.ToString() : ins?.Oper3_?.ToString();
                // The handler is attached after the initial text is set, so filling does not
                // validate yet; selectType at the end of the constructor does that.
                textBoxOperands[i].TextChanged += (s, e) => validate();
                // TabStop is false, so Enter navigation skips the comment name boxes.
                textBoxLabels[i] = new TextBox() { Name = "textBoxLabel" + (i + 1), Dock = DockStyle.Fill, TabStop = false, MaxLength = 32 };
                tableOperands.Controls.Add(labelOperands[i], 0, i);
                tableOperands.Controls.Add(textBoxOperands[i], 1, i);
                tableOperands.Controls.Add(textBoxLabels[i], 2, i);
            }
            add(tableOperands);
            labelError = new Label() { Name = "labelError", Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.Red };
            add(labelError);
            labelWarning = new Label() { Name = "labelWarning", Dock = DockStyle.Fill, AutoSize = true, ForeColor = Color.DarkOrange };
            add(labelWarning);

            // 表示文字：表示器と文字表（0x20-0x7F、0xA0-0xFF）
            plcDisplay = new PLC_Display() { Name = "plcDisplay", Location = new Point(0, 2) };
            buttonBackspace = new Button() { Name = "buttonBackspace", Text = "BS", Size = new Size(40, 24), Location = new Point(150, 4) };
            // Removes the last character and rewrites operand 1 from what remains; an emptied
            // display gives an empty operand.
            buttonBackspace.Click += (s, e) => { plcDisplay.RemoveLastChar(); setOperand1FromDisplay(); };
            dataGridViewChars = new DataGridView()
            {
                Name = "dataGridViewChars", ReadOnly = true, AllowUserToAddRows = false, AllowUserToResizeRows = false, AllowUserToResizeColumns = false,
                ColumnHeadersVisible = false, RowHeadersVisible = false, MultiSelect = false, ScrollBars = ScrollBars.None, TabStop = false,
                Location = new Point(0, 48), Size = new Size(16 * 22 + 3, 12 * 22 + 3),
            };
            // 16 columns by 12 rows of 22-pixel cells, matching the grid size set above.
            for (int c = 0; c < 16; c++)
                dataGridViewChars.Columns.Add(new DataGridViewTextBoxColumn() { Width = 22, SortMode = DataGridViewColumnSortMode.NotSortable });
            for (int r = 0; r < 12; r++)
            {
                DataGridViewRow row = dataGridViewChars.Rows[dataGridViewChars.Rows.Add()];
                row.Height = 22;
                for (int c = 0; c < 16; c++)
                    row.Cells[c].Tag = (byte)((r < 6 ? 0x20 : 0x40) + r * 16 + c);
            }
            // 文字は表示器と同じドットで描く
            DisplayCharSettings dots = new DisplayCharSettings() { bOn = Brushes.Black, bOff = Brushes.Gainsboro, dotSize = new Size(2, 2), spaceBetweenDots = 0 };
            dataGridViewChars.CellPainting += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                    return;
                // Draws only the background, then the character from the cell's Tag in the
                // display's dot pattern; Handled stops the default text painting.
                e.PaintBackground(e.CellBounds, false);
                PLC_DisplayUtils.drawCHAR(e.Graphics, (byte)dataGridViewChars[e.ColumnIndex, e.RowIndex].Tag, e.CellBounds.X + 6, e.CellBounds.Y + 4, dots);
                e.Handled = true;
            };
            dataGridViewChars.CellClick += (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0)
                    return;
                // When operand 1 does not already come from characters (empty, invalid or typed as
                // a number), the display is cleared, so the click starts a new string instead of
                // appending to characters shown for a number.
                PLC_Operand op = parseOperand(textBoxOperands[0].Text);
                if (op == null || !op.IsFromChars_)
                    plcDisplay.RemoveAllChars();
                plcDisplay.AddChar((byte)dataGridViewChars[e.ColumnIndex, e.RowIndex].Tag);
                setOperand1FromDisplay();
            };
            // Panel height reaches just below the grid so the display, BS button and table all
            // fit.
            panelChars = new Panel() { Name = "panelChars", Size = new Size(dataGridViewChars.Width, dataGridViewChars.Bottom + 2) };
            panelChars.Controls.Add(plcDisplay);
            panelChars.Controls.Add(buttonBackspace);
            panelChars.Controls.Add(dataGridViewChars);
            add(panelChars);

            labelComment = new Label() { Name = "labelComment", AutoSize = true };
            add(labelComment);
            textBoxComment = new TextBox() { Name = "textBoxComment", Dock = DockStyle.Fill };
            add(textBoxComment);
            buttonOK = new Button() { Name = "buttonOK", Text = "OK", Size = new Size(90, 26) };
            // Goes through ok rather than a fixed DialogResult, so OK can be refused while ins_ is
            // null.
            buttonOK.Click += (s, e) => ok();
            buttonCancel = new Button() { Name = "buttonCancel", Size = new Size(90, 26), DialogResult = DialogResult.Cancel };
            FlowLayoutPanel flowButtons = new FlowLayoutPanel() { Name = "flowButtons", Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            flowButtons.Controls.Add(buttonCancel);
            flowButtons.Controls.Add(buttonOK);
            add(flowButtons);

            Controls.Add(tableLayoutPanel);
            // Escape closes with Cancel; Ins_ is not cleared then, so callers should check the
            // DialogResult.
            CancelButton = buttonCancel;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            labelComment.Text = new EnJpText("Comment", "コメント").Text;
            buttonCancel.Text = new EnJpText("Cancel", "キャンセル").Text;
            for (int p = 0; p < palette_.Length; p++)
                tabControlIns.TabPages[p].Text = paletteNames_[p].Text;
            foreach (IT it in palette_.SelectMany(g => g))
                comboBoxIns.Items.Add(PLC_Instruction.GetInsName(it) + "  " + PLC_Instruction.GetComment(it));
            // Applies the starting type: combo text, row visibility, validation of the pre-filled
            // operands and window size.
            selectType(type_);
        }

        // 入力された命令（OKの後）
        public PLC_Instruction Ins_
        {
            get { return ins_; }
        }

        // ブロックのコメント
        public string Comment_
        {
            get { return textBoxComment.Text; }
            set { textBoxComment.Text = value; }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // An instruction without operands hides every box, so focus goes to OK.
            if (textBoxOperands[0].Visible)
                textBoxOperands[0].Select();
            else
                buttonOK.Select();
        }

        // Enter：次の入力欄へ（コメント欄ではOK）、Ctrl+Enter：OK
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+Enter anywhere, or Enter in the comment box, tries OK instead of moving on.
            if (keyData == (Keys.Control | Keys.Enter) || (keyData == Keys.Enter && ActiveControl == textBoxComment))
            {
                ok();
                return true;
            }
            // On a button, Enter falls through to the default handling and clicks it; elsewhere it
            // moves to the next tab stop, wrapping around.
            if (keyData == Keys.Enter && !(ActiveControl is Button))
            {
                SelectNextControl(ActiveControl, true, true, true, true);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void ok()
        {
            // Brings ins_ up to date with the current text; the form stays open while an error
            // remains.
            validate();
            if (ins_ == null)
                return;
            for (int i = 0; i < 3; i++)
            {
                // Only names that differ from the stored one are written; rows whose operand has
                // no comment name are skipped.
                if (labelOps_[i] != null && textBoxLabels[i].Text != PLC_Operand.GetOpCommentName(labelOps_[i]))
                    PLC_Operand.SetOpCommentName(labelOps_[i], textBoxLabels[i].Text, true);
            }
            DialogResult = DialogResult.OK;
        }

        private void selectType(IT it)
        {
            type_ = it;
            string name = PLC_Instruction.GetInsName(it);
            updating_ = true;
            // Comparing only the first word avoids overwriting the combo text while the user is
            // typing a name that already matches; updating_ stops TextChanged from calling
            // selectType again.
            if (allInsMode_ && comboBoxIns.Text.Split(' ')[0].Trim().ToUpperInvariant() != name)
                comboBoxIns.Text = name + "  " + PLC_Instruction.GetComment(it);
            updating_ = false;
            Text = frmHelp.AssemblyProduct_ + " - " + (allInsMode_ ? new EnJpText("Relay and Instruction Palette", "リレーパレット").Text : name);
            labelInsInfo.Text = name + ":  " + PLC_Instruction.GetComment(it);
            int n = PLC_Instruction.GetNumOfOperands(it);
            for (int i = 0; i < 3; i++)
                labelOperands[i].Visible = textBoxOperands[i].Visible = textBoxLabels[i].Visible = i < n;
            // The panel needs at least one operand, the type in GroupDisplayChars_, and an
            // operand-1 mask that accepts N constants.
            panelChars.Visible = showChars_ = n > 0 && PLC_Instruction.GroupDisplayChars_.Contains(it) &&
                (PLC_Instruction.insInfo_[(int)it].opMasks[0] & PLC_Operand.GetMask(PLC_Operand.OpType.N)) != 0;
            validate();
            // Width never drops below 460 and keeps a width the user enlarged; height follows the
            // layout's preferred height for that width, so hidden rows give back their space.
            int width = Math.Max(ClientSize.Width, 460);
            ClientSize = new Size(width, tableLayoutPanel.GetPreferredSize(new Size(width, 0)).Height + 8);
        }

        // 表示文字の入ったオペランドは表示コードに直してから読む（例：#"ｱｲ"）
        private static PLC_Operand parseOperand(string text)
        {
            // An empty conversion result means no operand and gives null.
            string s = PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeStringFromOperandString(text.Trim(), false);
            return string.IsNullOrEmpty(s) ? null : PLC_Operand.GetNewOperand(s);
        }

        // 各オペランドと命令全体を検査し、エラー／警告、コメント名、表示文字を更新する
        private void validate()
        {
            var ops = new PLC_Operand[3];
            string error = null;
            int n = PLC_Instruction.GetNumOfOperands(type_);
            for (int i = 0; i < 3; i++)
            {
                string text = textBoxOperands[i].Text.Trim();
                // Operands beyond the type's count are null whatever stale text the hidden boxes
                // hold, so text left from another type never reaches the instruction.
                ops[i] = i < n ? parseOperand(text) : null;
                // Hidden rows are always OK; text that does not parse is not an operand; otherwise
                // ValidateOperand decides, also for an empty box where the operand is null.
                PLC_Instruction.PLCInsRetCode rc = i >= n ? PLC_Instruction.PLCInsRetCode.OK :
                    text.Length > 0 && ops[i] == null ? PLC_Instruction.PLCInsRetCode.TKR_NOT_AN_OPERAND_TOKEN : PLC_Instruction.ValidateOperand(type_, ops[i], i);
                textBoxOperands[i].BackColor = rc == PLC_Instruction.PLCInsRetCode.OK ? SystemColors.Window : Color.MistyRose;
                // Only the first failing operand is reported, prefixed for example "#2: ".
                if (rc != PLC_Instruction.PLCInsRetCode.OK && error == null)
                    error = string.Format("#{0}: {1}", i + 1, message(rc));

                // コメント名（タイマ・カウンタの番号はT・C）
                PLC_Operand labelOp = rc == PLC_Instruction.PLCInsRetCode.OK ? ops[i]?.GetTimerCounterHackOperand(type_, i, false) : null;
                if (labelOp != null && labelOp.Type_ == PLC_Operand.OpType.N)
                    labelOp = null;
                // The label text is reloaded only when the operand changes, so a name being edited
                // keeps its text while the operands are typed further.
                if (!PLC_Operand.Equals(labelOp, labelOps_[i]))
                    textBoxLabels[i].Text = labelOp == null ? "" : PLC_Operand.GetOpCommentName(labelOp);
                labelOps_[i] = labelOp;
                textBoxLabels[i].Enabled = labelOp != null;
            }
            // The check with false decides errors; the check with true afterwards is shown only as
            // a warning and does not block OK.
            PLC_Instruction.PLCInsRetCode rcIns = PLC_Instruction.Validate(type_, ops, false);
            if (error == null && rcIns != PLC_Instruction.PLCInsRetCode.OK)
                error = message(rcIns);
            ins_ = error == null ? new PLC_Instruction(type_, ops[0], ops[1], ops[2]) : null;
            rcIns = PLC_Instruction.Validate(type_, ops, true);
            labelError.Text = error ?? "";
            labelWarning.Text = error == null && rcIns != PLC_Instruction.PLCInsRetCode.OK ? message(rcIns) : "";
            buttonOK.Enabled = error == null;

            // 第1オペランドのN値を表示文字で示す
            if (!showChars_ || updating_)
                return;
            PLC_Operand op1 = ops[0];
            if (op1 == null || op1.Type_ != PLC_Operand.OpType.N)
                plcDisplay.RemoveAllChars();
            else if (op1.IsFromChars_)
                plcDisplay.Chars_ = PLC_DisplayCharOperations.ToSmartPLC_DisplayCodeString(op1.Value_).Select(ch => (byte)ch).ToList();
            else
                plcDisplay.SetCharsFromN(op1.Value_, op1.IsLong_);
        }

        private static string message(PLC_Instruction.PLCInsRetCode rc)
        {
            return new EnJpText(PLC_Instruction.GetMessageFromRetCode(rc, Language.English), PLC_Instruction.GetMessageFromRetCode(rc, Language.Japanese)).Text;
        }

        // 表示器の文字から第1オペランドを作る（例：#"AB"、3文字以上は#"ABC"L）
        private void setOperand1FromDisplay()
        {
            PLC_Operand op = plcDisplay.GetResultOp();
            // Marks the operand as characters, so its text is written in character form and a
            // later table click appends instead of clearing.
            op.IsFromChars_ = true;
            // The TextChanged validate still runs, but returns before redrawing the display.
            updating_ = true;
            textBoxOperands[0].Text = plcDisplay.IsEmpty_ ? "" : op.ToString();
            updating_ = false;
        }
    }
}

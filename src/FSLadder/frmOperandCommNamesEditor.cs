/*
 * Modal editor for the comment names of every operand that has one when it opens. The constructor
 * copies the operands and their names into names_, and a virtual-mode grid reads and writes that
 * copy through shown_, the list picked by the type filter buttons. Nothing reaches PLC_Operand
 * until OK, when save writes back only the changed names, trimmed; Cancel drops the copy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using UTILS;

namespace ElnoNex
{
    // 符号コメント名の編集（モーダル、サイズ変更可）：OKで変更したコメント名をPLC_Operandのコメント名に書き込む
    public class frmOperandCommNamesEditor : MLForm
    {
        /// <summary>
        /// Operands that had a comment name on opening; no new operand can be added here.
        /// </summary>
        private List<PLC_Operand> operands_;
        /// <summary>
        /// Working copy the grid edits, keyed by operand.
        /// </summary>
        private Dictionary<PLC_Operand, string> names_ = new Dictionary<PLC_Operand, string>();
        /// <summary>
        /// Grid row i shows shown_[i]; replaced by each filter call.
        /// </summary>
        private List<PLC_Operand> shown_;
        private FlowLayoutPanel flowLayoutPanelOpTypes;
        private DataGridView dataGridViewNames;
        private Button buttonOK;
        private Button buttonCancel;

        public frmOperandCommNamesEditor()
        {
            operands_ = PLC_Operand.GetOpCommentNames().Select(kv => kv.Key).ToList();
            foreach (PLC_Operand op in operands_)
                names_[op] = PLC_Operand.GetOpCommentName(op);

            flowLayoutPanelOpTypes = new FlowLayoutPanel() { Name = "flowLayoutPanelOpTypes", Dock = DockStyle.Top, AutoSize = true };
            foreach (PLC_Operand.OpType opt in PLC_Operand.GetOperTypesListFromMask(uint.MaxValue))
            {
                // N: すべて
                RadioButton rb = new RadioButton() { Name = "radioButton" + opt, Tag = opt, Appearance = Appearance.Button, AutoSize = true, Checked = opt == PLC_Operand.OpType.N };
                // CheckedChanged fires both for the button losing the check and for the one
                // gaining it; only the checked one filters. The initial Checked is set before this
                // handler exists, so the constructor calls filter itself.
                rb.CheckedChanged += (s, e) => { if (rb.Checked) filter((PLC_Operand.OpType)rb.Tag); };
                flowLayoutPanelOpTypes.Controls.Add(rb);
            }
            dataGridViewNames = new DataGridView()
            {
                Name = "dataGridViewNames", Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            dataGridViewNames.Columns.Add(new DataGridViewTextBoxColumn() { Name = "columnOperand", ReadOnly = true, FillWeight = 25, SortMode = DataGridViewColumnSortMode.NotSortable });
            dataGridViewNames.Columns.Add(new DataGridViewTextBoxColumn() { Name = "columnName", MaxInputLength = 32, FillWeight = 75, SortMode = DataGridViewColumnSortMode.NotSortable });
            dataGridViewNames.CellValueNeeded += (s, e) =>
            {
                PLC_Operand op = shown_[e.RowIndex];
                // Column 0 shows the operand, column 1 its working name.
                e.Value = e.ColumnIndex == 0 ? op.ToString() : names_[op];
            };
            dataGridViewNames.CellValuePushed += (s, e) =>
            {
                if (e.ColumnIndex == 1)
                    names_[shown_[e.RowIndex]] = e.Value as string ?? "";
            };
            buttonOK = new Button() { Name = "buttonOK", Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Size = new Size(90, 26) };
            // EndEdit commits a cell still being edited into names_ before save reads it.
            buttonOK.Click += (s, e) => { dataGridViewNames.EndEdit(); save(); DialogResult = DialogResult.OK; };
            buttonCancel = new Button() { Name = "buttonCancel", Anchor = AnchorStyles.Right | AnchorStyles.Bottom, Size = new Size(90, 26), DialogResult = DialogResult.Cancel };
            Panel panelButtons = new Panel() { Dock = DockStyle.Bottom, Height = 36 };
            panelButtons.Controls.Add(buttonOK);
            panelButtons.Controls.Add(buttonCancel);

            Controls.Add(dataGridViewNames);
            Controls.Add(panelButtons);
            Controls.Add(flowLayoutPanelOpTypes);
            CancelButton = buttonCancel;
            ClientSize = new Size(560, 520);
            // Placed from the right edge once ClientSize has given the panel its width; the
            // anchors keep them there on resize.
            buttonCancel.Location = new Point(panelButtons.Width - 98, 5);
            buttonOK.Location = new Point(panelButtons.Width - 196, 5);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;

            Text = frmHelp.AssemblyProduct_ + new EnJpText(" - Operand Comment Names", " - 符号コメント名の編集").Text;
            dataGridViewNames.Columns[0].HeaderText = new EnJpText("Operand", "符号").Text;
            dataGridViewNames.Columns[1].HeaderText = new EnJpText("Comment name", "コメント名").Text;
            buttonOK.Text = "OK";
            buttonCancel.Text = new EnJpText("Cancel", "キャンセル").Text;
            foreach (Control c in flowLayoutPanelOpTypes.Controls)
                c.Text = (PLC_Operand.OpType)c.Tag == PLC_Operand.OpType.N ? new EnJpText("All", "全").Text : PLC_Operand.GetOpName((PLC_Operand.OpType)c.Tag);
            // Shows every operand at first, matching the checked All button.
            filter(PLC_Operand.OpType.N);
        }

        // 表示する符号の種類（N：すべて）
        private void filter(PLC_Operand.OpType opt)
        {
            // Commits a pending edit while shown_ still matches the row indexes it belongs to.
            dataGridViewNames.EndEdit();
            shown_ = operands_.Where(op => opt == PLC_Operand.OpType.N || op.Type_ == opt).ToList();
            // Resetting to zero first makes the virtual grid drop its cached rows, so every value
            // is asked for again.
            dataGridViewNames.RowCount = 0;
            dataGridViewNames.RowCount = shown_.Count;
            dataGridViewNames.Invalidate();
        }

        // 変更したコメント名だけを書き込む（frmBaseへはOpCommentNameChangedで通知）
        private void save()
        {
            foreach (PLC_Operand op in operands_)
            {
                // Names are trimmed before comparing, so added spaces alone do not count as a
                // change.
                string name = names_[op].Trim();
                if (name != PLC_Operand.GetOpCommentName(op))
                    PLC_Operand.SetOpCommentName(op, name, true);
            }
        }
    }
}

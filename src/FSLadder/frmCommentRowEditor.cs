/*
 * Borderless modal text box for editing a comment row. Enter confirms, Esc cancels, and losing
 * activation also confirms. Whichever of these first sets DialogResult decides the result, and
 * setting it closes the modal form.
 */
using System;
using System.Windows.Forms;

namespace ElnoNex
{
    // コメント行の編集（モーダル）：コメント行の上に枠なしで重ねて表示する。位置とサイズは呼び出し側が設定
    // Enter／他をクリック：確定、Esc：取消
    public class frmCommentRowEditor : MLForm
    {
        private TextBox textBoxComment;

        public frmCommentRowEditor()
        {
            // The control's Name serves as its resource key during MLForm localization.
            textBoxComment = new TextBox() { Name = "textBoxComment", Dock = DockStyle.Fill, MaxLength = 1000 };
            Controls.Add(textBoxComment);
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            // Lets the form see Enter and Esc before the text box handles them.
            KeyPreview = true;
        }

        public string Comment_
        {
            get { return textBoxComment.Text; }
            set
            {
                textBoxComment.Text = value;
                textBoxComment.SelectAll();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter || e.KeyCode == Keys.Escape)
            {
                // SuppressKeyPress keeps the key from reaching the text box.
                e.Handled = e.SuppressKeyPress = true;
                close(e.KeyCode == Keys.Enter);
                return;
            }
            base.OnKeyDown(e);
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            close(true);
        }

        private void close(bool ok)
        {
            // Only the first result counts, so deactivation during closing after Esc does not turn
            // a cancel into OK.
            if (DialogResult == DialogResult.None)
                DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
        }
    }
}

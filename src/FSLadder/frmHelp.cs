/*
 * Help window that shows the shortcut list and product information, built entirely in code. The
 * constructor lays out a tab control with a list view and a label above a close button.
 * SetLanguage then fills every visible text in English or Japanese and rebuilds the shortcut rows
 * from the supplied dictionary. It also composes the about text from assembly attributes. When the
 * user closes the window it is only hidden, so the same instance can be shown again.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using UTILS;

namespace ElnoNex
{
    // ヘルプ：ショートカットキーの一覧と製品情報（モードレス）
    public class frmHelp : MLForm
    {
        private Dictionary<KeyShortcut, frmBase.ActionData> shortcuts_;
        private TabControl tabControl;
        private TabPage tabPageShortcuts;
        private TabPage tabPageAbout;
        private ListView listViewShortcuts;
        private Label labelAbout;
        private Button buttonClose;

        // 製品名（AssemblyProduct）：フォームのタイトルとメッセージボックスのキャプション
        public static string AssemblyProduct_
        {
            // Read by reflection on every access.
            get { return assemblyAttribute<AssemblyProductAttribute>(a => a.Product); }
        }
        private static string assemblyAttribute<T>(System.Func<T, string> get) where T : System.Attribute
        {
            object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
            // A missing attribute gives an empty string.
            return attributes.Length == 0 ? "" : get((T)attributes[0]);
        }

        public frmHelp(Dictionary<KeyShortcut, frmBase.ActionData> shortcuts)
        {
            shortcuts_ = shortcuts;

            listViewShortcuts = new ListView() { Name = "listViewShortcuts", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            // Headers start blank; SetLanguage sets their text.
            listViewShortcuts.Columns.Add("", 330);
            listViewShortcuts.Columns.Add("", 200);
            labelAbout = new Label() { Name = "labelAbout", Dock = DockStyle.Fill, Padding = new Padding(8) };
            tabPageShortcuts = new TabPage() { Name = "tabPageShortcuts" };
            tabPageShortcuts.Controls.Add(listViewShortcuts);
            tabPageAbout = new TabPage() { Name = "tabPageAbout" };
            tabPageAbout.Controls.Add(labelAbout);
            tabControl = new TabControl() { Name = "tabControl", Dock = DockStyle.Fill };
            tabControl.TabPages.Add(tabPageShortcuts);
            tabControl.TabPages.Add(tabPageAbout);
            buttonClose = new Button() { Name = "buttonClose", Dock = DockStyle.Bottom };
            buttonClose.Click += (s, e) => Close();

            Controls.Add(tabControl);
            Controls.Add(buttonClose);
            // Esc triggers the close button, which ends in hiding the form.
            CancelButton = buttonClose;
            ClientSize = new Size(580, 460);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;

            SetLanguage();
        }

        // 言語を切り替えた後：ショートカットの一覧とテキストを作り直す
        public void SetLanguage()
        {
            Text = AssemblyProduct_ + new EnJpText(" - Help", " - ヘルプ").Text;
            tabPageShortcuts.Text = new EnJpText("Shortcut", "ショートカット").Text;
            tabPageAbout.Text = new EnJpText("About", "バージョン情報").Text;
            listViewShortcuts.Columns[0].Text = new EnJpText("Action", "アクション").Text;
            listViewShortcuts.Columns[1].Text = new EnJpText("Shortcut", "ショートカット").Text;
            buttonClose.Text = new EnJpText("Close", "閉じる").Text;

            listViewShortcuts.BeginUpdate();
            // The list is cleared and refilled so that repeated language changes do not duplicate
            // rows.
            listViewShortcuts.Items.Clear();
            if (shortcuts_ != null)
            {
                foreach (var kv in shortcuts_)
                {
                    // Actions with empty text are not listed, and the key is shown in brackets
                    // using its string form.
                    if (!string.IsNullOrEmpty(kv.Value.text))
                        listViewShortcuts.Items.Add(new ListViewItem(new string[] { kv.Value.text, string.Format("[{0}]", kv.Key) }));
                }
            }
            listViewShortcuts.EndUpdate();

            labelAbout.Text = AssemblyProduct_ + "\n" +
                "Version " + Assembly.GetExecutingAssembly().GetName().Version + "\n\n" +
                assemblyAttribute<AssemblyCopyrightAttribute>(a => a.Copyright) + "\n" +
                assemblyAttribute<AssemblyCompanyAttribute>(a => a.Company);
        }

        // 閉じる操作では隠すだけ（frmBaseが同じインスタンスを再表示する）。キー入力はfrmBaseに戻す
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Other close reasons, such as the owner closing or Windows shutting down, proceed
            // normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                // Focus returns to the owner when there is one.
                Owner?.Focus();
            }
            base.OnFormClosing(e);
        }
    }
}

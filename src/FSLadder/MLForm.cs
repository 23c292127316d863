/*
 * Re-applies localized resources to a form's controls after the UI culture changes. The resources
 * come from a ComponentResourceManager built for the form's type. localizeForm starts at the
 * form's top-level controls, and the control walker descends into child controls. On reaching a
 * ToolStrip it switches to the item walker, which descends through drop-down items. Each control
 * or item uses its Name as the resource key.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace ElnoNex
{
    // 多言語対応のフォーム：言語（UIカルチャ）を切り替えた後、リソースをフォームに適用し直す
    public class MLForm : Form
    {
        // フォーム上のコントロール（ツールストリップの項目を含む）に現在のUIカルチャのリソースを適用する
        // フォーム自体（タイトル、サイズ、位置）はそのまま
        public static void localizeForm(Form frm)
        {
            // Resources are looked up by the runtime type of frm, so a derived form gets its own
            // resource set.
            var resources = new ComponentResourceManager(frm.GetType());
            applyResources(resources, frm.Controls);
        }
        // メニュー項目に再帰的にリソースを適用する
        public static void applyResources(ComponentResourceManager resources, ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                // Items are applied even when Name is empty, unlike controls in the walker below.
                resources.ApplyResources(item, item.Name);
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (dropDown != null)
                    applyResources(resources, dropDown.DropDownItems);
            }
        }
        private static void applyResources(ComponentResourceManager resources, Control.ControlCollection controls)
        {
            foreach (Control c in controls)
            {
                // An unnamed control is skipped together with all of its children, because
                // recursion only happens below this check.
                if (string.IsNullOrEmpty(c.Name))
                    continue;
                resources.ApplyResources(c, c.Name);
                ToolStrip toolStrip = c as ToolStrip;
                // For a ToolStrip, its Items are walked instead of its Controls collection.
                if (toolStrip != null)
                    applyResources(resources, toolStrip.Items);
                else
                    applyResources(resources, c.Controls);
            }
        }
    }
}

/*
 * Prints the block panel through a PrintDocument after a print dialog. BeginPrint collects the
 * visible, non-empty controls sorted by their unscrolled top and computes their bounding
 * rectangle. The first PrintPage call fixes the scale and the list of page tops. Every page then
 * draws a header and each control whose top falls in that page's band, by invoking the control's
 * paint handlers on a transformed Graphics. page_ advances once per page and drives HasMorePages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;
using UTILS;

namespace ElnoNex
{
    // ラダーの印刷：パネル上のブロック（行番号、コメント行を含む）を用紙の幅に合わせて縮小し、行の途中で切らずにページに分ける
    // 各ページの上にファイル名とページ番号。プリンタの設定は次の印刷まで保持する
    public class PrinterMaster : IDisposable
    {
        private PrintDocument document_ = new PrintDocument();
        private Panel panel_;
        private List<Control> controls_;    // 印刷するコントロール（上から順）
        private List<int> pageTops_;        // 各ページの先頭（パネル内容の座標）
        private int page_;
        private float scale_;
        private Rectangle content_;
        private static readonly Font headerFont_ = new Font(FontFamily.GenericSansSerif, 9f);

        public PrinterMaster()
        {
            document_.BeginPrint += document_BeginPrint;
            document_.PrintPage += document_PrintPage;
        }

        // 印刷ダイアログの後に印刷する
        public void Print(Panel panelBlocks)
        {
            panel_ = panelBlocks;
            document_.DocumentName = frmHelp.AssemblyProduct_ + " - " + frmBase.activeFileName_;
            try
            {
                using (PrintDialog dialog = new PrintDialog() { Document = document_, UseEXDialog = true, AllowSomePages = false })
                {
                    if (dialog.ShowDialog(panelBlocks.FindForm()) == DialogResult.OK)
                        document_.Print();
                }
            }
            catch (Exception ex) // プリンタがないときなど
            {
                MessageBox.Show(ex.Message, frmHelp.AssemblyProduct_ + new EnJpText(" - Print", " - 印刷").Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void Dispose()
        {
            document_.Dispose();
        }

        private Point origin(Control c)
        {
            // AutoScrollPosition is zero or negative, so subtracting it gives the position in the
            // full content. Example: scrolled down 200, a control at Top 50 has origin Y 250.
            return new Point(c.Left - panel_.AutoScrollPosition.X, c.Top - panel_.AutoScrollPosition.Y);
        }

        private void document_BeginPrint(object sender, PrintEventArgs e)
        {
            page_ = 0;
            controls_ = panel_.Controls.Cast<Control>().Where(c => c.Visible && c.Width > 0 && c.Height > 0).OrderBy(c => origin(c).Y).ToList();
            content_ = Rectangle.Empty;
            foreach (Control c in controls_)
                content_ = content_.IsEmpty ? new Rectangle(origin(c), c.Size) : Rectangle.Union(content_, new Rectangle(origin(c), c.Size));
            // Clearing the page tops makes the first page of each job recompute the layout for the
            // current margins.
            pageTops_ = null;
        }

        private void document_PrintPage(object sender, PrintPageEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle area = e.MarginBounds;
            // The header takes two font lines, each rounded up.
            int headerHeight = (int)Math.Ceiling(headerFont_.GetHeight(g)) * 2;
            if (pageTops_ == null)
            {
                // 用紙の幅に合わせる（拡大はしない）、1ページの高さに収まるまで行を詰める
                scale_ = content_.Width > 0 ? Math.Min(1f, (float)area.Width / content_.Width) : 1f;
                // In content units: at scale 0.5, 900 printable units below the header hold 1800
                // content units.
                float pageHeight = (area.Height - headerHeight) / scale_;
                pageTops_ = new List<int>() { content_.Top };
                foreach (Control c in controls_)
                {
                    int top = origin(c).Y;
                    // A new page starts at a control's top only when that control would run past
                    // the page height. Pages break only at control tops, so no control is split. A
                    // control starting exactly at the current page top never opens a page, so an
                    // oversized control stays on its page.
                    if (top > pageTops_.Last() && top + c.Height - pageTops_.Last() > pageHeight)
                        pageTops_.Add(top);
                }
            }
            int pageTop = pageTops_[page_];
            // The last page takes everything from its top downward.
            int nextTop = page_ + 1 < pageTops_.Count ? pageTops_[page_ + 1] : int.MaxValue;

            g.DrawString(frmBase.activeFileName_, headerFont_, Brushes.Black, area.Left, area.Top);
            string pageNumber = string.Format("{0} / {1}", page_ + 1, pageTops_.Count);
            g.DrawString(pageNumber, headerFont_, Brushes.Black, area.Right - g.MeasureString(pageNumber, headerFont_).Width, area.Top);

            using (Painter painter = new Painter())
            {
                foreach (Control c in controls_)
                {
                    Point p = origin(c);
                    if (p.Y < pageTop || p.Y >= nextTop)
                        continue;
                    var state = g.Save();
                    // Moves below the header inside the margins, scales, then offsets by the
                    // control's position relative to the content's left edge and the page top.
                    g.TranslateTransform(area.Left, area.Top + headerHeight);
                    g.ScaleTransform(scale_, scale_);
                    g.TranslateTransform(p.X - content_.Left, p.Y - pageTop);
                    // Clips to the control's own bounds so its painting cannot spill onto
                    // neighbours.
                    g.SetClip(new Rectangle(Point.Empty, c.Size));
                    painter.PaintControl(c, g);
                    g.Restore(state);
                }
            }
            // Incrementing before the comparison ends the job after the last page top.
            e.HasMorePages = ++page_ < pageTops_.Count;
        }

        // コントロールの描画（背景とPaint）を印刷用のGraphicsに行わせる
        private class Painter : Control
        {
            public void PaintControl(Control c, Graphics g)
            {
                // カーソル（選択中のブロック）は印刷しない
                Block block = c as Block;
                bool selected = block != null && block.isSelected_;
                // The selection flag is cleared only while painting and is restored right after.
                if (selected)
                    block.isSelected_ = false;
                PaintEventArgs pea = new PaintEventArgs(g, new Rectangle(Point.Empty, c.Size));
                InvokePaintBackground(c, pea);
                InvokePaint(c, pea);
                if (selected)
                    block.isSelected_ = true;
            }
        }
    }
}

/*
 * Tests drive the v1 program's drawing helper and windows through the assembly reached by the
 * FSLadder alias. The window tests each build a program with NewProgram, place instructions with
 * setInstruction, then open a form and work its controls by name through Find. The tests read
 * values back from grids, lists and labels and check them. Field reads private state that is not
 * otherwise reachable. Operand comment names are static, so a test that sets one clears it again.
 */
extern alias FSLadder;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElnoNex;
using Xunit;
using V1 = FSLadder::ElnoNex;
using static ElnoNex.Tests.V1Helpers;

namespace ElnoNex.Tests
{
    // the forms and helpers of the v1 program (FS Ladder)
    public class V1FormsTests
    {
        [Fact]
        public void DisplayUtilsDrawsNAsDotCharacters()
        {
            // Each dot is one pixel with no gap between dots, and characters are two pixels apart.
            // A red background makes the empty area tell apart from the white off-dots.
            var dchs = new DisplayCharSettings { bOn = Brushes.Black, bOff = Brushes.White, background = Brushes.Red, dotSize = new Size(1, 1), spaceBetweenDots = 0, spaceBetweenChars = 2 };
            PLC_DisplayUtils.getSizeOfCHARs(false, dchs, out int w, out int h);
            // For two characters, each 5 dots wide plus a 2-pixel space, the width is 2 + 2*7 =
            // 16. For 7 dots high with 2 pixels above and below, the height is 11.
            Assert.Equal((2 + 2 * (5 + 2), 2 * 2 + 7), (w, h));
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                    PLC_DisplayUtils.drawCHARsFromN(g, 'A' | ('1' << 8), false, 0, 0, dchs);
                // A pixel counts as lit only if its red is 0, which only the black on-brush gives.
                // White and red both have full red.
                string Row(int x, int y) => string.Concat(Enumerable.Range(x, 5).Select(i => bmp.GetPixel(i, y).R == 0 ? '#' : '.'));
                // 'A' (lowest byte first), then '1'
                Assert.Equal(new[] { ".###.", "#...#", "#...#", "#...#", "#####", "#...#", "#...#" }, Enumerable.Range(2, 7).Select(y => Row(2, y)));
                // The second character starts at x = 2 + 5 + 2 = 9.
                Assert.Equal(new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." }, Enumerable.Range(2, 7).Select(y => Row(9, y)));
                // The corner lies outside every character, so it keeps the background colour.
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
            }
        }
    }

    // the v1 program's windows, as frmBase creates and calls them; WinForms under Mono runs one test at a time
    [Collection("FSLadder")]
    public class V1FormsWindowsTests
    {
        /// <summary>
        /// GetField returns null for an unknown name, so a wrong name throws here rather than
        /// failing an assertion.
        /// </summary>
        static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        static PLC_Instruction Ins(string line) => PLC_Instruction.NewInstruction(line);

        [Fact]
        public void StatusOfUseListsWhereEachOperandIsUsed()
        {
            using (var frm = NewProgram())
            using (var status = new V1.frmStatusOfUse(frm.getPanel()))
            {
                frm.setInstruction(V1.Block.getBlock(0, 0), Ins("LD X0"), "");
                frm.setInstruction(V1.Block.getBlock(1, 0), Ins("LDB X0"), "");
                frm.setInstruction(V1.Block.getBlock(1, 9), Ins("TMR #5 #100"), "");
                status.Show();
                var grid = Find<DataGridView>(status, "dataGridViewUsage");
                Assert.Equal("X000", grid.Rows[0].HeaderCell.Value);
                // Column 0 of the row for X000 counts both the LD and the LDB.
                Assert.Equal(2, grid[0, 0].Value);
                // Choosing the cell fills listBoxUsedIn with the places that use the operand. The
                // list is sorted below because the test does not depend on its order.
                grid.CurrentCell = grid[0, 0];
                Assert.Equal(new[] { "000 - 0:  LD X0", "001 - 0:  LDB X0" }, Find<ListBox>(status, "listBoxUsedIn").Items.Cast<object>().Select(o => o.ToString()).OrderBy(s => s));
                Find<RadioButton>(status, "radioButtonT").Checked = true;    // the timer number #5 is T5
                // After the switch to timers, column 5 is T5, which the TMR uses once.
                Assert.Equal(1, grid[5, 0].Value);
            }
        }

        [Fact]
        public void HelpListsEveryShortcut()
        {
            using (var frm = NewProgram())
            {
                var help = Field<V1.frmHelp>(frm, "frmHelp_");
                // ToDictionary throws on a repeated key, so this also checks that no two shortcuts
                // share a key text.
                var items = Find<ListView>(help, "listViewShortcuts").Items.Cast<ListViewItem>().ToDictionary(i => i.SubItems[1].Text, i => i.Text);
                Assert.Equal(Field<System.Collections.ICollection>(frm, "shortcuts_").Count, items.Count);
                Assert.Equal("Help", items["[F1]"]);
                Assert.Equal("FS Ladder - Help", help.Text);
            }
        }

        [Fact]
        public void InstructionDialogRefusesABadOperandAndBuildsTheInstruction()
        {
            using (var dlg = new V1.frmInstrOperands(new PLC_Instruction(PLC_Instruction.InsType.OUT, null, null, null), false, false))
            {
                dlg.Show();
                var op1 = Find<TextBox>(dlg, "textBoxOperand1");
                var ok = Find<Button>(dlg, "buttonOK");
                op1.Text = "X0";    // an input can not be an output
                // Setting the text validates at once. The error is prefixed with the operand
                // number and OK is disabled.
                Assert.Equal("#1: " + PLC_Instruction.GetMessageFromRetCode(PLC_Instruction.PLCInsRetCode.INV_OPERAND_TYPE, Language.English), Find<Label>(dlg, "labelError").Text);
                Assert.False(ok.Enabled);
                op1.Text = "Y1";
                Find<TextBox>(dlg, "textBoxLabel1").Text = "lamp";
                ok.PerformClick();
                Assert.Equal(DialogResult.OK, dlg.DialogResult);
                Assert.Equal("OUT Y1", dlg.Ins_.ToString());
                Assert.Equal("lamp", PLC_Operand.GetOpCommentName(new PLC_Operand(PLC_Operand.OpType.Y, 1)));
                // The label went into the static name table; clearing it keeps later tests from
                // seeing "lamp".
                PLC_Operand.SetOpCommentName(new PLC_Operand(PLC_Operand.OpType.Y, 1), "", false);
            }
            // display characters are read as display codes: 'ｱ' is 0xB1
            using (var dlg = new V1.frmInstrOperands(new PLC_Instruction(PLC_Instruction.InsType.LD, null, null, null), true, false))
            {
                dlg.Show();
                Find<ComboBox>(dlg, "comboBoxIns").Text = "MOV";
                Find<TextBox>(dlg, "textBoxOperand1").Text = "#\"ｱA\"";
                Find<TextBox>(dlg, "textBoxOperand2").Text = "DM0";
                Find<Button>(dlg, "buttonOK").PerformClick();
                Assert.Equal(PLC_Instruction.InsType.MOV, dlg.Ins_.Type_);
                // 'ｱ' (0xB1) goes in the low byte and 'A' (0x41) in the next, giving 0x41B1.
                Assert.Equal(0x41B1, dlg.Ins_.Oper1_.Value_);
            }
        }

        [Fact]
        public void OperandCommentNamesEditorWritesTheNamesShownOnTheLadder()
        {
            using (var frm = NewProgram())
            using (var editor = new V1.frmOperandCommNamesEditor())
            {
                frm.setInstruction(V1.Block.getBlock(0, 0), Ins("LD X1"), "");
                editor.Show();
                Find<RadioButton>(editor, "radioButtonX").Checked = true;
                var grid = Find<DataGridView>(editor, "dataGridViewNames");
                // Column 0 shows the operand, and row 1 holds X1.
                Assert.Equal("X1", grid[0, 1].Value);
                grid[1, 1].Value = "start";
                Find<Button>(editor, "buttonOK").PerformClick();
                // OK stores the name and also updates the comment of the block that uses X1.
                Assert.Equal(("start", "start"), (PLC_Operand.GetOpCommentName(new PLC_Operand(PLC_Operand.OpType.X, 1)), V1.Block.getBlock(0, 0).Comment_));
            }
        }

        // needs a printer: stubs/printer/start-cups.sh
        [Fact]
        public void PrintRendersTheLadderPages()
        {
            using (var frm = NewProgram())
            using (var printer = new V1.PrinterMaster())
            {
                frm.setInstruction(V1.Block.getBlock(0, 0), Ins("LD X0"), "");
                var preview = new PreviewPrintController();
                // The preview controller keeps each page as an image instead of sending it to the
                // printer.
                Field<PrintDocument>(printer, "document_").PrintController = preview;
                // the print dialog (and a message, if printing fails) is answered with its default button
                using (var answer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    // Print blocks on a modal dialog, so every 50 ms the first visible modal form
                    // gets its default button clicked.
                    answer.Tick += (s, e) => Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal && x.Visible)?.AcceptButton?.PerformClick();
                    answer.Start();
                    printer.Print(frm.getPanel());
                }
                var pages = preview.GetPreviewPageInfo();
                Assert.NotEmpty(pages);
                using (var page = new Bitmap(pages[0].Image))
                    Assert.Contains(Enumerable.Range(page.Height / 32, page.Height / 4 - page.Height / 32).SelectMany(y => Enumerable.Range(0, page.Width / 4).Select(x => page.GetPixel(x * 4, y * 4))), c => c.R < 128);
            }
        }
    }
}

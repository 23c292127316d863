using System.Linq;
using ElnoNex.UI;
using Xunit;
using static ElnoNex.PLC_Instruction;

namespace ElnoNex.Tests
{
    // The parts of the ladder editor's palette that run without WPF.
    public class LadderUITests
    {
        // the operand rows as UILdwInsPalette's grid edits them: a label typed in a row is stored for its operand
        [Fact]
        public void PaletteRowsStoreTheLabelOfTheirOperand()
        {
            var olm = new OperandLabelManager();
            var rows = Enumerable.Range(0, 3).Select(i => OperandViewAndEdit.NewOperandViewAndEdit(i, olm, InsType.LD)).ToArray();

            rows[0].IsValueAndLabelLocked = false;  // a cell of the row is edited
            rows[0].Value = "M5";
            rows[0].Label = "Start";
            rows[0].IsValueAndLabelLocked = true;   // the cell is left
            Assert.Equal("Start", olm.GetOpLabel(new PLC_Operand(PLC_Operand.OpType.M, 5)));

            // another instruction: the rows follow it; the timer number shows and stores the label of its T
            olm.SetOpLabel(PLC_Operand.OpType.T, 5, "Delay");
            foreach (var r in rows) r.SetInstructionType(InsType.TMR);
            Assert.False(rows[0].IsValid);
            rows[0].IsValueAndLabelLocked = false;
            rows[0].Value = "#5";
            Assert.Equal("Delay", rows[0].Label);
            rows[0].Label = "Delay 5";
            rows[0].IsValueAndLabelLocked = true;
            Assert.Equal("Delay 5", olm.GetOpLabel(new PLC_Operand(PLC_Operand.OpType.T, 5)));

            // a display character typed between quotes is its display code
            rows[1].Value = "#\"ｱ\"";
            Assert.True(rows[1].GetOperand(out PLC_Operand n) && n.Value_ == 0xB1);
        }
    }
}

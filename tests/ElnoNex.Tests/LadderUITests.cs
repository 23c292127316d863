using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ElnoNex.UI;
using Xunit;
using static ElnoNex.PLC_Instruction;

namespace ElnoNex.Tests
{
    // The parts of the ladder editor's palette that run without WPF.
    public class LadderUITests
    {
        // the operand rows as UILdwInsPalette's grid edits them and GetResultInstruction reads them
        [Fact]
        public void PaletteRowsGiveTheInstructionAndStoreTheLabel()
        {
            var olm = new OperandLabelManager();
            var rows = Enumerable.Range(0, 3).Select(i => OperandViewAndEdit.NewOperandViewAndEdit(i, olm, InsType.LD)).ToArray();

            rows[0].IsValueAndLabelLocked = false;  // a cell of the row is edited
            rows[0].Value = "M5";
            rows[0].Label = "Start";
            rows[0].IsValueAndLabelLocked = true;   // the cell is left
            Assert.Equal("Start", olm.GetOpLabel(new PLC_Operand(PLC_Operand.OpType.M, 5)));
            Assert.Equal("LD M5", Result(rows, InsType.LD).ToString());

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

            rows[1].Value = "Q1";                   // not an operand
            Assert.False(rows[1].IsValid);
            Assert.False(rows[1].GetOperand(out _));
            Assert.Null(Result(rows, InsType.TMR));
            rows[1].Value = "#100";
            Assert.Equal("TMR #5 #100", Result(rows, InsType.TMR).ToString());
        }

        static PLC_Instruction Result(OperandViewAndEdit[] rows, InsType it)
        {
            var ops = new PLC_Operand[3];
            bool ok = true;
            for (int i = 0; ok && i < 3; i++) ok = rows[i].GetOperand(out ops[i]);
            return Validate(it, ops, false) == PLCInsRetCode.OK ? NewInstruction(it, ops) : null;
        }

        // UILdwInsPalette.xaml's buttons take AllLadderInsCommands[i], which UILadderCommands fills with its
        // CMDWithLadderIns fields in their order; each button must give the instruction of its label
        [Fact]
        public void EachPaletteButtonGivesTheInstructionOfItsLabel()
        {
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "ElnoNex.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string cs = File.ReadAllText(Path.Combine(root, "src", "UI_Core", "UIWorkspace", "UI", "Commands", "UILadderCommands.cs"));
            string xaml = File.ReadAllText(Path.Combine(root, "src", "ui", "UILdwInsPalette.xaml"));

            List<InsType> commands = Regex.Matches(cs, @"public static readonly CMDWithLadderIns (\w+);").Cast<Match>()
                .Select(m => Regex.Match(cs, m.Groups[1].Value + @" = new CMDWithLadderIns\(\s*InsType\.(\w+),").Groups[1].Value)
                .Select(name => (InsType)Enum.Parse(typeof(InsType), name)).ToList();
            var buttons = Regex.Matches(xaml, @"Content=""([^""]+)""\s+Tag=""\{Binding Source=\{x:Static local:UILadderCommands.AllLadderInsCommands\}, Path=\[(\d+)\]\}""")
                .Cast<Match>().Select(m => (label: m.Groups[1].Value, idx: int.Parse(m.Groups[2].Value))).ToList();
            var contacts = new Dictionary<string, InsType>() {
                { "NO", InsType.LD }, { "NC", InsType.LDB }, { "NO ↑", InsType.LDP }, { "NC ↑", InsType.LDPB },
                { "NO ↓", InsType.LDF }, { "NC ↓", InsType.LDFB }, { "OUT NOT", InsType.OUB } };

            Assert.Equal(31, commands.Count);
            Assert.Equal(31, buttons.Count);
            Assert.Equal(InsType.LD, commands[0]);  // the palette's default
            foreach (var (label, idx) in buttons)
                Assert.Equal(contacts.TryGetValue(label, out InsType it) ? it : GetInsType(label), commands[idx]);
        }
    }
}

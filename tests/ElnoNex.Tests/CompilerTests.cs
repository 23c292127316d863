/*
 * Checks three ways of building a PLC_MnemonicProgram: from a Ladder, from mnemonic text lines and
 * from packed instruction words. Each result is compared by its saved program text, line by line,
 * and by the error list it keeps. Instruction text holding display characters is also checked for
 * a round trip through GetNewInstruction.
 */
using System.Collections.Generic;
using System.Linq;
using ElnoNex;
using UTILS;
using Xunit;
using static ElnoNex.PLC_Instruction;

namespace ElnoNex.Tests
{
    public class CompilerTests
    {
        /// <summary>
        /// Parses one mnemonic line such as "OUT Y0" into an instruction for the ladder calls
        /// below.
        /// </summary>
        internal static PLC_Instruction Ins(string line) => PLC_Instruction.NewInstruction(line);

        /// <summary>
        /// Splits on CRLF or LF, drops blank lines and trims each line, so the expected arrays
        /// ignore line endings and outer spaces but keep the padding inside a line, e.g. before a
        /// comment.
        /// </summary>
        static string[] Lines(PLC_MnemonicProgram mp) =>
            mp.SaveMPtoString().Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();

        // rung 0: X0 - M1 - Y0 ; rung 1: X1 | X2 (parallel) - Y1 ; rung 2: END
        internal static Ladder NewLadder()
        {
            var ldr = new Ladder();
            // Four block rungs; coils and END go in column 9, and horizontal wires fill the
            // columns between the contacts and that column.
            Assert.Equal(RetCode.OK, ldr.InsertBlockRungs(0, false, out _, 4));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X0"), 0, 0));
            // Every contact is inserted as LD; CompileFromLadder picks LD, AND or OR from where it
            // sits, so LD M1 next to X0 comes out as AND M1.
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD M1"), 0, 1));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(0, new Range(2, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("OUT Y0"), 0, 9));

            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X1"), 1, 0));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X2"), 2, 0));
            // The vertical wire at row 1, column 0 ties X2 on row 2 into rung 1, so X2 becomes a
            // parallel branch (OR X2).
            Assert.Equal(RetCode.OK, ldr.Wire(ElnoNex.Direction.VERTICAL, SetMode.SET, 1, 0));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(1, new Range(1, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("OUT Y1"), 1, 9));

            Assert.Equal(RetCode.OK, ldr.WireHorizontal(3, new Range(0, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(new PLC_Instruction(InsType.END), 3, 9));
            return ldr;
        }

        [Fact]
        public void LadderCompilesToProgramText()
        {
            var mp = PLC_MnemonicProgram.CompileFromLadder(NewLadder());
            Assert.False(mp.HasErrors, mp.GetErrorsInString());
            Assert.Equal(new[] { "LD X0", "AND M1", "OUT Y0", "LD X1", "OR X2", "OUT Y1", "END" }, Lines(mp));

            // X0 - X1 in parallel with X2 - X3: two series groups joined by ORL
            var ldr = new Ladder();
            Assert.Equal(RetCode.OK, ldr.InsertBlockRungs(0, false, out _, 3));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X0"), 0, 0));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X1"), 0, 1));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X2"), 1, 0));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X3"), 1, 1));
            // The vertical wire sits right of X1 at column 1, so each row's two contacts form a
            // series group before the branches join, which gives ORL instead of OR.
            Assert.Equal(RetCode.OK, ldr.Wire(ElnoNex.Direction.VERTICAL, SetMode.SET, 0, 1));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(0, new Range(2, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("OUT Y0"), 0, 9));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(2, new Range(0, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(new PLC_Instruction(InsType.END), 2, 9));
            Assert.Equal(new[] { "LD X0", "AND X1", "LD X2", "AND X3", "ORL", "OUT Y0", "END" }, Lines(PLC_MnemonicProgram.CompileFromLadder(ldr)));
        }

        [Fact]
        public void LooseWireIsReported()
        {
            var ldr = NewLadder();
            // Clearing the wire at column 5 cuts the link between M1 and OUT Y0; CompileFromLadder
            // still returns a program, with the fault in ErrorList_ at row 0.
            Assert.Equal(RetCode.OK, ldr.Wire(ElnoNex.Direction.HORIZONTAL, SetMode.RESET, 0, 5));
            var mp = PLC_MnemonicProgram.CompileFromLadder(ldr);
            Assert.Contains(mp.ErrorList_, e => e.ErrorCode == RetCode.LDR_LOOSE_WIRE && e.Position.Row == 0);
            Assert.False(mp.IsProgramValid);
        }
    
        [Fact]
        public void TextCompilesAndErrorsKeepTheirLine()
        {
            // ANB and the comment after LD X0 are kept; on saving, the comment is padded to a
            // fixed column, as the expected text shows.
            var good = PLC_MnemonicProgram.CompileFromUTF16TextLines(new[] { "LD X0 // start", "ANB M1", "TMR #3 #50", "LD T3", "OUT Y2", "END" });
            Assert.False(good.HasErrors, good.GetErrorsInString());
            Assert.Equal(new[] { "LD X0          // start", "ANB M1", "TMR #3 #50", "LD T3", "OUT Y2", "END" }, Lines(good));

            var bad = PLC_MnemonicProgram.CompileFromUTF16TextLines(new[] { "LD X0", "FOO Y0", "OUT X1", "END" });
            // Error rows are indexes into the input lines: FOO at row 1 is no instruction, and OUT
            // X1 at row 2 has an operand type OUT refuses; MPLines_ uses the same indexes.
            Assert.Equal(new[] { 1, 2 }, bad.ErrorList_.Select(e => e.Position.Row).ToArray());
            Assert.Equal(PLCInsRetCode.TKR_NOT_AN_INSTRUCTION_TOKEN, bad.MPLines_[1].InsValidationResult);
            Assert.Equal(PLCInsRetCode.INV_OPERAND_TYPE, bad.MPLines_[2].InsValidationResult);
        }

        [Fact]
        public void InstructionTextKeepsDisplayCharacters()
        {
            // a WinForms cell keeps {name, op1, op2, op3} as text and reads it back through GetNewInstruction
            var ins = PLC_Instruction.GetNewInstruction(new[] { "MOV", "#\"ｱA\"", "DM0" });
            Assert.True(ins.IsValid_);
            // Two display codes share one value, with the first character in the low byte: 0xB1
            // and 'A' (0x41) give 0x41B1.
            Assert.Equal(0x41B1, ins.Oper1_.Value_);
            // Writing the instruction back as {name, op1, op2} strings and parsing them again
            // gives an equal instruction.
            Assert.Equal(ins, PLC_Instruction.GetNewInstruction(new[] { ins.InsName(), ins.Oper1_.ToString(), ins.Oper2_.ToString() }));
            // An unknown name yields an instruction of type invalid rather than null.
            Assert.Equal(InsType.invalid, PLC_Instruction.GetNewInstruction(new[] { "FOO", "X0" }).Type_);
            Assert.Equal(0x415C, PLC_Instruction.GetNewInstruction(new[] { "MOV", "#\"¥A\"", "DM0" }).Oper1_.Value_);   // ¥ is display code 0x5C, the code of '\'
            Assert.Null(PLC_Operand.GetNewOperand("#\"ｱ\""));   // a display code is one byte: text has to be turned into codes first
        }

        [Fact]
        public void InstructionMemoryDecodesToTheSameProgram()
        {
            // LD X0 / AND M1 / OUT Y0 / MOV #100000 DM10L / END as the firmware stores them
            uint[] mem = {
                (uint)InsType.LD | (uint)PLC_Operand.OpType.X << 8,
                (uint)InsType.AND | (uint)PLC_Operand.OpType.M << 8 | 1u << 16,
                (uint)InsType.OUT | (uint)PLC_Operand.OpType.Y << 8,
                (uint)InsType.MOV | 0x40 | 0x80 | (uint)PLC_Operand.OpType.N << 8 | (uint)PLC_Operand.OpType.DM << 12 | 10u << 16, 100000,
                (uint)InsType.END, 0 };
            // Each word packs the instruction type in the low byte, operand types from bit 8 and
            // bit 12, and the operand number from bit 16, e.g. AND M1 is AND | M<<8 | 1<<16; the
            // MOV word is followed by 100000, which the text form writes as #100000.
            var mp = PLC_MnemonicProgram.CompileFromInsMemory(mem);
            Assert.False(mp.HasErrors, mp.GetErrorsInString());
            var text = PLC_MnemonicProgram.CompileFromUTF16TextLines(new[] { "LD X0", "AND M1", "OUT Y0", "MOV #100000 DM10L", "END" });
            Assert.Equal(Lines(text), Lines(mp));
            // Besides equal saved text, CompareFunctionWise must also judge both programs to do
            // the same thing.
            Assert.True(PLC_MnemonicProgram.CompareFunctionWise(mp, text));
        }
    }
}

using System.Linq;
using ElnoNex;
using UTILS;
using Xunit;
using static ElnoNex.PLC_Instruction;

namespace ElnoNex.Tests
{
    // The compile dialog (UILdwCompile -> UICompileViewResult -> UIErrorList) is WPF; these tests take the model calls it makes.
    public class CompileUiTests
    {
        static PLC_Instruction Ins(string line) => PLC_Instruction.NewInstruction(line);

        // as UICompileViewResult.CompileLadder
        static PLC_MnemonicProgram CompileLadder(Ladder ldr, string projectName) =>
            PLC_MnemonicProgram.CompileFromLadder(ldr, new PLC_MnemonicProgram.MPSettings(projectName,
                convertBRtoAR: brIdx => ldr.GetAllRungIdxFromBRIdx(brIdx)));

        // comment rung 0; rung 1: X1 - Y1 ; rung 2: END
        static Ladder NewLadder()
        {
            var ldr = new Ladder();
            Assert.Equal(RetCode.OK, ldr.InsertBlockRungs(0, false, out _, 2));
            Assert.Equal(RetCode.OK, ldr.InsertCommentRungs(0, false, out _, 1));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("LD X1"), 1, 0));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(1, new Range(1, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("OUT Y1"), 1, 9));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(2, new Range(0, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(new PLC_Instruction(InsType.END), 2, 9));
            return ldr;
        }

        [Fact]
        public void CompileShowsTheProgramAndAnErrorLeadsToItsPlaceInTheLadder()
        {
            var ldr = NewLadder();
            var mp = CompileLadder(ldr, "demo");
            Assert.False(mp.HasErrors, mp.GetErrorsInString());
            Assert.Equal(new[] { "//demo", "LD X1", "OUT Y1", "END" }, mp.MPLines_.Select(l => l.TextUTF16).Where((t, i) => i != 1)); // line 1: the date

            // a coil without a contact in block rung 1, which is rung 2 under the comment rung
            Assert.Equal(RetCode.OK, ldr.InsertBlockRungs(2, false, out _, 1));
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(2, new Range(0, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(Ins("OUT Y3"), 2, 9));
            mp = CompileLadder(ldr, "demo");
            var err = Assert.Single(mp.ErrorList_);
            Assert.Equal(SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG, err.Position.Type);

            // UIErrorList.ListViewItem_PreviewMouseLeftButtonDown
            LadderPosition pos = err.Position.ToLadderPosition(ldr);
            ldr.MoveCursorToPosition(pos, true, true);
            Assert.Equal(new LadderPosition(2, 9), ldr.Selection_.apc);
        }

        [Fact]
        public void SavedProgramTxtHoldsTheProgramText()
        {
            var mp = CompileLadder(NewLadder(), "demo");
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "compileui-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                // UICompileViewResult.Save after the file dialog
                var fpFile = FileManager.FilePath.New(dir, "program", ".txt");
                Assert.Equal(RetCode.OK, FileManager.Save(fpFile, mp.SaveMPtoBinStreamForceInvalid));

                // the lines UICompileViewResult shows, each ended by a line break
                string shown = string.Concat(mp.MPLines_.Select(l => l.TextUTF16 + System.Environment.NewLine));
                Assert.Equal(System.Text.Encoding.UTF8.GetBytes(shown), System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, "program.txt")));
                Assert.StartsWith("//demo" + System.Environment.NewLine, shown);
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }

        [Fact]
        public void EditedMnemonicTextCompilesWithErrorsOnTheirLines()
        {
            // UIdwMPEditor edits the project's MPEditor; Compile -> UILdwCompile(mpe.MPTextUTF16_, projectName) -> UICompileViewResult.CompileMPText
            var mpe = new MPEditor(new[] { "LD X0", "OUT Y0", "END" });
            mpe.SetCaret(new TextPosition(1, 0));
            Assert.True(mpe.InsertMultiLineText("FOO Y0"));
            Assert.True(mpe.InsertLineBreak());
            var mp = PLC_MnemonicProgram.CompileFromUTF16TextLines(mpe.MPData_, new PLC_MnemonicProgram.MPSettings("demo"));
            var err = Assert.Single(mp.ErrorList_);
            Assert.Equal(SourceReferencePosition.SourceReferencePositionType.TEXT, err.Position.Type);
            Assert.Equal(1, err.Position.Row);
            Assert.Equal("//FOO Y0", mp.MPLines_[err.Position.Row].TextUTF16); // the line UIErrorList moves the viewer's caret to

            Assert.True(mpe.Undo());
            Assert.True(mpe.Undo());
            Assert.False(PLC_MnemonicProgram.CompileFromUTF16TextLines(mpe.MPData_, new PLC_MnemonicProgram.MPSettings("demo")).HasErrors);
        }
    }
}

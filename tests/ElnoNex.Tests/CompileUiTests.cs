using System.Linq;
using ElnoNex;
using UTILS;
using Xunit;

namespace ElnoNex.Tests
{
    // The compile dialog (UILdwCompile -> UICompileViewResult -> UIErrorList) is WPF; these tests take the model calls it makes.
    public class CompileUiTests
    {
        // as UICompileViewResult.CompileLadder
        static PLC_MnemonicProgram CompileLadder(Ladder ldr, string projectName) =>
            PLC_MnemonicProgram.CompileFromLadder(ldr, new PLC_MnemonicProgram.MPSettings(projectName,
                convertBRtoAR: brIdx => ldr.GetAllRungIdxFromBRIdx(brIdx)));

        /// <summary>
        /// The error position must lead back to the coil's own cell, counted in rungs that include
        /// comment rungs.
        /// </summary>
        [Fact]
        public void CompileErrorLeadsToItsPlaceInTheLadder()
        {
            // a coil without a contact in block rung 3, which is rung 4 under the comment rung
            var ldr = CompilerTests.NewLadder();
            // The comment rung at row 0 shifts every block rung down by one, so block rung 3 ends
            // up at row 4.
            Assert.Equal(RetCode.OK, ldr.InsertCommentRungs(0, false, out _, 1));
            Assert.Equal(RetCode.OK, ldr.InsertBlockRungs(4, false, out _, 1));
            // Columns 0-8 are only wire, so the coil in column 9 has no contact in front of it.
            Assert.Equal(RetCode.OK, ldr.WireHorizontal(4, new Range(0, 8)));
            Assert.Equal(RetCode.OK, ldr.InsertInstruction(CompilerTests.Ins("OUT Y3"), 4, 9));
            var mp = CompileLadder(ldr, "demo");
            var err = Assert.Single(mp.ErrorList_);
            // A whole-rung position depends on convertBRtoAR above to turn the block rung index
            // into the all-rung index.
            Assert.Equal(SourceReferencePosition.SourceReferencePositionType.LADDER_ALL_RUNG, err.Position.Type);

            // UIErrorList.ListViewItem_PreviewMouseLeftButtonDown
            LadderPosition pos = err.Position.ToLadderPosition(ldr);
            ldr.MoveCursorToPosition(pos, true, true);
            // The cursor lands on the coil at column 9 of row 4, not on block rung 3.
            Assert.Equal(new LadderPosition(4, 9), ldr.Selection_.apc);
        }

        [Fact]
        public void SavedProgramTxtHoldsTheProgramText()
        {
            var mp = CompileLadder(CompilerTests.NewLadder(), "demo");
            // A fresh folder per run, deleted in finally, so no earlier program.txt can match.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "compileui-" + System.Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            try
            {
                // UICompileViewResult.Save after the file dialog
                var fpFile = FileManager.FilePath.New(dir, "program", ".txt");
                Assert.Equal(RetCode.OK, FileManager.Save(fpFile, mp.SaveMPtoBinStreamForceInvalid));

                // the lines UICompileViewResult shows, each ended by a line break
                string shown = string.Concat(mp.MPLines_.Select(l => l.TextUTF16 + System.Environment.NewLine));
                // The file is exactly the UTF-8 bytes of the shown lines, with no extra bytes in
                // front.
                Assert.Equal(System.Text.Encoding.UTF8.GetBytes(shown), System.IO.File.ReadAllBytes(System.IO.Path.Combine(dir, "program.txt")));
                // The first line carries the project name from MPSettings as a comment.
                Assert.StartsWith("//demo" + System.Environment.NewLine, shown);
            }
            finally { System.IO.Directory.Delete(dir, true); }
        }
    }
}

/*
 * Drives the static ProjectManager and one Ladder and MPEditor at a time through new, edit, undo,
 * redo, clipboard, save, open and close. After each step it checks the ladder rungs, the compiled
 * program text and the mnemonic editor text. The tests share the static project, so each one
 * starts with ProjectManager.New or Close, and Dispose closes it again. EditUndoRedo records each
 * edit as one undo step and snapshots the rungs after it, then walks every step back and forward
 * against those snapshots. Saved files go to a fresh temp directory per test instance, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using ElnoNex;
using UTILS;
using Xunit;

namespace ElnoNex.Tests
{
    // The project commands and the editing model as the command handlers and the ladder UI call them (no dialogs).
    [Collection("ProjectManager")]  // ProjectManager.AP is static
    public class ProjectTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own directory
        /// named by a new GUID.
        /// </summary>
        readonly string dir_ = Path.Combine(Path.GetTempPath(), "elnonex_" + Guid.NewGuid().ToString("N"));

        public ProjectTests() { Directory.CreateDirectory(dir_); }
        /// <summary>
        /// Close comes first so this test's static project does not carry into the next; the
        /// directory is then deleted along with every saved file.
        /// </summary>
        public void Dispose() { ProjectManager.Close(); Directory.Delete(dir_, true); }

        static PLC_Instruction Ins(string line) => PLC_Instruction.NewInstruction(line);

        static string[] Program(Ladder ldr) =>
            PLC_MnemonicProgram.CompileFromLadder(ldr).SaveMPtoString()
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();

        // the rungs as text, without the selection marks
        static string Snap(Ladder ldr) => string.Join("\n", ldr.AllRungs_.Select(r => r.ToString().Replace('#', '-')));

        /// <summary>
        /// Moves the cursor to (row, col) so edits that take no position act there.
        /// </summary>
        static void At(Ladder ldr, int row, int col) => ldr.MoveCursorToPosition(new LadderPosition(row, col), true, false);

        // each edit is recorded as the ladder UI does it; then all are undone and redone one by one
        static void EditUndoRedo(Ladder ldr, params (int row, int col, Func<RetCode> edit)[] edits)
        {
            // snaps[0] is the ladder before any edit and snaps[i] the ladder after edit i. With
            // two edits, Undo must give snaps[1] then snaps[0], and Redo snaps[1] then snaps[2].
            var snaps = new List<string>() { Snap(ldr) };
            foreach (var (row, col, edit) in edits)
            {
                At(ldr, row, col);
                // RecStart and RecStop make the edit one undo step; RecStop receives a callback
                // that runs the same edit again and returns whether it gave OK.
                ldr.UndoMaster_.RecStart();
                Assert.Equal(RetCode.OK, edit());
                Assert.True(ldr.UndoMaster_.RecStop(p => edit() == RetCode.OK));
                snaps.Add(Snap(ldr));
            }
            for (int i = edits.Length - 1; i >= 0; i--)
            {
                Assert.Equal(RetCode.OK, ldr.UndoMaster_.Undo());
                Assert.Equal(snaps[i], Snap(ldr));
            }
            for (int i = 1; i <= edits.Length; i++)
            {
                Assert.Equal(RetCode.OK, ldr.UndoMaster_.Redo());
                Assert.Equal(snaps[i], Snap(ldr));
            }
            // Once every step is redone, nothing is left to redo.
            Assert.False(ldr.UndoMaster_.CanRedo);
        }

        [Fact]
        public void NewProjectHasDefaultRungsEndAndMnemonicText()
        {
            var changed = new List<string>();
            PropertyChangedEventHandler h = (s, e) => changed.Add(e.PropertyName);
            ProjectManager.StaticPropertyChanged += h;
            // New raises StaticPropertyChanged once, and only for AP.
            Assert.Equal(RetCode.OK, ProjectManager.New());
            ProjectManager.StaticPropertyChanged -= h;

            Assert.Equal(new[] { "AP" }, changed);
            Assert.Equal("NewProject", ProjectManager.ActualProjectName);
            Ladder ldr = ProjectManager.AP.ldr;
            // A new project has ten block rungs, nine default ones plus END in the last column of
            // rung 9, which compiles to END alone.
            Assert.Equal(10, ldr.BlockRungsCount_);
            Assert.Equal(10, ldr.RungsCount_);
            Assert.All(ldr.AllRungs_.Take(9), r => Assert.True(r.IsDefault_));
            Assert.Equal(PLC_Instruction.InsType.END, ldr.GetBlock(9, 9).Ins_.Type_);
            Assert.Equal(new[] { "END" }, Program(ldr));

            MPEditor mpe = ProjectManager.AP.MPE;
            // The mnemonic text starts as two placeholder comment lines, an empty line, END and an
            // empty last line, with the caret on the empty row 2.
            Assert.Equal(new[] { "//$PROJECT_NAME$", "//$DATE$", "", "END", "" }, mpe.MPData_);
            Assert.Equal(new TextPosition(2, 0), mpe.Caret_);
            Assert.False(ProjectManager.HasUnsavedChanges);
        }

        [Fact]
        public void InstructionsAndWiresUndoAndRedo()
        {
            ProjectManager.New();
            Ladder ldr = ProjectManager.AP.ldr;
            var edits = new List<(int, int, Func<RetCode>)>();
            for (int r = 0; r < 5; r++)
            {
                // A copy per iteration is needed because the lambdas run later, during redo too,
                // and a captured for variable r would be 5 by then in every one of them.
                int row = r;
                edits.Add((row, 0, () => ldr.InsertInstruction(Ins("LD X" + row))));
                // Row 4 gets no wire; X4 reaches the circuit only through the vertical wire added
                // at (3, 0).
                if (row != 4) edits.Add((row, 1, () => ldr.WireHorizontal(row, new Range(1, 8))));
            }
            edits.Add((0, 9, () => ldr.InsertInstruction(Ins("OUT Y0"))));
            edits.Add((1, 9, () => ldr.InsertInstruction(Ins("TMR #3 #50"))));
            edits.Add((2, 9, () => ldr.InsertInstruction(Ins("KEEP M5"))));   // rungs 2 and 3: set and reset inputs
            edits.Add((3, 0, () => ldr.Wire(ElnoNex.Direction.VERTICAL, SetMode.SET)));  // X4 in parallel with X3
            EditUndoRedo(ldr, edits.ToArray());
            // X3 and X4 in parallel give LD X3, OR X4; LD X2 and that block feed KEEP M5 as its
            // two inputs.
            Assert.Equal(new[] { "LD X0", "OUT Y0", "LD X1", "TMR #3 #50", "LD X2", "LD X3", "OR X4", "KEEP M5", "END" }, Program(ldr));

            // The second run starts from the redone state: the vertical wire is cleared and KEEP
            // is deleted at (2, 9).
            EditUndoRedo(ldr, (3, 0, () => ldr.Wire(ElnoNex.Direction.VERTICAL, SetMode.RESET)),
                              (2, 9, () => ldr.Delete(false)));
            Assert.False(ldr.GetBlock(3, 0).IsWireRightSideDown_);
            // KEEP filled blocks (2, 9) and (3, 9), and deleting it at (2, 9) clears both.
            Assert.Null(ldr.GetBlock(2, 9).Ins_);
            Assert.Null(ldr.GetBlock(3, 9).Ins_);
            // The edits made since New mark the project unsaved.
            Assert.True(ProjectManager.HasUnsavedChanges);
        }

        [Fact]
        public void RungsAndClipboardUndoAndRedo()
        {
            ProjectManager.New();
            Ladder ldr = ProjectManager.AP.ldr;
            // Set up without RecStart/RecStop; EditUndoRedo below undoes only the edits it
            // records.
            ldr.InsertInstruction(Ins("LD X0"), 0, 0);
            ldr.WireHorizontal(0, new Range(1, 8));
            ldr.InsertInstruction(Ins("OUT Y0"), 0, 9);
            ldr.InsertInstruction(Ins("KEEP M5"), 1, 9);
            var clip = new LadderClipboard() { Ladder_ = ldr };

            // Trace: the block rung at row 1 moves KEEP to rows 2-3, and the comment rung at 0
            // moves it to 3-4. The comment rung aimed at row 4, KEEP's second row, lands at 3 and
            // pushes KEEP to 4-5. Deleting rung 2, the empty block rung, leaves a comment, the LD
            // X0 rung, a comment, and KEEP at rows 3-4.
            EditUndoRedo(ldr, (1, 3, () => ldr.InsertBlockRung(out _)),
                              (0, 0, () => ldr.InsertCommentRung(out _)),
                              (0, 0, () => ldr.EditCommentRungText("motor")),
                              (4, 9, () => ldr.InsertCommentRung(out _)),     // inside KEEP: goes before it
                              (2, 0, () => ldr.Delete(true)));
            Assert.Equal(new[] { Rung.RungType.COMMENT, Rung.RungType.BLOCK, Rung.RungType.COMMENT },
                         ldr.AllRungs_.Take(3).Select(r => r.RungType_).ToArray());
            Assert.Equal("motor", ((CommentRung)ldr.GetRung(0)).Text_);
            Assert.Equal(Block.BlockMBType.HEAD, ldr.GetBlock(3, 9).BlockMBType_);

            // rungs 0..1 (comment and LD X0 - OUT Y0) copied to rung 6; blocks (1,0)-(1,1) cut and pasted at (7,3)
            At(ldr, 0, 0); ldr.MoveSelectCursorToPosition(new LadderPosition(1, 9), true, false);
            Assert.Equal(RetCode.OK, clip.Copy());
            // Kept in a local because the Cut below replaces clip.ClipData_.
            LadderClipboard.ClipData rungs = clip.ClipData_;
            EditUndoRedo(ldr, (6, 0, () => ldr.PasteClipData(rungs)),
                              (1, 0, () => { ldr.MoveSelectCursorToPosition(new LadderPosition(1, 1), false, false); return clip.Cut(); }));
            LadderClipboard.ClipData blocks = clip.ClipData_;
            EditUndoRedo(ldr, (7, 3, () => ldr.PasteClipData(blocks)));

            // The copied comment rung landed at rung 6 and the cut LD X0 at (7, 3).
            Assert.Equal("motor", ((CommentRung)ldr.GetRung(6)).Text_);
            Assert.Equal("LD X0", ldr.GetBlock(7, 3).Ins_.ToString());
            Assert.Null(ldr.GetBlock(1, 0).Ins_);
            Assert.Equal(BinDataType.SELECTION, blocks.dataType_);
            Assert.False(blocks.isModeRungs_);
        }

        [Fact]
        public void SavedProjectOpensTheSame()
        {
            ProjectManager.New();
            ProjectData ap = ProjectManager.AP;
            Ladder ldr = ap.ldr;
            ldr.InsertInstruction(Ins("LD X0"), 0, 0);
            ldr.InsertInstruction(Ins("KEEP M5"), 0, 9);
            At(ldr, 3, 0); ldr.InsertCommentRung(out _); ldr.EditCommentRungText("note");
            ap.olm.SetOpLabel(PLC_Operand.GetNewOperand("X0"), "Start");
            ap.MPE.InsertMultiLineText("LD X0");
            // ldr.ToString keeps the selection marks that Snap drops, so comparing it after
            // reopening also checks the selection.
            At(ldr, 0, 0); ldr.MoveSelectCursorToPosition(new LadderPosition(2, 9), false, false);  // blocks over the full width
            string ladder = ldr.ToString();

            // No extension is given, so Save writes demo.fs2.
            var fp = FileManager.FilePath.New(dir_, "demo");
            Assert.Equal(RetCode.OK, ProjectManager.Save(fp));
            Assert.EndsWith("demo.fs2", fp.FullPath);
            Assert.False(ProjectManager.HasUnsavedChanges);
            ProjectManager.Close();
            Assert.Null(ProjectManager.ActualProjectName);

            Assert.Equal(RetCode.OK, ProjectManager.Open(FileManager.FilePath.New(fp.FullPath)));
            ap = ProjectManager.AP;
            Assert.Equal("demo", ProjectManager.ActualProjectName);
            Assert.Equal(ladder, ap.ldr.ToString());
            Assert.Equal("Start", ap.olm.GetOpLabel(PLC_Operand.GetNewOperand("X0")));
            // LD X0 was typed at the caret on the empty row 2; the caret after it, (2, 5), is
            // restored as well.
            Assert.Equal(new[] { "//$PROJECT_NAME$", "//$DATE$", "LD X0", "END", "" }, ap.MPE.MPData_);
            Assert.Equal(new TextPosition(2, 5), ap.MPE.Caret_);
            Assert.False(ProjectManager.HasUnsavedChanges);
        }

        [Fact]
        public void FileWithWrongHashIsRefused()
        {
            ProjectManager.New();
            var fp = FileManager.FilePath.New(dir_, "demo", ".fs2");
            Assert.Equal(RetCode.OK, ProjectManager.Save(fp));
            byte[] bytes = File.ReadAllBytes(fp.FullPath);
            // Flipping one bit of a byte near the end makes Open fail with IO_INV_CHECKSUM and
            // leaves the current project in AP.
            bytes[bytes.Length - 3] ^= 0x01;
            File.WriteAllBytes(fp.FullPath, bytes);
            ProjectData ap = ProjectManager.AP;

            RetCode rc = ProjectManager.Open(fp);
            Assert.Equal(RetCode.IO_INV_CHECKSUM, rc);
            // Each return code has a message in English and in Japanese.
            Assert.Equal("Invalid checksum.", ProjectManager.GetFailMessageString(rc, Language.English));
            Assert.Equal("チェックサムが無効です。", ProjectManager.GetFailMessage(rc).JP);
            Assert.Same(ap, ProjectManager.AP);
        }

        [Fact]
        public void UnsavedChangesAreAskedForFirst()
        {
            // With no project open, nothing counts as unsaved.
            ProjectManager.Close();
            Assert.False(ProjectManager.HasUnsavedChanges);
            ProjectManager.New();
            Assert.False(ProjectManager.HasUnsavedChanges);
            // Without unsaved changes the check returns true without asking, so no dialog opens
            // here.
            Assert.True(ProjectManager.canActionContinue_FileChangedCheck("New"));  // nothing to ask

            ProjectManager.AP.ldr.InsertInstruction(Ins("LD X0"), 0, 0);
            Assert.True(ProjectManager.HasUnsavedChanges);
            // Saving clears the flag; the ladder change before it and the text change after it
            // each set it.
            Assert.Equal(RetCode.OK, ProjectManager.Save(FileManager.FilePath.New(dir_, "a")));
            Assert.False(ProjectManager.HasUnsavedChanges);

            ProjectManager.AP.MPE.InsertLineBreak();
            Assert.True(ProjectManager.HasUnsavedChanges);
            Ladder old = ProjectManager.AP.ldr;
            // A field-like event keeps its handlers in a private field of the same name, read by
            // reflection below; New must set that field to null on the ladder it replaces.
            old.DataUpdated += (s, e) => { };   // a view still listening to the ladder that is replaced
            ProjectManager.New();
            Assert.False(ProjectManager.HasUnsavedChanges);
            // the replaced ladder lets go of its listeners
            Assert.Null(typeof(Ladder).GetField(nameof(Ladder.DataUpdated), BindingFlags.Instance | BindingFlags.NonPublic).GetValue(old));
        }

        [Fact]
        public void MnemonicEditorTypingSelectingAndUndo()
        {
            // A standalone editor starts with one empty line.
            var mpe = new MPEditor();
            var changed = new List<string>();
            mpe.PropertyChanged += (s, e) => changed.Add(e?.PropertyName);

            Assert.True(mpe.InsertMultiLineText("LD X0"));
            Assert.True(mpe.InsertLineBreak());
            // A tab is stored as a space, so OUT\tY0 becomes OUT Y0, and the caret ends after it
            // at (1, 6).
            Assert.True(mpe.InsertMultiLineText("OUT\tY0"));
            Assert.False(mpe.InsertMultiLineText("\b"));  // control chars from the keyboard are no text
            Assert.Equal(new[] { "LD X0", "OUT Y0" }, mpe.MPData_);
            Assert.Equal(new TextPosition(1, 6), mpe.Caret_);
            // Each edit notifies MPData_, then Caret_, then Selection_.
            Assert.Equal(new[] { "MPData_", "Caret_", "Selection_" }, changed.Take(3));

            // Column 8 lies past "LD X0" (5 chars), so the insertion pads three spaces first; the
            // line break puts END on a new row 1 and OUT Y0 moves to row 2.
            mpe.SetCaret(new TextPosition(0, 8));   // behind the end of the line
            Assert.True(mpe.InsertMultiLineText("// a\r\nEND"));
            Assert.Equal(new[] { "LD X0   // a", "END", "OUT Y0" }, mpe.MPData_);
            Assert.Equal(new TextPosition(1, 3), mpe.Caret_);

            // At the end of END, Delete joins OUT Y0 to it and Backspace removes the D, so ENDOUT
            // Y0 becomes ENOUT Y0.
            Assert.True(mpe.DeleteCharOrSelection());   // joins the next line
            Assert.True(mpe.Backspace());
            Assert.Equal(new[] { "LD X0   // a", "ENOUT Y0" }, mpe.MPData_);

            mpe.SetCaret(new TextPosition(0, 3));
            // Selecting (0,3)-(1,2) spans two lines; typing M1 replaces the selection, joining LD
            // and OUT Y0 around M1.
            mpe.SetSelection(new TextSelectionIndexes(mpe.Caret_, new TextPosition(1, 2)));
            Assert.Equal("X0   // a" + Environment.NewLine + "EN", mpe.GetSelectedText());
            Assert.True(mpe.InsertMultiLineText("M1"));
            Assert.Equal(new[] { "LD M1OUT Y0" }, mpe.MPData_);
            Assert.True(mpe.InsertLineBreak());
            Assert.Equal(new[] { "LD M1", "OUT Y0" }, mpe.MPData_);

            // Two undos revert the line break and the replacement, and restore the selection as
            // well.
            Assert.True(mpe.Undo());
            Assert.True(mpe.Undo());
            Assert.Equal(new[] { "LD X0   // a", "ENOUT Y0" }, mpe.MPData_);
            Assert.Equal("X0   // a" + Environment.NewLine + "EN", mpe.GetSelectedText());
            Assert.True(mpe.DeleteSelectedText());
            Assert.Equal(new[] { "LD OUT Y0" }, mpe.MPData_);
            // A new edit after undo drops the redo steps.
            Assert.False(mpe.IsReadyForRedo_);
            while (mpe.IsReadyForUndo_) mpe.Undo();
            // Undoing everything returns to one empty line; the first redo brings back LD X0 as a
            // single step.
            Assert.Equal(new[] { "" }, mpe.MPData_);
            Assert.True(mpe.Redo());
            Assert.Equal(new[] { "LD X0" }, mpe.MPData_);
        }
    }
}

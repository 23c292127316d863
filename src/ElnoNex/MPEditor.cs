/*
 * Holds a mnemonic program as a list of text lines with a caret and a selection, and carries out
 * the edits a text view asks for. Each edit runs through doEdit, which changes a copy of the line
 * list and then swaps the copy in, so a stored list is never changed afterwards. Undo and redo
 * states can therefore keep references to old lists instead of copies. Listeners learn of changes
 * through PropertyChanged. After PrepareToDie the text is null and every editing call does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using UTILS;

namespace ElnoNex
{
    // Model of the mnemonic program text editor (UIMPEditor shows and edits it).
    // The text lines are replaced (never changed in place) on each edit, so MPData_ is a snapshot.
    // The caret may stand behind the end of its line (the free space is filled when text is put there).
    public class MPEditor : INotifyPropertyChanged, ICanPrepareToDie, ICanDoBin
    {
        public const int MP_EDITOR_BIN_ID = 0x6F45504D; // "MPEo"

        protected List<string> mpData_;
        protected TextPosition caret_;
        protected TextSelectionIndexes selection_;
        /// <summary>
        /// Each undo or redo entry is a whole state (line list, caret and selection), and since
        /// lists are never changed in place, an entry costs only references.
        /// </summary>
        protected LimitedSizeStack<EditorState> undo_ = new LimitedSizeStack<EditorState>(50);
        protected LimitedSizeStack<EditorState> redo_ = new LimitedSizeStack<EditorState>(50);

        public event PropertyChangedEventHandler PropertyChanged;

        protected struct EditorState
        {
            public List<string> mpData;
            public TextPosition caret;
            public TextSelectionIndexes selection;
        }

        public MPEditor() : this(null) { }

        public MPEditor(IReadOnlyList<string> mnemonicProgram)
        {
            // NormalizeLines always gives at least one line, so row 0 is always valid.
            mpData_ = NormalizeLines(mnemonicProgram);
            caret_ = new TextPosition(0, 0);
            selection_ = new TextSelectionIndexes(caret_);
        }

        public IReadOnlyList<string> MPData_ { get { return mpData_; } }
        public TextPosition Caret_ { get { return caret_; } }
        public TextSelectionIndexes Selection_ { get { return selection_; } }
        public bool IsReadyForUndo_ { get { return undo_?.Count > 0; } }
        public bool IsReadyForRedo_ { get { return redo_?.Count > 0; } }

        public bool IsDead { get { return mpData_ == null; } }

        public void PrepareToDie()
        {
            // IsDead tests mpData_, so clearing it is what marks the editor dead. Dropping the
            // handlers keeps the editor from holding its listeners alive.
            mpData_ = null;
            selection_ = null;
            undo_?.Clear();
            redo_?.Clear();
            PropertyChanged = null;
        }

        // first line of the text, tabs as spaces, without other control chars, at most maxLength chars (if maxLength > 0)
        public static string NormalizeTextLine(string textLine, int maxLength)
        {
            // Tabs become single spaces and other control chars are removed, so "LD\tX0" gives "LD
            // X0"; a null input gives null.
            string line = textLine?.GetLine1(-1)?.Replace('\t', ' ').RemoveAllExceptMatchedChars(ch => !char.IsControl(ch));
            if (line != null && maxLength > 0 && line.Length > maxLength)
                line = line.Substring(0, maxLength);
            return line;
        }

        public void SetCaret(TextPosition caret)
        {
            if (IsDead) return;
            // limitPosition brings the row into the text but allows a char index behind the line
            // end. The event is raised only when the caret really moves.
            TextPosition newCaret = limitPosition(caret);
            if (newCaret == caret_) return;
            caret_ = newCaret;
            OnPropertyChanged("Caret_");
        }

        public void SetSelection(TextSelectionIndexes selection)
        {
            if (IsDead) return;
            // A null selection becomes an empty one at the caret.
            if (selection == null) selection = new TextSelectionIndexes(caret_);
            if (selection.Equals(selection_)) return;
            selection_ = selection;
            OnPropertyChanged("Selection_");
        }

        public void SetNewMnemonicProgram(IReadOnlyList<string> mnemonicProgram)
        {
            if (IsDead) return;
            mpData_ = NormalizeLines(mnemonicProgram);
            caret_ = new TextPosition(0, 0);
            selection_ = new TextSelectionIndexes(caret_);
            undo_.Clear();
            redo_.Clear();
            PropertyChanged?.Invoke(this, null);  // caret and selection are not valid any more
            OnPropertyChanged("MPData_");
        }

        public bool InsertMultiLineText(string text)
        {
            if (IsDead || text == null) return false;
            // \r\n is turned into \n first, so a Windows line end splits once instead of giving an
            // extra empty line.
            List<string> textLines = text.Replace("\r\n", "\n").Split('\r', '\n').Select(l => NormalizeTextLine(l, -1) ?? "").ToList();
            // Text made only of control chars adds nothing, but "\n" alone gives two empty parts
            // and inserts a line break.
            if (textLines.Count == 1 && textLines[0].Length < 1) return false;  // only control chars

            return doEdit(lines =>
            {
                TextPosition pos = deleteSelection(lines);
                // A caret behind the line end first fills the free space up to it, so the text
                // lands at the caret column.
                string line = lines[pos.RowIdx].ExpandWithCharIfNeeded(pos.CharIdx);
                string rest = line.Substring(pos.CharIdx);
                // The first inserted line joins the text left of the caret, and the text right of
                // it is added after the last inserted line, where the caret ends. With the caret
                // at (0,3) in "ABCDEF", inserting "X\nY" gives "ABCX" and "YDEF" with the caret at
                // (1,1).
                lines[pos.RowIdx] = line.Substring(0, pos.CharIdx) + textLines[0];
                lines.InsertRange(pos.RowIdx + 1, textLines.Skip(1));
                int lastRow = pos.RowIdx + textLines.Count - 1;
                caret_ = new TextPosition(lastRow, lines[lastRow].Length);
                lines[lastRow] += rest;
                return true;
            });
        }

        public bool InsertLineBreak()
        {
            if (IsDead) return false;
            return doEdit(lines =>
            {
                TextPosition pos = deleteSelection(lines);
                string line = lines[pos.RowIdx];
                // Unlike inserts, a caret behind the line end splits at the end without filling,
                // so the first part gets no trailing free space.
                int splitIdx = Math.Min(pos.CharIdx, line.Length);
                lines[pos.RowIdx] = line.Substring(0, splitIdx);
                lines.Insert(pos.RowIdx + 1, line.Substring(splitIdx));
                caret_ = new TextPosition(pos.RowIdx + 1, 0);
                return true;
            });
        }

        public bool Backspace()
        {
            if (IsDead) return false;
            if (isSomethingSelected()) return DeleteSelectedText();

            TextPosition pos = caret_;
            // Behind the text only the caret moves left; nothing is edited and no undo state is
            // stored.
            if (pos.CharIdx > mpData_[pos.RowIdx].Length)
            {  // in the free space behind the text: only the caret moves
                SetCaret(pos.NewCharIndex(pos.CharIdx - 1));
                return true;
            }
            if (pos.CharIdx == 0 && pos.RowIdx == 0) return false;

            return doEdit(lines =>
            {
                if (pos.CharIdx > 0)
                {
                    lines[pos.RowIdx] = lines[pos.RowIdx].Remove(pos.CharIdx - 1, 1);
                    caret_ = pos.NewCharIndex(pos.CharIdx - 1);
                }
                else
                {
                    // At column 0 the line joins the previous one, and the caret goes to the point
                    // where they meet.
                    caret_ = new TextPosition(pos.RowIdx - 1, lines[pos.RowIdx - 1].Length);
                    lines[pos.RowIdx - 1] += lines[pos.RowIdx];
                    lines.RemoveAt(pos.RowIdx);
                }
                return true;
            });
        }

        public bool DeleteCharOrSelection()
        {
            if (IsDead) return false;
            if (isSomethingSelected()) return DeleteSelectedText();

            TextPosition pos = caret_;
            // At or behind the end of the last line there is nothing to delete.
            if (pos.CharIdx >= mpData_[pos.RowIdx].Length && pos.RowIdx >= mpData_.Count - 1) return false;

            return doEdit(lines =>
            {
                string line = lines[pos.RowIdx];
                if (pos.CharIdx < line.Length)
                    lines[pos.RowIdx] = line.Remove(pos.CharIdx, 1);
                else
                {
                    // At or behind the line end the next line is joined. The free space up to the
                    // caret is filled first, so the joined text starts at the caret column.
                    lines[pos.RowIdx] = line.ExpandWithCharIfNeeded(pos.CharIdx) + lines[pos.RowIdx + 1];
                    lines.RemoveAt(pos.RowIdx + 1);
                }
                return true;
            });
        }

        public bool DeleteSelectedText()
        {
            if (IsDead || !isSomethingSelected()) return false;
            return doEdit(lines =>
            {
                deleteSelection(lines);
                return true;
            });
        }

        public string GetSelectedText()
        {
            if (IsDead || !isSomethingSelected()) return null;
            // Positions behind a line end are cut back to it, and lines are joined with
            // AppendLine's line end.
            getSelectionFromTo(out TextPosition from, out TextPosition to);

            StringBuilder sb = new StringBuilder();
            for (int r = from.RowIdx; r <= to.RowIdx; r++)
            {
                string line = mpData_[r];
                int start = (r == from.RowIdx) ? Math.Min(from.CharIdx, line.Length) : 0;
                int end = (r == to.RowIdx) ? Math.Min(to.CharIdx, line.Length) : line.Length;
                if (end > start) sb.Append(line, start, end - start);
                if (r != to.RowIdx) sb.AppendLine();
            }
            return sb.ToString();
        }

        public bool Undo()
        {
            if (IsDead || !IsReadyForUndo_) return false;
            // The current state goes onto the other stack before the stored one is restored, so
            // Undo and Redo reverse each other.
            redo_.Push(getState());
            setState(undo_.Pop());
            return true;
        }

        public bool Redo()
        {
            if (IsDead || !IsReadyForRedo_) return false;
            undo_.Push(getState());
            setState(redo_.Pop());
            return true;
        }

        #region ICanDoBin

        public List<byte> ToBin()
        {
            if (IsDead) return null;
            // Layout: the id, the lines, then the caret row and char; the selection is not stored.
            List<byte> res = new List<byte>();
            res.AddInt(MP_EDITOR_BIN_ID);
            res.AddListOfStrings(mpData_);
            res.AddInt(caret_.RowIdx);
            res.AddInt(caret_.CharIdx);
            return res;
        }

        public BinDataType GetBinDataType() { return BinDataType.MP_EDITOR; }

        public static MPEditor NewFromBin(List<byte> binData, ref int index)
        {
            // index moves past the editor only on success; any failure returns null and leaves it
            // as it was.
            if (binData == null || index < 0) return null;
            if (!binData.GetInt(out int id, index) || id != MP_EDITOR_BIN_ID) return null;

            int idx = index + 4;
            if (!binData.GetListOfStrings(out List<string> lines, ref idx)) return null;
            if (!binData.GetInt(out int caretRow, idx) || !binData.GetInt(out int caretChar, idx + 4)) return null;

            MPEditor res = new MPEditor(lines);
            // A stored caret outside the text is brought back into it, and the selection restarts
            // empty at the caret.
            res.caret_ = res.limitPosition(new TextPosition(caretRow, caretChar));
            res.selection_ = new TextSelectionIndexes(res.caret_);
            index = idx + 8;
            return res;
        }

        #endregion

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // runs an edit on a copy of the lines; the state before it goes to the undo stack
        protected bool doEdit(Func<List<string>, bool> edit)
        {
            // The state is taken before the edit runs, because the edit lambdas move caret_ while
            // they work.
            EditorState before = getState();
            List<string> lines = new List<string>(mpData_);
            if (!edit(lines)) return false;

            undo_.Push(before);
            // A new edit drops the redo history, since that history no longer follows from the
            // current text.
            redo_.Clear();
            mpData_ = lines;
            // After any edit the selection is empty at the new caret.
            selection_ = new TextSelectionIndexes(caret_);
            raiseAllChanged();
            return true;
        }

        // removes the selected text from lines (if any) and puts the caret where it began
        protected TextPosition deleteSelection(List<string> lines)
        {
            if (!isSomethingSelected()) return caret_;

            getSelectionFromTo(out TextPosition from, out TextPosition to);
            // The text before the selection start, filled up to from.CharIdx if the start lies
            // behind the line end, is joined to the text after the selection end, and the rows
            // after the start row up to the end row are removed. From (0,2) to (1,1) over "ABCD"
            // and "EFG" gives "ABFG".
            string first = lines[from.RowIdx].ExpandWithCharIfNeeded(from.CharIdx).Substring(0, from.CharIdx);
            string last = lines[to.RowIdx];
            lines[from.RowIdx] = first + (to.CharIdx < last.Length ? last.Substring(to.CharIdx) : "");
            lines.RemoveRange(from.RowIdx + 1, to.RowIdx - from.RowIdx);

            // Sets the live caret and selection even though lines is a copy; doEdit has stored the
            // old state before this runs.
            caret_ = from;
            selection_ = new TextSelectionIndexes(caret_);
            return from;
        }

        protected bool isSomethingSelected()
        {
            // A selection whose two ends are equal counts as nothing selected.
            if (selection_ == null || !selection_.IsValid) return false;
            getSelectionFromTo(out TextPosition from, out TextPosition to);
            return from < to;
        }

        // the selection as [from, to) limited to the text rows
        protected void getSelectionFromTo(out TextPosition from, out TextPosition to)
        {
            TextPosition a = selection_.TPCaret_;
            TextPosition b = selection_.TPSC_;
            // The two ends are put in order, and their rows are clamped so that a selection made
            // on longer text still names existing rows. CharIdx may still lie behind a line end,
            // and the callers handle that.
            from = limitPosition(a < b ? a : b);
            to = limitPosition(a < b ? b : a);
        }

        protected TextPosition limitPosition(TextPosition pos)
        {
            // Rows are kept inside the text, while char indexes only stop at 0, because the caret
            // may stand behind a line end.
            return new TextPosition(pos.RowIdx.Limit(0, mpData_.Count - 1), pos.CharIdx.LimitMin(0));
        }

        protected EditorState getState()
        {
            // The list is stored by reference, which is enough because doEdit never changes a list
            // once it has become mpData_.
            return new EditorState() { mpData = mpData_, caret = caret_, selection = selection_ };
        }

        protected void setState(EditorState state)
        {
            mpData_ = state.mpData;
            caret_ = state.caret;
            selection_ = state.selection;
            raiseAllChanged();
        }

        protected void raiseAllChanged()
        {
            OnPropertyChanged("MPData_");
            OnPropertyChanged("Caret_");
            OnPropertyChanged("Selection_");
        }

        protected static List<string> NormalizeLines(IReadOnlyList<string> mnemonicProgram)
        {
            List<string> lines = mnemonicProgram?.Select(l => NormalizeTextLine(l, -1) ?? "").ToList() ?? new List<string>();
            // A null or empty program still gets one empty line.
            if (lines.Count < 1) lines.Add("");
            return lines;
        }
    }
}

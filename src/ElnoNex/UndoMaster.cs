/*
 * Keeps bounded undo and redo stacks for an owner implementing ICanUndoRedo. An edit runs between
 * RecStart and RecStop; RecStop stores the owner's undo records, the selection taken at RecStart
 * and a redo delegate with its parameters, and clears the redo stack. Undo replays the records in
 * the owner and restores the earlier selection; Redo restores that selection, calls the delegate
 * and records fresh undo records, so the same entry can be undone again.
 */
using System.Collections.Generic;
using System.Linq;
using UTILS;

namespace ElnoNex
{
    // Undo/redo stacks over an ICanUndoRedo owner (the Ladder).
    // An edit is recorded between RecStart() and RecStop(redo): the owner collects the actions that undo it,
    // the redo action repeats the edit after the selection before the edit has been restored.
    public class UndoMaster<TUndoActionRecord, TSelection>
    {
        private ICanUndoRedo<TUndoActionRecord, TSelection> owner_;
        private LimitedSizeStack<UndoRedoData<TUndoActionRecord, TSelection>> undo_;
        private LimitedSizeStack<UndoRedoData<TUndoActionRecord, TSelection>> redo_;
        /// <summary>
        /// Taken by RecStart and stored by the next RecStop.
        /// </summary>
        private TSelection selBeforeAction_;

        /// <summary>
        /// Only New creates instances; it returns null for a null owner.
        /// </summary>
        private UndoMaster() { }

        public static UndoMaster<TUndoActionRecord, TSelection> New(ICanUndoRedo<TUndoActionRecord, TSelection> owner, int undoSize, int redoSize)
        {
            if (owner == null) { return null; }
            return new UndoMaster<TUndoActionRecord, TSelection>()
            {
                owner_ = owner,
                undo_ = new LimitedSizeStack<UndoRedoData<TUndoActionRecord, TSelection>>(undoSize),
                redo_ = new LimitedSizeStack<UndoRedoData<TUndoActionRecord, TSelection>>(redoSize),
            };
        }

        /// <summary>
        /// False when the stacks do not exist.
        /// </summary>
        public bool CanUndo { get { return undo_?.Count > 0; } }
        public bool CanRedo { get { return redo_?.Count > 0; } }

        public void RecStart()
        {
            if (owner_ == null) { return; }
            selBeforeAction_ = owner_.GetSelection();
            owner_.RecStart();
        }

        // returns false if the edit changed nothing
        public bool RecStop(UndoRedoAction redo, params object[] redoParameters)
        {
            if (owner_ == null) { return false; }
            List<TUndoActionRecord> records = owner_.RecStop()?.ToList();
            // An edit that recorded nothing adds no entry and keeps the redo stack.
            if (records == null || records.Count < 1) { return false; }

            undo_.Push(new UndoRedoData<TUndoActionRecord, TSelection>()
            {
                undoRecords = records,
                redo = redo,
                redoParameters = redoParameters,
                selBeforeAction = selBeforeAction_,
            });
            // A new edit makes the redo history invalid.
            redo_.Clear();
            return true;
        }

        public RetCode Undo()
        {
            if (!CanUndo) { return RetCode.NO_UNDO_REC; }
            UndoRedoData<TUndoActionRecord, TSelection> urd = undo_.Pop();

            // The undo actions run inside a recording bracket; the records this produces are
            // discarded.
            owner_.RecStart();
            RetCode ret = owner_.RecDoUndoActions(urd.undoRecords);
            owner_.RecStop();
            // The selection is restored after the undo actions, so it matches the state before the
            // edit.
            owner_.RestoreSelection(urd.selBeforeAction);

            // Entries without a redo delegate are dropped after undo.
            if (urd.redo != null) { redo_.Push(urd); }
            return ret;
        }

        public RetCode Redo()
        {
            if (!CanRedo) { return RetCode.NO_UNDO_REC; }
            UndoRedoData<TUndoActionRecord, TSelection> urd = redo_.Pop();

            // The selection is restored first because the redo delegate repeats the edit on that
            // selection.
            owner_.RestoreSelection(urd.selBeforeAction);
            owner_.RecStart();
            bool ok = urd.redo(urd.redoParameters);
            List<TUndoActionRecord> records = owner_.RecStop()?.ToList();
            // If the redo records nothing, the entry leaves both stacks, but the result of the
            // delegate is still returned.
            if (records?.Count > 0)
            {
                urd.undoRecords = records;
                undo_.Push(urd);
            }
            return ok ? RetCode.OK : RetCode.FAIL;
        }

        /// <summary>
        /// Empties both stacks without calling the owner.
        /// </summary>
        public void ClearAll()
        {
            undo_?.Clear();
            redo_?.Clear();
        }
    }
}

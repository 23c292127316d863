using System.Collections.Generic;

namespace ElnoNex
{
    public interface ICanDoBin
    {
        List<byte> ToBin();
        BinDataType GetBinDataType();
    }

    /// <summary>
    /// Returns bool so the caller can tell whether the redo succeeded. Arguments arrive as untyped
    /// objects, so the callee must cast them in the order they were stored in redoParameters.
    /// </summary>
    public delegate bool UndoRedoAction(params object[] parameters);

    /// <summary>
    /// The record type and the selection type are generic, so each editor supplies its own.
    /// </summary>
    public interface ICanUndoRedo<TUndoActionRecord, TSelection> // TSelectionType
    {
        void RecStart();
        List<TUndoActionRecord> RecStop();
        RetCode RecDoUndoActions(List<TUndoActionRecord> uarList);

        TSelection GetSelection();
        void RestoreSelection(TSelection sel);
    }

    public struct UndoRedoData<TUndoActionRecord, TSelection>
    {
        public List<TUndoActionRecord> undoRecords; // list of actions to undo
        public UndoRedoAction redo; // action to redo
        public object[] redoParameters; // parameters for redo action
        public TSelection selBeforeAction; // selection has to be set back before undo
    }
}

/*
 * Declares two enumerations, a parameterless bool-returning callback type, and a struct that
 * bundles undo, redo and redo-preparation callbacks with the cursor, block-name, clipboard and
 * comment-row state that goes with one recorded action.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace ElnoNex
{
    public enum Prog
    {
        OR, AND, ORL, ANL, LD, MPS, ANLORL, MRD, MPP, NONE, LDA
    }

    public enum Relay
    {
        narrow, wide, upArr, lowArr, circle, rect, or, keep, jog, mps, none
    }

    public delegate bool UndoReDoAction();

    /// <summary>
    /// Being a struct, each assignment copies these fields, but the list in bcList is still shared
    /// between copies.
    /// </summary>
    public struct UndoRedoData
    {
        public UndoReDoAction undo;
        public UndoReDoAction redo;
        public UndoReDoAction redoPreparation;
        // def destination cursor at undo or redo
        public int row;
        public int col;
        public int maxRow;
        public string lastBlockName;
        public string multiSelectionCursorName;
        public List<BlockClipboard> bcList;
        public CommentRow refCR;
        // for Vertical line and Underline
        public string manipulatorName;    
        public bool isTheVerticalLine;
        public bool cursorWasOnManipulator;
        // for Array Parametr
        public string APlastBlockName;
        public string APmultiSelectionCursorName;
    }
}

/*
 * Connection points of a ladder network. Each virtual node keeps the standard nodes that start at
 * it (ConnectedToSNInput) and those that end at it (ConnectedToSNOutput). It also caches bitwise
 * ORs of their node types and the row and column ranges they span, and the midpoints of those
 * ranges give Position. Add methods update the caches at once; remove, swap and clear update them
 * only when asked, otherwise the caller must call RegeneratePositionRangesAndTypes after its
 * edits. SourceNode and TerminalNode mark the two ends, each with its own allowed types and a
 * fixed column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UTILS;

namespace ElnoNex
{
    public interface IConnectToStandardNodes
    {
        NodeType ConnectedToTypesSNInput { get; }
        NodeType ConnectedToTypesSNOutput { get; }
        IReadOnlyList<StandardNode> ConnectedToSNInput { get; }
        IReadOnlyList<StandardNode> ConnectedToSNOutput { get; }
        int NumberOfConnectedToSNInput { get; }
        int NumberOfConnectedToSNOutput { get; }

        bool IsSource { get; }
        bool IsTerminal { get; }
        bool IsOneInOneOut { get; }
        bool IsOneToSNInput { get; }
        bool IsOneFromSNOutput { get; }
        bool IsZeroToSNInput { get; }
        bool IsZeroFromSNOutput { get; }
    }

    public class VirtualNode : Node, IConnectToStandardNodes
    {
        #region PROTECTED_FIELDS
        protected List<StandardNode> connectedToSNInput_ = new List<StandardNode>();
        protected List<StandardNode> connectedToSNOutput_ = new List<StandardNode>();
        /// <summary>
        /// Bitwise OR of the types of all nodes added; removals leave the bits set until
        /// regeneration.
        /// </summary>
        protected NodeType connectedToTypesSNInput_;
        protected NodeType connectedToTypesSNOutput_;
        /// <summary>
        /// Starting value (-1, -2). updateRanges replaces a range whose IsValid is false with a
        /// one-point range at the first value it sees.
        /// </summary>
        protected Range blockRungIdxRange_ = new Range(-1, -2);
        protected Range colIdxRange_ = new Range(-1, -2);
        #endregion // PROTECTED_FIELDS

        #region INTERFACE_IMPLEMENTATION_GETTERS
        public override NodeType CanConnectToInput { get { return NodeType.CONTACT | NodeType.FUNCTION; } }
        public override NodeType CanConnectToOutput { get { return NodeType.CONTACT | NodeType.OUTPUT | NodeType.FUNCTION; } }
        public IReadOnlyList<StandardNode> ConnectedToSNInput { get { return connectedToSNInput_.AsReadOnly(); } }
        public IReadOnlyList<StandardNode> ConnectedToSNOutput { get { return connectedToSNOutput_.AsReadOnly(); } }
        public int NumberOfConnectedToSNInput { get { return connectedToSNInput_.Count; } }
        public int NumberOfConnectedToSNOutput { get { return connectedToSNOutput_.Count; } }
        public virtual bool IsSource { get { return false; } }
        public virtual bool IsTerminal { get { return false; } }
        /// <summary>
        /// True when exactly one node starts here and exactly one ends here; RNGraph merges across
        /// such nodes into AND chains.
        /// </summary>
        public bool IsOneInOneOut { get { return (connectedToSNInput_ != null && connectedToSNInput_.Count == 1) && (connectedToSNOutput_ != null && connectedToSNOutput_.Count == 1); } }
        public bool IsOneToSNInput { get { return connectedToSNInput_ != null && connectedToSNInput_.Count == 1; } }
        public bool IsOneFromSNOutput { get { return connectedToSNOutput_ != null && connectedToSNOutput_.Count == 1; } }
        public bool IsZeroToSNInput { get { return connectedToSNInput_ == null || connectedToSNInput_.Count < 1; } }
        public bool IsZeroFromSNOutput { get { return connectedToSNOutput_ == null || connectedToSNOutput_.Count < 1; } }
        #endregion // INTERFACE_IMPLEMENTATION_GETTERS

        #region PROPERTIES
        public override NodeType Type { get { return NodeType.VIRTUAL; } }
        public NodeType ConnectedToTypesSNInput { get { return connectedToTypesSNInput_; } }
        public NodeType ConnectedToTypesSNOutput { get { return connectedToTypesSNOutput_; } }
        /// <summary>
        /// Row and column are the midpoints of the ranges gathered from the connected nodes.
        /// </summary>
        public virtual SourceReferencePosition Position { get { return new SourceReferencePosition(blockRungIdxRange_.Middle, colIdxRange_.Middle, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG); } }
        #endregion // PROPERTIES

        #region METHODS
        /// <summary>
        /// Adds a node that starts at this virtual node, recording a column one left of the node's
        /// own column. If behindThisNode is found at index i, the node is inserted at i +
        /// branchOffset; for example, i = 0 with offset 1 gives index 1. If behindThisNode is not
        /// given or not found, the node is appended.
        /// </summary>
        public void AddToConnectedToSNInput(StandardNode stdNode, StandardNode behindThisNode = null, int branchOffset = 1)
        {
            if (stdNode == null) { return; }

            updateRanges(stdNode.Position.Row, stdNode.Position.Col - 1);
            if (behindThisNode != null)
            {
                var idx = connectedToSNInput_.FindIndex(x => x == behindThisNode);
                if (idx >= 0) { connectedToSNInput_.Insert(idx + branchOffset, stdNode); }
                else { connectedToSNInput_.Add(stdNode); }
            }
            else
            {
                connectedToSNInput_.Add(stdNode);
            }
            // Types accumulate as flags and are never cleared here.
            connectedToTypesSNInput_ |= stdNode.Type;
        }
        public void AddToConnectedToSNOutput(StandardNode stdNode)
        {
            if (stdNode == null) { return; }

            updateRanges(stdNode.Position.Row, stdNode.Position.Col);
            connectedToSNOutput_.Add(stdNode);
            connectedToTypesSNOutput_ |= stdNode.Type;
        }
        /// <summary>
        /// Adds without null checks; ranges and types change only when UpdatePositionAndTypes is
        /// set.
        /// </summary>
        public void AddToConnectedToSNInput(IEnumerable<StandardNode> stdNodesEnumerable, bool UpdatePositionAndTypes)
        {
            connectedToSNInput_.AddRange(stdNodesEnumerable);
            if (UpdatePositionAndTypes) { RegeneratePositionRangesAndTypes(); }
        }
        public void RemoveFromConnectedToSNInput(StandardNode stdNode, bool UpdatePositionAndTypes)
        {
            if (stdNode == null) { return; }
            // When the node is not in the list, nothing changes, not even the caches.
            if (!connectedToSNInput_.Remove(stdNode)) { return; }

            if (UpdatePositionAndTypes) { RegeneratePositionRangesAndTypes(); }
        }
        public void RemoveFromConnectedToSNOutput(StandardNode stdNode, bool UpdatePositionAndTypes)
        {
            if (stdNode == null) { return; }
            if (!connectedToSNOutput_.Remove(stdNode)) { return; }
            if (UpdatePositionAndTypes) { RegeneratePositionRangesAndTypes(); }
        }
        public void ClearConnectedToSNInput(bool UpdatePositionAndTypes)
        {
            connectedToSNInput_.Clear();
            if (UpdatePositionAndTypes) { RegeneratePositionRangesAndTypes(); }
        }
        /// <summary>
        /// Replaces in place so the new node keeps the old node's position in the list. Does
        /// nothing if either node is null or the old one is absent.
        /// </summary>
        public void SwapConnectedToSNInput(StandardNode stdNodeToBeSwapped, StandardNode stdNodeNew, bool UpdatePositionAndTypes)
        {
            if (stdNodeToBeSwapped == null || stdNodeNew == null) { return; }
            var idx = connectedToSNInput_.IndexOf(stdNodeToBeSwapped);
            if (idx < 0) { return; }
            connectedToSNInput_[idx] = stdNodeNew;
            if (UpdatePositionAndTypes) { RegeneratePositionRangesAndTypes(); }
        }
        /// <summary>
        /// The same in-place replacement, applied to the list of nodes ending here.
        /// </summary>
        public void SwapConnectedToSNOutput(StandardNode stdNodeToBeSwapped, StandardNode stdNodeNew, bool UpdatePositionAndTypes)
        {
            if (stdNodeToBeSwapped == null || stdNodeNew == null) { return; }
            var idx = connectedToSNOutput_.IndexOf(stdNodeToBeSwapped);
            if (idx < 0) { return; }
            connectedToSNOutput_[idx] = stdNodeNew;
            if (UpdatePositionAndTypes) { RegeneratePositionRangesAndTypes(); }
        }
        /// <summary>
        /// Rebuilds the ranges and type flags from scratch using both lists. This is needed after
        /// any edit made with UpdatePositionAndTypes false, since such edits leave stale values.
        /// For a SourceNode or TerminalNode, the type reset also drops the SOURCE or TERMINAL flag
        /// set in their constructors.
        /// </summary>
        public void RegeneratePositionRangesAndTypes()
        {
            blockRungIdxRange_ = new Range(-1, -2);
            colIdxRange_ = new Range(-1, -2);
            connectedToTypesSNInput_ = NodeType.NONE;
            connectedToTypesSNOutput_ = NodeType.NONE;

            foreach (var inSN in connectedToSNInput_)
            {
                updateRanges(inSN.Position.Row, inSN.Position.Col);
                connectedToTypesSNInput_ |= inSN.Type;
            }
            foreach (var outSN in connectedToSNOutput_)
            {
                updateRanges(outSN.Position.Row, outSN.Position.Col);
                connectedToTypesSNOutput_ |= outSN.Type;
            }
        }
        #endregion // METHODS

        #region PROTECTED_METHODS
        /// <summary>
        /// Widens both ranges to include the given row and column, replacing an invalid range with
        /// a one-point range. Example: rows 3, 1 and 5 give (3,3), then (1,3), then (1,5).
        /// </summary>
        protected void updateRanges(int idxBR, int idxCol)
        {
            if (!blockRungIdxRange_.IsValid) { blockRungIdxRange_ = new Range(idxBR, idxBR); }
            else if (idxBR < blockRungIdxRange_.from) { blockRungIdxRange_.from = idxBR; }
            else if (idxBR > blockRungIdxRange_.to) { blockRungIdxRange_.to = idxBR; }

            if (!colIdxRange_.IsValid) { colIdxRange_ = new Range(idxCol, idxCol); }
            else if (idxCol < colIdxRange_.from) { colIdxRange_.from = idxCol; }
            else if (idxCol > colIdxRange_.to) { colIdxRange_.to = idxCol; }
        }
        #endregion // PROTECTED_METHODS
    }

    /// <summary>
    /// Start of a network: no node may end before it, and only contacts or END may start from it.
    /// Its Position uses column -1 and the midpoint row.
    /// </summary>
    public class SourceNode : VirtualNode
    {
        public SourceNode() { connectedToTypesSNOutput_ = NodeType.SOURCE; }
        public override NodeType CanConnectToInput { get { return NodeType.NONE; } }
        public override NodeType CanConnectToOutput { get { return NodeType.CONTACT | NodeType.END; } }
        public override bool IsSource { get { return true; } }
        public override NodeType Type { get { return NodeType.SOURCE; } }
        public override SourceReferencePosition Position { get { return new SourceReferencePosition(blockRungIdxRange_.Middle, -1, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG); } }
    }

    /// <summary>
    /// End of a network: only outputs or functions may end at it, and nothing starts from it. Its
    /// Position uses the fixed column 9 and the midpoint row.
    /// </summary>
    public class TerminalNode : VirtualNode
    {
        public TerminalNode() { connectedToTypesSNInput_ = NodeType.TERMINAL; }
        public override NodeType CanConnectToInput { get { return NodeType.OUTPUT | NodeType.FUNCTION; } }
        public override NodeType CanConnectToOutput { get { return NodeType.NONE; } }
        public override bool IsTerminal { get { return true; } }
        public override NodeType Type { get { return NodeType.TERMINAL; } }
        public override SourceReferencePosition Position { get { return new SourceReferencePosition(blockRungIdxRange_.Middle, 9, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG); } }
    }
}

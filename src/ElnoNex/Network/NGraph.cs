/*
 * Models one ladder network as virtual nodes joined by standard nodes and turns it into mnemonic
 * program lines. A virtual node's ConnectedToSNInput lists the standard nodes that start at it,
 * and ConnectedToSNOutput lists those that end at it. RNGraph.New copies a graph breadth-first
 * from its source and merges series chains into AND groups. It then relinks the copies' outputs,
 * merges parallel nodes into OR groups and, if nothing merged, splits one branch point. GetMPLines
 * only succeeds once the graph is down to a source and a terminal joined directly.
 */
using static ElnoNex.PLC_MnemonicProgram;
using System;
using System.Collections.Generic;
using System.Linq;
using static ElnoNex.GroupNode;
using static ElnoNex.VirtualNode;
using static ElnoNex.MPErrorLoger;

namespace ElnoNex
{
    /// <summary>
    /// Shared state is the source, the terminal and the virtual node list. Validation errors go to
    /// errorLogger_ and make HasErrors true, which from then on makes IsValidForGetMP, and so MP
    /// generation, fail.
    /// </summary>
    public abstract class NGraph : IHaveMPErrorLoger
    {
        #region PROPERTIES
        public int NetID { get; private set; }
        public bool HasErrors { get { return errorLogger_.HasErrors; } }
        public IReadOnlyList<ErrorLog> ErrorList_ { get { return errorLogger_.ErrorList_; } }
        public string GetErrorsInString() { return errorLogger_.GetErrorsInString(); }

        public SourceNode Source { get { return sourceNode_; } }
        public TerminalNode Terminal { get { return terminalNode_; } }
        public IReadOnlyList<VirtualNode> VirtualNodes { get { return virtualNodeList_.AsReadOnly(); } }
        /// <summary>
        /// Null when no multi-input nodes were copied in, so readers of this getter must handle
        /// null.
        /// </summary>
        public IReadOnlyList<StandardNode> MultipleInputNodes { get { return multipleInputNodes_?.AsReadOnly(); } }
        /// <summary>
        /// True only with more than one entry; a single entry is treated like the ordinary
        /// single-path case.
        /// </summary>
        public bool HasOutputWithMmultipleInputs { get { return multipleInputNodes_ != null && multipleInputNodes_.Count > 1; } }
        #endregion // PROPERTIES

        #region PUBLIC_METHODS
        /// <summary>
        /// Linear search over every virtual node's starting nodes, then its ending nodes; it
        /// returns the first whose Position equals pos, or null. A node is listed at both of its
        /// ends, so it is found through whichever of those virtual nodes comes first in the list.
        /// </summary>
        public virtual StandardNode GetStandardNodeOnPosition(SourceReferencePosition pos)
        {
            foreach (var vn in virtualNodeList_)
            {
                StandardNode sn = vn.ConnectedToSNInput.FirstOrDefault(x => { return x.Position == pos; });
                if (sn != null) { return sn; }
                sn = vn.ConnectedToSNOutput.FirstOrDefault(x => { return x.Position == pos; });
                if (sn != null) { return sn; }
            }
            return null;
        }

        public List<MPLine> GetMPLines(MPSettings mpSettings)
        {
            // Multi-input graphs take the concatenating path, which runs its own validation.
            if(HasOutputWithMmultipleInputs) { return GetMPLinesFromMultiInputNodes(mpSettings); }
            if (!IsValidForGetMP()) { return null; }
            // Validation guarantees that exactly one standard node leaves the source and that it
            // ends at the terminal, so this one node stands for the whole reduced network.
            var firstSn = sourceNode_.ConnectedToSNInput[0];
            // Lines are generated into the node in LD mode and then read back from its MPLines
            // property.
            firstSn.GenerateMPLines(GroupingMode.LD, false, mpSettings);
            return firstSn.MPLines;
        }
        #endregion // PUBLIC_METHODS

        #region PROTECTED_FIELDS
        protected SourceNode sourceNode_;
        protected TerminalNode terminalNode_;
        protected List<VirtualNode> virtualNodeList_ = new List<VirtualNode>();
        protected List<StandardNode> multipleInputNodes_;
        protected MPErrorLoger errorLogger_ = new MPErrorLoger();
        #endregion // PROTECTED_FIELDS

        #region CTOR
        public NGraph(int netId) { NetID = netId; }
        #endregion // CTOR

        #region PROTECTED_METHODS
        /// <summary>
        /// Checks the reduced shape needed for MP output and, on failure, logs an error with the
        /// offending object attached. There must be no earlier errors, a source and a terminal, and
        /// exactly two virtual nodes. Without multi-input nodes, exactly one node must leave the
        /// source and exactly one must reach the terminal, and they must be the same node. With
        /// multi-input nodes, one node must reach the terminal and at least one must leave the
        /// source.
        /// </summary>
        public bool IsValidForGetMP()
        {
            if (HasErrors) { return false; }
            if (virtualNodeList_ == null || virtualNodeList_.Count < 2 || sourceNode_ == null || terminalNode_ == null) { errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.FAIL, this); return false; }
            // Any count above two is reported as a forbidden connection, with the whole list
            // attached.
            if (virtualNodeList_.Count != 2) { errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.LDR_INV_CON_FORBIDDEN_NET, virtualNodeList_); return false; }

            if (HasOutputWithMmultipleInputs)
            {
                var inputConnections = sourceNode_?.ConnectedToSNInput;
                if (!terminalNode_.IsOneFromSNOutput || inputConnections == null || inputConnections.Count < 1) { errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.LDR_INV_CON, sourceNode_); return false; }
            }
            else
            {
                if (sourceNode_.NumberOfConnectedToSNInput != 1 || terminalNode_.NumberOfConnectedToSNOutput != 1)
                {
                    // Blame whichever end is wrong: if the source has its single node, the
                    // terminal side is at fault; otherwise the source is.
                    VirtualNode invalidVN = sourceNode_.NumberOfConnectedToSNInput == 1 ? terminalNode_ : (VirtualNode)sourceNode_;
                    errorLogger_.AddError(SourceReferencePosition.Invalid, RetCode.LDR_INV_CON, invalidVN);
                    return false;
                }
                var sn = sourceNode_.ConnectedToSNInput[0];
                // The single node must end at the terminal; when the node exists, its position is
                // used for the error.
                if (sn == null || sn.Output != terminalNode_) { errorLogger_.AddError(sn?.Position ?? SourceReferencePosition.Invalid, RetCode.LDR_INV_CON, sn ?? (Object)sourceNode_); return false; }
            }

            return true;
        }

        /// <summary>
        /// Generates LD-mode lines for every node leaving the source, in list order, and
        /// concatenates them. A null node, or a node that yields no lines, turns the whole result
        /// into null even when earlier nodes succeeded.
        /// </summary>
        protected List<MPLine> GetMPLinesFromMultiInputNodes(MPSettings mpSettings)
        {
            if (!IsValidForGetMP()) { return null; }
            var mpLines = new List<MPLine>();
            foreach (var sn in sourceNode_.ConnectedToSNInput)
            {
                if (sn == null) { return null; }
                sn.GenerateMPLines(GroupingMode.LD, false, mpSettings);
                var snMpLines = sn.MPLines;
                if (snMpLines == null || snMpLines.Count < 1) { return null; }
                mpLines.AddRange(snMpLines);
            }
            if (mpLines.Count < 1) { return null; }
            return mpLines;
        }
        #endregion // PROTECTED_METHODS
    }

    /// <summary>
    /// Builds new virtual nodes plus standard-node copies or groups from another graph.
    /// MadeNewGroups counts the AND and OR groups created, plus two for each extra branch split
    /// off.
    /// </summary>
    public class RNGraph : NGraph
    {
        #region PROPERTIES
        public int MadeNewGroups { get; private set; }
        #endregion // PROPERTIES

        #region CTOR
        protected RNGraph(int netId) : base(netId) { } // Use fabric method to init (see below)
        #endregion // CTOR

        #region PUBLIC_METHODS
        /// <summary>
        /// Returns the reduced graph on success. On failure it still returns the graph if errors
        /// were logged, so the caller can read them. It returns null when g is null or the copy
        /// failed without a logged error, for example when g has fewer than three virtual nodes.
        /// </summary>
        public static RNGraph New(NGraph g)
        {
            if (g == null) { return null; }
            RNGraph rng = new RNGraph(g.NetID);
            if (rng.DoInit(g)) { return rng; }
            if (rng.HasErrors) { return rng; }
            return null;
        }
        #endregion // PUBLIC_METHODS

        #region PROTECTED_METHODS
        protected bool DoInit(NGraph g)
        {
            // Fewer than three virtual nodes, or a graph already in error, fails without logging
            // anything, so New returns null.
            if (g == null || g.HasErrors || g.VirtualNodes == null || g.VirtualNodes.Count < 3) { return false; }

            var finishedHasSet = new HashSet<VirtualNode>();
            var toDoQueue = new Queue<VirtualNode>();
            var snMap = new Dictionary<StandardNode, StandardNode>(); // keys from source graph, values are new ones

            // Handle source node first
            sourceNode_ = GroupANDConnectedNodes(g.Source, toDoQueue, finishedHasSet, snMap) as SourceNode;
            // Processing the source also enqueues every virtual node reached by its outgoing nodes
            // or AND chains.
            if (sourceNode_ == null || !sourceNode_.IsSource) { return false; }
            virtualNodeList_.Add(sourceNode_);

            // Then handle all virtual nodes and create new ones
            while (toDoQueue.Count > 0)
            {
                // Breadth-first: each copy enqueues the originals it reaches. A null result means
                // a shortcut back to the same node or a failed copy.
                var vn = GroupANDConnectedNodes(toDoQueue.Dequeue(), toDoQueue, finishedHasSet, snMap);
                if (vn == null) { return false; } // Leave
                if (vn.IsTerminal)
                {
                    // Reaching a second terminal fails the build.
                    if (terminalNode_ != null) { return false; }
                    terminalNode_ = vn as TerminalNode;
                }
                else { virtualNodeList_.Add(vn); }
            }
            if (terminalNode_ == null) { return false; }
            // The terminal is appended last, so the list order stays source first and terminal
            // last; FindVirtualNodeWithBranchProblem relies on this when it skips the final entry.
            virtualNodeList_.Add(terminalNode_);

            // Now relink ouputs of the new virtual nodes
            foreach (var virtNode in virtualNodeList_)
            {
                // Relinking needs snMap to be complete, so it runs only after every virtual node
                // has been copied.
                if (!SNOutputConnectedNodes(virtNode, snMap)) { return false; }
            }

            // Do OR grouping in the end
            foreach (var virtNode in virtualNodeList_)
            {
                // OR grouping runs after relinking because it buckets nodes by their Output, which
                // is only set during the relink step.
                if (!GroupORConnectedNodes(virtNode)) { return false; }
            }

            // In the end init multi input nodes
            if (g.HasOutputWithMmultipleInputs) { multipleInputNodes_ = g.MultipleInputNodes.ToList(); }

            if (MadeNewGroups != 0 || (virtualNodeList_.Count <= 2)) { return true; } // If AND or OR groups are created we are done here, and for this number of elements no fixing is needed
            // A single branch split is tried only when no group was made and more than two virtual
            // nodes remain.
            return TryRemoveBranch();
        }

        /// <summary>
        /// Splits the first virtual node that has one incoming and several outgoing standard nodes.
        /// For each outgoing node after the first, the incoming node creates a branch copy joined
        /// to it, and the resulting virtual node is inserted after the problem node. The problem
        /// node then keeps only its first outgoing node. Example: incoming A with outgoing B, C and
        /// D gives two new virtual nodes, MadeNewGroups rises by 4, and the node keeps A to B.
        /// </summary>
        public bool TryRemoveBranch()
        {
            var pair = FindVirtualNodeWithBranchProblem();
            VirtualNode problemVirtNode = pair.Value;
            int virtNodeIdx = pair.Key;
            if (problemVirtNode == null || virtNodeIdx < 0) { return false; } // not found, error somewhere else, or is OK
            var outputStandNode = problemVirtNode.ConnectedToSNOutput[0];
            if (outputStandNode == null) { errorLogger_.AddError(problemVirtNode.Position, RetCode.FAIL, new[] { problemVirtNode }); return false; }

            for (int idx = 1; idx < problemVirtNode.ConnectedToSNInput.Count; idx++)
            {
                var sn = problemVirtNode.ConnectedToSNInput[idx];
                if (sn == null) { errorLogger_.AddError(outputStandNode.Position, RetCode.FAIL, new Object[] { problemVirtNode, outputStandNode, problemVirtNode.ConnectedToSNInput, idx }); return false; }
                var copy = outputStandNode.CreateNewBranchNode(sn, false, out var resVN);
                if (copy == null || resVN == null) { errorLogger_.AddError(outputStandNode.Position, RetCode.FAIL, new Object[] { problemVirtNode, outputStandNode, sn }); return false; }
                // Pre-increment keeps the new virtual nodes in creation order after the problem
                // node; the terminal stays last because the problem node is never the final entry.
                virtualNodeList_.Insert(++virtNodeIdx, resVN);
                MadeNewGroups += 2;
            }
            var firstSN = problemVirtNode.ConnectedToSNInput[0];
            // Clearing with regeneration rebuilds the ranges from the remaining ending nodes, and
            // re-adding the first node widens them again.
            problemVirtNode.ClearConnectedToSNInput(true);
            problemVirtNode.AddToConnectedToSNInput(firstSN);

            return true;
        }
        #endregion // PROTECTED_METHODS

        #region PRIVATE_METHODS
        /// <summary>
        /// Copies one original virtual node vn into a new node of the same kind and copies or
        /// groups every standard node leaving it. A series chain, where each intermediate virtual
        /// node has exactly one node in and one out, becomes one AND group that jumps to the
        /// chain's last output. The inner virtual nodes are therefore never enqueued or copied.
        /// Ending nodes are carried over as original references and swapped for their copies later
        /// by SNOutputConnectedNodes.
        /// </summary>
        protected VirtualNode GroupANDConnectedNodes(VirtualNode vn, Queue<VirtualNode> toDoQueue, HashSet<VirtualNode> finishedHasSet, Dictionary<StandardNode, StandardNode> snMap)
        {
            // A node that is both source and terminal is rejected.
            if (vn == null || (vn.IsSource && vn.IsTerminal) || toDoQueue == null || finishedHasSet == null || snMap == null) { return null; }
            VirtualNode resVN = (!vn.IsSource) ? (vn.IsTerminal ? new TerminalNode() : new VirtualNode()) : new SourceNode();

            if (vn.ConnectedToSNInput != null && vn.ConnectedToSNInput.Count > 0)
            {
                foreach (var snOrig in vn.ConnectedToSNInput)
                {
                    if (snOrig == null) { continue; }

                    // Try first OneInOneOut groups
                    GroupNode andGroup = null;
                    StandardNode snCopy = null;
                    VirtualNode newOuput = null;
                    if (snOrig.Output?.IsOneInOneOut == true && snOrig.Output.ConnectedToSNInput[0] != null) // is OneInOneOut and has connectedInto any SN
                    {
                        var nodeChain = new List<StandardNode>();
                        nodeChain.Add(snOrig);
                        // IsOneInOneOut guarantees that index 0 exists.
                        var nextSN = snOrig.Output.ConnectedToSNInput[0];
                        while (nextSN != null)
                        {
                            nodeChain.Add(nextSN);
                            // The walk stops at the first output that branches, merges or is
                            // missing. For example, A to V1 to B to V2 to C to V3, with V1 and V2
                            // one-in-one-out, gives the chain A, B, C ending at V3.
                            nextSN = nextSN.Output?.IsOneInOneOut == true ? nextSN.Output.ConnectedToSNInput[0] : null;
                        }

                        andGroup = GroupNode.New(nodeChain, GroupingMode.AND);
                        if (andGroup != null)
                        {
                            newOuput = nodeChain.Last().Output; // this is outputing virtual node, but may also be the non existig one in this specific case
                            if (vn == newOuput) // Short-cut!
                            {
                                errorLogger_.AddError(nodeChain.Last().Position, RetCode.LDR_INV_CON_SN_SHORTCUT, andGroup);
                                andGroup.Input = vn;
                                andGroup.Output = newOuput;
                                return null; // error
                            }
                            andGroup.Input = resVN;
                            // The last chain node is the one the chain's end virtual node lists as
                            // ending there, so SNOutputConnectedNodes finds the group through it.
                            if (!snMap.ContainsKey(snOrig)) { snMap.Add(snOrig, andGroup); }
                            if (!snMap.ContainsKey(nodeChain.Last())) { snMap.Add(nodeChain.Last(), andGroup); }
                            MadeNewGroups++;
                        }
                    }

                    if (andGroup == null) // Try simple copy instead
                    {
                        newOuput = snOrig.Output;
                        if (vn == newOuput) { errorLogger_.AddError(snOrig.Position, RetCode.LDR_INV_CON_SN_SHORTCUT, snOrig); return null; } // Short-cut! Error
                        snCopy = snOrig.CopyWithoutInOut();
                        if (snCopy == null) { return null; }
                        snCopy.Input = resVN;
                        // An existing entry is kept, so the first copy or group recorded for a
                        // node wins.
                        if (!snMap.ContainsKey(snOrig)) { snMap.Add(snOrig, snCopy); }
                    }

                    // At the end update virtual nodes
                    if (newOuput != null && !finishedHasSet.Contains(newOuput) && !toDoQueue.Contains(newOuput)) { toDoQueue.Enqueue(newOuput); }
                    // No anchor node is given, so the copy or group is appended at the end.
                    resVN.AddToConnectedToSNInput(andGroup == null ? snCopy : andGroup, null, 1);
                }
            }

            // These are still original nodes; they stay until SNOutputConnectedNodes swaps them
            // out.
            foreach (var snOrig in vn.ConnectedToSNOutput) { resVN.AddToConnectedToSNOutput(snOrig); }

            // Marking the original as done stops later visits from enqueuing it again.
            finishedHasSet.Add(vn);
            return resVN;
        }

        /// <summary>
        /// Replaces each original ending node of the new virtual node with its copy or group from
        /// snMap and sets that copy's Output to vn, keeping list positions. It fails if an ending
        /// node has no mapping, for example when it starts at a virtual node never reached from the
        /// source, or if the copy has no Input.
        /// </summary>
        protected bool SNOutputConnectedNodes(VirtualNode vn, Dictionary<StandardNode, StandardNode> snMap)
        {
            if (vn == null || snMap == null) { return false; }
            if (vn.ConnectedToSNOutput == null || vn.ConnectedToSNOutput.Count < 1) { return true; }

            for (int idx = 0; idx < vn.ConnectedToSNOutput.Count; idx++)
            {
                var snOutput = vn.ConnectedToSNOutput[idx];
                if (snOutput != null)
                {
                    StandardNode createdSnCopy = null;
                    if (!snMap.TryGetValue(snOutput, out createdSnCopy) || createdSnCopy == null) { return false; }
                    if (createdSnCopy.Input == null) { return false; }
                    createdSnCopy.Output = vn;
                    vn.SwapConnectedToSNOutput(snOutput, createdSnCopy, false);
                }
            }
            return true;
        }

        /// <summary>
        /// Merges parallel standard nodes. Nodes leaving vn are bucketed by the virtual node they
        /// end at, and each bucket of two or more becomes one OR group. The group takes the place
        /// of the bucket's first node in both lists, and the rest are removed. Swaps and removals
        /// skip range updates, so both virtual nodes are regenerated afterwards. Example: A and B
        /// to X plus C to Y merges A and B into G, leaving vn with G and C.
        /// </summary>
        protected bool GroupORConnectedNodes(VirtualNode vn)
        {
            if (vn == null) { return false; }
            if (vn.ConnectedToSNInput == null || vn.ConnectedToSNInput.Count < 2) { return true; }

            Dictionary<VirtualNode, List<StandardNode>> groupORDict = new Dictionary<VirtualNode, List<StandardNode>>();
            for (int idx = 0; idx < vn.ConnectedToSNInput.Count; idx++)
            {
                var sn = vn.ConnectedToSNInput[idx];
                if (sn?.Output != null)
                {
                    List<StandardNode> outList = null;
                    if (groupORDict.ContainsKey(sn.Output)) { outList = groupORDict[sn.Output]; }
                    if (outList == null)
                    {
                        outList = new List<StandardNode>();
                        groupORDict[sn.Output] = outList;
                    }
                    outList.Add(sn);
                }
            }

            // Iterate to split or connections. Which into one group, which to single nodes.
            foreach (var keyVal in groupORDict)
            {
                var virtOutput = keyVal.Key;
                var grList = keyVal.Value;
                if (grList == null || grList.Count < 2) { continue; } // Skip one nodes only (already present)
                // When vn has outgoing nodes outside this bucket, buckets holding an output or
                // function are left ungrouped. A bucket that covers every outgoing node is grouped
                // regardless.
                if (vn.NumberOfConnectedToSNInput != grList.Count) { if (grList.Any(x => { return x.ContainsAnyOfNodeTypes(NodeType.OUTPUT | NodeType.FUNCTION); })) { continue; } } // If not all from same output, Skip outputs and functions in OR-ing
                var gr = GroupNode.New(grList, GroupingMode.OR);
                if (gr != null)
                {
                    gr.Output = virtOutput;
                    gr.Input = vn;
                    var firstSNNode = grList[0];
                    virtOutput.SwapConnectedToSNOutput(firstSNNode, gr, false);
                    vn.SwapConnectedToSNInput(firstSNNode, gr, false);
                    for (int idx = 1; idx < grList.Count; idx++)
                    {
                        firstSNNode = grList[idx];
                        virtOutput.RemoveFromConnectedToSNOutput(firstSNNode, false);
                        vn.RemoveFromConnectedToSNInput(firstSNNode, false);
                    }
                    virtOutput.RegeneratePositionRangesAndTypes();
                    MadeNewGroups++;
                }
            }
            vn.RegeneratePositionRangesAndTypes();

            return true;
        }

        /// <summary>
        /// Returns the first virtual node with exactly one incoming and more than one outgoing
        /// standard node, paired with its index, excluding the last list entry (the terminal).
        /// Returns (-1, null) when none is found.
        /// </summary>
        protected KeyValuePair<int, VirtualNode> FindVirtualNodeWithBranchProblem()
        {
            for (int idx = 0; idx < virtualNodeList_.Count - 1; idx++)
            {
                var vn = virtualNodeList_[idx];
                if (vn != null && vn.NumberOfConnectedToSNOutput == 1 && vn.NumberOfConnectedToSNInput > 1)
                {
                    return new KeyValuePair<int, VirtualNode>(idx, vn);
                }
            }
            return new KeyValuePair<int, VirtualNode>(-1, null);
        }
        #endregion // PRIVATE_METHODS
    }
}

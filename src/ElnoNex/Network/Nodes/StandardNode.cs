/*
 * Common base for nodes built from ladder blocks. New picks the concrete node from the network
 * node's type and sets a block-rung position from the block's row and column. Generated lines are
 * held in mpLines_, filled by GenerateMPLines and read through MPLines. CreateNewBranchNode turns
 * a contact or a suitable group into a branch base and wires a new BranchNode and VirtualNode
 * between its input and another node.
 */
using System.Collections.Generic;
using UTILS;

namespace ElnoNex
{
    public abstract class StandardNode : Node, IConnectToVirtualNodes
    {
        public const int MPLineCommentOffset = 15;

        public static StandardNode New(LadderNetwork.LadderNetworkNode lnNode)
        {
            if (lnNode?.RefBlock == null)
                return null;

            // Only CONTACT, OUTPUT, FUNCTION and END produce a node; any other type returns null.
            StandardNode sn = null;
            if (lnNode.NodeType == NodeType.CONTACT)
                sn = new ContactNode();
            else if (lnNode.NodeType == NodeType.OUTPUT)
                sn = new OutputNode();
            else if (lnNode.NodeType == NodeType.FUNCTION)
                sn = new FunctionNode();
            else if (lnNode.NodeType == NodeType.END)
                sn = new EndNode();
            if (sn == null)
                return null;

            sn.LNNode = lnNode;
            sn.Position = new SourceReferencePosition(lnNode.RefBlock.BlockRow_, lnNode.RefBlock.Col_, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG);
            return sn;
        }

        public VirtualNode Input { get; set; }
        public VirtualNode Output { get; set; }

        public LadderNetwork.LadderNetworkNode LNNode { get; protected set; }

        public SourceReferencePosition Position { get; protected set; }

        public virtual bool IsOneOfMultiInputNodes => LNNode?.RefBlock?.IsMultiBlock_ ?? false;
        public bool IsBranchBase { get; protected set; } = false; // Flag for group nodes, with act function as a branch base
        public int NumberOfBranches { get; protected set; } = 0;

        /// <summary>
        /// Builds a fresh node from the same LNNode, so Input, Output, branch-base state and
        /// generated lines are not carried over.
        /// </summary>
        public virtual StandardNode CopyWithoutInOut()
        {
            return New(LNNode);
        }

        public virtual bool ContainsRefBlock(Block blk)
        {
            return LNNode?.RefBlock == blk;
        }

        public virtual bool ContainsStandardNode(StandardNode sn)
        {
            return sn == this;
        }

        public virtual bool ContainsAnyOfNodeTypes(NodeType nt)
        {
            return (Type & nt) > 0;
        }

        public virtual bool ContainsOnlyAnyOfNodeTypes(NodeType nt)
        {
            return ((Type & nt) > 0) && ((Type & (~nt)) == 0);
        }

        protected List<PLC_MnemonicProgram.MPLine> mpLines_ = null;
        public virtual List<PLC_MnemonicProgram.MPLine> MPLines => mpLines_;

        /// <summary>
        /// Default: one line for the block's instruction, or null lines when MPLine.New yields
        /// null.
        /// </summary>
        public virtual void GenerateMPLines(GroupNode.GroupingMode gm, bool isOutputBranch, PLC_MnemonicProgram.MPSettings mpSettings)
        {
            if (gm.IsNotInInterval(GroupNode.GroupingMode.LD, GroupNode.GroupingMode.OR))
                return;

            var mpLine = PLC_MnemonicProgram.MPLine.New(LNNode?.RefBlock?.Ins_, Position, null, mpSettings);
            mpLines_ = mpLine == null ? null : new List<PLC_MnemonicProgram.MPLine>() { mpLine };
        }

        public override string ToString()
        {
            return string.Format("SN[{0}, B[{1}, {2}], {3}]", Type, LNNode?.RefBlock?.BlockRow_, LNNode?.RefBlock?.Col_, LNNode?.RefBlock?.Ins_);
        }

        public virtual BranchNode CreateNewBranchNode(StandardNode snIN, bool removeFromConnectedToSNInput, out VirtualNode newVN)
        {
            newVN = null;
            // Only contacts, and groups free of OUTPUT, FUNCTION and END, may become branch bases.
            if (Input == null || Output == null || snIN == null)
                return null;

            if ((Type != NodeType.CONTACT && Type != NodeType.GROUP) ||
                (Type == NodeType.GROUP && (this as GroupNode).ContainsAnyOfNodeTypes(NodeType.OUTPUT | NodeType.FUNCTION | NodeType.END)))
            {
                return null;
            }

            // The count goes up before the BranchNode is made, so branches are numbered 1, 2 and
            // so on. The branch takes its row from snIN and its column from this node.
            IsBranchBase = true;
            NumberOfBranches++;
            var newBN = new BranchNode(this, NumberOfBranches, new SourceReferencePosition(snIN.Position.Row, Position.Col, SourceReferencePosition.SourceReferencePositionType.LADDER_BLOCK_RUNG));
            newVN = new VirtualNode();

            // The branch shares this node's input, registered with this node as base and with the
            // branch number, and feeds snIN through the new virtual node. With
            // removeFromConnectedToSNInput set, snIN is also detached from this node's output.
            newBN.Input = Input;
            Input.AddToConnectedToSNInput(newBN, this, newBN.BranchNumber);
            newBN.Output = newVN;
            newVN.AddToConnectedToSNOutput(newBN);

            snIN.Input = newVN;
            newVN.AddToConnectedToSNInput(snIN, null, 1);
            if (removeFromConnectedToSNInput)
                Output.RemoveFromConnectedToSNInput(snIN, false);

            return newBN;
        }
    }
}

/*
 * Combines nodes into an AND or OR group and generates the group's mnemonic lines by recursing
 * into its members. New builds a group from at least two nodes and flattens nested same-mode
 * groups unless they are branch bases. It also tracks the union of member node types and whether
 * outputs or functions sit inside. GenerateMPLines gives the first member LD mode and adds
 * branch-base markers and operand-less AND/OR dividers. OR groups next to outputs use
 * GetMPLinesOutputModeOR instead, which lays out an LD left branch and a right branch joined with
 * MRD/MPP.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UTILS;

namespace ElnoNex
{
    public class GroupNode : StandardNode
    {
        public enum GroupingMode
        {
            NONE, LD, AND, OR,
        }

        public static GroupNode New(List<StandardNode> snList, GroupingMode gMode)
        {
            // Only AND or OR groups of at least two nodes are built. A null first node, or any
            // member that AddNodeToList rejects (null or END), makes New return null.
            if (snList == null || snList.Count < 2 || gMode.IsNotInInterval(GroupingMode.AND, GroupingMode.OR))
                return null;

            if (snList[0] == null)
                return null;

            var groupNode = new GroupNode(gMode);
            for (int i = 0; i < snList.Count; ++i)
            {
                StandardNode sn = snList[i];
                if (!groupNode.AddNodeToList(sn))
                    return null;
            }

            // Position by the last member (for output instr) or the first one
            groupNode.Position = groupNode.NodeTypesInGroup.HasFlag(NodeType.OUTPUT) ? groupNode.itemList_.Last().Position : groupNode.itemList_[0].Position;

            return groupNode;
        }

        protected GroupNode(GroupingMode gMode) => Mode = gMode;

        /// <summary>
        /// Members after flattening: a same-mode subgroup that is not a branch base contributes its
        /// members instead of itself.
        /// </summary>
        protected List<StandardNode> itemList_ = new List<StandardNode>();

        public override NodeType CanConnectToInput => NodeType.CONTACT | NodeType.FUNCTION | NodeType.GROUP | NodeType.VIRTUAL | NodeType.SOURCE;
        public override NodeType CanConnectToOutput => NodeType.CONTACT | NodeType.OUTPUT | NodeType.FUNCTION | NodeType.GROUP | NodeType.VIRTUAL | NodeType.TERMINAL;

        public override NodeType Type => NodeType.GROUP;

        protected bool hasOneOfMultiInputNodes_ = false;
        public override bool IsOneOfMultiInputNodes => hasOneOfMultiInputNodes_;

        /// <summary>
        /// Set when outputs or functions sit in the group; in OR mode it switches GenerateMPLines
        /// to the output layout.
        /// </summary>
        protected bool isNearToOutputNodes_ = false;

        /// <summary>
        /// Union of member types; nested groups add their member types rather than GROUP.
        /// </summary>
        public NodeType NodeTypesInGroup { get; private set; } = NodeType.NONE; 
        public GroupingMode Mode { get; private set; } = GroupingMode.NONE;

        /// <summary>
        /// The copy shares the same member node instances and LNNode, but gets no Input, Output or
        /// branch-base state.
        /// </summary>
        public override StandardNode CopyWithoutInOut()
        {
            var newGN = new GroupNode(Mode)
            {
                Position = Position,
                Network = Network
            };

            newGN.itemList_.AddRange(itemList_);
            newGN.NodeTypesInGroup = NodeTypesInGroup;
            newGN.LNNode = LNNode;
            newGN.hasOneOfMultiInputNodes_ = hasOneOfMultiInputNodes_;
            newGN.isNearToOutputNodes_ = isNearToOutputNodes_;

            return newGN;
        }

        public override bool ContainsRefBlock(Block blk)
        {
            foreach (var el in itemList_)
            {
                if (el != null && el.ContainsRefBlock(blk))
                    return true;
            }
            return false;
        }

        public override bool ContainsStandardNode(StandardNode sn)
        {
            foreach (var el in itemList_)
            {
                if (el != null && el.ContainsStandardNode(sn))
                    return true;
            }
            return false;
        }

        public override bool ContainsAnyOfNodeTypes(NodeType nt)
        {
            return (NodeTypesInGroup & nt) > 0;
        }

        /// <summary>
        /// True only when some member type is in nt and none lies outside it. Example: members
        /// OUTPUT and FUNCTION with nt OUTPUT|FUNCTION give true; adding a CONTACT member makes it
        /// false.
        /// </summary>
        public override bool ContainsOnlyAnyOfNodeTypes(NodeType nt)
        {
            return ((NodeTypesInGroup & nt) > 0) && ((NodeTypesInGroup & (~nt)) == 0);
        }

        public override void GenerateMPLines(GroupingMode gm, bool isOutputBranch, PLC_MnemonicProgram.MPSettings mpSettings)
        {
            // This path runs whatever gm is, and it sets mpLines_ to null if the layout fails.
            if (isNearToOutputNodes_ && Mode == GroupingMode.OR)
            {
                mpLines_ = GetMPLinesOutputModeOR(mpSettings);
                return;
            }

            // Fewer than two members, or a mode outside LD–OR, leaves mpLines_ as it was.
            if (gm.IsNotInInterval(GroupingMode.LD, GroupingMode.OR) || itemList_.Count < 2)
                return;

            // From here on, a null member or null member lines aborts with mpLines_ null rather
            // than a partial list.
            mpLines_ = null;

            List<PLC_MnemonicProgram.MPLine> mpLinesBuilder = new List<PLC_MnemonicProgram.MPLine>();

            for (int i = 0; i < itemList_.Count; ++i)
            {
                var sn = itemList_[i];
                if (sn == null)
                    return;

                // For the first operator in group-members all up-level block need to be LD mode
                // In the case for the fitst member output-block, it need to add in branch agage LD mode: --------||----()-- |--() where inner () output is LD,! 
                //    standart mode for other level blocks (such as () in ---||---(|---|-()--) ) is defined in 'outModeStack_' element.
                sn.GenerateMPLines((isOutputBranch || i > 0) ? Mode : GroupingMode.LD, false, mpSettings);

                var snMP = sn.MPLines;
                if (snMP == null)
                    return;

                // In the commented cases there is no output of NULL. This is supposed by design.
                //   If there is no work-block - there no generation of instructions. But it is not an error!
                if (snMP.Count >= 1)
                {
                    mpLinesBuilder.AddRange(snMP);

                    // There need add M-tag info for blocking with OR, so MPLine of the first member of block need to be concatenated with comment for block type
                    if (sn.IsBranchBase)
                    {
                        bool isSaveBranchingTagsInMPComment = Properties.Settings.Default.IsSaveBranchingTagsInMPComment;

                        if (isSaveBranchingTagsInMPComment)
                        {
                            // Tag M matches BranchNode's rule: a base of more than two lines is
                            // later brought back with LD M1201 and MRD/MPP, while a shorter one
                            // (R) is repeated. The loop rewrites the comment of every line built
                            // so far, not only this member's lines.
                            string tagType = snMP.Count > 2 ? "M" : "R";
                            for (int j = 0; j < mpLinesBuilder.Count; ++j)
                            {
                                var mpl = mpLinesBuilder[j];
                                if (mpl == null)
                                    return;

                                // Drops text up to the first ']' and appends the tag. Example:
                                // "[a] note" becomes "note BBM", a missing comment becomes "BBM",
                                // and a comment without ']' is kept whole.
                                string mplComm = mpl?.LineComment?.Substring(mpl.LineComment.IndexOf(']') + 1).Trim();
                                mplComm = string.IsNullOrEmpty(mplComm) ? "BB" + tagType : mplComm + " BB" + tagType;
                                mpLinesBuilder[j] = PLC_MnemonicProgram.MPLine.New(mpl.Instruction, mpl.Position, mplComm, mpSettings);
                                if (mpLinesBuilder[j] == null)
                                    return;
                            }

                        }

                        // Save LRD-value in M-tag and erase backup tag:
                        if (snMP.Count > 2)
                        {
                            mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(PLC_Instruction.InsType.ERSR_BASES),
                                SourceReferencePosition.Invalid, isSaveBranchingTagsInMPComment ? "--> BBM-Save" : null, mpSettings)); // BBR or BBM for savaing data for next blocks
                        }
                    }

                    // Not first member in the group is a group member. A case when node not for output but node is a group, recurency double checking
                    var sg = sn as GroupNode;
                    // In a group that is not an output branch, the first member is the operand the
                    // others combine with, so it gets no divider. Later nested groups without
                    // outputs, functions or a branch-base role are closed by an operand-less AND
                    // or OR matching Mode.
                    if (isOutputBranch || i != 0)
                    {
                        if (sg != null && !sg.ContainsAnyOfNodeTypes(NodeType.OUTPUT | NodeType.FUNCTION) && !sg.IsBranchBase)
                        {
                            // AND, OR specific instructions as 'group-divider'
                            if (Mode == GroupingMode.AND)
                            {
                                mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(PLC_Instruction.InsType.AND), SourceReferencePosition.Invalid, null, mpSettings));
                            }
                            else if (Mode == GroupingMode.OR)
                            {
                                mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(PLC_Instruction.InsType.OR), SourceReferencePosition.Invalid, null, mpSettings));
                            }
                        }
                    }
                }
            }

            mpLines_ = mpLinesBuilder;
        }

        /// <summary>
        /// Debug text: nested groups show as AG or OG, with an o suffix when near outputs; branches
        /// show as B-&gt; plus their base; other members show their instruction text or SN?.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder(20);
            for (int i = 0; i < itemList_.Count; i++)
            {
                var node = itemList_[i];
                var gn = node as GroupNode;

                if (str.Length > 0)
                    str.Append(", ");

                if (gn != null)
                    str.Append(string.Format("{0}{1}", gn.Mode == GroupingMode.AND ? "AG" : "OG", gn.isNearToOutputNodes_ ? "o" : ""));
                else
                {
                    if (node != null && node.Type == NodeType.BRANCH)
                    {
                        var bb = (node as BranchNode).BranchBase;
                        var gnb = bb as GroupNode;
                        if (gnb != null)
                            str.Append(string.Format("B->{0}{1}", gnb.Mode == GroupingMode.AND ? "AG" : "OG", gnb.isNearToOutputNodes_ ? "o" : ""));
                        else
                            str.Append(string.Format("B->{0}", bb?.LNNode?.RefBlock?.Ins_?.ToString() ?? "SN?"));

                        continue;
                    }

                    str.Append(string.Format("{0}", node?.LNNode?.RefBlock?.Ins_?.ToString() ?? "SN?"));
                }
            }

            return string.Format("GN[{0}, {{{1}}}]", Mode, str.ToString());
        }

        /// <summary>
        /// Sorts members three ways: pure outputs; functions or groups holding only outputs and
        /// functions, which go into both function lists; and everything else.
        /// </summary>
        protected List<PLC_MnemonicProgram.MPLine> GetMPLinesOutputModeOR(PLC_MnemonicProgram.MPSettings mpSettings)
        {
            if (Mode != GroupingMode.OR || itemList_.Count < 2)
                return null;

            List<PLC_MnemonicProgram.MPLine> mpLinesBuilder = new List<PLC_MnemonicProgram.MPLine>();
            var snOutputNodes = new List<StandardNode>();
            var snOutputAndFunctionNodes = new List<StandardNode>();
            var snOtherNodes = new List<StandardNode>();
            var snOtherAndFunctionNodes = new List<StandardNode>();

            foreach (var el in itemList_)
            {
                if (el != null)
                {
                    if (el.Type == NodeType.OUTPUT)
                    {
                        snOutputNodes.Add(el);
                        snOutputAndFunctionNodes.Add(el);
                    }
                    else if (el.Type == NodeType.FUNCTION || 
                        (el.Type == NodeType.GROUP && ((el as GroupNode)?.ContainsOnlyAnyOfNodeTypes(NodeType.OUTPUT | NodeType.FUNCTION) ?? false)))
                    {
                        snOutputAndFunctionNodes.Add(el);
                        snOtherAndFunctionNodes.Add(el);
                    }
                    else
                    {
                        snOtherNodes.Add(el);
                        snOtherAndFunctionNodes.Add(el);
                    }
                }
            }

            // Push command fot the RIGHT branches in OR-group if output node is not the only sub-group in block
            if (snOtherNodes.Count > 1 || (snOtherNodes.Count == 1 && snOtherAndFunctionNodes.Count > 1 && snOtherAndFunctionNodes.Last() != snOtherNodes.Last()))
            {
                mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(PLC_Instruction.InsType.ERSR_BASES), SourceReferencePosition.Invalid, null, mpSettings));
            }

            // With no other members, all outputs and functions form the left branch. Otherwise
            // only pure outputs stay left, and functions join the right branch in their original
            // order.
            if (snOtherNodes.Count < 1)
                snOutputNodes = snOutputAndFunctionNodes;
            else
                snOtherNodes = snOtherAndFunctionNodes;

            // Left branch: everything on LD-mode
            foreach (var el in snOutputNodes)
            {
                if (el == null)
                    return null;

                // Any member that yields no lines makes the whole layout return null, including a
                // multi-block output that is not the TAIL.
                el.GenerateMPLines(GroupingMode.LD, true, mpSettings);
                var mpLines = el.MPLines;
                if (mpLines == null || mpLines.Count < 1)
                    return null;

                mpLinesBuilder.AddRange(mpLines);
            }

            // Right branch: all blocks in one line with correct MRD and MPP operator
            int lastElIndex = snOtherNodes.Count - 1;
            bool prevElIsOutOrFunc = true;
            int insPositionWithMRD = -1;
            for (int i = 0; i <= lastElIndex; i++)
            {
                var el = snOtherNodes[i];
                if (el == null)
                    return null;

                el.GenerateMPLines(Mode, true, mpSettings);
                var mpLines = el.MPLines;
                if (mpLines == null || mpLines.Count < 1)
                    return null;

                // MRD, or MPP before the last member, is inserted only after a member that is not
                // purely outputs and functions. Example: [G1, F1, G2] gives G1, MRD, F1, G2, since
                // F1 is pure; [G1, G2, G3] gives G1, MRD, G2, MPP, G3.
                if (i > 0 && !prevElIsOutOrFunc)
                {
                    insPositionWithMRD = mpLinesBuilder.Count;
                    mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(i != lastElIndex ? PLC_Instruction.InsType.MRD : PLC_Instruction.InsType.MPP), 
                        SourceReferencePosition.Invalid, null, mpSettings));
                }

                mpLinesBuilder.AddRange(mpLines);
                prevElIsOutOrFunc = el.ContainsOnlyAnyOfNodeTypes(NodeType.OUTPUT | NodeType.FUNCTION);
            }

            // Optimizing: if the only one output or function element we have after MRD, than replace MRD with IMC for correct operation;
            // In the previous case Function block-sequence of mpLines may contain MRD-IMC and then MPP member
            if (insPositionWithMRD > 0)
            {
                if (mpLinesBuilder[insPositionWithMRD]?.Instruction?.Type_ == PLC_Instruction.InsType.MRD)
                    mpLinesBuilder[insPositionWithMRD] = PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(PLC_Instruction.InsType.TRANSFERRING_MC), SourceReferencePosition.Invalid, null, mpSettings);
            }
            return mpLinesBuilder;
        }

        protected bool AddNodeToList(StandardNode sn)
        {
            // Null and END nodes are refused, which makes New return null.
            if (sn == null || sn is EndNode)
                return false;

            var gn = sn as GroupNode;
            if (gn == null)
            {
                if (sn.Type == NodeType.OUTPUT || sn.Type == NodeType.FUNCTION)
                    isNearToOutputNodes_ = true;

                NodeTypesInGroup |= sn.Type;

                itemList_.Add(sn);
            }
            else
            {
                // A nested group counts as near outputs if it holds anything besides contacts, or
                // if it is an AND group near outputs placed inside an OR group.
                if ((gn.NodeTypesInGroup & (~NodeType.CONTACT)) != 0 || (gn.Mode == GroupingMode.AND && Mode == GroupingMode.OR && gn.isNearToOutputNodes_))
                    isNearToOutputNodes_ = true;

                NodeTypesInGroup |= gn.NodeTypesInGroup;

                // A branch base is kept whole because BranchNodes refer to that instance as
                // BranchBase.
                if (Mode == gn.Mode && !gn.IsBranchBase)
                    itemList_.AddRange(gn.itemList_); // adding item list of the base node items
                else
                    itemList_.Add(gn);
            }

            // Multi-input status is inherited from any member.
            hasOneOfMultiInputNodes_ |= sn.IsOneOfMultiInputNodes;

            return true;
        }
    }
}

/*
 * Stands for a second or later branch taken from a base node, and emits the mnemonic lines that
 * bring back the base's result for that branch. A short base of at most two lines is simply
 * repeated. A longer base is replaced by LD M1201 followed by MRD, or by MPP for the last branch,
 * which pairs with the ERSR_BASES line GroupNode appends after such a base. The base must generate
 * its lines before this node does, because only its MPLines are read.
 */
using System.Collections.Generic;
using UTILS;

namespace ElnoNex
{
    public class BranchNode : StandardNode
    {
        // Constant
        public const int RepeatBaseNodeToNumOfMPLines = 2; // MPLine-count for branch, which not need to have MPS-mode with LD and MRD
        public static readonly PLC_Instruction LD0 = PLC_Instruction.NewInstruction("LD M1201");

        public StandardNode BranchBase { get; private set; } = null;
        public int BranchNumber { get; private set; } = 0;

        internal BranchNode(StandardNode sn, int branchNumber, SourceReferencePosition pos)
        {
            BranchBase = sn;
            BranchNumber = branchNumber;

            Position = pos;
        }

        public override NodeType CanConnectToInput => NodeType.CONTACT | NodeType.GROUP | NodeType.VIRTUAL | NodeType.SOURCE;
        public override NodeType CanConnectToOutput => NodeType.CONTACT | NodeType.GROUP | NodeType.VIRTUAL;

        public override NodeType Type => NodeType.BRANCH;

        public override void GenerateMPLines(GroupNode.GroupingMode gm, bool isOutputBranch, PLC_MnemonicProgram.MPSettings mpSettings)
        {
            if (gm.IsNotInInterval(GroupNode.GroupingMode.LD, GroupNode.GroupingMode.OR))
                return;

            mpLines_ = null;
            if (BranchBase?.MPLines == null)
                return;

            bool isSaveBranchingTagsInMPComment = Properties.Settings.Default.IsSaveBranchingTagsInMPComment;
            List<PLC_MnemonicProgram.MPLine> mpLinesBuilder = new List<PLC_MnemonicProgram.MPLine>();
            if (BranchBase.MPLines.Count <= RepeatBaseNodeToNumOfMPLines)
            {
                string comm = isSaveBranchingTagsInMPComment ? string.Format("<-- BR{0}", BranchNumber) : null;
                foreach (var el in BranchBase.MPLines)
                {
                    // Any null source line aborts, leaving mpLines_ null.
                    if (el == null)
                        return;

                    mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(el.Instruction, el.Position, comm, mpSettings));
                }
            }
            else
            {
                // Branch numbers start at 1 and the base's NumberOfBranches counts them, so the
                // highest-numbered branch is the last and pops. Example: with three branches,
                // branches 1 and 2 get MRD and branch 3 gets MPP.
                bool isLastMember = BranchNumber == BranchBase.NumberOfBranches;
                string comm = isSaveBranchingTagsInMPComment ? string.Format("<-- BM{0}{1}", BranchNumber, isLastMember ? "-Pop" : "-Read") : null;
                mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(LD0, SourceReferencePosition.Invalid, comm, mpSettings));
                mpLinesBuilder.Add(PLC_MnemonicProgram.MPLine.New(new PLC_Instruction(isLastMember ? PLC_Instruction.InsType.MPP : PLC_Instruction.InsType.MRD), SourceReferencePosition.Invalid, comm, mpSettings));
            }

            // A null from MPLine.New leaves mpLines_ null instead of a partial list.
            foreach (var el in mpLinesBuilder)
            {
                if (el == null)
                    return;
            }

            mpLines_ = mpLinesBuilder;
        }

        public override string ToString()
        {
            return string.Format("BN-{0}->{1}", BranchNumber, BranchBase);
        }
    }
}

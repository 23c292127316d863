/*
 * Turns a contact block's instruction into a single mnemonic line, first recasting the instruction
 * to the type the grouping mode calls for.
 */
using System.Collections.Generic;
using UTILS;

namespace ElnoNex
{
    public class ContactNode : StandardNode
    {
        public override NodeType CanConnectToInput => NodeType.CONTACT | NodeType.VIRTUAL | NodeType.SOURCE;
        public override NodeType CanConnectToOutput => NodeType.CONTACT | NodeType.OUTPUT | NodeType.FUNCTION | NodeType.VIRTUAL;

        public override NodeType Type => NodeType.CONTACT;

        public override void GenerateMPLines(GroupNode.GroupingMode gm, bool isOutputBranch, PLC_MnemonicProgram.MPSettings mpSettings)
        {
            if (gm.IsNotInInterval(GroupNode.GroupingMode.LD, GroupNode.GroupingMode.OR))
                return;

            mpLines_ = null;
            var ins = GetINstructionAccordingToMode(LNNode?.RefBlock?.Ins_, gm);
            if (ins == null)
                return;

            var mpLine = PLC_MnemonicProgram.MPLine.New(ins, Position, null, mpSettings);
            if (mpLine != null)
                mpLines_ = new List<PLC_MnemonicProgram.MPLine> { mpLine };
        }

        protected PLC_Instruction GetINstructionAccordingToMode(PLC_Instruction ins, GroupNode.GroupingMode gm)
        {
            // Only instruction types in the LD to ORPB range are handled; others yield null, so
            // the node emits nothing. The per-type itGMT table is indexed by mode minus one (LD 0,
            // AND 1, OR 2). If the entry equals the current type, the original instance is
            // returned; otherwise a new instruction with the same operands is built.
            if (ins == null || ins.Type_.IsNotInInterval(PLC_Instruction.InsType.LD, PLC_Instruction.InsType.ORPB))
                return null;

            var itGMT = PLC_Instruction.insInfo_[(byte)ins.Type_].itGMT;
            if (itGMT == null || gm.IsNotInInterval(GroupNode.GroupingMode.LD, GroupNode.GroupingMode.OR))
                return ins;

            var insTypeFromGM = itGMT[(int)gm - 1];
            if (insTypeFromGM == ins.Type_)
                return ins;

            return PLC_Instruction.NewInstruction(insTypeFromGM, ins.GetOperands());
        }
    }
}

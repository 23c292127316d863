/*
 * Emits the single mnemonic line for an output block.
 */
using System.Collections.Generic;
using UTILS;

namespace ElnoNex
{
    public class OutputNode : StandardNode
    {
        public override NodeType CanConnectToInput => NodeType.CONTACT | NodeType.FUNCTION | NodeType.VIRTUAL;
        public override NodeType CanConnectToOutput => NodeType.TERMINAL;

        public override NodeType Type => NodeType.OUTPUT;

        public override void GenerateMPLines(GroupNode.GroupingMode gm, bool isOutputBranch, PLC_MnemonicProgram.MPSettings mpSettings)
        {
            if (gm.IsNotInInterval(GroupNode.GroupingMode.LD, GroupNode.GroupingMode.OR))
                return;

            mpLines_ = null;
            var ins = LNNode?.RefBlock?.Ins_;
            if (ins == null)
                return;

            // not the last one but output instruction
            if (IsOneOfMultiInputNodes && LNNode.RefBlock.BlockMBType_ != Block.BlockMBType.TAIL)
            {
                mpLines_ = new List<PLC_MnemonicProgram.MPLine>(); // Empty set of MPLines
                return;
            }

            var mpLine = PLC_MnemonicProgram.MPLine.New(ins, Position, null, mpSettings);
            if (mpLine != null)
                mpLines_ = new List<PLC_MnemonicProgram.MPLine> { mpLine };
        }
    }
}

/*
 * Base for network nodes. Each subclass states its own type and which node types may connect to
 * its input and output. GetNodeTypeFromBlock maps a ladder block to the node type it becomes.
 */
namespace ElnoNex
{
    /// <summary>
    /// Base class of nodes. Contains specific node type for all other classes and interfaces.
    /// </summary>
    public abstract class Node : IHaveConnectionRules
    {
        public abstract NodeType CanConnectToInput { get; }
        public abstract NodeType CanConnectToOutput { get; }
        public abstract NodeType Type { get; }

        public LadderNetwork Network { get; protected set; }

        public static NodeType GetNodeTypeFromBlock(Block blk)
        {
            if (blk == null)
                return NodeType.NONE;

            var blkType = blk.BlockType_;
            // Types at or below EMPTY, or at or above invalid, give NONE, so the blockInfo_ lookup
            // below only sees in-range types. Remaining blocks are classed by column range:
            // exactly 0 to 8 means CONTACT, starting at 9 means OUTPUT, and anything else gives
            // NONE.
            if (blkType <= Block.BlockType.EMPTY || blkType >= Block.BlockType.invalid)
                return NodeType.NONE;

            if (blkType == Block.BlockType.WIRE)
                return NodeType.VIRTUAL;

            if (blkType == Block.BlockType.INS)
                return NodeType.FUNCTION;

            if (blkType == Block.BlockType.END)
                return NodeType.END;

            var blkCols = Block.blockInfo_[(int)blkType].vCols;
            if (blkCols.from == 0 && blkCols.to == 8)
                return NodeType.CONTACT;

            if (blkCols.from == 9)
                return NodeType.OUTPUT;

            return NodeType.NONE;
        }
    }
}

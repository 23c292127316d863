/*
 * Function-block node placed after contacts or functions and before outputs, functions or the
 * terminal; it uses default line generation.
 */
namespace ElnoNex
{
    public class FunctionNode : StandardNode
    {
        public override NodeType CanConnectToInput => NodeType.CONTACT | NodeType.FUNCTION | NodeType.VIRTUAL;
        public override NodeType CanConnectToOutput => NodeType.OUTPUT | NodeType.FUNCTION | NodeType.VIRTUAL | NodeType.TERMINAL;

        public override NodeType Type => NodeType.FUNCTION;
    }
}

/*
 * END node linking a SOURCE input to a TERMINAL output; its lines come from StandardNode's default
 * generation.
 */
namespace ElnoNex
{
    public class EndNode : StandardNode
    {
        public override NodeType CanConnectToInput => NodeType.SOURCE;
        public override NodeType CanConnectToOutput => NodeType.TERMINAL;

        public override NodeType Type => NodeType.END;
    }
}

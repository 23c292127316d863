/*
 * Base for rungs with a variable displayed height; it exposes a line count that only subclasses
 * can set.
 */
using static ElnoNex.Ladder;
using static ElnoNex.Block;

namespace ElnoNex {
    public class DynamicHeightRung : Rung {
        public int NumberOfLines { get; protected set; }
        public DynamicHeightRung() { }
    }
}

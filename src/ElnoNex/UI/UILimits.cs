/*
 * Holds maximum character counts for text typed in the editor, from 5 for instruction values up to
 * 1000 for comment rung text.
 */
using System.Windows;
using System.Windows.Controls; // TextBox
using System.Windows.Media.Imaging; // BitmapImage
using System.Windows.Documents; // Run FlowDocument TextElement

namespace ElnoNex.UI
{
    public static class UILLimits
    {
        public const int MaxCharsInstructionValue = 5;
        public const int MaxCharsOperandValue = 16;
        public const int MaxCharsOperandLabel = 32;
        public const int MaxCharsBlockComment = 32;
        public const int MaxCharsCommentRungText = 1000;
    }
}

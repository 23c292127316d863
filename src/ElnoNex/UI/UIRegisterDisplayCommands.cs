/*
 * Defines four static commands that switch a register display between default, decimal,
 * hexadecimal and character views, bound to Ctrl+0 through Ctrl+3. Each CMD takes a display name
 * holding English and Japanese text joined by Utils.charRS, its field name as the command name,
 * and this class as owner.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using UTILS;

namespace ElnoNex.UI
{
    public static class UIRegisterDisplayCommands
    {
        /// <summary>
        /// Key.D0 to Key.D3 are the main-row digit keys, not the numeric keypad; the third
        /// KeyGesture argument is the text shown for the shortcut.
        /// </summary>
        public static readonly CMD   ViewFormatDefault      = new ("View Format - Default"          + Utils.charRS + "ビュー形式 - デフォルト", nameof(ViewFormatDefault),       typeof(UIRegisterDisplayCommands),new InputGestureCollection() { new KeyGesture(  Key.D0, ModifierKeys.Control, "Ctrl + 0")});
        public static readonly CMD   ViewFormatDecimal      = new ("View Format - Decimal Number"   + Utils.charRS + "ビュー形式 - 10進数",      nameof(ViewFormatDecimal),       typeof(UIRegisterDisplayCommands),new InputGestureCollection() { new KeyGesture(  Key.D1, ModifierKeys.Control, "Ctrl + 1")});
        public static readonly CMD   ViewFormatHexadecimal  = new ("View Format - Hexadecimal Number" + Utils.charRS + "ビュー形式 - 16進数",     nameof(ViewFormatHexadecimal),   typeof(UIRegisterDisplayCommands),new InputGestureCollection() { new KeyGesture(  Key.D2, ModifierKeys.Control, "Ctrl + 2")});
        public static readonly CMD   ViewFormatDisplayChars = new ("View Format - Display Characters" + Utils.charRS + "ビュー形式 - 文字の表示",   nameof(ViewFormatDisplayChars),  typeof(UIRegisterDisplayCommands),new InputGestureCollection() { new KeyGesture(  Key.D3, ModifierKeys.Control, "Ctrl + 3")});
    }
}

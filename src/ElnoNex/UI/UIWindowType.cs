/*
 * Identifies each kind of application window by a fixed number from 0 to 14, with invalid as 15
 * after the last real window.
 */
namespace ElnoNex.UI
{
    public enum UIWindowType
    {
        MAIN = 0,
        HELP = 1,
        OPERAND_LABEL_EDITOR = 2,
        DEVICE_USAGE_STATUS = 3,
        SETTINGS = 4,
        DISPLAY_CHARS_SELECTOR = 5,
        MP_EDITOR = 6,
        INSTRUCTION_PALETTE = 7,
        COMMENT_RUNG_TEXT_EDITOR = 8,
        COMPILER = 9,
        DEVICE_MONITOR = 10,
        DEVICE_DATA_EDITOR = 11,
        PRINT_PREVIEW = 12,
        PROGRESS = 13,
        FILE_MANAGER_PLCv3 = 14,
        invalid = 15
    }
}

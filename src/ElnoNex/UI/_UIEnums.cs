/*
 * Selects how a value is displayed, such as decimal, hex or characters.
 */
namespace ElnoNex
{
    public enum ViewFormat
    {
        DEFAULT = 0,
        DECIMAL = 1,
        HEX = 2,
        CHAR = 3,
        IP = 4,
        SPECIAL = 5
    }
}

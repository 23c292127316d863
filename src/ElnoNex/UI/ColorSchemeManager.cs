namespace ElnoNex.UI
{
    /// <summary>
    /// The values are explicit, so a scheme keeps its number even if the members are reordered.
    /// </summary>
    public enum ColorSchemeType : byte
    {
        DEFAULT = 0,
        CLASSIC = 1, // color scheme used before 2021-08
        DARK = 2,
        USER = 3 // user defined colors
    }
}

using System.Windows;
using System.Windows.Media;

namespace ElnoNex.UI
{
    /// <summary>
    /// Base of the elements drawn with the UI settings (UILBlock, the monitor displays):
    /// the ColorScheme, Dimensions and Settings dependency properties, inherited like in UIWindow.
    /// </summary>
    public class UIBaseElement : FrameworkElement
    {
        /// <summary>
        /// AddOwner reuses the property already registered by UISettingsDP instead of registering a
        /// new one, so this element and the other owners share one property and one default.
        /// </summary>
        public static readonly DependencyProperty ColorScheme_Property = UISettingsDP.ColorScheme_Property.AddOwner(typeof(UIBaseElement));
        public static readonly DependencyProperty Dimensions_Property = UISettingsDP.Dimensions_Property.AddOwner(typeof(UIBaseElement));
        public static readonly DependencyProperty Settings_Property = UISettingsDP.Settings_Property.AddOwner(typeof(UIBaseElement));

        public UIBaseElement() : base()
        {
        }

        [System.ComponentModel.Description("ColorScheme used by the element")]
        [System.ComponentModel.Category("ColorScheme")]
        public UIColorScheme ColorScheme
        {
            get { return (UIColorScheme)GetValue(ColorScheme_Property); }
            set { SetValue(ColorScheme_Property, value); }
        }

        [System.ComponentModel.Description("Side and counted dimensions of blocks, rungs and so on.")]
        [System.ComponentModel.Category("Layout")]
        public UILDimensions Dimensions
        {
            get { return (UILDimensions)GetValue(Dimensions_Property); }
            set { SetValue(Dimensions_Property, value); }
        }

        [System.ComponentModel.Description("UI settings of the ladder and so on")]
        [System.ComponentModel.Category("Settings")]
        public UILSettings Settings
        {
            get { return (UILSettings)GetValue(Settings_Property); }
            set { SetValue(Settings_Property, value); }
        }

        /// <summary>
        /// One line of text in the mono font of the settings, for drawing in OnRender.
        /// maxWidth: the text is cut with an ellipsis to this width (NaN: no limit).
        /// </summary>
        public static FormattedText GetFormattedText(string text, TextAlignment align, Brush b, UILDimensions dim, UILSettings set, double maxWidth = double.NaN)
        {
            // A null dimension or settings object falls back to the defaults, so callers can pass
            // the values of properties that were never set.
            dim = dim ?? UILDimensions.Default;
            set = set ?? UILSettings.Default;
            // Null text is drawn as an empty line.
            FormattedText ft = UIMPBase.SHTextRow.GetFormattedText(text ?? "", b, dim, set);
            ft.TextAlignment = align;
            // Zero or a negative width also means no limit, the same as NaN.
            if (!double.IsNaN(maxWidth) && maxWidth > 0)
            {
                ft.MaxTextWidth = maxWidth;
                ft.Trimming = TextTrimming.CharacterEllipsis;
            }
            return ft;
        }
    }
}

using System.Windows;

namespace ElnoNex.UI
{
    /// <summary>
    /// Holds three inherited attached properties, so a value set on an ancestor applies to every
    /// descendant that doesn't set its own. The coerce callbacks turn a null value into the type's
    /// Default, so reads never return null. Changing Dimensions triggers a new measure pass as well
    /// as a redraw. The other two only redraw, and only Settings doesn't bind two-way by default.
    /// </summary>
    public static class UISettingsDP
    {
        /// <summary>
        /// If no value is set it defaults to ColorScheme of nearest DO window 
        /// </summary>

        public static readonly DependencyProperty ColorScheme_Property = DependencyProperty.RegisterAttached(
            "ColorScheme",
            typeof(UIColorScheme),
            typeof(UISettingsDP),
            new FrameworkPropertyMetadata(
                UIColorSchemes.Default,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                (d, newValue) => newValue is UIColorScheme ? newValue : UIColorSchemes.Default
                )
            );
        /// <summary>
        /// If no value is set it defaults to Dimesions of nearest DO window 
        /// </summary>

        public static readonly DependencyProperty Dimensions_Property = DependencyProperty.RegisterAttached(
            "Dimensions",
            typeof(UILDimensions),
            typeof(UISettingsDP),
            new FrameworkPropertyMetadata(
                UILDimensions.Default,
                FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits |
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                null,
                (d, newValue) => newValue is UILDimensions ? newValue : UILDimensions.Default)
        );
        /// <summary>
        /// If no value is set it defaults to Settings of nearest DO window 
        /// </summary>

        public static readonly DependencyProperty Settings_Property = DependencyProperty.RegisterAttached(
            "Settings",
            typeof(UILSettings),
            typeof(UISettingsDP),
            new FrameworkPropertyMetadata(
                UILSettings.Default,
                FrameworkPropertyMetadataOptions.AffectsRender |
                FrameworkPropertyMetadataOptions.Inherits,
                null,
                (d, newValue) => newValue is UILSettings ? newValue : UILSettings.Default
                )
            );

    }

}

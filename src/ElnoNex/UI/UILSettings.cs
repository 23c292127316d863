/*
 * Holds ladder rendering settings as WPF dependency properties on a Freezable: a proportional
 * typeface, a monospaced typeface and a cursor flag, each flagged AffectsRender. The constructor
 * may swap the mono typeface for a configured family, and that assignment passes through a
 * coercion callback that rejects faces whose glyph widths differ. A lazily built, frozen shared
 * instance is exposed through Default, and the mono coercion falls back to that instance's value
 * once it exists.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Globalization;
using System.ComponentModel;
namespace ElnoNex.UI
{
    /// <summary>
    /// UILSettings.
    /// </summary>
    #region UILSettings
    public class UILSettings : Freezable
    {
        #region constructor
        public UILSettings()
        {
            /// change the font configuration of mpe
            if (!String.IsNullOrWhiteSpace(SettingManager.FontFamilySourceMPE))
            {
                // The family comes from SettingManager.FontFamilySourceMPE, and the whitespace
                // check above keeps an empty name from being used.
                var font = new FontFamily(SettingManager.FontFamilySourceMPE);
                if (font != null)
                {
                    // MS Gothic is the fallback family for glyphs missing from the configured
                    // face. If the configured face fails the width test, coercion substitutes a
                    // fallback. While Default is first being built, defaultUILSettings_ is still
                    // null, so the fallback is the metadata default.
                    this.FontMonoTypeface_ = new Typeface(font, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal, new FontFamily("MS Gothic"));
                }
            }
        }
        #endregion
        #region properties
        #region FontTypeface_ property
        [Description("Ladder default font typeface.")]
        [Category("Text")]
        public Typeface FontTypeface_
        {
            get { return (Typeface)GetValue(FontTypeface_Property); }
            set { SetValue(FontTypeface_Property, value); }
        }
        public static readonly DependencyProperty FontTypeface_Property =
DependencyProperty.Register("FontTypeface_", typeof(Typeface), typeof(UILSettings),
new FrameworkPropertyMetadata(
new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
FrameworkPropertyMetadataOptions.AffectsRender,
null, new CoerceValueCallback((DependencyObject d, object newValue) =>
{
    // A value that is not a Typeface, such as null, is replaced with normal Arial instead of being
    // stored.
    if (!(newValue is Typeface))
        return new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    return newValue;
}
))
);
        #endregion
        #region FontMonoTypeface_ property
        [Description("Ladder default font mono typeface.(\"WMH\" and \"I!.\" have to have the same width)")]
        [Category("Text")]
        public Typeface FontMonoTypeface_
        {
            get { return (Typeface)GetValue(FontMonoTypeface_Property); }
            set { SetValue(FontMonoTypeface_Property, value); }
        }
        public static readonly DependencyProperty FontMonoTypeface_Property =
DependencyProperty.Register("FontMonoTypeface_", typeof(Typeface), typeof(UILSettings),
new FrameworkPropertyMetadata(
new Typeface(new FontFamily("MS Gothic"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal, new FontFamily("Consolas")),
FrameworkPropertyMetadataOptions.AffectsRender,
null, new CoerceValueCallback((DependencyObject d, object newValue) =>
{
    var typeface = newValue as Typeface;
    // Monospacing is checked by measuring "WMH" and "I!." at size 12 and requiring equal widths. A
    // proportional face, whose W is wider than its I, returns two different widths and is
    // rejected.
    if (typeface != null && new FormattedText("WMH", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        typeface, 12.0, Brushes.Black).Width == new FormattedText("I!.", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        typeface, 12.0, Brushes.Black).Width)
        return newValue;
    // Rejected faces fall back first to the shared Default instance's mono typeface, then to the
    // registered MS Gothic default.
    return defaultUILSettings_ != null ? defaultUILSettings_.FontMonoTypeface_ : FontMonoTypeface_Property.GetMetadata(d).DefaultValue;
}
))
);
        #endregion
        #region IsRenderCursorInUILBlock_ property
        [Description("Ladder default font typeface.")]
        [Category("Settings")]
        public Boolean IsRenderCursorInUILBlock_
        {
            get { return (Boolean)GetValue(IsRenderCursorInUILBlock_Property); }
            set { SetValue(IsRenderCursorInUILBlock_Property, value); }
        }
        public static readonly DependencyProperty IsRenderCursorInUILBlock_Property =
DependencyProperty.Register("IsRenderCursorInUILBlock_", typeof(Boolean), typeof(UILSettings),
new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender)
);
        #endregion
        #region Default property
        public static UILSettings Default
        {
            get
            {
                // The lock makes sure only one shared instance is created when several threads
                // read Default at once.
                lock (mainLock_)
                {
                    if (defaultUILSettings_ == null)
                    {
                        defaultUILSettings_ = new UILSettings();

                        // Freezing makes the shared instance read-only, so callers cannot change
                        // the defaults that other code and the coercion fallback rely on.
                        if (defaultUILSettings_.CanFreeze)
                        {
                            defaultUILSettings_.Freeze();
                        }
                    }
                    return defaultUILSettings_;
                }
            }
        }
        private static UILSettings defaultUILSettings_ = null;
        #endregion
        #endregion
        #region Freezable
        /// <summary>
        /// Freezable cloning and freezing create their copies through this override, so those
        /// copies are UILSettings objects.
        /// </summary>
        protected override System.Windows.Freezable CreateInstanceCore()
        {
            return new UILSettings();
        }
        #endregion Freezable
        private static readonly object mainLock_ = new object();

    }
    #endregion
}

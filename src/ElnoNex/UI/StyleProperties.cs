/*
 * Declares two attached properties with static accessors: an image Stretch defaulting to Uniform
 * and an image height defaulting to NaN. Both use the Inherits option, so a value set on an
 * element flows down to its descendants unless they set their own.
 */
using System.Windows;
using System.Windows.Media;


namespace ElnoNex.UI
{
    public static class StyleProperties
    {
        // <DependencyProperty>
        public static readonly DependencyProperty ImageStretchProperty =
            DependencyProperty.RegisterAttached("ImageStretch", typeof(Stretch), typeof(StyleProperties),
                new FrameworkPropertyMetadata(Stretch.Uniform,
                        FrameworkPropertyMetadataOptions.Inherits
                     )
            );

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.RegisterAttached("ImageHeight", typeof(double), typeof(StyleProperties),
                new FrameworkPropertyMetadata(double.NaN,
                        FrameworkPropertyMetadataOptions.Inherits
                     )
            );
        // </DependencyProperty>

        // <attached data>
        public static Stretch GetImageStretch(DependencyObject obj)
        {
            // A null object yields Stretch.None here, not the registered default Uniform. The
            // setters below do nothing for null.
            return (Stretch)(obj?.GetValue(ImageStretchProperty) ?? Stretch.None);
        }
        public static void SetImageStretch(DependencyObject obj, Stretch value)
        {
            obj?.SetValue(ImageStretchProperty, value);
        }

        public static double GetImageHeight(DependencyObject obj)
        {
            // A null object gives NaN, the same as the registered default.
            return (double)(obj?.GetValue(ImageHeightProperty) ?? double.NaN);
        }
        public static void SetImageHeight(DependencyObject obj, double value)
        {
            obj?.SetValue(ImageHeightProperty, value);
        }
        // </attached data>
    }
}

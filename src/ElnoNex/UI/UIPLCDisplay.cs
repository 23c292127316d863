/*
 * A WPF element that draws a dot-matrix character display, showing either an integer as 8, 16 or
 * 32-bit data or a text string, depending on DisplayMode_. The dependency properties are gathered
 * into a DisplayCharSettings by GetDisplayCharSettings. MeasureOverride stores the unscaled
 * display size in sizeOfDisplay_, and ArrangeOverride uses that size and the inner alignments to
 * place the first character's top-left corner. OnRender then draws from that corner with settings
 * scaled to the render size, so it relies on WPF running measure and arrange first. The UTF16 text
 * and the controller-code text are kept in sync by change callbacks guarded by innerChange_.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ElnoNex.UI
{
    class UIPLCDisplay : FrameworkElement
    {
        /// <summary>
        /// Top-left corner of the first character of the first row, in element coordinates.
        /// ArrangeOverride writes it and OnRender reads it, so it stays (0,0) until the first
        /// arrange.
        /// </summary>
        private Point FirstRowFirsCharTopLeftCorner_ = new Point(0, 0);
        /// <summary>
        /// Natural, unscaled size of the drawn characters for the current mode. MeasureOverride
        /// recomputes it, ArrangeOverride aligns against it, and GetDisplayCharSettings divides by
        /// it when stretching.
        /// </summary>
        private Size sizeOfDisplay_;
        /// <summary>
        /// Re-entrancy guard for the two text callbacks. While one callback writes the other text
        /// property, the other callback sees true and returns, so the value just set is not
        /// converted back and overwritten.
        /// </summary>
        private Boolean innerChange_ = false;
        /// <summary>
        /// DATA modes draw DataToDisplay_. TEXT_DISPLAY draws TextDataToDisplay_ in a Rows_ by
        /// CharsPerRow_ grid, and TEXT_LINE draws a single row as wide as the text.
        /// </summary>
        public enum DisplayMode
        {
            DATA32BIT,
            DATA16BIT,
            DATA8BIT,
            TEXT_DISPLAY,
            TEXT_LINE
        }

        public UIPLCDisplay() : base()
        {
            // defaults
            UseLayoutRounding = true;
            // Aliased edges keep each dot's rectangle sharp instead of anti-aliased.
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            ClipToBounds = true;
            // Starts with the 32-bit data size, which matches the default DATA32BIT mode, so
            // sizeOfDisplay_ is not zero before the first measure.
            sizeOfDisplay_ = ElnoNex.PLC_DisplayUtils.GetSizeOfCharsOfN(true, this.GetDisplayCharSettings());
        }

        // -------------- dependency properties not to forget -----------------------

        // integer to display
        [Description("Integer data from which characters will be displayed.")]
        [Category("PLCDisplay")]
        public int DataToDisplay_
        {
            get { return (int)GetValue(DataToDisplay_Property); }
            set { SetValue(DataToDisplay_Property, value); }
        }
        /// <summary>
        /// Only AffectsRender, because in data modes the measured size depends on the mode and dot
        /// settings, not on the value.
        /// </summary>
        public static readonly DependencyProperty DataToDisplay_Property =
            DependencyProperty.Register(nameof(DataToDisplay_), typeof(int), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(default(int),
            FrameworkPropertyMetadataOptions.AffectsRender)
        );

        // Display mode to change what is displayed
        [Description("Changes what and how it will be displayed.")]
        [Category("PLCDisplay")]
        public DisplayMode DisplayMode_
        {
            get { return (DisplayMode)GetValue(DisplayMode_Property); }
            set { SetValue(DisplayMode_Property, value); }
        }
        /// <summary>
        /// Affects measure because each mode produces a different sizeOfDisplay_ in
        /// MeasureOverride.
        /// </summary>
        public static readonly DependencyProperty DisplayMode_Property =
            DependencyProperty.Register(nameof(DisplayMode_), typeof(DisplayMode), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(DisplayMode.DATA32BIT,
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsRender));

        // text to display (UTF16)
        [Description("UTF16 text to be displayed.")]
        [Category("PLCDisplay")]
        public String TextUTF16ToDisplay_
        {
            get { return (String)GetValue(TextUTF16ToDisplay_Property); }
            set { SetValue(TextUTF16ToDisplay_Property, value); }
        }
        public static readonly DependencyProperty TextUTF16ToDisplay_Property =
            DependencyProperty.Register(nameof(TextUTF16ToDisplay_), typeof(String), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(default(String),
            FrameworkPropertyMetadataOptions.AffectsRender |
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            {
                /* When text is changed, smart PLC text property is updated automatically */
                if (!(d is UIPLCDisplay _this) || _this.innerChange_) return;
                _this.innerChange_ = true;
                // Null text maps to null. The converted string then passes through
                // TextDataToDisplay_'s length coercion, but that property's own callback returns
                // because innerChange_ is true, so this UTF16 value keeps its full length.
                _this.TextDataToDisplay_ = (e.NewValue is String xx) ? ElnoNex.PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeString(xx) : null;
                _this.innerChange_ = false;
            })));
        
        // text to display (SmartPLC == ST7032-0D English/Japan/European (OPR2,OPR1=(1,0)) hex codes )
        [Description("SmartPLC display (ST7032-0D English/Japan/European (OPR2,OPR1=(1,0))) text to be displayed.")]
        [Category("PLCDisplay")]
        public String TextDataToDisplay_
        {
            get { return (String)GetValue(TextDataToDisplay_Property); }
            set { SetValue(TextDataToDisplay_Property, value); }
        }
        /// <summary>
        /// This controller-code string is what OnRender draws, and its length sets the width in
        /// TEXT_LINE mode.
        /// </summary>
        public static readonly DependencyProperty TextDataToDisplay_Property =
            DependencyProperty.Register(nameof(TextDataToDisplay_), typeof(String), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(default(String),
            FrameworkPropertyMetadataOptions.AffectsMeasure |
            FrameworkPropertyMetadataOptions.AffectsRender |
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            {
                /* When text is changed, UTF16 text property is updated automatically */
                if (!(d is UIPLCDisplay _this) || _this.innerChange_) return;
                _this.innerChange_ = true;
                _this.TextUTF16ToDisplay_ = (e.NewValue is String xx) ? ElnoNex.PLC_DisplayCharOperations.FromSmartPLC_DiplayCodeToString(xx, false) : null;
                _this.innerChange_ = false;
            }),
            new CoerceValueCallback((DependencyObject d, Object newValue) =>
            {
                /* When text is set, its length is limited to TextDisplayMaxChars_, if possible. */
                if (!(d is UIPLCDisplay _this) || _this.TextDisplayMaxChars_ < 0) return newValue;
                // Keeps the last TextDisplayMaxChars_ characters. For example, "ABCDEFGHIJ" with a
                // limit of 8 becomes "CDEFGHIJ", and a limit of 0 gives an empty string. A
                // negative limit leaves the value unchanged.
                if ((newValue is String xx) && xx.Length > _this.TextDisplayMaxChars_)
                    return xx.Substring(xx.Length- _this.TextDisplayMaxChars_, _this.TextDisplayMaxChars_);
                else
                    return newValue;
            })));
        
        // value to limit text or to show less chars than required CharsPer row
        [Description("Maximum number of characters of the TextDataToDisplay_. Less than zero -> no limit.")]
        [Category("PLCDisplay")]
        public int TextDisplayMaxChars_
        {
            [System.Diagnostics.DebuggerStepThrough]
            get { return (int)GetValue(TextMaxChars_Property); }
            [System.Diagnostics.DebuggerStepThrough]
            set { SetValue(TextMaxChars_Property, value); }
        }
        public static readonly DependencyProperty TextMaxChars_Property =
            DependencyProperty.Register("TextMaxChars_", typeof(int), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(-1,
            FrameworkPropertyMetadataOptions.AffectsMeasure,
            new PropertyChangedCallback((DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            {
                /* When value is changed, TextDataToDisplay_ is changed, if neccessary */
                if (!(d is UIPLCDisplay _this) || ((int)e.NewValue) < 0 || ((int)e.NewValue) >= (_this.TextDataToDisplay_?.Length ?? 0)) return;
                // When the new limit is below the current length, this keeps the first N
                // characters rather than the last. For example, "ABCDEFGHIJ" with a new limit of 4
                // becomes "ABCD". Setting the property reruns coercion (length 4 fits) and the
                // changed callback, which updates the UTF16 text. Raising the limit later does not
                // bring back the removed characters.
                _this.TextDataToDisplay_ = _this.TextDataToDisplay_.Substring(0, (int)e.NewValue);
            })));

        /// <summary>
        /// Rows_ and CharsPerRow_ are read only in TEXT_DISPLAY mode.
        /// </summary>
        public static readonly DependencyProperty Rows_Property =
            DependencyProperty.Register(nameof(Rows_), typeof(int), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(2,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
        [Description("Number of row on the display.")]
        [Category("PLCDisplay")]
        public int Rows_
        {
            get { return (int)GetValue(Rows_Property); }
            set { SetValue(Rows_Property, value); }
        }

        public static readonly DependencyProperty CharsPerRow_Property =
            DependencyProperty.Register(nameof(CharsPerRow_), typeof(int), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(8,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
        [Description("Number of characters on the display row.")]
        [Category("PLCDisplay")]
        public int CharsPerRow_
        {
            get { return (int)GetValue(CharsPerRow_Property); }
            set { SetValue(CharsPerRow_Property, value); }
        }
        
        /// <summary>
        /// Spacing values are copied into DisplayCharSettings. The same value is used for both X
        /// and Y dot spacing, and those can then be scaled separately.
        /// </summary>
        public static readonly DependencyProperty SpaceBetweenDots_Property =
            DependencyProperty.Register(nameof(SpaceBetweenDots_), typeof(double), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(1.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
        [Description("Space between display dots.")]
        [Category("PLCDisplay")]
        public double SpaceBetweenDots_
        {
            get { return (double)GetValue(SpaceBetweenDots_Property); }
            set { SetValue(SpaceBetweenDots_Property, value); }
        }

        public static readonly DependencyProperty SpaceBetweenChars_Property =
            DependencyProperty.Register(nameof(SpaceBetweenChars_), typeof(double), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(4.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
        [Description("Space between display characters.")]
        [Category("PLCDisplay")]
        public double SpaceBetweenChars_
        {
            get { return (double)GetValue(SpaceBetweenChars_Property); }
            set { SetValue(SpaceBetweenChars_Property, value); }
        }

        public static readonly DependencyProperty SpaceBetweenRows_Property =
            DependencyProperty.Register(nameof(SpaceBetweenRows_), typeof(double), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(4.0,
            FrameworkPropertyMetadataOptions.AffectsMeasure));
        [Description("Space between display rows.")]
        [Category("PLCDisplay")]
        public double SpaceBetweenRows_
        {
            get { return (double)GetValue(SpaceBetweenRows_Property); }
            set { SetValue(SpaceBetweenRows_Property, value); }
        }

        /// <summary>
        /// Default 4x4 dot. Under Stretch alignment its width and height are scaled independently.
        /// </summary>
        public static readonly DependencyProperty DotSize_Property =
            DependencyProperty.Register(nameof(DotSize_), typeof(Size), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(new Size(4.0, 4.0),
            FrameworkPropertyMetadataOptions.AffectsMeasure));
        [Description("Size of the display dot.")]
        [Category("PLCDisplay")]
        public Size DotSize_
        {
            get { return (Size)GetValue(DotSize_Property); }
            set { SetValue(DotSize_Property, value); }
        }

        /// <summary>
        /// Left and Top add no offset in ArrangeOverride, and neither does Stretch. With Stretch,
        /// GetDisplayCharSettings scales the dots to fill the element instead.
        /// </summary>
        public static readonly DependencyProperty InnerHorizontalAlignment_Property =
            DependencyProperty.Register(nameof(InnerHorizontalAlignment_), typeof(HorizontalAlignment), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(HorizontalAlignment.Center,
            FrameworkPropertyMetadataOptions.AffectsRender)
        );
        [Description("Inner horizontal alignment of digits in render space")]
        [Category("PLCDisplay")]
        public HorizontalAlignment InnerHorizontalAlignment_
        {
            get { return (HorizontalAlignment)GetValue(InnerHorizontalAlignment_Property); }
            set { SetValue(InnerHorizontalAlignment_Property, value); }
        }

        public static readonly DependencyProperty InnerVerticalAlignment_Property =
                    DependencyProperty.Register(nameof(InnerVerticalAlignment_), typeof(VerticalAlignment), typeof(UIPLCDisplay),
                    new FrameworkPropertyMetadata(VerticalAlignment.Center,
                    FrameworkPropertyMetadataOptions.AffectsRender)
        );
        [Description("Inner vertical alignment of digits in render space")]
        [Category("PLCDisplay")]
        public VerticalAlignment InnerVerticalAlignment_
        {
            get { return (VerticalAlignment)GetValue(InnerVerticalAlignment_Property); }
            set { SetValue(InnerVerticalAlignment_Property, value); }
        }

        public static readonly DependencyProperty Background_Property =
            DependencyProperty.Register(nameof(Background_), typeof(Brush), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(Brushes.YellowGreen,
            FrameworkPropertyMetadataOptions.AffectsRender,
            null, /* changed action */
            new CoerceValueCallback((DependencyObject d, Object newValue) => /* coerce value action */
            {
                // Any non-Brush value, null included, is replaced by the default, so OnRender
                // always gets a brush to draw with.
                if (!(newValue is Brush)) return Brushes.YellowGreen;
                return newValue;
            })));
        [Description("Brush used to draw background.")]
        [Category("PLCDisplayBrushes")]
        public Brush Background_
        {
            get { return (Brush)GetValue(Background_Property); }
            set { SetValue(Background_Property, value); }
        }

        public static readonly DependencyProperty BrushDotOn_Property =
            DependencyProperty.Register(nameof(BrushDotOn_), typeof(Brush), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(Brushes.Black,
            FrameworkPropertyMetadataOptions.AffectsRender,
            null, /* changed action */
            new CoerceValueCallback((DependencyObject d, Object newValue) => /* coerce value action */
            {
                if (!(newValue is Brush)) return Brushes.Black;
                return newValue;
            })));
        [Description("Brush used to draw active dots.")]
        [Category("PLCDisplayBrushes")]
        public Brush BrushDotOn_
        {
            get { return (Brush)GetValue(BrushDotOn_Property); }
            set { SetValue(BrushDotOn_Property, value); }
        }

        public static readonly DependencyProperty BrushDotOff_Property =
            DependencyProperty.Register(nameof(BrushDotOff_), typeof(Brush), typeof(UIPLCDisplay),
            new FrameworkPropertyMetadata(Brushes.DarkKhaki,
            FrameworkPropertyMetadataOptions.AffectsRender,
            null, /* changed action */
            new CoerceValueCallback((DependencyObject d, Object newValue) => /* coerce value action */
            {
                if (!(newValue is Brush)) return Brushes.DarkKhaki;
                return newValue;
            })));
        [Description("Brush used to draw inactive dots.")]
        [Category("PLCDisplayBrushes")]
        public Brush BrushDotOff_
        {
            get { return (Brush)GetValue(BrushDotOff_Property); }
            set { SetValue(BrushDotOff_Property, value); }
        }

        // ------------------------- methods overrides ------------------------------

        protected override void OnRender(DrawingContext dc)
        {
            // Passing RenderSize lets Stretch alignments scale the dots. Measure and arrange pass
            // no size and get unscaled settings.
            DisplayCharSettings CS = GetDisplayCharSettings(this.RenderSize);

            // background
            dc.DrawRectangle(Background_, null, new Rect(this.RenderSize));

            // The background is drawn in every mode first. DATA8BIT casts to byte, keeping only
            // the low 8 bits (300 becomes 44), and DrawCHARsFromN gets true only for DATA32BIT.
            if (DisplayMode_ == DisplayMode.TEXT_DISPLAY || DisplayMode_ == DisplayMode.TEXT_LINE)
            {
                String text = TextDataToDisplay_;
                // An empty TEXT_LINE shows only the background. TEXT_DISPLAY goes on even with
                // null or empty text.
                if (DisplayMode_ == DisplayMode.TEXT_LINE && String.IsNullOrEmpty(text)) return;
                int rows = (DisplayMode_ == DisplayMode.TEXT_DISPLAY) ? Rows_ : 1;
                // In TEXT_LINE the row width is the text length, passed through Limit with 0 and
                // TextDisplayMaxChars_ when a limit is set. For example, 12 characters with a
                // limit of 8 gives 8.
                int charsPerRow = (DisplayMode_ == DisplayMode.TEXT_DISPLAY) ? CharsPerRow_ : (TextDisplayMaxChars_ < 0 ? text.Length : UTILS.Utils.Limit(text.Length, 0, TextDisplayMaxChars_));
                PLC_DisplayUtils.DrawCHARsFromText(dc, text, charsPerRow, rows, FirstRowFirsCharTopLeftCorner_, CS);
            }
            else if (DisplayMode_ == DisplayMode.DATA8BIT)
                PLC_DisplayUtils.DrawCHAR(dc, (byte)DataToDisplay_, FirstRowFirsCharTopLeftCorner_.X, FirstRowFirsCharTopLeftCorner_.Y, CS);
            else
                PLC_DisplayUtils.DrawCHARsFromN(dc, DataToDisplay_, DisplayMode_ == DisplayMode.DATA32BIT, FirstRowFirsCharTopLeftCorner_, CS);
        }

        /// <summary>
        /// Computes sizeOfDisplay_ from unscaled settings, then asks for the available size where
        /// it is finite and the natural size otherwise. For example, with infinite width inside a
        /// StackPanel the natural width is used, and in a 200-wide cell the request is 200; each is
        /// passed through Limit with MinWidth/MaxWidth.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            DisplayCharSettings CS = GetDisplayCharSettings();

            if (DisplayMode_ == DisplayMode.TEXT_DISPLAY)
                sizeOfDisplay_ = ElnoNex.PLC_DisplayUtils.GetSizeOfDisplay(CS, CharsPerRow_, Rows_);
            else if (DisplayMode_ == DisplayMode.TEXT_LINE)
                sizeOfDisplay_ = ElnoNex.PLC_DisplayUtils.GetSizeOfDisplay(CS, TextDataToDisplay_?.Length ?? 0, 1);
            else if (DisplayMode_ == DisplayMode.DATA8BIT)
                sizeOfDisplay_ = ElnoNex.PLC_DisplayUtils.GetSizeOfDisplay(CS, 1, 1);
            else
                sizeOfDisplay_ = ElnoNex.PLC_DisplayUtils.GetSizeOfCharsOfN(DisplayMode_ == DisplayMode.DATA32BIT, CS);
            Size desiredSize = new Size(
                UTILS.Utils.Limit(Double.IsInfinity(availableSize.Width) ? sizeOfDisplay_.Width : availableSize.Width, MinWidth, MaxWidth), 
                UTILS.Utils.Limit(Double.IsInfinity(availableSize.Height) ? sizeOfDisplay_.Height : availableSize.Height, MinHeight, MaxHeight)
                );
            return desiredSize;
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            DisplayCharSettings CS = GetDisplayCharSettings();
            // The 32 and 16-bit data modes start flush at the edge. The other modes start one
            // character gap in from the left and one row gap down from the top.
            bool is1Line = DisplayMode_ == DisplayMode.DATA32BIT || DisplayMode_ == DisplayMode.DATA16BIT;
            double firstRowFirsCharSpaceFromLeftSite = is1Line ? 0 : CS.spaceBetweenChars;
            double firstRowFirsCharSpaceFromTopSite = is1Line ? 0 : CS.spaceBetweenRows;

            // Centering adds half the spare space. For example, a final width of 200 and a display
            // width of 120 adds 40, and Right adds 80. If the element is smaller than the display,
            // the offset is negative and ClipToBounds crops the overflow.
            if (InnerHorizontalAlignment_ == HorizontalAlignment.Center)
                firstRowFirsCharSpaceFromLeftSite += (finalSize.Width - sizeOfDisplay_.Width) / 2;
            else if (InnerHorizontalAlignment_ == HorizontalAlignment.Right)
                firstRowFirsCharSpaceFromLeftSite += finalSize.Width - sizeOfDisplay_.Width;

            if (InnerVerticalAlignment_ == VerticalAlignment.Center)
                firstRowFirsCharSpaceFromTopSite += (finalSize.Height - sizeOfDisplay_.Height) / 2;
            else if (InnerVerticalAlignment_ == VerticalAlignment.Bottom)
                firstRowFirsCharSpaceFromTopSite += finalSize.Height - sizeOfDisplay_.Height;

            // Stored for OnRender. The element takes the whole final size regardless of the
            // display size.
            FirstRowFirsCharTopLeftCorner_ = new Point(firstRowFirsCharSpaceFromLeftSite, firstRowFirsCharSpaceFromTopSite);
            return finalSize;
        }

        // ----------------------------- helping functions --------------------------

        protected DisplayCharSettings GetDisplayCharSettings(Size RenderSize = new Size())
        {
            // The default Size() argument is 0x0, so calls without a size return these unscaled
            // values at the early return below.
            DisplayCharSettings CS = new DisplayCharSettings();
            CS.background = Background_;
            CS.bOn = BrushDotOn_;
            CS.bOff = BrushDotOff_;
            CS.dotSize = DotSize_;
            CS.spaceBetweenChars = SpaceBetweenChars_;
            CS.spaceBetweenDotsX = SpaceBetweenDots_;
            CS.spaceBetweenDotsY = SpaceBetweenDots_;
            CS.spaceBetweenRows = SpaceBetweenRows_;

            if (RenderSize.Height <= 0 || RenderSize.Width <= 0) return CS;
            if (InnerHorizontalAlignment_ == HorizontalAlignment.Stretch && sizeOfDisplay_.Width > 0)
            {
                // For example, a render width of 240 over a natural width of 120 gives ratio 2.
                // Dot width goes from 4 to 8, character gap from 4 to 8 and dot spacing X from 1
                // to 2, while heights are untouched. Horizontal and vertical scaling are
                // independent, so dots can become non-square.
                double ratio = RenderSize.Width / sizeOfDisplay_.Width;
                CS.dotSize = new Size(CS.dotSize.Width * ratio, CS.dotSize.Height);
                CS.spaceBetweenChars *= ratio;
                CS.spaceBetweenDotsX *= ratio;
            }
            if (InnerVerticalAlignment_ == VerticalAlignment.Stretch && sizeOfDisplay_.Height > 0)
            {
                // Same scaling vertically, applied to dot height, row gap and dot spacing Y only.
                double ratio = RenderSize.Height / sizeOfDisplay_.Height;
                CS.dotSize = new Size(CS.dotSize.Width, CS.dotSize.Height * ratio);
                CS.spaceBetweenRows *= ratio;
                CS.spaceBetweenDotsY *= ratio;
            }
            return CS;
        }
    }
}

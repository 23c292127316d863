/*
 * Defines a changeable, freezable set of named brushes, one dependency property per drawn element:
 * backgrounds, cursor, grid lines, wires, text categories, scroll bar, inactive and error states,
 * line numbers, a dot display and locks. Each property is registered with a default library color
 * and a coerce callback that turns a null assignment into the brush held before, or into the
 * default if nothing is held. Because every value lives in the dependency property store, data
 * binding, XAML setters and Freezable cloning and freezing work on them without extra code. Once
 * frozen, an instance can be shared across threads but can no longer be changed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ElnoNex.UI {
    /// <summary>
    /// Derives from Freezable rather than a plain DependencyObject so that an instance can be
    /// frozen and cloned, and so that a change to any of its properties raises the inherited
    /// Changed event for holders of the scheme. All state sits in the dependency properties below
    /// and the class declares no fields of its own, which is why overriding CreateInstanceCore is
    /// enough for cloning.
    /// </summary>
    public class UIColorScheme : Freezable {
        #region Dependency properties - free brushes variables

        #region Main

        /// <summary>
        /// Every brush is registered in this same shape: owner UIColorScheme, type Brush, a library
        /// brush as the default, the AffectsRender flag, no change callback, and a coerce callback.
        /// SetValue rejects values of other types, so in practice the callback sees either a Brush,
        /// which passes through unchanged, or null. Null is replaced by the brush the property held
        /// before the assignment, read back through the CLR getter, and by WhiteSmoke if that is
        /// null too. The default color is written twice, in the metadata and in the fallback, and
        /// both must change together.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundMainProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundMain), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.WhiteSmoke,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundMain ?? Brushes.WhiteSmoke));
        /// <summary>
        /// Description and Category are read through System.ComponentModel type descriptors, so
        /// property editors that honor them list every brush of the scheme under one ColorScheme
        /// group and show this text as help.
        /// </summary>
        [Description("main background - area where are no rungs"), Category("ColorScheme")]
        public Brush BrushBackgroundMain {
            // The cast always succeeds because the property is registered with type Brush. XAML
            // and bindings call GetValue and SetValue directly, so any extra logic placed in this
            // getter or in the setter below would be skipped by them.
            get { return (Brush)GetValue(BrushBackgroundMainProperty); }
            // Assigning null keeps the current brush instead of clearing it, through the coerce
            // callback above. On a frozen instance this assignment throws
            // InvalidOperationException, so a scheme must be cloned before it is edited after
            // Freeze.
            set { SetValue(BrushBackgroundMainProperty, value); }
        }


        /// <summary>
        /// Defaults to White, lighter than the WhiteSmoke of the main background, so by default
        /// rungs and data fields differ from the empty area around them. A null assignment falls
        /// back to White.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundRungAndDataProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundRungAndData), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.White,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundRungAndData ?? Brushes.White));
        [Description("Rung, block and monitor data field default background"), Category("ColorScheme")]
        public Brush BrushBackgroundRungAndData {
            // Reading this after BrushBackgroundRungAndData = null returns the brush held before
            // the assignment, for example White on a fresh instance, and not null.
            get { return (Brush)GetValue(BrushBackgroundRungAndDataProperty); }
            set { SetValue(BrushBackgroundRungAndDataProperty, value); }
        }


        /// <summary>
        /// The selected background defaults to LightCyan. The next property, for a selected block
        /// under the cursor, defaults to the darker LightBlue, so the two states look different
        /// without any setting.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundSelectedProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundSelected), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.LightCyan,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundSelected ?? Brushes.LightCyan));                                                  
        [Description("Rung and block selected background"), Category("ColorScheme")]
        public Brush BrushBackgroundSelected {
            // Here, as for every brush, the getter and setter only forward to GetValue and
            // SetValue with the matching static field. Pairing a wrapper with the wrong field
            // would read or write a different color without any error.
            get { return (Brush)GetValue(BrushBackgroundSelectedProperty); }
            set { SetValue(BrushBackgroundSelectedProperty, value); }
        }


        /// <summary>
        /// Each property only stores a brush; which of the two selected backgrounds applies to a
        /// given block is not decided in this class.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundSelectedCursorProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundSelectedCursor), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.LightBlue,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundSelectedCursor ?? Brushes.LightBlue));
        [Description("block selected background with selecting cursor on it"), Category("ColorScheme")]
        public Brush BrushBackgroundSelectedCursor {
            get { return (Brush)GetValue(BrushBackgroundSelectedCursorProperty); }
            set { SetValue(BrushBackgroundSelectedCursorProperty, value); }
        }


        /// <summary>
        /// DeepSkyBlue is also the default of BrushScrollBarActive, so the cursor and the active
        /// scroll bar parts match until one of them is set.
        /// </summary>
        public static readonly DependencyProperty BrushCursorProperty = DependencyProperty.Register(
                                                  nameof(BrushCursor), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.DeepSkyBlue,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushCursor ?? Brushes.DeepSkyBlue));
        [Description("Brush of the cursor on a block or a rung"), Category("ColorScheme")]
        public Brush BrushCursor {
            get { return (Brush)GetValue(BrushCursorProperty); }
            set { SetValue(BrushCursorProperty, value); }
        }


        /// <summary>
        /// LightGray is also the default of BrushBackgroundScrollBar. They are separate properties,
        /// so changing one leaves the other at LightGray.
        /// </summary>
        public static readonly DependencyProperty BrushGridLineProperty = DependencyProperty.Register(
                                                  nameof(BrushGridLine), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.LightGray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushGridLine ?? Brushes.LightGray));
        [Description("Brush of the lines between blocks and bottom line of rung"), Category("ColorScheme")]
        public Brush BrushGridLine {
            get { return (Brush)GetValue(BrushGridLineProperty); }
            set { SetValue(BrushGridLineProperty, value); }
        }


        /// <summary>
        /// BrushShape, BrushWire and BrushTextRungNumber all default to Black but are independent
        /// entries. A scheme with a dark background has to set each of them itself.
        /// </summary>
        public static readonly DependencyProperty BrushShapeProperty = DependencyProperty.Register(
                                                  nameof(BrushShape), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Black,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushShape ?? Brushes.Black));
        [Description("Brush used to draw the shape of the block."), Category("ColorScheme")]
        public Brush BrushShape {
            get { return (Brush)GetValue(BrushShapeProperty); }
            set { SetValue(BrushShapeProperty, value); }
        }


        /// <summary>
        /// The null fallback is Black, matching the registered default, so on a fresh instance
        /// BrushWire = null leaves Black in place.
        /// </summary>
        public static readonly DependencyProperty BrushWireProperty = DependencyProperty.Register(
                                                  nameof(BrushWire), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Black,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushWire ?? Brushes.Black));
        [Description("Brush used to draw the wires."), Category("ColorScheme")]
        public Brush BrushWire {
            get { return (Brush)GetValue(BrushWireProperty); }
            set { SetValue(BrushWireProperty, value); }
        }


        /// <summary>
        /// Defaults to Lime and, on null, keeps the brush held before. BrushTextRelayIn defaults to
        /// Green in a separate property, so by default ON items and input relay names use different
        /// colors.
        /// </summary>
        public static readonly DependencyProperty BrushItemONProperty = DependencyProperty.Register(
                                                  nameof(BrushItemON), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Lime,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushItemON ?? Brushes.Lime));
        [Description("Brush used to draw the items(wires, monitor data) in state ON to/from the block."), Category("ColorScheme")]
        public Brush BrushItemON {
            get { return (Brush)GetValue(BrushItemONProperty); }
            set { SetValue(BrushItemONProperty, value); }
        }


        /// <summary>
        /// Example: after BrushText = Brushes.Navy the coerce callback sees a Brush and stores
        /// Navy. A following BrushText = null reads the current Navy back through the getter and
        /// keeps it. DimGray is used as the fallback only if no brush is held.
        /// </summary>
        public static readonly DependencyProperty BrushTextProperty = DependencyProperty.Register(
                                                  nameof(BrushText), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.DimGray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushText ?? Brushes.DimGray));
        [Description("Brush used to draw commentRungs and other text."), Category("ColorScheme")]
        public Brush BrushText {
            // Values read here may be frozen shared library brushes such as Brushes.DimGray. A
            // caller that wants another color should assign a new brush rather than change the
            // returned one.
            get { return (Brush)GetValue(BrushTextProperty); }
            set { SetValue(BrushTextProperty, value); }
        }


        /// <summary>
        /// Number constants default to DodgerBlue and 32-bit constants, next, to RoyalBlue.
        /// BrushTextRegister16 and BrushTextRegister32 separate the two widths in the same way,
        /// with Sienna and SaddleBrown.
        /// </summary>
        public static readonly DependencyProperty BrushTextNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushTextNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.DodgerBlue,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextNumber ?? Brushes.DodgerBlue));
        [Description("Brush used to draw number constants."), Category("ColorScheme")]
        public Brush BrushTextNumber {
            get { return (Brush)GetValue(BrushTextNumberProperty); }
            set { SetValue(BrushTextNumberProperty, value); }
        }


        /// <summary>
        /// The registered name comes from nameof, so renaming the CLR property also renames the
        /// dependency property, and any XAML attribute or binding path that uses the old name stops
        /// resolving.
        /// </summary>
        public static readonly DependencyProperty BrushTextNumber32Property = DependencyProperty.Register(
                                                  nameof(BrushTextNumber32), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.RoyalBlue,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextNumber32 ?? Brushes.RoyalBlue));
        [Description("Brush used to draw 32bit number constants."), Category("ColorScheme")]
        public Brush BrushTextNumber32 {
            get { return (Brush)GetValue(BrushTextNumber32Property); }
            set { SetValue(BrushTextNumber32Property, value); }
        }


        /// <summary>
        /// The seven text brushes from here through BrushTextIns each cover one kind of name or
        /// operand and have seven different defaults, so these kinds differ by color without any
        /// setting.
        /// </summary>
        public static readonly DependencyProperty BrushTextRelayInProperty = DependencyProperty.Register(
                                                  nameof(BrushTextRelayIn), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Green,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextRelayIn ?? Brushes.Green));
        [Description("Brush used to draw input relay names (X0, ..)."), Category("ColorScheme")]
        public Brush BrushTextRelayIn {
            get { return (Brush)GetValue(BrushTextRelayInProperty); }
            set { SetValue(BrushTextRelayInProperty, value); }
        }


        public static readonly DependencyProperty BrushTextRelayOutProperty = DependencyProperty.Register(
                                                  nameof(BrushTextRelayOut), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.MediumVioletRed,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextRelayOut ?? Brushes.MediumVioletRed));
        [Description("Brush used to draw output relay names (Y0, ..)."), Category("ColorScheme")]
        public Brush BrushTextRelayOut {
            get { return (Brush)GetValue(BrushTextRelayOutProperty); }
            set { SetValue(BrushTextRelayOutProperty, value); }
        }


        /// <summary>
        /// One brush serves the 1-bit names of all the prefixes listed in its description; nothing
        /// in this class tells those prefixes apart.
        /// </summary>
        public static readonly DependencyProperty BrushTextRegister1BitProperty = DependencyProperty.Register(
                                                  nameof(BrushTextRegister1Bit), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.MediumBlue,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextRegister1Bit ?? Brushes.MediumBlue));
        [Description("Brush used to draw 1bit register / relay names (M0, T99, C99, CR5)."), Category("ColorScheme")]
        public Brush BrushTextRegister1Bit {
            get { return (Brush)GetValue(BrushTextRegister1BitProperty); }
            set { SetValue(BrushTextRegister1BitProperty, value); }
        }


        public static readonly DependencyProperty BrushTextRegister16Property = DependencyProperty.Register(
                                                  nameof(BrushTextRegister16), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Sienna,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextRegister16 ?? Brushes.Sienna));
        [Description("Brush used to draw 16bit register names(TM0, DM5, ..)."), Category("ColorScheme")]
        public Brush BrushTextRegister16 {
            get { return (Brush)GetValue(BrushTextRegister16Property); }
            set { SetValue(BrushTextRegister16Property, value); }
        }


        /// <summary>
        /// A fresh instance holds SaddleBrown. A binding whose source yields null also goes through
        /// the coerce callback, so the property keeps SaddleBrown rather than becoming null.
        /// </summary>
        public static readonly DependencyProperty BrushTextRegister32Property = DependencyProperty.Register(
                                                  nameof(BrushTextRegister32), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.SaddleBrown,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextRegister32 ?? Brushes.SaddleBrown));
        [Description("Brush used to draw 32bit register names (TM0L, DM5L, ..)."), Category("ColorScheme")]
        public Brush BrushTextRegister32 {
            get { return (Brush)GetValue(BrushTextRegister32Property); }
            set { SetValue(BrushTextRegister32Property, value); }
        }


        /// <summary>
        /// Gray is the default shared by BrushTextMBInput, BrushTextBlockRungNumber,
        /// BrushTextBlockComment, BrushTextCommentRungNumber, BrushForegroundInactive,
        /// BrushTextInactive and BrushBackgroundLineNumber. Each of the seven is still set on its
        /// own.
        /// </summary>
        public static readonly DependencyProperty BrushTextMBInputProperty = DependencyProperty.Register(
                                                  nameof(BrushTextMBInput), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextMBInput ?? Brushes.Gray));
        [Description("Brush used to draw multi-block input names (CW, CCW, HIGH, SET, RES)."), Category("ColorScheme")]
        public Brush BrushTextMBInput {
            get { return (Brush)GetValue(BrushTextMBInputProperty); }
            set { SetValue(BrushTextMBInputProperty, value); }
        }


        /// <summary>
        /// Instruction names default to Indigo, which no other brush in the scheme uses as its
        /// default.
        /// </summary>
        public static readonly DependencyProperty BrushTextInsProperty = DependencyProperty.Register(
                                                  nameof(BrushTextIns), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Indigo,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextIns ?? Brushes.Indigo));
        [Description("Brush used to draw instruction names (JOG, END, MOV)."), Category("ColorScheme")]
        public Brush BrushTextIns {
            get { return (Brush)GetValue(BrushTextInsProperty); }
            set { SetValue(BrushTextInsProperty, value); }
        }


        /// <summary>
        /// Rung numbers default to Black, while block rung numbers and comment rung numbers, below,
        /// default to Gray, so by default plain rung numbers are the darkest of the three.
        /// </summary>
        public static readonly DependencyProperty BrushTextRungNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushTextRungNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Black,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextRungNumber ?? Brushes.Black));
        [Description("Brush used to draw rung numbers."), Category("ColorScheme")]
        public Brush BrushTextRungNumber {
            get { return (Brush)GetValue(BrushTextRungNumberProperty); }
            set { SetValue(BrushTextRungNumberProperty, value); }
        }


        public static readonly DependencyProperty BrushTextBlockRungNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushTextBlockRungNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextBlockRungNumber ?? Brushes.Gray));
        [Description("Brush used to draw block rung numbers."), Category("ColorScheme")]
        public Brush BrushTextBlockRungNumber {
            get { return (Brush)GetValue(BrushTextBlockRungNumberProperty); }
            set { SetValue(BrushTextBlockRungNumberProperty, value); }
        }


        /// <summary>
        /// Block comments use this brush, while BrushText covers comment rungs and other text
        /// according to its description; the two are independent and can differ.
        /// </summary>
        public static readonly DependencyProperty BrushTextBlockCommentProperty = DependencyProperty.Register(
                                                  nameof(BrushTextBlockComment), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextBlockComment ?? Brushes.Gray));
        [Description("Brush used to draw comments of the blocks."), Category("ColorScheme")]
        public Brush BrushTextBlockComment {
            get { return (Brush)GetValue(BrushTextBlockCommentProperty); }
            set { SetValue(BrushTextBlockCommentProperty, value); }
        }


        public static readonly DependencyProperty BrushTextCommentRungNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushTextCommentRungNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextCommentRungNumber ?? Brushes.Gray));
        [Description("Brush used to draw comment rung numbers."), Category("ColorScheme")]
        public Brush BrushTextCommentRungNumber {
            get { return (Brush)GetValue(BrushTextCommentRungNumberProperty); }
            set { SetValue(BrushTextCommentRungNumberProperty, value); }
        }


        /// <summary>
        /// Three scroll bar brushes follow: a LightGray background, a Silver foreground and
        /// DeepSkyBlue for active surfaces and triangles, according to their descriptions.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundScrollBarProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundScrollBar), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.LightGray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundScrollBar ?? Brushes.LightGray));
        [Description("Brush used to draw scrollbar background."), Category("ColorScheme")]
        public Brush BrushBackgroundScrollBar {
            get { return (Brush)GetValue(BrushBackgroundScrollBarProperty); }
            set { SetValue(BrushBackgroundScrollBarProperty, value); }
        }


        public static readonly DependencyProperty BrushForegroundScrollBarProperty = DependencyProperty.Register(
                                                  nameof(BrushForegroundScrollBar), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Silver,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushForegroundScrollBar ?? Brushes.Silver));
        [Description("Brush used to draw scrollbar foreground."), Category("ColorScheme")]
        public Brush BrushForegroundScrollBar {
            get { return (Brush)GetValue(BrushForegroundScrollBarProperty); }
            set { SetValue(BrushForegroundScrollBarProperty, value); }
        }


        public static readonly DependencyProperty BrushScrollBarActiveProperty = DependencyProperty.Register(
                                                  nameof(BrushScrollBarActive), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.DeepSkyBlue,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushScrollBarActive ?? Brushes.DeepSkyBlue));
        [Description("Brush used to draw scrollbar activated surface and triangles."), Category("ColorScheme")]
        public Brush BrushScrollBarActive {
            get { return (Brush)GetValue(BrushScrollBarActiveProperty); }
            set { SetValue(BrushScrollBarActiveProperty, value); }
        }


        /// <summary>
        /// The inactive group defaults to a GhostWhite background, a Gray foreground and Gray text.
        /// Foreground and text share a color by default but not a property, so setting one leaves
        /// the other Gray.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundInactiveProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundInactive), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.GhostWhite,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundInactive ?? Brushes.GhostWhite));
        [Description("Rung and block background for inactive blocks (the ones behind END instruction)"), Category("ColorScheme")]
        public Brush BrushBackgroundInactive {
            get { return (Brush)GetValue(BrushBackgroundInactiveProperty); }
            set { SetValue(BrushBackgroundInactiveProperty, value); }
        }


        /// <summary>
        /// According to its description this one brush covers both wires and shapes of inactive
        /// blocks, where active ones have the separate BrushWire and BrushShape.
        /// </summary>
        public static readonly DependencyProperty BrushForegroundInactiveProperty = DependencyProperty.Register(
                                                  nameof(BrushForegroundInactive), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushForegroundInactive ?? Brushes.Gray));
        [Description("Rung and block foreground (wires and shapes) for inactive blocks (the ones behind END instruction)"), Category("ColorScheme")]
        public Brush BrushForegroundInactive {
            get { return (Brush)GetValue(BrushForegroundInactiveProperty); }
            set { SetValue(BrushForegroundInactiveProperty, value); }
        }


        /// <summary>
        /// According to its description this single brush covers all text of inactive blocks, so
        /// the per-kind text colors above do not separate names inside them.
        /// </summary>
        public static readonly DependencyProperty BrushTextInactiveProperty = DependencyProperty.Register(
                                                  nameof(BrushTextInactive), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextInactive ?? Brushes.Gray));
        [Description("Rung and block text (rung numbers, instruction, operands, ...) for inactive blocks (the ones behind END instruction)"), Category("ColorScheme")]
        public Brush BrushTextInactive {
            get { return (Brush)GetValue(BrushTextInactiveProperty); }
            set { SetValue(BrushTextInactiveProperty, value); }
        }


        /// <summary>
        /// The error group defaults to a MistyRose background, a Red foreground and Crimson text.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundErrorProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundError), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.MistyRose,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundError ?? Brushes.MistyRose));
        [Description("Brush of Background for blocks or Mnemonic Program lines with error"), Category("ColorScheme")]
        public Brush BrushBackgroundError {
            get { return (Brush)GetValue(BrushBackgroundErrorProperty); }
            set { SetValue(BrushBackgroundErrorProperty, value); }
        }


        public static readonly DependencyProperty BrushForegroundErrorProperty = DependencyProperty.Register(
                                                  nameof(BrushForegroundError), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Red,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushForegroundError ?? Brushes.Red));
        [Description("Brush of Foreground for blocks or Mnemonic Program lines with error"), Category("ColorScheme")]
        public Brush BrushForegroundError {
            get { return (Brush)GetValue(BrushForegroundErrorProperty); }
            set { SetValue(BrushForegroundErrorProperty, value); }
        }


        public static readonly DependencyProperty BrushTextErrorProperty = DependencyProperty.Register(
                                                  nameof(BrushTextError), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Crimson,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextError ?? Brushes.Crimson));
        [Description("Brush of Text for blocks or Mnemonic Program lines with error"), Category("ColorScheme")]
        public Brush BrushTextError {
            get { return (Brush)GetValue(BrushTextErrorProperty); }
            set { SetValue(BrushTextErrorProperty, value); }
        }


        /// <summary>
        /// The line number brushes default to a Gray background with WhiteSmoke foreground and
        /// text, which reverses the light background and dark text used by the other groups.
        /// </summary>
        public static readonly DependencyProperty BrushBackgroundLineNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundLineNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Gray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundLineNumber ?? Brushes.Gray));
        [Description("Brush of Background for blocks or Mnemonic Program lines with error"), Category("ColorScheme")]
        public Brush BrushBackgroundLineNumber {
            get { return (Brush)GetValue(BrushBackgroundLineNumberProperty); }
            set { SetValue(BrushBackgroundLineNumberProperty, value); }
        }


        public static readonly DependencyProperty BrushForegroundLineNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushForegroundLineNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.WhiteSmoke,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushForegroundLineNumber ?? Brushes.WhiteSmoke));
        [Description("Brush of Foreground for blocks or Mnemonic Program lines with error"), Category("ColorScheme")]
        public Brush BrushForegroundLineNumber {
            get { return (Brush)GetValue(BrushForegroundLineNumberProperty); }
            set { SetValue(BrushForegroundLineNumberProperty, value); }
        }


        public static readonly DependencyProperty BrushTextLineNumberProperty = DependencyProperty.Register(
                                                  nameof(BrushTextLineNumber), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.WhiteSmoke,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushTextLineNumber ?? Brushes.WhiteSmoke));
        [Description("Brush of Text for blocks or Mnemonic Program lines with error"), Category("ColorScheme")]
        public Brush BrushTextLineNumber {
            get { return (Brush)GetValue(BrushTextLineNumberProperty); }
            set { SetValue(BrushTextLineNumberProperty, value); }
        }

        /// <summary>
        /// The dot display group: active dots default to DarkSlateGray, while inactive dots and the
        /// display background both default to YellowGreen. With the defaults, inactive dots share
        /// the background color, and setting BrushDisplayDotOff alone gives them their own color.
        /// </summary>
        public static readonly DependencyProperty BrushDisplayDotOnProperty = DependencyProperty.Register(
                                                  nameof(BrushDisplayDotOn), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.DarkSlateGray,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushDisplayDotOn ?? Brushes.DarkSlateGray));
        [Description("Brush used to draw display active dots of characters (special representation of number constants)."), Category("ColorScheme")]
        public Brush BrushDisplayDotOn {
            get { return (Brush)GetValue(BrushDisplayDotOnProperty); }
            set { SetValue(BrushDisplayDotOnProperty, value); }
        }


        public static readonly DependencyProperty BrushDisplayDotOffProperty = DependencyProperty.Register(
                                                  nameof(BrushDisplayDotOff), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.YellowGreen,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushDisplayDotOff ?? Brushes.YellowGreen));
        [Description("Brush used to draw display inactive dots of characters (special representation of number constants)."), Category("ColorScheme")]
        public Brush BrushDisplayDotOff {
            get { return (Brush)GetValue(BrushDisplayDotOffProperty); }
            set { SetValue(BrushDisplayDotOffProperty, value); }
        }


        public static readonly DependencyProperty BrushBackgroundDisplayProperty = DependencyProperty.Register(
                                                  nameof(BrushBackgroundDisplay), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.YellowGreen,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushBackgroundDisplay ?? Brushes.YellowGreen));
        [Description("Brush used to draw background of the display (special representation of number constants)."), Category("ColorScheme")]
        public Brush BrushBackgroundDisplay {
            get { return (Brush)GetValue(BrushBackgroundDisplayProperty); }
            set { SetValue(BrushBackgroundDisplayProperty, value); }
        }


        /// <summary>
        /// Red is also the default of BrushForegroundError; the two stay independent properties, so
        /// changing one leaves the other Red.
        /// </summary>
        public static readonly DependencyProperty BrushLockProperty = DependencyProperty.Register(
                                                  nameof(BrushLock), typeof(Brush), typeof(UIColorScheme),
                                                  new FrameworkPropertyMetadata(Brushes.Red,
                                                  FrameworkPropertyMetadataOptions.AffectsRender, null,
                                                  (d, newValue) => (newValue is Brush) ? newValue : (d as UIColorScheme)?.BrushLock ?? Brushes.Red));
        [Description("Brush used to draw locks (in edit mode of monitor)"), Category("ColorScheme")]
        public Brush BrushLock {
            get { return (Brush)GetValue(BrushLockProperty); }
            set { SetValue(BrushLockProperty, value); }
        }
        #endregion
        #endregion

        #region Freezable implementation
        /// <summary>
        /// Freezable declares this method abstract. Clone, CloneCurrentValue, GetAsFrozen and
        /// GetCurrentValueAsFrozen first call it to get an empty instance of the right type and
        /// then copy the property values into it. A class derived from this scheme needs its own
        /// override, or its clones come back as plain UIColorScheme.
        /// </summary>
        protected override Freezable CreateInstanceCore() {
            // The new instance starts with every brush at its registered default, and the base
            // copy then overwrites the brushes set on the source. No field copying is needed here,
            // because all state is dependency property values, which Freezable copies itself.
            return new UIColorScheme();
        }
        #endregion
    }
}

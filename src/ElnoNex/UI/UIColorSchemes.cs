/*
 * Supplies the brush sets used to paint the UI: three built-in color schemes created lazily, plus
 * extension methods that fill a scheme or copy one into another. Each built-in property creates
 * its scheme once under a shared lock. Where needed it fills the scheme through a SetColorScheme
 * method, then freezes it if possible and hands that same instance to every caller. GetColorScheme
 * maps a ColorSchemeType to one of these, or to the user scheme held by SettingManager. The
 * filling and copying methods refuse frozen schemes, so a scheme has to be filled before it is
 * frozen.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;


namespace ElnoNex.UI
{
    public static class UIColorSchemes
    {
        /// <summary>
        /// One lock guards the lazy creation of all three cached schemes, so two threads asking for
        /// the same scheme at once still get a single instance; the cost is that building one
        /// scheme also blocks callers of the others.
        /// </summary>
        private static readonly object mainLock_ = new object();

        /// <summary>
        /// Each cached scheme stays null until its property is first read, and after that it is
        /// never replaced.
        /// </summary>
        private static UIColorScheme csDefault_ = null;

        private static UIColorScheme csClassic_ = null;

        private static UIColorScheme csDark_ = null;

        //-------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------
        public static UIColorScheme Default
        {
            get
            {
                // The null check and the assignment both happen inside the lock, so the scheme is
                // built at most once. Unlike Classic and Dark, no setter runs here, so this scheme
                // keeps whatever brushes a new UIColorScheme starts with.
                lock (mainLock_)
                {
                    if (csDefault_ == null)
                    {
                        csDefault_ = new UIColorScheme();
                        // The instance is shared by every caller, so it is frozen when possible;
                        // otherwise one caller's change would show up for everyone else.
                        if (csDefault_.CanFreeze)
                        {
                            csDefault_.Freeze();
                        }
                    }
                    return csDefault_;
                }
            }
        }
        //-------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------
        public static UIColorScheme Classic
        {
            get
            {
                lock (mainLock_)
                {
                    // Filling must come before Freeze. SetColorSchemeClassic returns false and
                    // changes nothing on a frozen scheme, so swapping these two steps would cache
                    // an unfilled scheme.
                    if (csClassic_ == null)
                    {
                        csClassic_ = new UIColorScheme();
                        SetColorSchemeClassic(csClassic_);
                        if (csClassic_.CanFreeze)
                        {
                            csClassic_.Freeze();
                        }
                    }
                    return csClassic_;
                }
            }
        }
        //-------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------
        //Dark    
        public static UIColorScheme Dark
        {
            get
            {
                lock (mainLock_)
                {
                    // The same build, fill, freeze order as Classic, here with the dark brush set.
                    if (csDark_ == null)
                    {
                        csDark_ = new UIColorScheme();
                        SetColorSchemeDark(csDark_);
                        if (csDark_.CanFreeze)
                        {
                            csDark_.Freeze();
                        }
                    }
                    return csDark_;
                }
            }
        }
        //-------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------
        public static UIColorScheme GetColorScheme(ColorSchemeType cs)
        {
            // Any value other than CLASSIC, DARK or USER falls through to Default. The USER case
            // returns SettingManager.CSUser as it is, without taking mainLock_ or freezing it, so
            // that scheme's creation and mutability are up to SettingManager.
            return (cs == ColorSchemeType.CLASSIC) ? Classic :
                   (cs == ColorSchemeType.DARK) ? Dark :
                   (cs == ColorSchemeType.USER) ? SettingManager.CSUser :
                   Default;
        }
        //-------------------------------------------------------------------------------------
        //Classic
        //1 The original color theme is a theme with a white background, a light gray grid partition, a black shape, and a blue cursor.
        public static bool SetColorSchemeClassic(this UIColorScheme cs)
        {
            // Returns false without touching anything when cs is null or already frozen, so a true
            // result means every brush below was assigned. Because it is an extension method, it
            // can also be called on a caller's own unfrozen scheme to reset it to these colors.
            if (cs == null || cs.IsFrozen) return false;

            // Only predefined Brushes entries are used here, so this method creates and freezes no
            // brush of its own.
            cs.BrushBackgroundMain = Brushes.White;
            cs.BrushBackgroundRungAndData = Brushes.White;
            cs.BrushBackgroundSelected = Brushes.LightCyan;
            cs.BrushBackgroundSelectedCursor = Brushes.LightBlue;
            cs.BrushCursor = Brushes.Blue;
            cs.BrushGridLine = Brushes.LightGray;
            cs.BrushShape = Brushes.Black;
            cs.BrushWire = Brushes.Black;
            cs.BrushItemON = Brushes.Lime;
            cs.BrushText = Brushes.Black;
            cs.BrushTextNumber = Brushes.Black;
            cs.BrushTextNumber32 = Brushes.Black;
            cs.BrushTextRelayIn = Brushes.Black;
            cs.BrushTextRelayOut = Brushes.Black;
            cs.BrushTextRegister1Bit = Brushes.Black;
            cs.BrushTextRegister16 = Brushes.Black;
            cs.BrushTextRegister32 = Brushes.Black;
            cs.BrushTextMBInput = Brushes.Black;
            cs.BrushTextIns = Brushes.Black;
            cs.BrushTextRungNumber = Brushes.Black;
            cs.BrushTextBlockRungNumber = Brushes.Gray;
            cs.BrushTextBlockComment = Brushes.Black;
            cs.BrushTextCommentRungNumber = Brushes.Gray;
            cs.BrushBackgroundScrollBar = Brushes.LightGray;
            cs.BrushForegroundScrollBar = Brushes.Gainsboro;
            cs.BrushScrollBarActive = Brushes.Blue;
            cs.BrushBackgroundInactive = Brushes.White;
            cs.BrushForegroundInactive = Brushes.DimGray;
            cs.BrushTextInactive = Brushes.DimGray;
            cs.BrushBackgroundError = Brushes.MistyRose;
            cs.BrushForegroundError = Brushes.Red;
            cs.BrushTextError = Brushes.Firebrick;
            cs.BrushBackgroundLineNumber = Brushes.WhiteSmoke;
            cs.BrushForegroundLineNumber = Brushes.Gray;
            cs.BrushTextLineNumber = Brushes.Gray;
            cs.BrushDisplayDotOn = Brushes.Black;
            cs.BrushDisplayDotOff = Brushes.DarkKhaki;
            cs.BrushBackgroundDisplay = Brushes.YellowGreen;
            cs.BrushLock = Brushes.Red;

            return true;
        }

        //-------------------------------------------------------------------------------------
        //-------------------------------------------------------------------------------------
        //2 Dark color scheme: dark background, translucent light gray grid, gray shape, light sky blue cursor
        public static bool SetColorSchemeDark(this UIColorScheme cs)
        {
            // Same null and frozen guard as the classic setter; a false result means nothing was
            // changed.
            if (cs == null || cs.IsFrozen) return false;

            // Hex-string colors go through UTILS.Utils.GetColor, whose nullable result falls back
            // to Colors.Black through GetValueOrDefault. So when GetColor returns no value, this
            // line yields a black brush instead of failing.
            cs.BrushBackgroundMain = new SolidColorBrush(UTILS.Utils.GetColor("#FF1A1A1A").GetValueOrDefault(Colors.Black));
            // Each brush created in this method is new, so it is frozen right after assignment
            // when CanFreeze allows, read back through the property it was just stored in. The
            // predefined Brushes entries in between get no such step.
            if (cs.BrushBackgroundMain.CanFreeze) cs.BrushBackgroundMain.Freeze();
            cs.BrushBackgroundRungAndData = new SolidColorBrush(UTILS.Utils.GetColor("#FF1F1F1F").GetValueOrDefault(Colors.Black));
            if (cs.BrushBackgroundRungAndData.CanFreeze) cs.BrushBackgroundRungAndData.Freeze();
            cs.BrushBackgroundSelected = Brushes.DarkBlue;
            cs.BrushBackgroundSelectedCursor = Brushes.Blue;
            cs.BrushCursor = Brushes.LightSkyBlue;
            cs.BrushGridLine = new SolidColorBrush(UTILS.Utils.GetColor("#35D3D3D3").GetValueOrDefault(Colors.Black));
            if (cs.BrushGridLine.CanFreeze) cs.BrushGridLine.Freeze();
            cs.BrushShape = new SolidColorBrush(UTILS.Utils.GetColor("#FF787D7B").GetValueOrDefault(Colors.Black));
            if (cs.BrushShape.CanFreeze) cs.BrushShape.Freeze();
            // Shape and wire get separate brush instances built from the same string, and each is
            // frozen on its own.
            cs.BrushWire = new SolidColorBrush(UTILS.Utils.GetColor("#FF787D7B").GetValueOrDefault(Colors.Black));
            if (cs.BrushWire.CanFreeze) cs.BrushWire.Freeze();
            cs.BrushItemON = Brushes.Yellow;
            cs.BrushText = Brushes.Gray;
            cs.BrushTextNumber = Brushes.DeepSkyBlue;
            cs.BrushTextNumber32 = Brushes.DodgerBlue;
            cs.BrushTextRelayIn = Brushes.SandyBrown;
            cs.BrushTextRelayOut = Brushes.Salmon;
            cs.BrushTextRegister1Bit = Brushes.Plum;
            cs.BrushTextRegister16 = Brushes.Wheat;
            cs.BrushTextRegister32 = Brushes.Tan;
            cs.BrushTextMBInput = Brushes.DimGray;
            cs.BrushTextIns = Brushes.MediumOrchid;
            cs.BrushTextRungNumber = Brushes.Gainsboro;
            cs.BrushTextBlockRungNumber = Brushes.DarkGray;
            cs.BrushTextBlockComment = Brushes.LimeGreen;
            cs.BrushTextCommentRungNumber = Brushes.DarkGray;
            cs.BrushBackgroundScrollBar = Brushes.Black;
            cs.BrushForegroundScrollBar = Brushes.DimGray;
            cs.BrushScrollBarActive = Brushes.Gainsboro;
            cs.BrushBackgroundInactive = new SolidColorBrush(UTILS.Utils.GetColor("#FF1A1A1A").GetValueOrDefault(Colors.Black));
            if (cs.BrushBackgroundInactive.CanFreeze) cs.BrushBackgroundInactive.Freeze();
            cs.BrushForegroundInactive = Brushes.DimGray;
            cs.BrushTextInactive = Brushes.DimGray;
            cs.BrushBackgroundError = Brushes.DarkRed;
            cs.BrushForegroundError = Brushes.OrangeRed;
            cs.BrushTextError = Brushes.Red;
            cs.BrushBackgroundLineNumber = Brushes.Black;
            cs.BrushForegroundLineNumber = Brushes.DimGray;
            cs.BrushTextLineNumber = Brushes.Gray;
            cs.BrushDisplayDotOn = Brushes.White;
            cs.BrushDisplayDotOff = Brushes.DarkKhaki;
            cs.BrushBackgroundDisplay = new SolidColorBrush(UTILS.Utils.GetColor("#E29ACD32").GetValueOrDefault(Colors.Black));
            if (cs.BrushBackgroundDisplay.CanFreeze) cs.BrushBackgroundDisplay.Freeze();
            cs.BrushLock = Brushes.Red;

            return true;
        }



        //-------------------------------------------------------------------------------------
        public static bool SetColorsToScheme(this UIColorScheme srcCS, UIColorScheme destinationCS)
        {
            // Returns false and copies nothing if either scheme is null or the destination is
            // frozen. The source may be frozen, since it is only read, so a frozen built-in scheme
            // can seed an editable one, as in Classic.SetColorsToScheme(editable).
            if (srcCS == null || destinationCS == null || destinationCS.IsFrozen) return false;

            // Each destination property receives whatever the matching source property returns, in
            // the same order as the setters above. Any brush property not listed here keeps its
            // old value in the destination.
            destinationCS.BrushBackgroundMain = srcCS.BrushBackgroundMain;
            destinationCS.BrushBackgroundRungAndData = srcCS.BrushBackgroundRungAndData;
            destinationCS.BrushBackgroundSelected = srcCS.BrushBackgroundSelected;
            destinationCS.BrushBackgroundSelectedCursor = srcCS.BrushBackgroundSelectedCursor;
            destinationCS.BrushCursor = srcCS.BrushCursor;
            destinationCS.BrushGridLine = srcCS.BrushGridLine;
            destinationCS.BrushShape = srcCS.BrushShape;
            destinationCS.BrushWire = srcCS.BrushWire;
            destinationCS.BrushItemON = srcCS.BrushItemON;
            destinationCS.BrushText = srcCS.BrushText;
            destinationCS.BrushTextNumber = srcCS.BrushTextNumber;
            destinationCS.BrushTextNumber32 = srcCS.BrushTextNumber32;
            destinationCS.BrushTextRelayIn = srcCS.BrushTextRelayIn;
            destinationCS.BrushTextRelayOut = srcCS.BrushTextRelayOut;
            destinationCS.BrushTextRegister1Bit = srcCS.BrushTextRegister1Bit;
            destinationCS.BrushTextRegister16 = srcCS.BrushTextRegister16;
            destinationCS.BrushTextRegister32 = srcCS.BrushTextRegister32;
            destinationCS.BrushTextMBInput = srcCS.BrushTextMBInput;
            destinationCS.BrushTextIns = srcCS.BrushTextIns;
            destinationCS.BrushTextRungNumber = srcCS.BrushTextRungNumber;
            destinationCS.BrushTextBlockRungNumber = srcCS.BrushTextBlockRungNumber;
            destinationCS.BrushTextBlockComment = srcCS.BrushTextBlockComment;
            destinationCS.BrushTextCommentRungNumber = srcCS.BrushTextCommentRungNumber;
            destinationCS.BrushBackgroundScrollBar = srcCS.BrushBackgroundScrollBar;
            destinationCS.BrushForegroundScrollBar = srcCS.BrushForegroundScrollBar;
            destinationCS.BrushScrollBarActive = srcCS.BrushScrollBarActive;
            destinationCS.BrushBackgroundInactive = srcCS.BrushBackgroundInactive;
            destinationCS.BrushForegroundInactive = srcCS.BrushForegroundInactive;
            destinationCS.BrushTextInactive = srcCS.BrushTextInactive;
            destinationCS.BrushBackgroundError = srcCS.BrushBackgroundError;
            destinationCS.BrushForegroundError = srcCS.BrushForegroundError;
            destinationCS.BrushTextError = srcCS.BrushTextError;
            destinationCS.BrushBackgroundLineNumber = srcCS.BrushBackgroundLineNumber;
            destinationCS.BrushForegroundLineNumber = srcCS.BrushForegroundLineNumber;
            destinationCS.BrushTextLineNumber = srcCS.BrushTextLineNumber;
            destinationCS.BrushDisplayDotOn = srcCS.BrushDisplayDotOn;
            destinationCS.BrushDisplayDotOff = srcCS.BrushDisplayDotOff;
            destinationCS.BrushBackgroundDisplay = srcCS.BrushBackgroundDisplay;
            destinationCS.BrushLock = srcCS.BrushLock;

            return true;
        }


    }

}

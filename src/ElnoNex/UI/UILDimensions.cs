/*
 * Derives the sizes used to lay out and draw blocks, rungs, wires, grid lines and text from one
 * block side length and a few scale factors. The constructor validates its inputs and then
 * computes every get-only property once, so an instance never changes afterward. NewSide builds a
 * rescaled instance with the same factors, and Default caches the one for the default side. The
 * helper methods recompute rung widths, column offsets and comment-rung heights with the same
 * formulas the constructor uses.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;


namespace ElnoNex.UI
{
    public class UILDimensions
    {
        /// <summary>
        /// DefaultSide is the reference length for the thickness coefficients, which are scaled by
        /// Side / DefaultSide; at side 72 a coefficient of 4 gives a raw thickness of 4.
        /// </summary>
        public const int DefaultSide = 72;
        public const double DefaultDenominatorFontSize = 6;
        public const double DefaultCoefficientLineInner = 1;
        public const double DefaultCoefficientLineSide = 4;
        public const int MinSideLength = 32;
        public const int MaxSideLength = 216;
        private static readonly object mainLock_ = new object();

        private static UILDimensions defaultUILDimensions_ = null;

        private readonly double denominatorFontSize_;
        private readonly double coefficientLineInner_;
        private readonly double coefficientWireSide_;

        public UILDimensions(int sideLength,
                             double denominatorFontSize = DefaultDenominatorFontSize,
                             double coefficientLineInner = DefaultCoefficientLineInner,
                             double coefficientWireSide = DefaultCoefficientLineSide )
        {
            // Side is clamped to [32, 216] and then rounded down to a multiple of 4 by integer
            // division: 75 becomes 72, 70 becomes 68, 30 becomes 32 and 250 becomes 216.
            // Out-of-range factors are replaced by their defaults instead of being rejected: a
            // font denominator below 1, or a line coefficient below 0.1 or at least 72.
            if (sideLength < MinSideLength) sideLength = MinSideLength;
            if (sideLength > MaxSideLength) sideLength = MaxSideLength;
            sideLength = (sideLength / 4) * 4;
            if (denominatorFontSize < 1) denominatorFontSize = DefaultDenominatorFontSize;
            if (coefficientLineInner < 0.1 || coefficientLineInner >= 72) coefficientLineInner = DefaultCoefficientLineInner;
            if (coefficientWireSide < 0.1 || coefficientWireSide >= 72) coefficientWireSide = DefaultCoefficientLineSide;
            denominatorFontSize_ = denominatorFontSize;
            coefficientLineInner_ = coefficientLineInner;
            coefficientWireSide_ = coefficientWireSide;

            //************************************************************************
            //-----------------------------------------------------------------------
            Side = UTILS.Utils.LimitMin(sideLength, MinSideLength);
            BlockSize = new Size(Side, Side);
            // The divisions of Side are integer divisions and truncate; at side 68, Side3to8 is
            // 204/8 = 25 and Side7to8 is 476/8 = 59.
            Side1to2 = UTILS.Utils.LimitMin(Side / 2, 16);
            Side1to4 = UTILS.Utils.LimitMin(Side / 4, 8);
            Side1to6 = UTILS.Utils.LimitMin(Side / 6, 5);
            Side1to8 = Side / UTILS.Utils.LimitMin(8, 4);
            Side1to16 = Side / UTILS.Utils.LimitMin(16, 2);
            Side1to72 = Side / UTILS.Utils.LimitMin(DefaultSide, 1);
            Side3to8 = (3 * Side) / 8;
            Side5to8 = (5 * Side) / 8;
            Side7to8 = (7 * Side) / 8;
            // A thickness scales with Side relative to DefaultSide before the int cast truncates
            // it. At the default side the raw grid value is 1*72/72 = 1 and the raw wire-side
            // value is 4*72/72 = 4.
            LineGridThickness = (int)UTILS.Utils.LimitMin(coefficientLineInner * Side / DefaultSide, 1);
            SideWithGridLine = Side + LineGridThickness;
            WireSideThickness = (int)UTILS.Utils.LimitMin(coefficientWireSide * Side / DefaultSide, 1);  
            WireThickness = UTILS.Utils.LimitMin(2 * Side / DefaultSide, 1);
            ShapeLineThickness = WireThickness;
            CursorLineThickness = WireSideThickness;
            // The other font sizes derive from FontSize; for a FontSize of 12, the mnemonic size
            // is (int)15.6 = 15, the block size is 11 and the rung-number size rounds 14.4 to 14.
            FontSize = (int)UTILS.Utils.LimitMin(Side / denominatorFontSize, 5);
            FontSizeMnemonicProgramEditor = (int)(1.3 * FontSize);
            FontSizeBlock = (int)Math.Round(FontSize * 11 / 12.0);
            FontSizeRungNumber = (int)Math.Round(1.2 * FontSize);


            //************************************************************************
            //-----------------------------------------------------------------------
            // Rung height: Side + LineGridThickness
            // Rung width:  11 x Side + 9 x LineGridThickness + 2 x WireSideThickness

            double h = Side + LineGridThickness;
            // With Side 72, grid thickness 1 and wire-side thickness 4, a rung is 792 + 9 + 8 =
            // 809 wide and 73 high.
            double w = 11 * Side + 9 * LineGridThickness + 2 * WireSideThickness;

            RungSize = new Size(w, h);
            DynamicRungLineHeight = (FontSize * 3) / 2;
            CommentRungMinSize = new Size(w, DynamicRungLineHeight + LineGridThickness + FontSize);
            CommentRungMaxSize = new Size(w, 2 * (Side + LineGridThickness) + FontSize);
            // Integer division; with Side 72, grid 1 and a line height of 18 (FontSize 12), 145/18
            // gives 8 lines.
            MaxLinesCommentRungText = (2 * Side + LineGridThickness) / DynamicRungLineHeight;
            MaxCommentRungTextWidth = (int)w - Side - 2 * WireSideThickness - FontSize;
            MaxCommentRungTextHeight = 2 * Side + LineGridThickness;

            //************************************************************************
            //-----------------------------------------------------------------------
            RungOffsetStart = CursorLineThickness;
            RungOffsetEnd = Side1to8 + CursorLineThickness;
            // (T+1)/2 rounds half of an odd thickness up, so a thickness of 3 gives 2.
            // ShapeLineOffset and CursorLineOffset use T/2 and give 1 for the same thickness.
            LineGridOffset = (LineGridThickness + 1) / 2;
            WireSideOffset = (WireSideThickness + 1) / 2;
            WireOffset = (WireThickness + 1) / 2;
            ShapeLineOffset = ShapeLineThickness / 2;
            CursorLineOffset = CursorLineThickness / 2;
            FontSizeHalfOffset = FontSize / 2;

            //************************************************************************
            //-----------------------------------------------------------------------

            Block0OffsetX = Side + WireSideThickness;

            //************************************************************************
            //-----------------------------------------------------------------------

            CachedBlockWidth = (int)(BlockSize.Width + CursorLineThickness);
            CachedBlockHeight = (int)(BlockSize.Height + CursorLineThickness);
            CachedBlockSizeInBytes = CachedBlockWidth * CachedBlockHeight * 4;
        }


        public UILDimensions NewSide(int side)
        {
            // Passes the stored, already validated factors, so only the side changes. This
            // instance stays as it is, and the new side goes through the same clamping:
            // NewSide(300) yields Side 216.
            return new UILDimensions(side, denominatorFontSize_, coefficientLineInner_, coefficientWireSide_);
        }

        public Size BlockSize { get; }

        public Size RungSize { get; }

        public Size CommentRungMinSize { get; }   
        public Size CommentRungMaxSize { get; }   
        public int MaxLinesCommentRungText { get; }
        public int MaxCommentRungTextWidth{ get; }
        public int MaxCommentRungTextHeight { get; }

        public int Side { get; }

        public int Side1to2 { get; }
        public int Side1to4 { get; }
        public int Side1to6 { get; }
        public int Side1to8 { get; }
        public int Side1to16 { get; }

        public int Side1to72 { get; }

        public int Side3to8 { get; }
        public int Side5to8 { get; }
        public int Side7to8 { get; }

        public int SideWithGridLine { get; }

        public int LineGridThickness { get; }
        public int WireSideThickness { get; }
        public int WireThickness { get; }
        public int ShapeLineThickness { get; }
        public int CursorLineThickness { get; }

        public int LineGridOffset { get; }
        public int WireSideOffset { get; }
        public int WireOffset{ get; }
        public int ShapeLineOffset { get; }
        public int CursorLineOffset { get; }


        //*************************************
        public int Block0OffsetX { get; }

        //*************************************
        public int FontSize { get; }
        public int FontSizeMnemonicProgramEditor { get; }
        public int FontSizeRungNumber { get; }
        public int FontSizeBlock { get; }
        public int FontSizeHalfOffset { get; }
        
        //*************************************
        public int DynamicRungLineHeight { get; }

        public int RungOffsetStart { get; }
        public int RungOffsetEnd { get; }

        //*************************************
        public int CachedBlockWidth { get; }
        public int CachedBlockHeight { get; }
        public int CachedBlockSizeInBytes { get; }

        //----------------------------------------------------------------------------
        public static UILDimensions Default
        {
            get
            {
                // Built once under the lock with all defaults and then shared. Its properties are
                // get-only, so no caller can change it for the others.
                lock (mainLock_)
                {
                    if (defaultUILDimensions_ == null)
                    {
                        defaultUILDimensions_ = new UILDimensions(DefaultSide, DefaultDenominatorFontSize, DefaultCoefficientLineInner, DefaultCoefficientLineSide);
                    }
                    return defaultUILDimensions_;
                }
            }
        }

        //----------------------------------------------------------------------------
        public double GetSideFromRungWidth(double rw)
        {
            // Solves the constructor's rung-width formula for Side, holding this instance's grid
            // and wire-side thicknesses fixed. This instance's RungSize.Width returns Side
            // exactly; other widths may give fractional, unclamped results.
            return (rw - 9 * LineGridThickness - 2 * WireSideThickness) / 11;
        }

   
        public double GetBlockOffset(int idxColumn)
        {
           
            // Column 0 starts at Block0OffsetX, and each later column lies Side plus one grid line
            // further on. With Side 72, grid 1 and wire-side 4, column 2 starts at 76 + 146 = 222.
            double width = Side + LineGridThickness;
            return Side + WireSideThickness + idxColumn * width;
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetDynamicRungHeight(int numOfLines)
        {
            // Zero, negative and one-line counts all get the single-line height, which equals
            // CommentRungMinSize.Height. No upper limit is applied: with line height 18, grid 1
            // and FontSize 12, three lines give 54 + 1 + 12 = 67.
            if(numOfLines < 2)
            {
                return DynamicRungLineHeight + LineGridThickness + FontSize;
            }

            return numOfLines * DynamicRungLineHeight + LineGridThickness + FontSize;

        }


    }


}

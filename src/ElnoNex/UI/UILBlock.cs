/*
 * Draws one ladder block, looked up by Row and Col in the Ladder of the inherited ProjectData, by
 * handing it to a UILadderRenderer set up for that single rung. The static constructor registers
 * Row and Col and overrides the Dimensions metadata so that layout follows size changes and
 * invalid values fall back to the defaults. It also shares ProjectData with UILadder, so data set
 * on an enclosing ladder flows down to each block. The measured size is the fixed block size, and
 * rendering always paints the background before drawing a block, if one exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using UTILS;

namespace ElnoNex.UI
{
    public class UILBlock : UIBaseElement
    {
        //**********************************************************************
        public static readonly DependencyProperty ProjectData_Property;
        static public readonly DependencyProperty TogleToRender_Property;
        public static readonly DependencyProperty Row_Property;
        public static readonly DependencyProperty Col_Property;

        static UILBlock()
        {
            // Row and Col default to -1, and any change re-renders through AffectsRender.
            Row_Property = DependencyProperty.Register("Row", typeof(int), typeof(UILBlock),
                                                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));
            Col_Property = DependencyProperty.Register("Col", typeof(int), typeof(UILBlock),
                                                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender));


            
            // Coercion turns any value that is not a UILDimensions, null included, into
            // UILDimensions.Default, so OnRender and MeasureOverride read Dimensions without null
            // checks. Inherits lets an ancestor's dimensions reach the block, and sub-property
            // changes alone do not force a render.
            Dimensions_Property.OverrideMetadata(typeof(UILBlock),
                                                 new FrameworkPropertyMetadata(UILDimensions.Default,
                                                                               FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                                               FrameworkPropertyMetadataOptions.AffectsParentMeasure |
                                                                               FrameworkPropertyMetadataOptions.AffectsParentArrange |
                                                                               FrameworkPropertyMetadataOptions.Inherits |
                                                                               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault |
                                                                               FrameworkPropertyMetadataOptions.SubPropertiesDoNotAffectRender,
                                                                               null,
                                                                               delegate(DependencyObject d, object newValue) {
                                                                                   return newValue is UILDimensions ?
                                                                                          newValue :
                                                                                          UILDimensions.Default;
                                                                               }));


            // AddOwner reuses UILadder's property identity, so together with Inherits a value set
            // on an enclosing UILadder is inherited here.
            ProjectData_Property = UILadder.ProjectData_Property.AddOwner(typeof(UILBlock),
                                            new FrameworkPropertyMetadata(null,
                                                                          FrameworkPropertyMetadataOptions.AffectsRender |
                                                                          FrameworkPropertyMetadataOptions.Inherits));
        }

        public UILBlock() : base()
        {
            // Layout rounding and pixel snapping keep grid and wire lines sharp, and ClipToBounds
            // false lets drawing extend beyond the measured size.
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            ClipToBounds = false;
        }

        //**********************************************************************
        [System.ComponentModel.Description("Project data")]
        [System.ComponentModel.Category("Ladder")]
        public ProjectData ProjectData
        {
            get {
                return (ProjectData)GetValue(ProjectData_Property);
            }

            set {
                SetValue(ProjectData_Property, value);
            }
        }

        [System.ComponentModel.Description("Row index the block.")]
        [System.ComponentModel.Category("Ladder")]
        public int Row
        {
            get { return (int)GetValue(Row_Property); }
            set { SetValue(Row_Property, value); }
        }

        [System.ComponentModel.Description("Column index the block.")]
        [System.ComponentModel.Category("Ladder")]
        public int Col
        {
            get { return (int)GetValue(Col_Property); }
            set { SetValue(Col_Property, value); }
        }

        //**********************************************************************
        protected override void OnRender(DrawingContext dc)
        {
            // Non null...
            _ = ColorScheme;

            UILDimensions dim = Dimensions;


            // The background covers DesiredSize before any lookup, so a cell with no data or no
            // block still shows the rung background.
            dc.DrawRectangle(ColorScheme.BrushBackgroundRungAndData, null, new Rect(DesiredSize));

            // If ProjectData, its ladder or the block at Row and Col is missing, the
            // null-conditional chain yields null and rendering stops after the background.
            Ladder ld = ProjectData?.ldr;
            Block blk = ld?.GetBlock(Row, Col);

            if(blk is null)
                return;

            // The renderer receives only the single-rung range Row..Row, plus the current
            // dimensions, settings and colour scheme.
            UILadderRenderer ldrrend = new UILadderRenderer(ld,
                                                            new Range(Row, Row),
                                                            true,
                                                            dim,
                                                            Settings,
                                                            ColorScheme);

            // True when no END rung was found (index below 0) or when this row is at or before it;
            // e.g. END at 5 gives true for Row 3 and false for Row 7.
            bool bIsRungUnused = ldrrend.RungIdxOfEND < 0 ? true : (Row <= ldrrend.RungIdxOfEND);
            (LadderPosition apc, LadderPosition psc) = ld?.Selection_ is LadderSelection ls ? (ls.apc, ls.psc) : (new LadderPosition(-1, -1), new LadderPosition(-1, -1));

            // The selection positions come from the ladder's LadderSelection, or are (-1,-1) for
            // both when there is none, and are passed to RenderBlock together with the block.
            ldrrend.RenderBlock(dc, blk, bIsRungUnused, true, apc, psc, null);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Always the block size from Dimensions, whatever space is offered; coercion
            // guarantees Dimensions is not null.
            return Dimensions.BlockSize;
        }
    }
}

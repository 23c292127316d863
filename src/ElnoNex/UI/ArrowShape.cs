/*
 * Draws a WPF arrow between two points: a stroked shaft from the nock point to the base of the
 * head, and a filled, closed triangular head whose tip sits at the head point. Each endpoint is
 * exposed both as a Point property and as separate X and Y doubles. Property-changed callbacks
 * keep the two forms in step, and a per-endpoint flag stops the copy from echoing back.
 * DefiningGeometry and MeasureOverride compute the same head corners from the shaft direction: one
 * builds a frozen StreamGeometry, the other sizes a bounding box. OnPropertyChanged invalidates
 * measure and raises ShapeChanged when geometry, stroke width or a brush color changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using UTILS;


namespace ElnoNex.UI
{
    public class ArrowShape : Shape
    {
        // <DependencyProperty>
        public static readonly DependencyProperty PointNock_Property = 
            DependencyProperty.Register(
                "PointNock_", typeof(Point), typeof(ArrowShape), 
                new FrameworkPropertyMetadata(
                    new Point(0, 0), 
                        FrameworkPropertyMetadataOptions.AffectsMeasure | 
                        FrameworkPropertyMetadataOptions.AffectsRender, 
                    (d, e) =>
                    {
                        ArrowShape sender = d as ArrowShape;
                        if (sender == null)
                        {
                            return;
                        }

                        Point newPoint = (Point)e.NewValue;
                        // Raising the flag before copying makes the NockX and NockY callbacks
                        // return at once, so writing the two components does not make them set
                        // PointNock_ again from inside this callback; the flag is lowered only
                        // after both are written.
                        sender.isSetNock_ = true;
                        sender.NockX = newPoint.X;
                        sender.NockY = newPoint.Y;
                        sender.isSetNock_ = false;
                    }
                )
            );                                                  // 矢印の末端

        public static readonly DependencyProperty PointHead_Property =
            DependencyProperty.Register("PointHead_", typeof(Point), typeof(ArrowShape),
                new FrameworkPropertyMetadata(
                    new Point(0, 0),
                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                        FrameworkPropertyMetadataOptions.AffectsRender,
                    (d, e) =>
                    {
                        ArrowShape sender = d as ArrowShape;
                        if (sender == null)
                        {
                            return;
                        }

                        Point newPoint = (Point)e.NewValue;
                        // Same guarded copy as for the nock point, using isSetHead_.
                        sender.isSetHead_ = true;
                        sender.HeadX = newPoint.X;
                        sender.HeadY = newPoint.Y;
                        sender.isSetHead_ = false;
                    }
                )
            );                                                  // 矢印の先端

        /// <summary>
        /// The four component properties carry no layout or render flags of their own. Each change
        /// is turned into a new Point on the matching Point property, whose metadata does the
        /// invalidation and whose OnPropertyChanged branch raises ShapeChanged. For example,
        /// setting NockX to 5 while PointNock_ is (1, 2) sets PointNock_ to (5, 2).
        /// </summary>
        public static readonly DependencyProperty NockX_Property =
            DependencyProperty.Register("NockX", typeof(double), typeof(ArrowShape),
                new FrameworkPropertyMetadata(0.0, (d, e) => {
                    ArrowShape sender = d as ArrowShape;
                    // Skips the write-back while the Point callback is itself copying components
                    // in.
                    if (sender == null || sender.isSetNock_)
                    {
                        return;
                    }

                    sender.PointNock_ = new Point((double)e.NewValue, sender.PointNock_.Y);
                }));
        public static readonly DependencyProperty NockY_Property =
            DependencyProperty.Register("NockY", typeof(double), typeof(ArrowShape),
                new FrameworkPropertyMetadata(0.0, (d, e) => {
                    ArrowShape sender = d as ArrowShape;
                    if (sender == null || sender.isSetNock_)
                    {
                        return;
                    }

                    sender.PointNock_ = new Point(sender.PointNock_.X, (double)e.NewValue);
                }));
        /// <summary>
        /// Head components follow the same pattern, guarded by isSetHead_.
        /// </summary>
        public static readonly DependencyProperty HeadX_Property =
            DependencyProperty.Register("HeadX", typeof(double), typeof(ArrowShape),
                new FrameworkPropertyMetadata(0.0, (d, e) => {
                    ArrowShape sender = d as ArrowShape;
                    if (sender == null || sender.isSetHead_)
                    {
                        return;
                    }

                    sender.PointHead_ = new Point((double)e.NewValue, sender.PointHead_.Y);
                }));
        public static readonly DependencyProperty HeadY_Property =
            DependencyProperty.Register("HeadY", typeof(double), typeof(ArrowShape),
                new FrameworkPropertyMetadata(0.0, (d, e) => {
                    ArrowShape sender = d as ArrowShape;
                    if (sender == null || sender.isSetHead_)
                    {
                        return;
                    }

                    sender.PointHead_ = new Point(sender.PointHead_.X, (double)e.NewValue);
                }));
        /// <summary>
        /// Distance from the tip back along the shaft to the base of the head. With both head sizes
        /// at their default of 0, point2, point3 and point4 all equal the head point.
        /// </summary>
        public static readonly DependencyProperty ArrowHeadBaseToTip_Property =
            DependencyProperty.Register("ArrowHeadBaseToTip", typeof(double), typeof(ArrowShape),
                new FrameworkPropertyMetadata(0.0,
                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                        FrameworkPropertyMetadataOptions.AffectsRender
                    ));
        /// <summary>
        /// Half the width of the head's base, measured perpendicular to the shaft on each side of
        /// it.
        /// </summary>
        public static readonly DependencyProperty ArrowHeadBaseHalf_Property =
            DependencyProperty.Register("ArrowHeadBaseHalf", typeof(double), typeof(ArrowShape),
                new FrameworkPropertyMetadata(0.0,
                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                        FrameworkPropertyMetadataOptions.AffectsRender
                    ));
        // </DependencyProperty>

        // <Properites>
        public Point PointNock_
        {
            get
            {
                return (Point)GetValue(PointNock_Property);
            }
            set
            {
                SetValue(PointNock_Property, value);
                return;
            }
        }
        public Point PointHead_
        {
            get
            {
                return (Point)GetValue(PointHead_Property);
            }
            set
            {
                SetValue(PointHead_Property, value);
                return;
            }
        }

        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double NockX
        {
            get
            {
                return (double)GetValue(NockX_Property);
            }
            set
            {
                SetValue(NockX_Property, value);
            }
        }
        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double NockY
        {
            get
            {
                return (double)GetValue(NockY_Property);
            }
            set
            {
                SetValue(NockY_Property, value);
            }
        }
        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double HeadX
        {
            get
            {
                return (double)GetValue(HeadX_Property);
            }
            set
            {
                SetValue(HeadX_Property, value);
            }
        }
        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double HeadY
        {
            get
            {
                return (double)GetValue(HeadY_Property);
            }
            set
            {
                SetValue(HeadY_Property, value);
            }
        }
        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double ArrowHeadBaseToTip
        {
            get
            {
                return (double)GetValue(ArrowHeadBaseToTip_Property);
            }
            set
            {
                SetValue(ArrowHeadBaseToTip_Property, value);
            }
        }
        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double ArrowHeadBaseHalf
        {
            get
            {
                return (double)GetValue(ArrowHeadBaseHalf_Property);
            }
            set
            {
                SetValue(ArrowHeadBaseHalf_Property, value);
            }
        }

        [System.ComponentModel.TypeConverter(typeof(System.Windows.LengthConverter))]
        public double ArrowLength
        {
            get
            {
                // Euclidean distance between the two endpoints; nock (0, 0) and head (3, 4) give
                // 5. DefiningGeometry divides by this value.
                return Math.Sqrt(Math.Pow(PointHead_.X - PointNock_.X, 2) + Math.Pow(PointHead_.Y - PointNock_.Y, 2));
            }
        }
        // </Properties>

        // <private params>
        private bool isSetNock_ = false;
        /// <summary>
        /// isSetNock_ and isSetHead_ are true only while a Point callback copies its components
        /// into the X/Y properties, and they block the component callbacks for that span.
        /// </summary>
        private bool isSetHead_ = false;
        // </private params>

        public event DependencyPropertyChangedEventHandler ShapeChanged = null;

        protected override System.Windows.Media.Geometry DefiningGeometry
        {
            get
            {
                // The angle points from the head back toward the nock, so adding multiples of cos
                // and sin to the head point moves back along the shaft.
                double angle = Math.Atan2(PointNock_.Y - PointHead_.Y, PointNock_.X - PointHead_.X);
                double sin = Math.Sin(angle);
                double cos = Math.Cos(angle);
                double length = ArrowLength;
                // Fraction of the shaft from the nock to the head's base. Nock (0, 0), head (100,
                // 0) and ArrowHeadBaseToTip 10 give length 100 and percent 0.9.
                double percent = (length - ArrowHeadBaseToTip) / length;

                Point point0 = new Point(PointNock_.X, PointNock_.Y);
                Point point1 = new Point(PointHead_.X, PointHead_.Y);
                // Linear interpolation at percent; in the example above point2 is (90, 0), where
                // the shaft ends and the head base is centred.
                Point point2 = new Point(
                    (1 - percent) * PointNock_.X + percent * PointHead_.X,
                    (1 - percent) * PointNock_.Y + percent * PointHead_.Y);
                // Each base corner steps ArrowHeadBaseToTip back along the shaft, then
                // ArrowHeadBaseHalf to one side along the perpendicular (-sin, cos). In the
                // example angle is pi, so cos is -1 and sin is about 0. With ArrowHeadBaseHalf 5,
                // point3 is about (90, -5) and point4 about (90, 5).
                Point point3 = new Point(
                        PointHead_.X + ArrowHeadBaseToTip * cos - ArrowHeadBaseHalf * sin,
                        PointHead_.Y + ArrowHeadBaseToTip * sin + ArrowHeadBaseHalf * cos);
                Point point4 = new Point(
                        PointHead_.X + ArrowHeadBaseToTip * cos + ArrowHeadBaseHalf * sin,
                        PointHead_.Y + ArrowHeadBaseToTip * sin - ArrowHeadBaseHalf * cos);

                // 参考：http://msdn.microsoft.com/ja-jp/library/ms754110.aspx
                
                StreamGeometry geometry = new StreamGeometry();
                geometry.FillRule = FillRule.Nonzero;
                
                // Two figures share one geometry. The shaft stops at point2 so its stroke does not
                // run through the filled head to the tip.
                using (StreamGeometryContext context = geometry.Open())
                {
                    // 最初の線分
                    context.BeginFigure(point0, isFilled: false, isClosed: false);
                    context.LineTo(point2, isStroked: true, isSmoothJoin: false);
                    // 塗りつぶされる矢印
                    context.BeginFigure(point1, isFilled: true, isClosed: true);
                    context.LineTo(point3, isStroked: true, isSmoothJoin: false);
                    context.LineTo(point4, isStroked: true, isSmoothJoin: false);
                }
                // Freezing makes the geometry unmodifiable; a new one is built on every read of
                // DefiningGeometry.
                geometry.Freeze();

                return geometry;
            }
        }

        /// <summary>
        /// Returns the size of the axis-aligned box around the nock, the head and the two base
        /// corners, padded by twice StrokeThickness in each dimension. The incoming constraint is
        /// not consulted.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            double angle = Math.Atan2(PointNock_.Y - PointHead_.Y, PointNock_.X - PointHead_.X);
            double sin = Math.Sin(angle);
            double cos = Math.Cos(angle);

            List<Point> pointsList = new List<Point>();
            pointsList.Add(new Point(PointNock_.X, PointNock_.Y));
            pointsList.Add(new Point(PointHead_.X, PointHead_.Y));
            pointsList.Add(
                new Point(
                    PointHead_.X + ArrowHeadBaseToTip * cos - ArrowHeadBaseHalf * sin,
                    PointHead_.Y + ArrowHeadBaseToTip * sin + ArrowHeadBaseHalf * cos)
                );
            pointsList.Add(
                new Point(
                    PointHead_.X + ArrowHeadBaseToTip * cos + ArrowHeadBaseHalf * sin,
                    PointHead_.Y + ArrowHeadBaseToTip * sin - ArrowHeadBaseHalf * cos)
                );
            
            // With the example from DefiningGeometry and StrokeThickness 1, x spans 0 to 100 and y
            // spans -5 to 5, giving width 102 and height 12.
            double calcWidth  = pointsList.Max(p => p.X) - pointsList.Min(p => p.X) + StrokeThickness * 2;
            double calcHeight = pointsList.Max(p => p.Y) - pointsList.Min(p => p.Y) + StrokeThickness * 2;

            // Any width or height that IsNotInInterval reports as outside 0 to double.MaxValue is
            // replaced by 0 before it becomes the desired size.
            if (calcWidth.IsNotInInterval(0, double.MaxValue))
            {
                calcWidth = 0;
            }
            if (calcHeight.IsNotInInterval(0, double.MaxValue))
            {
                calcHeight = 0;
            }

            return new Size(
                calcWidth,
                calcHeight
                );
        }

        /// <summary>
        /// Base handling runs first. The override then decides whether a change counts as a shape
        /// change; if so, it requests a new measure pass and raises ShapeChanged with the same
        /// event arguments.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Check if it's one of the properties we're interested in
            bool isCustomized = false;
            if (e.Property == Shape.FillProperty ||
                e.Property == Shape.StrokeProperty)
            {
                // Check if the value is a Brush
                SolidColorBrush brushNew = e.NewValue as SolidColorBrush;
                SolidColorBrush brushOld = e.OldValue as SolidColorBrush;

                // When old and new are both SolidColorBrush and are the same object or share a
                // Color, the change is dropped with nothing invalidated or raised. A change
                // involving a null or non-solid brush always counts as customized.
                if (brushNew != null && brushOld != null)
                {
                    if (brushNew == brushOld ||
                        brushNew.Color == brushOld.Color)
                    {
                        return;
                    }
                }

                isCustomized = true;
            }

            // The component properties are not listed, because their changes arrive here as
            // PointNock_ or PointHead_ changes. Setting PointNock_ once raises one ShapeChanged,
            // while setting NockX and then NockY raises two.
            if ( isCustomized || 
                 e.Property == Shape.StrokeThicknessProperty ||
                 e.Property == PointNock_Property ||
                 e.Property == PointHead_Property ||
                 e.Property == ArrowHeadBaseToTip_Property ||
                 e.Property == ArrowHeadBaseHalf_Property 
                 )
            {
                // Measureも更新したいならInvalidateMeasure()を使う
                InvalidateMeasure();

                // イベント発火
                ShapeChanged?.Invoke(this, e);

                //// コントロールのレンダリングの更新→外部へのイベント発火が連続して走り、不要な処理が多くなるので
                //// ここではレンダリングレベルのInvalidateVisual()は使わない。
            }
        }
    }
}

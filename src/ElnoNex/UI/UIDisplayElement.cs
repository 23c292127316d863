using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ElnoNex.UI
{
    /// <summary>
    /// Base of the monitor displays of the device monitor (UIBitDisplay, UITimerDisplay, UIRegisterDisplay):
    /// the rows shown (FromRowIndex, NumberOfRows), the PLC data shown (MonitorPLCData), editing on/off,
    /// the lock image, and the events for the operand under the mouse and for a new value of an operand.
    /// </summary>
    public class UIDisplayElement : UIBaseElement
    {
        public delegate void OPMouseOverEventHandler(UIDisplayElement sender, PLC_Operand.OpType opType, int address, bool is32bit);
        public delegate void RequestToChangeOpDataEventHandler(UIDisplayElement sender, RequestForNewDataValue request);

        /// <summary>The operand under the mouse changed (address -1: none).</summary>
        public event OPMouseOverEventHandler OPMouseOver;

        /// <summary>The user asks to write a new value to an operand of the PLC.</summary>
        public event RequestToChangeOpDataEventHandler RequestToChangeOpData;

        /// <summary>
        /// Both FromRowIndex and NumberOfRows use ViewRange_Changed, so a change to either one
        /// reports the whole range again.
        /// </summary>
        public static readonly DependencyProperty FromRowIndexProperty =
            DependencyProperty.Register(nameof(FromRowIndex), typeof(int), typeof(UIDisplayElement),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.None, ViewRange_Changed));

        public static readonly DependencyProperty NumberOfRowsProperty =
            DependencyProperty.Register(nameof(NumberOfRows), typeof(int), typeof(UIDisplayElement),
                new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.None, ViewRange_Changed));

        /// <summary>
        /// AffectsRender: turning editing on or off redraws the element.
        /// </summary>
        public static readonly DependencyProperty IsEditingEnabledProperty =
            DependencyProperty.Register(nameof(IsEditingEnabled), typeof(bool), typeof(UIDisplayElement),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Small lock drawn over an operand that can not be edited (about 7 x 9 at 0,0).
        /// </summary>
        protected static readonly Geometry gLockSmall_ = NewLockGeometry();

        private PLCData monitorPLCData_;

        public UIDisplayElement() : base()
        {
        }

        [System.ComponentModel.Description("Index of the first row shown")]
        [System.ComponentModel.Category("DeviceMonitor")]
        public int FromRowIndex
        {
            get { return (int)GetValue(FromRowIndexProperty); }
            set { SetValue(FromRowIndexProperty, value); }
        }

        [System.ComponentModel.Description("Number of rows shown")]
        [System.ComponentModel.Category("DeviceMonitor")]
        public int NumberOfRows
        {
            get { return (int)GetValue(NumberOfRowsProperty); }
            set { SetValue(NumberOfRowsProperty, value); }
        }

        [System.ComponentModel.Description("Values can be changed by the user")]
        [System.ComponentModel.Category("DeviceMonitor")]
        public bool IsEditingEnabled
        {
            get { return (bool)GetValue(IsEditingEnabledProperty); }
            set { SetValue(IsEditingEnabledProperty, value); }
        }

        /// <summary>
        /// PLC data shown; a new one is taken by NewPLCData. Set it on the thread of the element.
        /// </summary>
        public PLCData MonitorPLCData
        {
            get { return monitorPLCData_; }
            set
            {
                // The field is set before NewPLCData, so overrides that read MonitorPLCData see
                // the new value. There is no equality check, so setting the same object again
                // still calls NewPLCData.
                monitorPLCData_ = value;
                NewPLCData(value);
            }
        }

        /// <summary>
        /// The rows shown changed.
        /// </summary>
        protected virtual void NewViewRange(UTILS.Range newViewRange)
        {
        }

        /// <summary>
        /// New PLC data (null: none).
        /// </summary>
        protected virtual void NewPLCData(PLCData pd)
        {
        }

        protected void RaiseOPMouseOverEvent(PLC_Operand.OpType opType, int address, bool is32bit)
        {
            OPMouseOver?.Invoke(this, opType, address, is32bit);
        }

        protected void RaiseRequestToChangeOpDataEvent(RequestForNewDataValue request)
        {
            RequestToChangeOpData?.Invoke(this, request);
        }

        /// <summary>
        /// Shows a lock beside the mouse for a while: the operand can not be edited.
        /// </summary>
        protected void showLockPopup(int ms, Brush b)
        {
            // Stretch.Uniform scales the 7 x 9 geometry into 14 x 18, twice its size.
            var lockPath = new Path() { Data = gLockSmall_, Fill = b, Stretch = Stretch.Uniform, Width = 14, Height = 18 };
            var popup = new Popup()
            {
                Child = lockPath,
                PlacementTarget = this,
                Placement = PlacementMode.Mouse,
                AllowsTransparency = true,
                IsOpen = true
            };
            // Each call gets its own popup and timer. The timer stops itself on its first tick, so
            // the popup closes once after ms milliseconds.
            var timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(ms) };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                popup.IsOpen = false;
            };
            timer.Start();
        }

        private static void ViewRange_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIDisplayElement de = d as UIDisplayElement;
            if (de != null)
            {
                int from = de.FromRowIndex;
                // Inclusive range: FromRowIndex 10 with 5 rows gives 10..14. With 0 rows it gives
                // from..from-1.
                de.NewViewRange(new UTILS.Range(from, from + de.NumberOfRows - 1));
            }
        }

        private static Geometry NewLockGeometry()
        {
            // shackle and body
            Geometry g = Geometry.Parse("M1,4 V2.5 A2.5,2.5 0 0 1 6,2.5 V4 H5 V2.5 A1.5,1.5 0 0 0 2,2.5 V4 Z M0,4 H7 V9 H0 Z");
            // Frozen because the one static geometry is shared by every instance, and a frozen
            // Freezable can also be used from other threads.
            if (g.CanFreeze) g.Freeze();
            return g;
        }
    }
}

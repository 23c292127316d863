/*
 * Provides a borderless, fixed-size popup window in which one PLC operand value is typed and
 * confirmed. The DataValue and ActualViewFormat dependency properties hold the value and how it is
 * shown, and changing either rewrites the text box through SetTextFromDataValue. Pressing Enter
 * parses the text back through GetDataValueFromTypedText. The window keeps mouse capture so that
 * clicks elsewhere reach it and close it, and it also closes on Escape or when it loses
 * activation. A modal display-characters selector can be opened from the context menu, and while
 * it is open dcs_ keeps deactivation from closing this editor.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using UTILS;

namespace ElnoNex.UI
{
    public class UIdwDeviceOpDataEditor : UIWindow
    {
        /// <summary>
        /// Nullable operand value, where null shows as empty text. Coercion leaves null and 32-bit
        /// values as they are and clamps 16-bit values to 0..65535, so 70000 becomes 65535 and -5
        /// becomes 0. Any change rewrites the editor text in the current view format.
        /// </summary>
        public static readonly DependencyProperty DataValueProperty =
         DependencyProperty.Register
         (
          "DataValue", typeof(int?), typeof(UIdwDeviceOpDataEditor),
          new FrameworkPropertyMetadata
          (
           null,
           FrameworkPropertyMetadataOptions.None,
           new PropertyChangedCallback
           (
            (d,e) =>
            {
                var w = d as UIdwDeviceOpDataEditor;
                if (w == null)
                {
                    return;
                }
                w.SetTextFromDataValue();
            }
           ),
           new CoerceValueCallback((d,o) =>
           {
               var w = d as UIdwDeviceOpDataEditor;
               if (w == null)
               {
                   return o;
               }
               return o==null?o: 
                  (w.is32bit_?o: Utils.Limit((int)o,0,UInt16.MaxValue));
           })
          )
         );
        /// <summary>
        /// View format used to render DataValue. Values outside the DECIMAL..IP range are coerced
        /// to DECIMAL. Any change re-renders the text from DataValue, which drops text that was
        /// typed but not yet confirmed.
        /// </summary>
        public static readonly DependencyProperty ActualViewFormatProperty =
         DependencyProperty.Register
         (
          "ActualViewFormat", typeof(ViewFormat), typeof(UIdwDeviceOpDataEditor),
          new FrameworkPropertyMetadata
          (
           ViewFormat.DECIMAL,
           FrameworkPropertyMetadataOptions.None,
           new PropertyChangedCallback
           (
            (d,e) =>
            {
                var w = d as UIdwDeviceOpDataEditor;
                if (w == null)
                {
                    return;
                }
                w.SetTextFromDataValue();
            }
           ),
           new CoerceValueCallback((d,o) =>
           {
               var w = d as UIdwDeviceOpDataEditor;
               if (w == null)
               {
                   return o;
               }
               var s = (ViewFormat)o;
               return Utils.IsNotInInterval(s,ViewFormat.DECIMAL,ViewFormat.IP)?ViewFormat.DECIMAL:s;
           })
          )
         );

        protected TextBox tbEditor = new TextBox();
        /// <summary>
        /// True for a long operand. It is set once in the constructor and drives clamping, text
        /// colour and how many display characters are read.
        /// </summary>
        protected bool is32bit_;
        /// <summary>
        /// Display-characters selector while it is shown, otherwise null. OnDeactivated checks it
        /// so that moving focus to the selector does not close the editor.
        /// </summary>
        protected UILdwDisplayCharsSelector dcs_;
        /// <summary>
        /// Operand being edited. It is handed to the value formatter and may be null.
        /// </summary>
        private PLC_Operand op_;

        private UIdwDeviceOpDataEditor()
        {
            title_ = new EnJpText("ALRATO Ladder - Data Editor", "ALRATO Ladder - データエディタ");
            this.Title = title_.Text;
        }
        /// <summary>
        /// A null scheme, null dimensions or null settings fall back to their defaults. A null
        /// operand is treated as 16-bit.
        /// </summary>
        public UIdwDeviceOpDataEditor(Rect workPlace,PLC_Operand op,UIColorScheme cs,UILDimensions dim,UILSettings set) : this()
        {
            cs??=UIColorSchemes.Default; dim??=UILDimensions.Default; set??=UILSettings.Default;

            this.SetCurrentValue(FrameworkElement.UseLayoutRoundingProperty,false);
            this.SetCurrentValue(FrameworkElement.WidthProperty,workPlace.Width);
            this.SetCurrentValue(FrameworkElement.HeightProperty,workPlace.Height);
            
            this.SetCurrentValue(Window.AllowsTransparencyProperty,true);
            this.SetCurrentValue(Window.ResizeModeProperty,ResizeMode.NoResize);
            this.SetCurrentValue(Window.WindowStyleProperty,WindowStyle.None);
            // Setting the minimum and maximum to the current size pins the window to the size of
            // workPlace.
            this.SetCurrentValue(FrameworkElement.MinWidthProperty,this.Width);
            this.SetCurrentValue(FrameworkElement.MinHeightProperty,this.Height);
            this.SetCurrentValue(FrameworkElement.MaxWidthProperty,this.Width);
            this.SetCurrentValue(FrameworkElement.MaxHeightProperty,this.Height);
            
            is32bit_=op?.IsLong_??false;
            op_=op;
            
            tbEditor.SetCurrentValue(TextBox.BackgroundProperty,cs.BrushBackgroundRungAndData);
            tbEditor.SetCurrentValue(TextBox.BorderBrushProperty,cs.BrushCursor);
            tbEditor.SetCurrentValue(TextBox.BorderThicknessProperty,new Thickness(dim.CursorLineThickness));
            tbEditor.SetCurrentValue(TextBox.IsUndoEnabledProperty,true);
            tbEditor.SetCurrentValue(TextBox.AcceptsReturnProperty,false);
            tbEditor.SetCurrentValue(TextBox.TextWrappingProperty,TextWrapping.NoWrap);
            tbEditor.SetCurrentValue(TextBox.HorizontalScrollBarVisibilityProperty,ScrollBarVisibility.Hidden);
            tbEditor.SetCurrentValue(TextBox.VerticalScrollBarVisibilityProperty,ScrollBarVisibility.Hidden);
            tbEditor.SetCurrentValue(TextBox.MaxLengthProperty,15);
            tbEditor.SetCurrentValue(TextBox.HorizontalAlignmentProperty,HorizontalAlignment.Stretch);
            tbEditor.SetCurrentValue(TextBox.VerticalAlignmentProperty,VerticalAlignment.Stretch);
            tbEditor.SetCurrentValue(TextBox.FontFamilyProperty,set.FontMonoTypeface_.FontFamily);
            tbEditor.SetCurrentValue(TextBox.FontStyleProperty,set.FontMonoTypeface_.Style);
            tbEditor.SetCurrentValue(TextBox.FontWeightProperty,FontWeights.SemiBold);
            tbEditor.SetCurrentValue(TextBox.FontStretchProperty,set.FontMonoTypeface_.Stretch);
            tbEditor.SetCurrentValue(TextBox.FontSizeProperty,(double)dim.FontSize);
            tbEditor.SetCurrentValue(TextBox.ForegroundProperty,is32bit_?cs.BrushTextNumber32:cs.BrushTextNumber);
            tbEditor.SetCurrentValue(TextBox.TextAlignmentProperty,TextAlignment.Left);
            // Half a character width: with FontSize 24 this is 24/2*64/96 = 8. The top padding
            // subtracts the cursor border thickness, and the bottom padding is zero.
            var w = dim.FontSize/2*64/96; // 1/2 characters
            tbEditor.SetCurrentValue(TextBox.PaddingProperty,new Thickness(w,w-dim.CursorLineThickness,w,0));
            tbEditor.SetCurrentValue(TextBox.MaxLinesProperty,1);
            tbEditor.SetCurrentValue(TextBlock.LineHeightProperty,(double)dim.DynamicRungLineHeight);
            tbEditor.SetCurrentValue(TextBlock.LineStackingStrategyProperty,LineStackingStrategy.BlockLineHeight);
            tbEditor.SetCurrentValue(TextOptions.TextFormattingModeProperty,TextFormattingMode.Display);
            tbEditor.PreviewKeyDown+=TbEditor_PreviewKeyDown;
            tbEditor.LostMouseCapture+=TbEditor_LostMouseCapture;
            AddChild(tbEditor);
            tbEditor.SetCurrentValue(TextBox.VisibilityProperty,Visibility.Visible);
            // DataValue is still null here, so the box starts empty. Focusing it lets typing start
            // at once.
            SetTextFromDataValue(); tbEditor.Focus();

            // Command bindings for Context Menu.
            CommandBindings.Add(new CommandBinding(Commands.OpenDisplayCharsSelector,CommandOpenDisplayCharsSelector_Executed,(s,e)=>{ e.CanExecute=true;}));
            // The three view-format commands share one handler, and every binding can always
            // execute.
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatDecimal,VievFormatCommand_Executed,(s,e)=>{e.CanExecute=true;}));
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatHexadecimal,VievFormatCommand_Executed,(s,e)=>{e.CanExecute=true;}));
            CommandBindings.Add(new CommandBinding(UIRegisterDisplayCommands.ViewFormatDisplayChars,VievFormatCommand_Executed,(s,e)=>{e.CanExecute=true;}));
            return;
        }
        /// <summary>
        /// Whenever capture is lost, it is taken again for the whole subtree so that clicks outside
        /// the window still arrive at OnPreviewMouseDown.
        /// </summary>
        private void TbEditor_LostMouseCapture(object sender,MouseEventArgs e)
        {
          Mouse.Capture(this,CaptureMode.SubTree); // Retake mouse capture
          return;
        }
        
        #region WindowFeature
        [Description("Operand data value"),Category("DataEditor")]
        public int? DataValue
        {
         get{ return (int?)GetValue(DataValueProperty); }
         set{ SetValue(DataValueProperty,value); }
        }
        [Description("Actual View Format (ViewFormat.DECIMAL)"),Category("DataEditor")]
        public ViewFormat ActualViewFormat
        {
         get{ return (ViewFormat)GetValue(ActualViewFormatProperty); }
         set{ SetValue(ActualViewFormatProperty,value); }
        }
        public override UIWindowType WindowType
        {
         get{ return UIWindowType.DEVICE_DATA_EDITOR; }
        }
        /// <summary>
        /// Losing activation closes the window with a true result, except while the
        /// display-characters selector is open.
        /// </summary>
        protected override void OnDeactivated(EventArgs e)
        {
          if (dcs_!=null) return;
          base.OnDeactivated(e); Close(true);
        }
        protected override void OnActivated(EventArgs e)
        {
          base.OnActivated(e);
          Mouse.Capture(this,CaptureMode.SubTree); // Take mouse capture
        }
        /// <summary>
        /// A click that hits nothing on the owner, or that lands outside this window while the text
        /// box has keyboard focus, is swallowed and closes the window with a false result.
        /// </summary>
        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
          if (Owner.InputHitTest(e.GetPosition(Owner))==null)
          {
              e.Handled=true; Close(false); return;
          }
          var p = e.GetPosition(this);
          if (tbEditor==Keyboard.FocusedElement)
          {
              if (p.X.IsNotInInterval(0,Width) || 
                  p.Y.IsNotInInterval(0,Height))
              {
                  e.Handled=true; Close(false); return;
              }
          }
          base.OnPreviewMouseLeftButtonDown(e);
          return;
        }
        /// <summary>
        /// Releases the capture taken in OnActivated and detaches the text box handlers.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
          base.OnClosed(e);
          Mouse.Capture(null,CaptureMode.SubTree); // Release mouse capture
          tbEditor.PreviewKeyDown-=TbEditor_PreviewKeyDown;
          tbEditor.LostMouseCapture-=TbEditor_LostMouseCapture;
          return;
        }

        // Keyboard events
        private void TbEditor_PreviewKeyDown(object sender,KeyEventArgs e)
        {
            // Escape cancels by closing with a false result.
            if (e.Key==Key.Escape)
            {
                e.Handled=true;
                Close(false);
                return;
            }
            // Enter commits in two steps. The first press stores the parsed value, which
            // re-renders the text when the value changed, and the window closes only when a later
            // press parses to the same non-null value. Example: with DataValue 10, text parsing to
            // 20 stores 20 and stays open; pressing Enter again compares 20 with 20 and closes
            // with true. Text that does not parse sets DataValue to null and never closes the
            // window.
            if (e.Key==Key.Return)
            {
                e.Handled=true;
                var n = this.DataValue;
                this.DataValue = GetDataValueFromTypedText();
                if (this.DataValue!=null && n==this.DataValue)
                {
                    Close(true);
                }
                return;
            }
        }
        #endregion ..WindowFeature

        #region Execution and Querying
        /// <summary>
        /// Shows the selector modally, seeded with DataValue (0 when null) and a width of 4 for
        /// 32-bit or 2 for 16-bit operands. dcs_ stays set during ShowDialog so that deactivation
        /// does not close this editor.
        /// </summary>
        private void CommandOpenDisplayCharsSelector_Executed(object sender,ExecutedRoutedEventArgs e)
        {
            dcs_=new UILdwDisplayCharsSelector(this.DataValue??0,is32bit_?4:2);
            var r = SettingManager.GetWindowPositionAndSize(dcs_.WindowType);
            if (r!=null)
            {
                dcs_.SetWindowPositionAndSize(r,true);
            }
            dcs_.ShowInTaskbar=false;
            dcs_.Topmost=true;
            dcs_.Owner=this;
            if (dcs_.ShowDialog()==true)
            {
                // On acceptance the chosen value becomes display text wrapped in double quotes,
                // with the caret placed before the closing quote. It is stored in DataValue only
                // when Enter is pressed.
                var code = PLC_DisplayCharOperations.ToSmartPLC_DisplayCodeString(dcs_.DataValue_);
                tbEditor.Text=$"\"{(code==null?null:PLC_DisplayCharOperations.FromSmartPLC_DiplayCodeToString(code,true))}\"";
                tbEditor.Select(tbEditor.Text.Length-1,0);
            }
            // The position is saved whether or not the selector was accepted. Clearing dcs_ lets
            // later deactivation close the editor again, and capture lost to the selector is
            // retaken.
            SettingManager.SetWindowPositionAndSize(dcs_.WindowType,dcs_.GetWindowPositionAndSize());
            Activate(); dcs_=null;
            Mouse.Capture(this,CaptureMode.SubTree); // Retake mouse capture
            return;
        }
        /// <summary>
        /// Maps each context-menu view command to a format. Setting ActualViewFormat re-renders the
        /// text through its change callback.
        /// </summary>
        private void VievFormatCommand_Executed(object sender,ExecutedRoutedEventArgs e)
        {
            if (e.Command==UIRegisterDisplayCommands.ViewFormatDecimal)
            {
                this.ActualViewFormat=ViewFormat.DECIMAL; return;
            }
            if (e.Command==UIRegisterDisplayCommands.ViewFormatHexadecimal)
            {
                this.ActualViewFormat=ViewFormat.HEX; return;
            }
            if (e.Command==UIRegisterDisplayCommands.ViewFormatDisplayChars)
            {
                this.ActualViewFormat=ViewFormat.CHAR; return;
            }
            return;
        }
        #endregion ..Commands

        #region InterpretedTextExpressions
        /// <summary>
        /// Converts the trimmed text to a display-code string and gives null when that is null or
        /// empty. It tries a plain integer first, then dot-separated byte values, then a quoted
        /// string whose inner characters are converted to a number, using at most 4 for 32-bit or 2
        /// for 16-bit. Example: a quoted five-character string on a 16-bit operand reads only its
        /// first two characters. Results for 16-bit operands are clamped to 0..65535.
        /// </summary>
        protected int? GetDataValueFromTypedText()
        {
            var t = tbEditor.Text?.Trim();
            var s = t==null?null:PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeStringFromOperandString(t,false);
            if (String.IsNullOrEmpty(s))
            {
                return null;
            }
            int? w;
            if ((w=s.ToIntOrNull())==null)
            {
                w=s.ToIntFromDotSeparatedByteValues();
            }
            if (w==null)
            {
                if (s.Length>=2 && PLC_DisplayCharOperations.IsDoubleQuotationMark(s[0])&& PLC_DisplayCharOperations.IsDoubleQuotationMark(s.Last()))
                {
                    w=PLC_DisplayCharOperations.FromSmartPLC_DisplayCodeStringToInt(s.SubStr(1,Utils.LimitMax(s.Length-2,is32bit_?4:2))
                     );
                }
            }
            if (w!=null && !is32bit_)
            {
                w=Utils.Limit((int)w,0,(int)UInt16.MaxValue);
            }
            return w;
        }
        /// <summary>
        /// Renders DataValue through the operand formatter in the current view format, or as empty
        /// text when it is null. It then selects all so that new typing replaces the text.
        /// </summary>
        protected void SetTextFromDataValue()
        {
            tbEditor.Text=DataValue==null?"":PLC_Operand.GetFromatedValueString(op_,(int)DataValue,ActualViewFormat,true,null); tbEditor.SelectAll();
        }
        #endregion ..InterpretedTextExpression

        #region WindowProcessor
        /// <summary>
        /// Sets DialogResult only when the window is shown modally and the result is not yet set,
        /// so the first outcome is kept. It then closes the window unless a close is already in
        /// progress.
        /// </summary>
        protected void Close(bool result)
        {
            if (IsModal)
            {
                if (DialogResult==null) DialogResult=result;
            }
            if (!isClosing_)
            {
                base.Close();
            }
            return;
        }
        #endregion ..WindowProcessor
    }
}

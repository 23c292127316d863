/*
 * Settings window that loads stored values from SettingManager into its controls in Init and
 * writes each user change straight back through the controls' change handlers. The
 * isWindowConstruction_ flag stops those handlers from echoing values back while Init fills the
 * controls. A collection filter keeps only fonts whose glyph widths pass a set of equal-width
 * tests. Closing saves the window position and normally cancels the close and hides the window
 * instead. UILC picks a text brush from a color scheme according to an operand's type and width.
 */
using UTILS;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyle = System.Windows.FontStyle;
using MessageBox = System.Windows.MessageBox;

namespace ElnoNex.UI
{
    public partial class UILdwSettings : UIWindow
    {
        /// <summary>
        /// Raised only by CheckBox_CheckChanged after construction has finished; OnClosed removes
        /// every subscriber.
        /// </summary>
        public event EventHandler AskUILadderRefreshEvent;
        public override UIWindowType WindowType => UIWindowType.SETTINGS;
        /// <summary>
        /// While false, dw_Closing cancels the close and hides the window; set it to true to let
        /// Close really close it.
        /// </summary>
        public bool DoCloseNotHide { get; set; }

        /// <summary>
        /// Starts true so that change events fired by InitializeComponent are ignored. Init sets it
        /// true again while it pushes stored values into the controls and clears it at its end.
        /// </summary>
        protected bool isWindowConstruction_ = true;

        public UILdwSettings() : base()
		{
            InitializeComponent();

            title_ = new EnJpText("FS Ladder - Settings", "FS Ladder - 設定");
            Title = title_.Text;
            DataContext = Properties.Settings.Default; // the rungs of a new file and the compile options bind to their settings

            DWC.SetCbLanguage_ItemSource(cbLanguage);

            // The rung count of a new file is limited to 5..10000, while the END rung input takes
            // the full int range.
            ivrNumOfRungsInNewFile.Min = 5;
            ivrNumOfRungsInNewFile.Max = 10000;
            ivrRungWithEND.Min = int.MinValue;
            ivrRungWithEND.Max = int.MaxValue;

            // The Close command can always execute, and closing runs through dw_Closing.
            CommandBindings.Add(new CommandBinding(InternalCommands.CommandClose,
            (sender, e) =>
            {
                Close();
            },
            (sender, e) =>
            {
                e.CanExecute = true;
            }));

            // Runs after the combo boxes get their item sources, because Init selects items in
            // them.
            Init();
        }


        /// <summary>
        /// dw_Closing collapses this tab again on hide, so a caller must call this before each
        /// show.
        /// </summary>
        public void ShowMPEditorSettings()
        {
            tiMPeditor.Visibility = Visibility.Visible;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Clears the bindings and event subscribers once the window has closed, so handlers no
            // longer reach this window.
            BindingOperations.ClearAllBindings(cbColorSchemeLadder);
            BindingOperations.ClearAllBindings(this);
            ClassUtils.RemoveAllEventSubscribers(ref AskUILadderRefreshEvent);
		}

        /// <summary>
        /// A font passes only if every test holds at every size; Accepted is set false first, so
        /// any early return rejects it.
        /// </summary>
        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            var ff = e.Item as FontFamily;
            e.Accepted = false;
            if (ff == null)
            {
                return;
            }
            var currentTypeface = new Typeface(ff, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            if  (currentTypeface == null)
            {
                return;
            }

            // Ten sizes are tested, 8 through 17 inclusive.
            for (int i = 8; i < 18; i++)
            {

                FormattedText ftfNoMatterString = new FormattedText("WMH語", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, currentTypeface, i, Brushes.Black);
                FormattedText ftf2 = new FormattedText("I!.12", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, currentTypeface, i, Brushes.Black);
				// Rejects the font if these two sample strings render to different widths.
				if (ftfNoMatterString.WidthIncludingTrailingWhitespace != ftf2.WidthIncludingTrailingWhitespace) 
				{ 
                    return;
                }

                FormattedText ftf = new FormattedText("1", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, currentTypeface, i, Brushes.Black);
                FormattedText ft2 = new FormattedText("12", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, currentTypeface, i, Brushes.Black);
                FormattedText ft3 = new FormattedText("123", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, currentTypeface, i, Brushes.Black);

                // Rejects only when both "12" and "123" differ from 2 and 3 times the width of
                // "1". For example, if "1" is 6 wide, the font passes when "12" is 12 or when
                // "123" is 18.
                if (ft2.WidthIncludingTrailingWhitespace != 2 * ftf.WidthIncludingTrailingWhitespace && ft3.WidthIncludingTrailingWhitespace != 3 * ftf.WidthIncludingTrailingWhitespace)
                {
                    return;
                }


                // Each non-control character here must be exactly as wide as "1", "12" or "123" at
                // this size; a character that matches none of them rejects the font.
                const string specialNumCharString = "#\"”→忍者ΣΛ⓪✝™∟ｸﾞúá/|";
                for (int si = 0; si < specialNumCharString.Length; si++)
                {
                    char c = specialNumCharString[si];
                    if (char.IsControl(c))
                    {
                        continue;
                    }
                    FormattedText ftfSC = new FormattedText(c.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, currentTypeface, i, Brushes.Black);
                    if (ftfSC.WidthIncludingTrailingWhitespace != ftf.WidthIncludingTrailingWhitespace && ftfSC.WidthIncludingTrailingWhitespace != ft2.WidthIncludingTrailingWhitespace && ftfSC.WidthIncludingTrailingWhitespace != ft3.WidthIncludingTrailingWhitespace)
                    {
                        return;
                    }
                }
            }
            e.Accepted = true;
        }



		#region 'Toggled' Events

		private void cbColorSchemeLadder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null while the selection is cleared; otherwise SelectedValue is cast
            // directly to ColorSchemeType.
            if (cbColorSchemeLadder.SelectedItem == null)
            {
                return;
            }

            SettingManager.CSTypeLadder = (ColorSchemeType)cbColorSchemeLadder.SelectedValue;
        }

        private void cbColorSchemeMPEditor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbColorSchemeMPEditor.SelectedItem == null)
            {
                return;
            }

            SettingManager.CSTypeMPE = (ColorSchemeType)cbColorSchemeMPEditor.SelectedValue;
        }

        /// <summary>
        /// Stores the family's Source string, which Init later turns back into a FontFamily to
        /// reselect it.
        /// </summary>
        private void cbFontSelectorMPEditor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (isWindowConstruction_)
            {
                return;
            }

            var fontFamily = cbFontSelectorMPEditor.SelectedItem as FontFamily;
            if (fontFamily == null)
            {
                return;
            }

            var currentTypeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            if (currentTypeface == null)
            {
                return;
            }

            SettingManager.FontFamilySourceMPE = fontFamily.Source;
        }

        private void cbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
            if (isWindowConstruction_)
            {
                return;
            }

            SettingManager.SetLanguage((ElnoNex.Language)cbLanguage.SelectedValue);
        }

        private void chbSaveWPSOnExit_CheckedorUnchecked(object sender, RoutedEventArgs e)
        {
            if (isWindowConstruction_)
            {
                return;
            }

            // An indeterminate (null) check state is stored as false.
            SettingManager.IsSaveWPSOnExit = chbSaveWPSOnExit.IsChecked ?? false;
        }

        private void CheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (isWindowConstruction_)
            {
                return;
            }
            AskUILadderRefreshEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Switches all three combo boxes between their "JP" and "EN" display members.
        /// Items.Refresh on icResetCS makes its items redraw their text.
        /// </summary>
        protected override void SettingManager_LanguageChanged()
        {
            base.SettingManager_LanguageChanged();
            cbLanguage.DisplayMemberPath = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "JP" : "EN";
            cbColorSchemeLadder.DisplayMemberPath = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "JP" : "EN";
            cbColorSchemeMPEditor.DisplayMemberPath = SettingManager.ActiveLanguage_ == ElnoNex.Language.Japanese ? "JP" : "EN";

            icResetCS.Items.Refresh();
        }

        private void slSide_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (isWindowConstruction_)
            {
                return;
            }
            // Stores 0.72 times the slider value, and Init divides by 0.72. For example, slider 50
            // stores 36, and on reload 36 / 0.72 shows 50 again.
            SettingManager.BlockSideLength = slSide.Value * 0.72;
        }

		#endregion 'Toggled' Events

		/// <summary>
		/// Splits the usable width equally among the columns: the actual width minus the scrollbar
		/// width, the horizontal padding and 10 more. For example, 430 - 17 - 0 - 10 = 403 over 3
		/// columns gives about 134.3 each. Nothing changes when there are no columns or less than 1
		/// per column.
		/// </summary>
		private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
            ListView lv = sender as ListView;
            if (lv == null)
            {
                return;
            }
            GridView gv = lv.View as GridView;
            if (gv == null)
            {
                return;
            }
            int nCols = gv.Columns.Count;
            var width = (lv.ActualWidth - SystemParameters.VerticalScrollBarWidth - lv.Padding.Left - lv.Padding.Right) - 10;
            if (nCols < 1 || width < nCols)
            {
                return;
            }
            double newWidth = width / nCols;
            foreach (var col in gv.Columns)
            {
                col.Width = newWidth;
            }
        }

        #region Closing events

        /// <summary>
        /// The position and size are saved on every close attempt, before deciding whether to close
        /// or hide.
        /// </summary>
        private void dw_Closing(object sender, CancelEventArgs e)
        {
            SettingManager.SetWindowPositionAndSize(WindowType, GetWindowPositionAndSize());

            if (DoCloseNotHide)
            {
                e.Cancel = false;
                return;
            }
            e.Cancel = true;
            // The close is cancelled, and the hide is posted at background priority instead of run
            // inside the Closing handler. The MP editor tab is collapsed so the next show starts
            // without it.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            (SendOrPostCallback)((x) =>
            {
                tiMPeditor.Visibility = Visibility.Collapsed;
                Hide();
            }), null);
        }



        /// <summary>
        /// Row item that pairs a brush with its bilingual name and the dependency property it
        /// belongs to. BrushText returns the name's text through EnJpText.Text.
        /// </summary>
        public class UserBrush
        {
            public string BrushText => BrushName.Text;
            public Brush Brush { get; set; }
            public EnJpText BrushName { get; set; }
            public DependencyProperty BrushProperty { get; set; }
        }




        #endregion Closing events



        /// <summary>
        /// The button's Tag must hold a ValueToEnJpText&lt;ColorSchemeType&gt;. The colors of that
        /// scheme are copied into the user scheme SettingManager.CSUser.
        /// </summary>
        private void ButtonResetColors_Click(object sender, RoutedEventArgs e)
        {
            var but = sender as Button;
            if (but == null || !(but.Tag is ValueToEnJpText<ColorSchemeType>))
            {
                return;
            }
            var clrScheme = UIColorSchemes.GetColorScheme(((ValueToEnJpText<ColorSchemeType>)but.Tag).Value);
            if (clrScheme == null)
            {
                return;
            }
            UIColorSchemes.SetColorsToScheme(clrScheme, SettingManager.CSUser);            
        }

        private void ButtonReset_Click(object sender, RoutedEventArgs e)
        {
            // Init runs after the reset so the controls show the reset values. Its guard flag
            // keeps the handlers from writing those values back.
            SettingManager.Reset();
            Init();
        }

		#region TBOX EVENTS

		private void tbox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var tbox = sender as TextBox;
            if (tbox == null)
            {
                return;
            }
            // Tab or Return moves focus to the next control, and Handled stops the key's default
            // action.
            if (e.Key == Key.Tab || e.Key == Key.Return)
			{
                tbox.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                // UpdateTarget refreshes the text from the bound source, so the box shows the
                // value the source actually holds.
                tbox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                e.Handled = true;
            }
        }

        private void tbox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var tbox = sender as TextBox;
            if (tbox == null)
            {
                return;
            }
            // Leaving the box refreshes the text from the bound source in the same way as Tab or
            // Return.
            tbox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
        }

        #endregion TBOX EVENTS


        /// <summary>
        /// Fills the combo boxes, font selector, checkbox and slider from SettingManager with the
        /// change handlers suppressed. It is called from the constructor and after a reset.
        /// </summary>
        private void Init()
        {
            isWindowConstruction_ = true;
            DWC.SetCbColorScheme_ItemSource(cbColorSchemeMPEditor, SettingManager.CSTypeMPE);
            DWC.SetCbColorScheme_ItemSource(cbColorSchemeLadder, SettingManager.CSTypeLadder);

            var font = new FontFamily(SettingManager.FontFamilySourceMPE);
            // The stored font is selected only when the filtered list contains it; otherwise the
            // current selection is kept.
            if (cbFontSelectorMPEditor.Items.Contains(font))
            {
                cbFontSelectorMPEditor.SelectedItem = font;
            }
            // With zero or one entry there is nothing to choose, so both the label and the
            // selector are collapsed.
            if (cbFontSelectorMPEditor.Items.Count < 2)
            {
                //Hide font face control if not available
                tbFontFaceMPEditor.Visibility = Visibility.Collapsed;
                cbFontSelectorMPEditor.Visibility = Visibility.Collapsed;
            }

			chbSaveWPSOnExit.IsChecked = SettingManager.IsSaveWPSOnExit;
			slSide.Value = SettingManager.BlockSideLength / 0.72;
			isWindowConstruction_ = false;
        }

    }

    /// <summary>Utilities to translate liter/var/bit names to other things</summary>
    public static class UILC
    {

        /// <summary>Convert PLC type to text Brush</summary>
        public static Brush OpToTextBrush(UIColorScheme cs, PLC_Operand op, bool isActive)
        {
            // Checks run in order: no scheme gives red, then an inactive operand gets the inactive
            // brush even when op is null, then a null op gets the default text brush.
            if (cs == null)
            {
                return Brushes.Red;
            }
            if (!isActive)
            {
                return cs.BrushTextInactive;
            }
            if (op == null)
            {
                return cs.BrushText;
            }

            PLC_Operand.OpType type = op.Type_;
            bool isLong = op.IsLong_;

            // IsLong_ matters only for N and for TM/DM/CM, where it picks the 32-bit brush over
            // the 16-bit one.
            if (type == PLC_Operand.OpType.N)
            {
                if (!isLong)
                {
                    return cs.BrushTextNumber;
                }
                return cs.BrushTextNumber32;
            }
            if (type == PLC_Operand.OpType.X)
            {
                return cs.BrushTextRelayIn;
            }
            if (type == PLC_Operand.OpType.Y)
            {
                return cs.BrushTextRelayOut;
            }
            // M, T, C and CR all share the one-bit register brush.
            if (type == PLC_Operand.OpType.M || type == PLC_Operand.OpType.T || type == PLC_Operand.OpType.C || type == PLC_Operand.OpType.CR)
            {
                return cs.BrushTextRegister1Bit;
            }
            if (type == PLC_Operand.OpType.TM || type == PLC_Operand.OpType.DM || type == PLC_Operand.OpType.CM)
            {
                if (!isLong)
                {
                    return cs.BrushTextRegister16;
                }
                return cs.BrushTextRegister32;
            }
            // Any type not listed above falls back to the default text brush.
            return cs.BrushText;
        }

    }

}

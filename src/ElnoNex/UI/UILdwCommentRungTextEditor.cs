/*
 * Borderless, fixed-size popup window holding one multi-line TextBox for a comment rung's text. It
 * is styled from a colour scheme, dimensions and settings, each replaced by its default when null.
 * While active it holds mouse capture on its subtree, so a click outside the owner's hit area or
 * outside the window bounds reaches it and closes it. Escape closes with false, and Ctrl+Enter and
 * deactivation close with true. Outside clicks close with true only when the left button is down.
 * Close(bool) records that result as DialogResult only for a modal dialog whose result is still
 * unset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ElnoNex.PLC_Instruction;
using UTILS;

namespace ElnoNex.UI
{
	public class UILdwCommentRungTextEditor : UIWindow
	{
		protected TextBox tbEditor = new TextBox();
		private UILdwCommentRungTextEditor()
		{
			title_ = new EnJpText("ALRATO Ladder - Comment Rung Text Editor"
				, "ALRATO Ladder - コメントラングテキストエディタ");
			Title = title_.Text;
		}
		public UILdwCommentRungTextEditor(System.Windows.Rect workPlace, UIColorScheme cs, UILDimensions dim, UILSettings @set) : this()
		{
			if (cs == null) cs = UIColorSchemes.Default;
			if (dim == null) dim = UILDimensions.Default;
			if (@set == null) @set = UILSettings.Default;

			UseLayoutRounding = false;
			Width = workPlace.Width;
			Height = workPlace.Height;
			AllowsTransparency = true;
			ResizeMode = System.Windows.ResizeMode.NoResize;
			WindowStyle = System.Windows.WindowStyle.None;
			this.SnapsToDevicePixels = true;
			this.UseLayoutRounding = true;
			// Equal minimum and maximum sizes pin the window to the workPlace size.
			MinWidth = Width;
			MinHeight = Height;
			MaxWidth = Width;
			MaxHeight = Height;

			var resources = new System.Windows.ResourceDictionary();
			// TryFindResource yields null when LadderScrollBar is missing, and the style then
			// applies only the three setters below.
			var smallScroll = new System.Windows.Style(typeof(System.Windows.Controls.Primitives.ScrollBar),
				System.Windows.Application.Current.TryFindResource("LadderScrollBar") as System.Windows.Style);
			smallScroll.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BackgroundProperty,
				cs.BrushBackgroundScrollBar));
			smallScroll.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.ForegroundProperty,
				cs.BrushForegroundScrollBar));
			smallScroll.Setters.Add(new System.Windows.Setter(System.Windows.Controls.Control.BorderBrushProperty,
				cs.BrushScrollBarActive));
			// Keyed by the ScrollBar type, this style applies implicitly to the TextBox's own
			// scroll bars.
			resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), smallScroll);

			tbEditor.Background = cs.BrushBackgroundRungAndData ;
			tbEditor.BorderBrush = cs.BrushCursor;
			tbEditor.BorderThickness = new Thickness( dim.CursorLineThickness);
			tbEditor.IsUndoEnabled = true;
			tbEditor.AcceptsReturn = true;
			tbEditor.TextWrapping = TextWrapping.NoWrap;
			tbEditor.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			tbEditor.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
			tbEditor.Resources = resources;
			tbEditor.MaxLength = 1000;
			tbEditor.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			tbEditor.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
			tbEditor.FontFamily = @set.FontTypeface_.FontFamily;
			tbEditor.FontStyle = @set.FontTypeface_.Style;
			tbEditor.FontWeight = @set.FontTypeface_.Weight;
			tbEditor.FontStretch = @set.FontTypeface_.Stretch;
			tbEditor.FontSize = dim.FontSize;
			tbEditor.Foreground = cs.BrushText;
			tbEditor.TextAlignment = System.Windows.TextAlignment.Left;
			// Padding is a third of the font size, with the top reduced by the cursor border: font
			// size 12 and thickness 1 give 4, 3, 4, 0.
			double padd = dim.FontSize / 3;
			tbEditor.Padding = new Thickness(padd, padd - dim.CursorLineThickness, padd, 0);
			tbEditor.Width = Width;
			tbEditor.Height = Height;
			// MaxLines only bounds the visible height. The Enter check in TbEditor_PreviewKeyDown
			// is what stops lines being added beyond it.
			tbEditor.MaxLines = dim.MaxLinesCommentRungText;
			tbEditor.SetValue(TextBlock.LineHeightProperty, (double)dim.DynamicRungLineHeight);
			tbEditor.SetValue(TextBlock.LineStackingStrategyProperty, System.Windows.LineStackingStrategy.BlockLineHeight);
			tbEditor.SetValue(TextOptions.TextFormattingModeProperty, TextFormattingMode.Display);
			tbEditor.PreviewKeyDown += TbEditor_PreviewKeyDown;
			tbEditor.LostMouseCapture += TbEditor_LostMouseCapture;


			base.AddChild(tbEditor);
			tbEditor.Visibility = System.Windows.Visibility.Visible;
			tbEditor.Focus();
		}

		private void TbEditor_LostMouseCapture(object sender, MouseEventArgs e)
		{
			// Retakes capture whenever the TextBox drops it, so clicks outside keep arriving at
			// OnPreviewMouseDown.
			Mouse.Capture(this, CaptureMode.SubTree);
		}

		public string Text_ { get { return tbEditor.Text; }
			// Selecting all the text after setting it lets the first keystroke replace the old
			// comment.
			set
			{ tbEditor.Text = value; tbEditor.SelectAll(); }
		}
		public override UIWindowType WindowType => UIWindowType.COMMENT_RUNG_TEXT_EDITOR;

		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);
			Close(true);
		}
		protected override void OnActivated(EventArgs e)
		{
			base.OnActivated(e);
			Mouse.Capture(this, CaptureMode.SubTree);
		}
		protected override void OnPreviewMouseDown(System.Windows.Input.MouseButtonEventArgs e)
		{
			// A point over no element of the owner closes the editor; a right-click there, for
			// example, gives false.
			if (Owner.InputHitTest(e.GetPosition(Owner)) == null)
			{
				e.Handled = true;
				Close(e.LeftButton == MouseButtonState.Pressed);
				return;
			}
			var point = e.GetPosition(this);
			// This bounds test runs only while the TextBox has keyboard focus.
			if (this.tbEditor == System.Windows.Input.Keyboard.FocusedElement)
				if (Utils.IsNotInInterval(point.X, 0, Width) || Utils.IsNotInInterval(point.Y, 0, Height))
				{
					e.Handled = true;
					Close(e.LeftButton == MouseButtonState.Pressed);
					return;
				}

			base.OnPreviewMouseLeftButtonDown(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// Releases the capture taken in OnActivated and in the lost-capture handler.
			Mouse.Capture(null, CaptureMode.SubTree);
			tbEditor.PreviewKeyDown -= TbEditor_PreviewKeyDown;
			tbEditor.LostMouseCapture -= TbEditor_LostMouseCapture;
		}

		private void TbEditor_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			// Only unmodified Enter is checked: with MaxLines at 3 and three lines already
			// present, the key is swallowed.
			if (e.Key == Key.Return
				&& Keyboard.Modifiers == ModifierKeys.None
				&& tbEditor.LineCount >= tbEditor.MaxLines)
			{
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Escape)
			{
				e.Handled = true;
				Close(false);
				return;
			}
			if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.Control)
			{
				e.Handled = true;
				Close(true);
			}
		}
		protected void Close(bool result)
		{
			// The first result is kept, and a later call cannot overwrite it. The isClosing_ test
			// skips calling Close again once closing is under way.
			if (IsModal)
			{
				if (DialogResult == null)
					DialogResult = result;
			}
			if (!isClosing_)
				Close();
		}
	}
}

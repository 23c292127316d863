/*
 * Shows a ladder project as a paginated print preview and prints it asynchronously through an
 * XpsDocumentWriter with a modal progress window. NewSettingsForPreview builds the paginator ldp_
 * from the print dialog's printable area and page range. Setting NumberOfPages resets ActualPage
 * to 1, a change of ActualPage redraws through SetPageToCanvas, and that calls FitTo to recompute
 * Zoom from the stored fit mode. Manual zoom switches the fit mode to None. The print job state in
 * xpsWritter_ and dwProgress_ is shared with the writer's callbacks under padlockDWProgress_, and
 * XPSDocumentWriterEnd tears it down after completion, cancellation or failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Documents.Serialization;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Xps;

using UTILS;

namespace ElnoNex.UI
{
	/// <summary>
	/// Interaction logic for UIdwPrintPreview.xaml
	/// </summary>
	public partial class UIdwPrintPreview : UIWindow
	{
		/// <summary>
		/// Its ProjectData and Settings feed every paginator, and its project name goes into the
		/// print title.
		/// </summary>
		protected UILadder uiLadder_;
		/// <summary>
		/// Kept for the window's lifetime, so the page range, ticket and queue picked in the
		/// settings dialog persist between prints; its printable area sizes the pages.
		/// </summary>
		protected PrintDialog printDialog_;
		/// <summary>
		/// Null until NewSettingsForPreview runs; it is replaced whole on each settings change and
		/// never edited in place.
		/// </summary>
		protected LadderDocumentPaginator ldp_;
		protected EnJpText printTitle_;
		/// <summary>
		/// Non-null while a print job is running; CommandPrint_Executed refuses to start a second
		/// job while it is set.
		/// </summary>
		protected XpsDocumentWriter xpsWritter_;
		/// <summary>
		/// Created together with the writer and closed and nulled in XPSDocumentWriterEnd.
		/// </summary>
		protected UIdwProgress dwProgress_;

		/// <summary>
		/// Guards xpsWritter_ and dwProgress_, which both the print command and the writer's
		/// callbacks touch.
		/// </summary>
		readonly object padlockDWProgress_ = new object();

		public static readonly DependencyProperty Zoom_Property = DependencyProperty
			.Register
			(
				"Zoom"
				, typeof(double)
				, typeof(UIdwPrintPreview)
				, new FrameworkPropertyMetadata
				(
					1d
					, FrameworkPropertyMetadataOptions.None
					, null
					, new CoerceValueCallback((d, value) =>
					{
						// Clamps to [0.3, 4], so 5 becomes 4 and 0.1 becomes 0.3; zooms computed
						// by FitTo are clamped as well.
						double zoom = (double)value;
						if(zoom < 0.3)
							zoom = 0.3;
						else
						if(zoom > 4)
							zoom = 4;
						return zoom;
					})
				)
			)
			;

		public static readonly DependencyProperty ActualPageProperty = DependencyProperty
			.Register
			(
				"ActualPage"
				, typeof(int)
				, typeof(UIdwPrintPreview)
				, new FrameworkPropertyMetadata
				(
					0
					, FrameworkPropertyMetadataOptions.None
					,
					(d, e) =>
					{
						// The redraw is skipped while no paginator exists.
						var dw = d as UIdwPrintPreview;
						if(dw?.ldp_ == null)
							return;

						dw.SetPageToCanvas();
					}
					,
					new CoerceValueCallback((d, value) =>
					{
						var dw = d as UIdwPrintPreview;
						if(dw == null)
							return value;

						int actualPage = (int)value;
						var ldp = dw.ldp_;

						// Clamps to [1, PageCount], for example 7 with 5 pages gives 5; the upper
						// bound is applied last, so with zero pages the result is 0.
						int numberOfPages = ldp?.PageCount ?? 0;

						if(actualPage < 1)
							actualPage = 1;
						if(actualPage > numberOfPages)
							actualPage = numberOfPages;

						return actualPage;
					})
				)
			)
			;

		public static readonly DependencyProperty NumberOfPagesProperty = DependencyProperty
			.Register
			(
				"NumberOfPages"
				, typeof(int)
				, typeof(UIdwPrintPreview)
				, new FrameworkPropertyMetadata
				(
					0
					, FrameworkPropertyMetadataOptions.None
					,
					(d, e) =>
					{
						// Setting ActualPage to 1 when it already is 1 raises no change callback,
						// so that case redraws explicitly.
						if(( d as UIdwPrintPreview )?.ldp_ == null)
							return;

						(d as UIdwPrintPreview).ivrActualPage.Max = (int)e.NewValue;
						if((d as UIdwPrintPreview).ActualPage == 1)
							( d as UIdwPrintPreview )?.SetPageToCanvas();
						else
							(d as UIdwPrintPreview).ActualPage = 1;
					}
				)
			)
			;

		[System.ComponentModel.Description("Zoom")]
		[System.ComponentModel.Category("PrintPreview")]
		public double Zoom
		{
			get
			{
				return (double)GetValue(Zoom_Property);
			}
			set
			{
				SetValue(Zoom_Property, value);
			}
		}

		[System.ComponentModel.Description("Actual Page, counted from 1!!!")]
		[System.ComponentModel.Category("PrintPreview")]
		public int ActualPage
		{
			get
			{
				return (int)GetValue(ActualPageProperty);
			}
			set
			{
				SetValue(ActualPageProperty, value);
			}
		}

		[System.ComponentModel.Description("Number Of Pages")]
		[System.ComponentModel.Category("PrintPreview")]
		public int NumberOfPages
		{
			get
			{
				return (int)GetValue(NumberOfPagesProperty);
			}
			set
			{
				SetValue(NumberOfPagesProperty, value);
			}
		}

		public enum FitDimension
		{
			None = 0, Height, Width, WidthAndHeight
		}

		/// <summary>
		/// Re-applied on resize and on every page change; None keeps whatever zoom the user set.
		/// </summary>
		protected FitDimension fitDimension_ = FitDimension.WidthAndHeight;

		public override UIWindowType WindowType
		{
			get { return UIWindowType.PRINT_PREVIEW; }
		}

		public bool DoCloseNotHide { get; set; }

		public UIdwPrintPreview(UILadder ladder)
		{
			UseLayoutRounding = true;
			SnapsToDevicePixels = true;

			uiLadder_ = ladder;

			InitializeComponent();

			title_ = new EnJpText("FS Ladder - Print Preview", "FS Ladder - 印刷プレビュー");
			Title = title_.Text;

			// A project named "Pump" gives "FS Ladder - Print - Pump"; an empty name leaves the
			// suffix off.
			string additionalStringToTitle = string.IsNullOrEmpty(uiLadder_.ProjectData.ProjectName) ? "" : " - " + uiLadder_.ProjectData.ProjectName;

			printTitle_ = new EnJpText(string.Format("{0} - Print{1}", "FS Ladder", additionalStringToTitle),
				string.Format("{0} - 印刷{1}", "FS Ladder", additionalStringToTitle));

			printDialog_ = new PrintDialog();
			// These defaults are set before NewSettingsForPreview, so the first preview covers all
			// pages.
			printDialog_.SelectedPagesEnabled = false;
			printDialog_.UserPageRangeEnabled = true;
			printDialog_.CurrentPageEnabled = true;
			printDialog_.PageRangeSelection = PageRangeSelection.AllPages;
			printDialog_.PrintTicket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);

			// Every command shares CommandPrint_CanExecute, so all toolbar actions are disabled
			// while there is no project data.
			CommandBindings.Add(new CommandBinding(Commands.Print, CommandPrint_Executed, CommandPrint_CanExecute));
			CommandBindings.Add(new CommandBinding(Commands.PrintSettings, CommandPrintSettings_Executed, CommandPrint_CanExecute));
			// Stepping past either end is undone by ActualPage's coerce callback.
			CommandBindings.Add(new CommandBinding(Commands.GoToPreviousPage, (s, e) => { --ActualPage; }, CommandPrint_CanExecute));
			CommandBindings.Add(new CommandBinding(Commands.GoToNextPage, (s, e) => { ++ActualPage; }, CommandPrint_CanExecute));
			CommandBindings.Add(new CommandBinding(Commands.Zoom1, CommandZoom1_Executed, CommandPrint_CanExecute));
			CommandBindings.Add(new CommandBinding(Commands.FitToPageHeight, CommandFitToHeight_Executed, CommandPrint_CanExecute));
			CommandBindings.Add(new CommandBinding(Commands.FitToPageWidth, CommandFitToWidth_Executed, CommandPrint_CanExecute));

			// Must follow InitializeComponent, because the property callbacks it triggers touch
			// ivrActualPage and canvasPage.
			NewSettingsForPreview();
		}

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			// Resets to 100% but leaves fitDimension_ unchanged, so the next resize fits the page
			// again.
			if(e.MiddleButton == MouseButtonState.Pressed &&
				Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				Zoom = 1;
			}
			base.OnPreviewMouseDown(e);
		}

		protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
		{
			if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
			{
				// NaN marks any other modifier mix, such as Ctrl+Alt; that case returns without
				// calling the base handler.
				double newZoom = double.NaN;
				if(Keyboard.Modifiers == ModifierKeys.Control)
				{
					// The integer division runs first: one 120 notch gives 120/12 = 10, which is a
					// 0.1 step (0.01 with Shift); deltas below 12 truncate to 0.
					newZoom = Zoom + e.Delta / 12 / 100d;
				}
				else
				if(Keyboard.Modifiers.HasFlag(ModifierKeys.Control) &&
					Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
				{
					newZoom = Zoom + e.Delta / 12 / 1000d;
				}
				if(double.IsNaN(newZoom))
					return;

				// Manual zoom drops the fit mode so that a later resize does not override it.
				FitTo(FitDimension.None);
				Zoom = newZoom;
				e.Handled = true;
			}
			else
			if(Keyboard.Modifiers == ModifierKeys.None)
			{
				// Without modifiers, wheeling past the bottom of the scroll area opens the next
				// page at its top, and wheeling past the top opens the previous page at its end.
				if(e.Delta < 0)
				{
					if(scroll.VerticalOffset >= scroll.ScrollableHeight && ActualPage < NumberOfPages)
					{
						++ActualPage;
						scroll.ScrollToHome();
						e.Handled = true;
					}
				}
				else
				{
					if(scroll.VerticalOffset <= 0 && ActualPage > 1)
					{
						--ActualPage;
						scroll.ScrollToEnd();
						e.Handled = true;
					}
				}
			}
			base.OnMouseWheel(e);
		}

		private void dw_Loaded(object sender, RoutedEventArgs e)
		{
			// Restores the whole-page fit, since a FitTo during construction sees zero layout
			// sizes and falls back to None.
			FitTo(FitDimension.WidthAndHeight);
		}

		private void scroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
		{
			// Keeps the point under the mouse roughly fixed while zooming: with 200 px of extra
			// width, an 800 px viewport and the mouse at x=600, the share is 0.5+200/800=0.75, so
			// the offset grows by 150; with the mouse outside, the view returns to the top-left.
			if(e.ExtentHeightChange != 0 || e.ExtentWidthChange != 0)
			{
				Point mousePosition = Mouse.GetPosition(scroll);
				if(mousePosition.X < 0 || mousePosition.X > scroll.ActualWidth ||
					mousePosition.Y < 0 || mousePosition.Y > scroll.ActualHeight)
				{
					scroll.ScrollToHome();
				}
				else
				{
					double addX = e.ExtentWidthChange * (0.5 + (mousePosition.X - e.ViewportWidth / 2) / e.ViewportWidth);
					double addY = e.ExtentHeightChange * (0.5 + (mousePosition.Y - e.ViewportHeight / 2) / e.ViewportHeight);
					scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + addX);
					scroll.ScrollToVerticalOffset(scroll.VerticalOffset + addY);
				}
			}
		}

		private void cbZoom_LostFocus(object sender, RoutedEventArgs e)
		{
			cbZoom.UpdateDefaultStyle();
		}

		private void cbZoom_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Tab || e.Key == Key.Return)
			{
				// Moves focus to the window, then re-reads the bound value so the box shows the
				// zoom that was actually kept after coercion.
				Focus();
				Keyboard.Focus(this);

				cbZoom.GetBindingExpression(ComboBox.TextProperty)?.UpdateTarget();
				e.Handled = true;
			}
		}

		private void tboxPageNumber_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if(e.Key == Key.Tab || e.Key == Key.Return)
			{
				// Re-reads the bound value so an out-of-range entry shows the page number that was
				// actually kept.
				tboxPageNumber.MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous));
				tboxPageNumber.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
				e.Handled = true;
			}
		}

		private void tboxPageNumber_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			tboxPageNumber.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
		}

		private void gridOwningScroll_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			FitTo(fitDimension_);
		}

		private void XPSDocumentWriter_WritingProgressChanged_Async(object sender, WritingProgressChangedEventArgs e)
		{
			// Queued onto the window's dispatcher because it touches ldp_ and the progress window;
			// only page-level events count, so page 3 of 12 shows "3/12" and 25%.
			Dispatcher.BeginInvoke
			(
				DispatcherPriority.DataBind
				, new Action
					(
						() =>
						{
							if(e.WritingLevel != WritingProgressChangeLevel.FixedPageWritingProgress)
								return;

							int pageCount = ldp_.PageCount;
							lock(padlockDWProgress_)
								if(dwProgress_ != null && pageCount >= 1)
								{
									dwProgress_.ProgressMessage = string.Format("{0}/{1}", e.Number, pageCount);
									dwProgress_.ProgressValue = e.Number * 100d / pageCount;
								}
						}
					)
			);
		}

		private void XPSDocumentWriter_WritingCancelled(object sender, WritingCancelledEventArgs e)
		{
			// Cancellation only releases the job; no message is shown.
			XPSDocumentWriterEnd(sender as XpsDocumentWriter);
		}

		private void XPSDocumentWriter_WritingCompleted_Async(object sender, WritingCompletedEventArgs e)
		{
			XpsDocumentWriter writer = sender as XpsDocumentWriter;
			if(writer == null)
				return;

			// Teardown comes first, so the progress dialog closes and the ShowDialog in
			// CommandPrint_Executed returns before any error box; on success the preview closes,
			// and on error it stays open.
			XPSDocumentWriterEnd(writer);

			if(e.Cancelled)
				return;

			if(e.Error != null)
			{
				MessageBox.Show(string.Format(
						"{0}{1}{2}{3}"
						, EnumToString.GetText(MSG.PRINTING_ERROR)
						, Environment.NewLine
						, Environment.NewLine
						, e.Error.Message
					)
				, printTitle_.Text
				, MessageBoxButton.OK
				, MessageBoxImage.Hand)
				;
				return;
			}
			Close();
		}

		private void CommandPrint_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			XpsDocumentWriter writer = null;
			// The lock covers only this check, which allows one job at a time and nothing before a
			// paginator exists.
			lock(padlockDWProgress_)
				if(xpsWritter_ != null || ldp_ == null)
					return;

			try
			{
				// Names the job in the printer queue.
				printDialog_.PrintQueue.CurrentJobSettings.Description = printTitle_.Text;
				writer = System.Printing.PrintQueue.CreateXpsDocumentWriter(printDialog_.PrintQueue);
				writer.WritingProgressChanged += XPSDocumentWriter_WritingProgressChanged_Async;
				writer.WritingCompleted += XPSDocumentWriter_WritingCompleted_Async;
				writer.WritingCancelled += XPSDocumentWriter_WritingCancelled;

				// The progress window exists before WriteAsync, so early callbacks find it; its
				// cancel action is the writer's CancelAsync.
				lock(padlockDWProgress_)
				{
					xpsWritter_ = writer;
					dwProgress_ = new UIdwProgress(writer.CancelAsync, printTitle_);
					dwProgress_.ColorScheme = ColorScheme;
					dwProgress_.Owner = this;
					dwProgress_.ShowInTaskbar = false;
					dwProgress_.ProgressMessage = string.Format("0/{0}", ldp_.PageCount);
				}

				writer.WriteAsync(ldp_, printDialog_.PrintTicket);
			}
			catch(Exception ex)
			{
				// The writer is still null if the failure came before it was created;
				// XPSDocumentWriterEnd then only clears the progress state.
				XPSDocumentWriterEnd(writer);
				MessageBox.Show(EnumToString.GetText(MSG.PRINTING_ERROR) + Environment.NewLine + Environment.NewLine + ex.Message
					, printTitle_.Text, MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			UIdwProgress dw;
			// Copied under the lock but shown outside it, because ShowDialog blocks and the
			// callbacks need the lock; a fast job may already have closed or nulled it.
			lock(padlockDWProgress_)
				dw = dwProgress_;
			if(dw != null && !dw.IsClosed)
				dw.ShowDialog();   // closed by XPSDocumentWriterEnd, or by its Cancel after writer.CancelAsync()
		}

		// the writer has finished, failed or been cancelled: it is released and the progress box is closed
		protected void XPSDocumentWriterEnd(XpsDocumentWriter writer)
		{
			if(writer != null)
			{
				writer.WritingProgressChanged -= XPSDocumentWriter_WritingProgressChanged_Async;
				writer.WritingCompleted -= XPSDocumentWriter_WritingCompleted_Async;
				writer.WritingCancelled -= XPSDocumentWriter_WritingCancelled;
			}

			lock(padlockDWProgress_)
			{
				// Cleared only when this writer is the current one, so an event from an earlier
				// writer cannot drop a newer job's reference.
				if(writer == xpsWritter_)
					xpsWritter_ = null;
				if(dwProgress_ != null && !dwProgress_.IsClosed)
					dwProgress_.Close();
				dwProgress_ = null;
			}
		}

		private void CommandZoom1_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			Zoom = 1;
			// Clearing the fit mode keeps 100% through later resizes.
			FitTo(FitDimension.None);
		}

		private void CommandFitToHeight_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// The toggle has already flipped on click, so unchecking it clears the fit mode.
			FitTo(tglFitToPageHeight.IsChecked == true ? FitDimension.Height : FitDimension.None);
		}

		private void CommandFitToWidth_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			FitTo(tglFitToPageWidth.IsChecked == true ? FitDimension.Width : FitDimension.None);
		}

		private void CommandPrint_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = uiLadder_?.ProjectData != null && printDialog_ != null;
		}

		private void CommandPrintSettings_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// The preview is rebuilt from the dialog's state even when the dialog is cancelled; on
			// OK with a usable queue, printing starts at once.
			var res = printDialog_.ShowDialog();
			NewSettingsForPreview();

			if(res == true && printDialog_.PrintQueue != null && !printDialog_.PrintQueue.IsInError && printDialog_.PrintTicket != null &&
				Commands.Print.CanExecute(null, null))
			{
				Commands.Print.Execute(null, null);
			}
		}

		protected void NewSettingsForPreview()
		{
			Range? rangeToPrint = null;
			// Converts to a 0-based range: user pages 2-4 give Range(1,3).
			switch(printDialog_.PageRangeSelection)
			{
				case PageRangeSelection.UserPages:
					rangeToPrint = new Range(printDialog_.PageRange.PageFrom - 1, printDialog_.PageRange.PageTo - 1);
					break;
				case PageRangeSelection.CurrentPage:
					// ActualPage is relative to the current paginator's range, so with a previous
					// range starting at 5 and page 2 shown, 5+2-1 gives 6; the first call uses
					// AllPages, so ldp_ is not read before it exists.
					int currentPage = ldp_.RequestedPagesToPrint.from + ActualPage - 1;
					rangeToPrint = new Range(currentPage, currentPage);
					break;
				case PageRangeSelection.AllPages:
					rangeToPrint = new Range(0, int.MaxValue);
					break;
			}

			// Twelfth of the printable width, floored: 720 gives 60.
			var minColWidth = (int)Math.Floor((printDialog_.PrintableAreaWidth / 12d));

			ldp_ =
				new LadderDocumentPaginator
				(
					uiLadder_?.ProjectData
					, UIColorSchemes.Classic
					, new UILDimensions
						(
							minColWidth
							, 6
							, 1
							, 4
						)
					, uiLadder_?.Settings
					, new Size(printDialog_.PrintableAreaWidth, printDialog_.PrintableAreaHeight)
					, rangeToPrint
				)
				;

			// Setting NumberOfPages resets ActualPage and redraws through its callback; when both
			// the count and the page are unchanged, neither callback fires, so the page is redrawn
			// here, except when the page is 0 because there are no pages.
			int oldNumberOfPages = NumberOfPages;
			int oldActualPage = ActualPage;
			NumberOfPages = ldp_.PageCount;
			ActualPage = 1;
			if(NumberOfPages == oldNumberOfPages && ActualPage == oldActualPage && ActualPage >= 1)
				SetPageToCanvas();
		}

		protected void SetPageToCanvas()
		{
			// The previous page visual is removed before the new one is added, since a visual can
			// have only one parent.
			canvasPage.Children.Clear();

			// ActualPage is 1-based; GetPage is 0-based.
			var page = ldp_.GetPage(ActualPage - 1);

			if(page != null && page != DocumentPage.Missing)
			{
				// The canvas takes the full page size and the visual sits at its content-box
				// offset, so the margins show as they will print.
				canvasPage.Width = page.Size.Width;
				canvasPage.Height = page.Size.Height;
				canvasPage.InvalidateMeasure();
				var v = page.Visual as UIElement;
				if(v != null)
				{
					Canvas.SetLeft(v, page.ContentBox.Left);
					Canvas.SetTop(v, page.ContentBox.Top);
					canvasPage.Children.Add(v);
				}
			}
			else
			{
				// With no page, a blank canvas of printable size keeps FitTo working on real
				// dimensions.
				canvasPage.Width = printDialog_.PrintableAreaWidth;
				canvasPage.Height = printDialog_.PrintableAreaHeight;
				canvasPage.InvalidateMeasure();
			}

			// The new page may differ in size, so the fit is recomputed.
			FitTo(fitDimension_);
			canvasPage.InvalidateVisual();
		}

		public void FitTo(FitDimension fd)
		{
			// Targets 99% of the available area, against the page plus 12 px on each axis.
			double gridHeight = gridOwningScroll.ActualHeight * 0.99;
			double gridWidth = gridOwningScroll.ActualWidth * 0.99;
			double pageHeight = canvasPage.Height + 12;
			double pageWidth = canvasPage.Width + 12;

			// An invalid mode or an unmeasured layout (zero size before loading) resets to None
			// and unchecks both toggles.
			if
				(
					(int)fd <= 0 || (int)fd > (int)FitDimension.WidthAndHeight ||
					pageHeight < 2 || pageWidth < 2 ||
					Utils.IsNotInInterval(gridHeight, 1, double.MaxValue) ||
					Utils.IsNotInInterval(gridWidth, 1, double.MaxValue)
				)
			{
				tglFitToPageHeight.IsChecked = false;
				tglFitToPageWidth.IsChecked = false;
				fitDimension_ = FitDimension.None;
				return;
			}

			double newZoom = -1;
			fitDimension_ = fd;
			if(fd == FitDimension.Height)
			{
				// If fitting the height makes the page too wide, a horizontal scrollbar will take
				// height, so its height is subtracted.
				newZoom = gridHeight / pageHeight;
				if(pageWidth * newZoom > gridWidth)
				{
					newZoom = ( gridHeight - SystemParameters.HorizontalScrollBarHeight ) / pageHeight;
				}

				tglFitToPageHeight.IsChecked = true;
				tglFitToPageWidth.IsChecked = false;
			}
			else
			if(fd == FitDimension.Width)
			{
				// The same idea as the Height branch, with the vertical scrollbar's width.
				newZoom = gridWidth / pageWidth;
				if(pageHeight * newZoom > gridHeight)
				{
					newZoom = ( gridWidth - SystemParameters.VerticalScrollBarWidth ) / pageWidth;
				}

				tglFitToPageHeight.IsChecked = false;
				tglFitToPageWidth.IsChecked = true;
			}
			else
			if(fd == FitDimension.WidthAndHeight)
			{
				// Fits the width first, and falls back to the height when the page then overflows
				// vertically.
				newZoom = gridWidth / pageWidth;
				if(pageHeight * newZoom > gridHeight)
				{
					newZoom = gridHeight / pageHeight;
					if(pageWidth * newZoom > gridWidth)
					{
						newZoom = ( gridHeight - SystemParameters.HorizontalScrollBarHeight ) / pageHeight;
					}
				}

				tglFitToPageHeight.IsChecked = false;
				tglFitToPageWidth.IsChecked = false;
			}

			// Stays -1 only when no branch ran; the accepted value is still clamped by Zoom's
			// coerce callback.
			if(newZoom > 0)
			{
				Zoom = newZoom;
			}
		}
	}
}

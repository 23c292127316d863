/*
 * Prints a ladder project: PrintManager asks for a printer and a page range, then opens a modal
 * preview whose print command sends the pages to that printer. LadderDocumentPaginator cuts the
 * ladder's rungs into page-sized ranges when it is built or when its page size changes, and it
 * renders one page on demand as a canvas holding a ladder renderer and a footer.
 * LadderFixedDocument pulls every requested page from the paginator up front and wraps each one in
 * a FixedPage so a DocumentViewer can show it. Page numbers given to the paginator are relative to
 * the requested range, not to the whole document.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Printing;
using UTILS;
using ElnoNex.UI;

namespace ElnoNex
{
	public static class PrintManager
	{
		[STAThread]
		public static bool PrintUILadder(UILadder uil)
		{
			// Returns false when there is nothing to print or the dialog is cancelled. Returns
			// true once the preview window is closed, whether or not printing was chosen.
			if(uil == null) { return false; }

			var printDialog = new PrintDialog();

			// Configure Print Dialog
			printDialog.SelectedPagesEnabled = false;
			printDialog.UserPageRangeEnabled = true;
			printDialog.CurrentPageEnabled = false;
			printDialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);

			// Show the printer dialog
			if (printDialog.ShowDialog() != true)
			{
				return false;
			}

			Range? reqRange = null;
			if(printDialog.PageRangeSelection == PageRangeSelection.UserPages)
			{
				// The dialog counts pages from 1 while the paginator counts from 0, so a request
				// for pages 2 to 4 becomes 1..3.
				reqRange = new Range(printDialog.PageRange.PageFrom - 1, printDialog.PageRange.PageTo - 1);
			}
			
			// The first dimension is the printable width divided by 12 and floored, so a width of
			// 793.7 gives 66.
			var dimPrint = new UILDimensions((int)Math.Floor(printDialog.PrintableAreaWidth / 12), 6, 1, 4);

			var ldp = new LadderDocumentPaginator(uil.ProjectData, UIColorSchemes.Classic, dimPrint, uil.Settings, new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight), reqRange);

			DocumentViewer documetViewer = new DocumentViewer()
			{
				Document = new LadderFixedDocument(ldp)
			};

			string strPrjName = uil.ProjectData?.ProjectName ?? "Project";

			// add print command functionality
			var wpfPrintWindow = new Window();
			// Binds Print inside the viewer to the dialog already confirmed, so printing from the
			// preview reuses its printer and ticket.
			CommandBinding commandBinding1 = new CommandBinding(
										ApplicationCommands.Print,
										(s, e) => { printDialog.PrintDocument(documetViewer.Document.DocumentPaginator, string.Format("FS Ladder - {0}", strPrjName)); },
										(s, e) => { e.CanExecute = true; });
			documetViewer.CommandBindings.Add(commandBinding1);

			// show document
			wpfPrintWindow.Content = documetViewer;
			EnJpText etTitle = new EnJpText(string.Format("{0} - Print Preview", strPrjName), string.Format("{0} - 印刷プレビュー", strPrjName));
			wpfPrintWindow.Title = etTitle.Text;
			// ShowDialog blocks until the preview is closed.
			wpfPrintWindow.ShowDialog();
			return true;
		}
	}

	public class LadderDocumentPaginator : DocumentPaginator
	{
		Size pageSize_;
		Rect rectPageContent_;

		/// <summary>
		/// Holds one Range of rung indexes per page, in page order; it is null when no pages could
		/// be laid out.
		/// </summary>
		List<Range> rungRangesPage_;

		ProjectData pd_;
		UIColorScheme cs_;
		UILDimensions dim_;
		UILSettings set_;
		Thickness pageMargin_;

		/// <summary>
		/// Holds the requested pages as indexes into rungRangesPage_; PageCount and GetPage work
		/// relative to its start.
		/// </summary>
		Range rReqPagesToPrint_;

		public LadderDocumentPaginator(ProjectData pd, UIColorScheme cs, UILDimensions dim, UILSettings set, Size pageSize, Range? reqPagesToPrint)
		{
			this.pageSize_ = pageSize;
			this.cs_ = cs;
			this.dim_ = dim;
			this.set_ = set;
			this.pd_ = pd;
			this.pageMargin_ = new Thickness(10);

			// countPages must run first, because the requested range is clipped against the page
			// count it produces.
			countPages();

			int totalPagesLength = rungRangesPage_?.Count ?? 0;

			rReqPagesToPrint_ = reqPagesToPrint == null ? new Range(0, totalPagesLength - 1) : new Range(0, totalPagesLength - 1).GetSubRange(reqPagesToPrint.Value.from, reqPagesToPrint.Value.Length);
		}

		public override DocumentPage GetPage(int pageNumber)
		{
			UILadderRenderer ladderRenderer;
			Canvas canvas;
			TextBlock textBlock;
			Range pageRange;
			Grid footerGrid;
			ColumnDefinition columnDefinition0, columnDefinition1, columnDefinition2;

			if (isSettingsWrong() || Utils.IsNotInInterval(pageNumber, 0, rReqPagesToPrint_.Length - 1))
			{
				return DocumentPage.Missing;
			}
			// Shifts from the requested range to the whole document: with pages 2..4 requested,
			// pageNumber 0 renders page 2 and its footer reads 3/total.
			pageNumber += rReqPagesToPrint_.from;

			if (rungRangesPage_ == null || rungRangesPage_.Count < 1 || Utils.IsNotInInterval(pageNumber, 0, rungRangesPage_.Count - 1))
			{
				return DocumentPage.Missing;
			}
			pageRange = rungRangesPage_[pageNumber];

			footerGrid = new Grid();
			footerGrid.UseLayoutRounding = true;
			columnDefinition0 = new ColumnDefinition();
			columnDefinition0.Width = new GridLength(0, GridUnitType.Auto);
			columnDefinition1 = new ColumnDefinition();
			columnDefinition1.Width = new GridLength(1, GridUnitType.Star);
			columnDefinition2 = new ColumnDefinition();
			columnDefinition2.Width = new GridLength(0, GridUnitType.Auto);
			footerGrid.ColumnDefinitions.Add(columnDefinition0);
			footerGrid.ColumnDefinitions.Add(columnDefinition1);
			footerGrid.ColumnDefinitions.Add(columnDefinition2);

			canvas = new Canvas()
			{
				Height = rectPageContent_.Height,
				Width = rectPageContent_.Width
			};

			// The renderer sits below a gap of one comment-rung height.
			ladderRenderer = new UILadderRenderer(pd_?.ldr, pageRange, false, dim_, set_, cs_);
			Canvas.SetTop(ladderRenderer, dim_.CommentRungMinSize.Height);
			canvas.Children.Add(ladderRenderer);

			Thickness thicknessMargin = new Thickness(3, 1, 3, 1);

			textBlock = new TextBlock(new Run(string.Format("{0}/{1}", pageNumber + 1, rungRangesPage_.Count)));
			textBlock.FontSize = dim_.FontSize;
			textBlock.HorizontalAlignment = HorizontalAlignment.Left;
			textBlock.Margin = thicknessMargin;
			Grid.SetColumn(textBlock, 0);
			footerGrid.Children.Add(textBlock);

			// pd_ is not null here, because isSettingsWrong already checked pd_.ldr.
			textBlock = new TextBlock(new Run(pd_.ProjectName));
			textBlock.FontSize = dim_.FontSize;
			textBlock.HorizontalAlignment = HorizontalAlignment.Center;
			textBlock.Margin = thicknessMargin;
			Grid.SetColumn(textBlock, 1);
			footerGrid.Children.Add(textBlock);

			textBlock = new TextBlock(new Run(DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
			textBlock.FontSize = dim_.FontSize;
			textBlock.HorizontalAlignment = HorizontalAlignment.Right;
			textBlock.Margin = thicknessMargin;

			Grid.SetColumn(textBlock, 2);
			footerGrid.Children.Add(textBlock);

			footerGrid.Width = rectPageContent_.Width;
			footerGrid.Height = rectPageContent_.Height;

			canvas.Children.Add(footerGrid);

			// The canvas is laid out to the content rectangle before it is returned, so the page
			// carries a sized visual.
			canvas.Measure(rectPageContent_.Size);
			canvas.Arrange(rectPageContent_);

			return new DocumentPage(canvas, pageSize_, new Rect(pageSize_), rectPageContent_);
		}

		public override bool IsPageCountValid => true;
		public override int PageCount { get { return rReqPagesToPrint_.Length; } }
		public override Size PageSize
		{
			get { return pageSize_; }
			set
			{
				if (value == pageSize_) { return; }

				pageSize_ = value;
				// Changing the size lays out all pages again from the new content rectangle.
				countPages();
			}
		}

		public Range RequestedPagesToPrint
		{
			get { return rReqPagesToPrint_; }
			set
			{
				if (value == rReqPagesToPrint_) { return; }

				rReqPagesToPrint_ = value;
				int totalPagesLength = rungRangesPage_?.Count ?? 0;
				// The new value is clipped to the existing pages with GetSubRange, using its start
				// and length.
				rReqPagesToPrint_ = new Range(0, totalPagesLength - 1).GetSubRange(value.from, value.Length);
			}
		}

		public override IDocumentPaginatorSource Source { get { return null; } }

		void countPages()
		{
			// Lays out pages from scratch. The content rectangle is the page minus the margins,
			// and it must be set before isSettingsWrong reads it.
			rungRangesPage_?.Clear();
			rungRangesPage_ = null;

			rectPageContent_ = new Rect(pageMargin_.Left, pageMargin_.Top, pageSize_.Width - pageMargin_.Left - pageMargin_.Right, pageSize_.Height - pageMargin_.Top - pageMargin_.Bottom);

			if (isSettingsWrong())
			{
				return;
			}

			IReadOnlyList<Rung> rungs = pd_?.ldr?.AllRungs_;
			if (rungs == null || rungs.Count < 1)
			{
				return;
			}

			rungRangesPage_ = new List<Range>();

			bool isNewRange = true;
			double rTotalHeight = 0;
			Range rRungRange = new Range();

			double rHeightOfDefaultRung = dim_.RungSize.Height;
			double rHeightOfBlockRung_ = dim_.CommentRungMinSize.Height;

			for (int numOfRung = 0; numOfRung < rungs.Count; numOfRung++)
			{
				if (isNewRange)
				{
					rTotalHeight = 3 * rHeightOfBlockRung_; // for header, footer and temporaire overshoot
					rRungRange.from = numOfRung;
					rRungRange.to = numOfRung;
					isNewRange = false;
				}

				Rung rung = rungs[numOfRung];
				if (rung == null)
				{
					continue;
				}

				// Example: with a content height of 1000 and a comment-rung height of 50, a page
				// starts at 150. Rungs of 200 bring it to 350, 550, 750 and 950, and the fifth
				// would reach 1150, so the page holds four rungs.
				rTotalHeight += rung is DynamicHeightRung dhr ? dim_.GetDynamicRungHeight(dhr.NumberOfLines) : rHeightOfDefaultRung;
				if (rTotalHeight > rectPageContent_.Height)
				{
					// overshoot. -> gen page range
					--numOfRung;
					// Stepping back makes the loop retry the rung that did not fit, as the first
					// rung of the next page.
					isNewRange = true;

					// is no page selected? EXIT!
					if (numOfRung < rRungRange.from)
					{
						// A rung that overshoots even an empty page stops the layout, keeping only
						// the pages already added.
						return;
					}

					// set page range
					rungRangesPage_.Add(rRungRange);
				}
				else
				{
					// no overshoot . -> fill up page with rungs
					rRungRange.to = numOfRung;
				}
			}

			// show the rest with ladder numbering from earlyer rung
			rungRangesPage_.Add(rRungRange);
		}

		protected Line getLine()
		{
			// Builds a dashed horizontal line at half the side wire thickness, inset by half that
			// thickness at both ends.
			return new Line()
			{
				X1 = dim_.Side + dim_.WireSideThickness / 2,
				X2 = dim_.RungSize.Width - dim_.WireSideThickness / 2,
				Y1 = dim_.WireSideThickness / 2,
				Y2 = dim_.WireSideThickness / 2,
				Stroke = cs_.BrushGridLine,
				StrokeThickness = dim_.LineGridThickness,
				StrokeDashArray = new DoubleCollection(new double[] { 2, 3 }),
				StrokeDashOffset = dim_.WireSideThickness / 2,
				HorizontalAlignment = HorizontalAlignment.Center
			};
		}

		protected bool isSettingsWrong()
		{
			IReadOnlyList<Rung> rungs = pd_?.ldr?.AllRungs_;
			if (rungs == null || rungs.Count < 1 || dim_ == null || cs_ == null || set_ == null)
			{
				return true;
			}
			// Settings also count as wrong when a block height plus the largest comment-rung
			// height exceeds the content height.
			return dim_.BlockSize.Height + dim_.CommentRungMaxSize.Height > rectPageContent_.Height;
		}
	}

	// https://social.msdn.microsoft.com/Forums/vstudio/en-US/1def717e-4506-47c4-8429-05630630cf7e/how-to-use-printdialog-to-preview-a-fixeddocumentsequence?forum=wpf
	class LadderDocumentPaginatorSource : IDocumentPaginatorSource
	{
		/// <summary>
		/// Only exposes the given paginator as an IDocumentPaginatorSource.
		/// </summary>
		public LadderDocumentPaginatorSource(LadderDocumentPaginator ldp)
		{
			this.DocumentPaginator = ldp;
		}

		#region IDocumentPaginatorSource Members

		public DocumentPaginator DocumentPaginator { get; }
		#endregion
	}

	class LadderFixedDocument : FixedDocument
	{
		public LadderFixedDocument(LadderDocumentPaginator ldp)
		{
			this.DocumentPaginator = ldp;
			// this.Pages is the iterator below, which hides FixedDocument.Pages; each page it
			// yields is added to the real collection here.
			foreach (var pageContent in this.Pages)
			{
				base.Pages.Add(pageContent);
			}
		}

		public DocumentPaginator DocumentPaginator { get; }

		public IEnumerable<PageContent> Pages
		{
			get
			{
				for (int i = 0; i < this.DocumentPaginator.PageCount; ++i)
				{
					var pageContent = new PageContent();
					var fixedPage = new FixedPage();
					var documentPage = this.DocumentPaginator.GetPage(i);
					// The first missing page ends the document early.
					if (documentPage == null || documentPage == DocumentPage.Missing)
					{ break; }
					var cloned = documentPage.Visual as UIElement;
					fixedPage.Width = documentPage.Size.Width;
					fixedPage.Height = documentPage.Size.Height;
					if (cloned != null)
					{
						fixedPage.Children.Add(cloned);
					}

					// The FixedPage is sized and laid out to the full page before it is attached
					// to its PageContent.
					fixedPage.Measure(documentPage.Size);
					fixedPage.Arrange(new Rect(new Point(0, 0), documentPage.Size));
					fixedPage.UpdateLayout();
					((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
					yield return pageContent;
				}
			}
		}
	}
}

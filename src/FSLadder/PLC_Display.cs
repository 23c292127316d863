/*
 * A WinForms control that shows a list of bytes as dot-matrix characters, drawn from the settings
 * in dchs_. Every change to the characters, the settings or the limit goes through Revise, which
 * resizes the control to fit the current count and repaints it. The same bytes can be read back as
 * a little-endian integer or as an N operand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElnoNex
{
	public class PLC_Display : Control
	{
		private DisplayCharSettings dchs_;
		public PLC_Display()
		{
			dchs_ = new DisplayCharSettings();
			dchs_.bOn = Brushes.Black;
			dchs_.bOff = Brushes.DarkKhaki;
			dchs_.background = Brushes.YellowGreen;
			dchs_.dotSize = new Size(4, 4);
			dchs_.spaceBetweenDots = 1;
			dchs_.spaceBetweenChars = 4;

			Revise();
		}

		private List<byte> chars_ = new List<byte>();
		private int maxChars_ = 4;

		public List<byte> Chars_
		{
			get { return chars_; }
			set 
			{
				// A new list is taken as it is, even if it holds more entries than maxChars_.
				chars_ = value;
				Revise();

			}
		}
		private DisplayCharSettings DCHS_
		{
			get { return dchs_; }
			set 
			{ 
				dchs_ = value;
				Revise();
			}
		}
		public int MaxChars_
		{
			get { return maxChars_; }
			set 
			{
				maxChars_ = value;
				if(maxChars_ < 1) 
				{
					// A limit below 1 drops the list entirely. IsEmpty_ then reports true, and
					// AddChar refuses to add.
					chars_ = null;
				}
				else
				{
					// Surplus characters are removed from the end, which keeps the low-order
					// bytes.
					while (chars_ != null && chars_.Count > maxChars_)
					{
						chars_.RemoveAt(chars_.Count - 1);
					}
				}
				Revise();
			}
		}
		public bool IsEmpty_
		{
			get { return chars_ == null || chars_.Count < 1; }
		}

		public void SetCharsFromN(int n, bool is32bit)
		{
			int size = is32bit ? 4 : 2;
			if(chars_==null)
			{//new
				chars_ = new List<byte>();
			}
			else
			{//reset
				chars_.Clear();
			}
			for (int i = 0; i < size; i++)
			{
				// Bytes are stored little-endian: n=0x1234 with is32bit false gives [0x34, 0x12].
				// maxChars_ is not applied here.
				byte tmp = (byte)(n >> (i * 8));
				chars_.Add(tmp);
			}
			Revise();
		}

		public void AddChar(byte ch)
		{
			if (maxChars_ < 1) return;
			if (chars_ == null) chars_ = new List<byte>();
			// A character added when the list is already full is silently ignored.
			if (chars_.Count < maxChars_)
			{
				chars_.Add(ch);
				Revise();
			}
		}

		public void RemoveLastChar()
		{
			if(chars_ == null || chars_.Count < 1) return ;
			chars_.RemoveAt(chars_.Count - 1);
			Revise();
		}

		public void RemoveAllChars()
		{
			if (chars_ == null) return;
			chars_.Clear();
			Revise();
		}

		public void Revise()
		{
			if (dchs_ == null)
			{
				Size = new Size(0, 0);
			}
			// A null or empty list counts as zero characters, so the control shrinks to the size
			// that getSizeOfCHARs gives for 0.
			int num = 0;
			if (chars_ != null && chars_.Count > 0)
			{
				num = chars_.Count;
			}
			
			int w, h;
			PLC_DisplayUtils.getSizeOfCHARs(num, dchs_, out w, out h);
			Size = new Size(w, h);
			Invalidate();

		}

		public PLC_Operand GetResultOp()
		{
			PLC_Operand ret= new PLC_Operand(PLC_Operand.OpType.N, 0, false);
			if (chars_ == null || chars_.Count < 1) return ret;
			// Only the first four bytes are combined, with low byte first, matching SetCharsFromN.
			// Three or four bytes mark the operand as long.
			int num = Math.Min(chars_.Count, 4);
			uint tmp = 0;
			for (int i = 0; i < num; i++)
			{
				// The value is built in a uint and then cast to int, so a top byte of 0x80 or more
				// yields a negative value.
				tmp |= ((uint)chars_[i]) << (8 * i);
			}
			ret.Value_ =(int)tmp;		
			ret.IsLong_ = num > 2;

			return ret;
		}
		public int GetResultN()
		{
			if (chars_ == null || chars_.Count < 1) return 0;
			int num = Math.Min(chars_.Count, 4);
			uint tmp = 0;
			for (int i = 0; i < num; i++)
			{
				tmp |= ((uint)chars_[i]) << (8 * i);
			}
			return (int)tmp;
		}
		
		protected override void OnPaint(PaintEventArgs e)
		{
			if (chars_ == null || chars_.Count < 1 || dchs_ == null) return;

			Graphics g = e.Graphics;

			int w, h;
			PLC_DisplayUtils.getSizeOfCHARs(chars_.Count, dchs_, out w, out h);

			// This is one character cell's horizontal step: five dots, four gaps and the gap
			// between characters. dotSize 4, dot gap 1 and character gap 4 give 28 px.
			int delta = 5 * dchs_.dotSize.Width + 4 * dchs_.spaceBetweenDots + dchs_.spaceBetweenChars;
			// The character block is centred in the control, whose size may differ from the
			// block's size.
			int xmin = (Size.Width - w) / 2, ymin = (Size.Height - h) / 2;
			g.FillRectangle(dchs_.background, xmin, ymin, w, h);
			for (int i = 0; i < chars_.Count; i++)
			{
				int y = ymin + dchs_.spaceBetweenChars;
				int x = xmin + i * delta + dchs_.spaceBetweenChars;
				PLC_DisplayUtils.drawCHAR(g, chars_[i], x, y, dchs_);
			}

		}

		

	}
}

/*
 * An owner-drawn tooltip that, for an instruction whose first operand is an N constant, draws the
 * constant as dot-matrix characters under the normal text. Setting Ins_ works out whether to show
 * the value, its value and its width. Popup then enlarges the tip, and Draw paints the text and
 * the characters. The static switch turns the feature off for every instance.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace ElnoNex
{
	public class PLC_DisplayToolTip : ToolTip
	{
		public PLC_DisplayToolTip()
		{
			OwnerDraw = true;
			this.Popup += new PopupEventHandler(OnPopup);
			this.Draw += new DrawToolTipEventHandler(OnDraw);
			UseAnimation = false;
			UseFading = false;
			InitialDelay = 200;

			n_ = 0;
			is32bit_ = false;
			isShowN_ = false;
			Ins_ = null;

			dchs_ = new DisplayCharSettings();
			dchs_.bOn = Brushes.Black;
			dchs_.bOff = Brushes.DarkKhaki;
			dchs_.background = Brushes.YellowGreen;
			dchs_.dotSize = new Size(3, 3);
			dchs_.spaceBetweenDots = 1;
			dchs_.spaceBetweenChars = 4;
		}

		private int n_;
		private bool isShowN_;
		private bool is32bit_;
		private PLC_Instruction ins_;
		private static bool isEnabledShowN_ = true;
		private DisplayCharSettings dchs_;

		public static bool EnableShowNValue_
		{
			get { return isEnabledShowN_; }
			set { isEnabledShowN_ = value; }
		}
		public bool ShowNValue_
		{
			get { return isShowN_; }
		}
		public int NValue_
		{
			get { return n_; }
		}
		public bool Is32bit_
		{
			get { return is32bit_; }
		}
		public PLC_Instruction Ins_
		{
			get { return ins_; }
			set 
			{ 
				ins_ = value;
				// Early exits clear only isShowN_; n_ and is32bit_ keep their earlier values but
				// are not used while the flag is false.
				if(ins_ == null || !PLC_Instruction.GroupDisplayChars_.Contains(ins_.Type_))
				{
					isShowN_ = false;
					return;
				}
				PLC_Operand o = ins_.Oper1_;
				if(o == null || o.Type_ != PLC_Operand.OpType.N)
				{
					isShowN_ = false;
					return;
				}
				is32bit_ = o.IsLong_;
				n_ = o.Value_;
				// For MOV, a long destination operand makes the value display as 32-bit, even when
				// the N source is short.
				if(ins_.Type_ == PLC_Instruction.InsType.MOV)
				{
					PLC_Operand opd = ins_.Oper2_;
					if (opd != null)
					{
						is32bit_ = is32bit_ | opd.IsLong_;
					}
				}
				
				isShowN_ = true;
			}
		}


		#region DLG_DISPLAYCHARS

		private  void OnPopup(object sender, PopupEventArgs e)
		{
			if (isEnabledShowN_ && ShowNValue_)
			{
				int w, h;
				PLC_DisplayUtils.getSizeOfCHARs(Is32bit_, dchs_, out w, out h);
				// The width becomes at least the character block plus 8 px, and the height grows
				// by the block plus 8 px, which leaves room below the text.
				e.ToolTipSize = new Size(Math.Max(e.ToolTipSize.Width, w+8), e.ToolTipSize.Height + h+8);
			}
		}

		private  void OnDraw(object sender, DrawToolTipEventArgs e)
		{
			e.DrawBackground();
			e.DrawBorder();
			if (!isEnabledShowN_ || !isShowN_)
			{
				e.DrawText(TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				return;
			}

			// When the value is shown, the text is drawn with default flags, which put it at the
			// top left instead of centred, so it stays clear of the characters below.
			e.DrawText(TextFormatFlags.Default);
			Graphics g = e.Graphics;
			int w, h;
			PLC_DisplayUtils.getSizeOfCHARs(Is32bit_, dchs_, out w, out h);
			int xmin = ((e.Bounds.X + e.Bounds.Width) - w) / 2;
			// The character block sits 4 px above the bottom of the tip and is centred
			// horizontally.
			int ymin = (e.Bounds.Y + e.Bounds.Height) - h - 4;
			PLC_DisplayUtils.drawCHARsFromN(g, n_, Is32bit_, xmin, ymin, dchs_);
		}

		#endregion

	}
}

using System.Drawing;

namespace ElnoNex
{
	// Look of the smartPLC display characters drawn by PLC_DisplayUtils (Windows Forms / GDI+)
	public class DisplayCharSettings
	{
		public Brush bOn;				// dot on
		public Brush bOff;				// dot off
		public Brush background;		// area around the characters
		public Size dotSize;			// size of one dot
		public int spaceBetweenDots;
		public int spaceBetweenChars;	// also the margin around the characters
	}

	// Drawing of the smartPLC display characters (ST7032-0D, English/Japan ROM) as 5x7 dots.
	// The codes are those of PLC_DisplayCharOperations: ASCII 0x20-0x7F (0x5C yen, 0x7E/0x7F arrows),
	// 0xA1-0xDF half-width katakana, 0xE0-0xFF symbols; the other codes show no dots.
	public static class PLC_DisplayUtils
	{
		/// <summary>
		/// Each character is 5 columns by 7 rows of dots.
		/// </summary>
		private const int DOTS_X = 5, DOTS_Y = 7;

		// 5 bytes per character, one byte per column from the left, bit 0 = top row
		private const string font20to7F_A0toFF =
			"000000000000005F00000007000700147F147F14242A7F2A12231308646236495522500005030000" + // 20-27
			"001C2241000041221C00082A1C2A0808083E08080050300000080808080800606000002010080402" + // 28-2F
			"3E5149453E00427F400042615149462141454B311814127F1027454545393C4A4949300171090503" + // 30-37
			"3649494936064949291E003636000000563600000008142241141414141441221408000201510906" + // 38-3F
			"324979413E7E1111117E7F494949363E414141227F4141221C7F494949417F090901013E41415132" + // 40-47
			"7F0808087F00417F41002040413F017F081422417F404040407F0204027F7F0408107F3E4141413E" + // 48-4F
			"7F090909063E4151215E7F09192946464949493101017F01013F4040403F1F2040201F7F2018207F" + // 50-57
			"63140814630304780403615149454300007F414115167C161541417F000004020102044040404040" + // 58-5F
			"000102040020545454787F484444383844444420384444487F3854545418087E090102081454543C" + // 60-67
			"7F0804047800447D40002040443D00007F10284400417F40007C041804787C080404783844444438" + // 68-6F
			"7C14141408081414187C7C080404084854545420043F4440203C4040207C1C2040201C3C4030403C" + // 70-77
			"44281028440C5050503C4464544C44000836410000007F0000004136080008082A1C08081C2A0808" + // 78-7F
			"0000000000705070000000000F01014040780000102040000000181800000A0A4A2A1E044434140C" + // A0-A7
			"201078040018084C483848487848484828187C08087C08281840484878405454547C001800584038" + // A8-AF
			"080808080801413D090710087C02010E0243221E42427E424222120A7F02423F02423E0A0A7F0A0A" + // B0-B7
			"084642221E0403423E02424242427E024F221F024A4A40201C4222122A46023F424A46064840201E" + // B8-BF
			"08464A321E0A4A3E09080E004E201E04453D0504007F08100044241F04044042424240422A122A06" + // C0-C7
			"22127B16220040201F0078000204783F44444444024242221E040204083032027F0232021222520E" + // C8-CF
			"002A2A2A40382422207040281028060A3E4A4A4A047F04140C4042427E404A4A4A4A7E040545251C" + // D0-D7
			"0F40201F007C007E40307E402010087E4242427E0E0242221E424240201802040102000705070000" + // D8-DF
			"384448304C2055545578785454542828545444207C4040207C38444C54247048444438384444447C" + // E0-E7
			"20403C04040404000E000000087A000A040A000018247E2410147F5440407C090505783845444538" + // E8-EF
			"7C48444438384444487C3C4A4A4A3C302810281858640464583C4140217C6355494141443C047C44" + // F0-F7
			"45291129453C4040407C14147C1412621E0A0A7A7E0A0E0A7E08082A080800000000007F7F7F7F7F";   // F8-FF

		/// <summary>
		/// 960 bytes: 96 characters for 0x20-0x7F, then 96 characters for 0xA0-0xFF, 5 bytes each.
		/// </summary>
		private static readonly byte[] font_ = NewFont();

		// dots of the character code: 5 columns, bit 0 = top row
		private static byte[] getCharColumns(byte ch)
		{
			var cols = new byte[DOTS_X];
			// Codes 0x20-0x7F take font entries 0-0x5F and codes 0xA0-0xFF take entries 0x60-0xBF;
			// code 0xA1 -> entry 0x61, bytes 485-489. Other codes keep the all-zero columns, so
			// all their dots are off.
			int idx = ch >= 0x20 && ch <= 0x7F ? ch - 0x20 : ch >= 0xA0 ? ch - 0xA0 + 0x60 : -1;
			if (idx >= 0)
				System.Array.Copy(font_, idx * DOTS_X, cols, 0, DOTS_X);
			return cols;
		}

		#region GDI+ (FS Ladder)

		public static void getSizeOfCHARs(bool is32bit, DisplayCharSettings dchs, out int w, out int h)
		{
			getSizeOfCHARs(is32bit ? 4 : 2, dchs, out w, out h);
		}

		// size of the area for numChars characters, with the margin spaceBetweenChars around them
		public static void getSizeOfCHARs(int numChars, DisplayCharSettings dchs, out int w, out int h)
		{
			w = h = 0;
			// Null settings or fewer than 1 character give a 0 x 0 area.
			if (dchs == null || numChars < 1)
				return;
			// Example: dot 2x2, spaceBetweenDots 1, spaceBetweenChars 3, 2 characters. Then
			// charWidth = 5*2+4*1 = 14, w = 3+2*(14+3) = 37, and h = 2*3+7*2+6*1 = 26.
			w = dchs.spaceBetweenChars + numChars * (charWidth(dchs) + dchs.spaceBetweenChars);
			h = 2 * dchs.spaceBetweenChars + DOTS_Y * dchs.dotSize.Height + (DOTS_Y - 1) * dchs.spaceBetweenDots;
		}

		// the 2 or 4 bytes of n as characters, the lowest byte first; x, y: top left corner of the area
		public static void drawCHARsFromN(Graphics g, int n, bool is32bit, int x, int y, DisplayCharSettings dchs)
		{
			if (g == null || dchs == null)
				return;
			int num = is32bit ? 4 : 2, w, h;
			getSizeOfCHARs(num, dchs, out w, out h);
			// The background is filled first so it shows through the gaps between the dots.
			g.FillRectangle(dchs.background, x, y, w, h);
			// The byte cast takes byte i of n; with is32bit false only the 2 low bytes are drawn.
			// The top offset spaceBetweenChars matches the margin counted in h.
			for (int i = 0; i < num; i++)
				drawCHAR(g, (byte)(n >> (i * 8)), x + dchs.spaceBetweenChars + i * (charWidth(dchs) + dchs.spaceBetweenChars), y + dchs.spaceBetweenChars, dchs);
		}

		// one character; x, y: its top left dot
		public static void drawCHAR(Graphics g, byte ch, int x, int y, DisplayCharSettings dchs)
		{
			if (g == null || dchs == null)
				return;
			byte[] cols = getCharColumns(ch);
			for (int c = 0; c < DOTS_X; c++)
			{
				for (int r = 0; r < DOTS_Y; r++)
				{
					// Off dots are painted too (bOff), so a character fully covers whatever was
					// drawn before at the same place.
					g.FillRectangle((cols[c] & (1 << r)) != 0 ? dchs.bOn : dchs.bOff,
						x + c * (dchs.dotSize.Width + dchs.spaceBetweenDots), y + r * (dchs.dotSize.Height + dchs.spaceBetweenDots),
						dchs.dotSize.Width, dchs.dotSize.Height);
				}
			}
		}

		private static int charWidth(DisplayCharSettings dchs)
		{
			return DOTS_X * dchs.dotSize.Width + (DOTS_X - 1) * dchs.spaceBetweenDots;
		}

		#endregion GDI+ (FS Ladder)

		#region WPF (ElnoNex, UIPLCDisplay)

		// size of the area for the 2 or 4 characters of N, with its margins
		public static System.Windows.Size GetSizeOfCharsOfN(bool is32bit, UI.DisplayCharSettings cs)
		{
			return GetSizeOfDisplay(cs, is32bit ? 4 : 2, 1);
		}

		// size of a display of rows x charsPerRow characters: a margin spaceBetweenChars left, spaceBetweenRows on top, and one after each character / row
		public static System.Windows.Size GetSizeOfDisplay(UI.DisplayCharSettings cs, int charsPerRow, int rows)
		{
			// Unlike the GDI+ size, the vertical margins use spaceBetweenRows: one on top plus one
			// after each row.
			if (cs == null || charsPerRow < 1 || rows < 1)
				return new System.Windows.Size(0, 0);
			return new System.Windows.Size(
				cs.spaceBetweenChars + charsPerRow * (charWidth(cs) + cs.spaceBetweenChars),
				cs.spaceBetweenRows + rows * (charHeight(cs) + cs.spaceBetweenRows));
		}

		// the 2 or 4 bytes of n as characters, the lowest byte first; topLeft: top left corner of the area (with its margins)
		public static void DrawCHARsFromN(System.Windows.Media.DrawingContext dc, int n, bool is32bit, System.Windows.Point topLeft, UI.DisplayCharSettings cs)
		{
			if (dc == null || cs == null)
				return;
			int num = is32bit ? 4 : 2;
			dc.DrawRectangle(cs.background, null, new System.Windows.Rect(topLeft, GetSizeOfCharsOfN(is32bit, cs)));
			// topLeft.Y + spaceBetweenRows matches the top margin that GetSizeOfDisplay counts.
			for (int i = 0; i < num; i++)
				DrawCHAR(dc, (byte)(n >> (i * 8)), topLeft.X + cs.spaceBetweenChars + i * (charWidth(cs) + cs.spaceBetweenChars), topLeft.Y + cs.spaceBetweenRows, cs);
		}

		// text (display codes) in rows of charsPerRow characters; the places after the text show blanks; topLeft: top left dot of the first character
		public static void DrawCHARsFromText(System.Windows.Media.DrawingContext dc, string text, int charsPerRow, int rows, System.Windows.Point topLeft, UI.DisplayCharSettings cs)
		{
			if (dc == null || cs == null)
				return;
			// No margin is added and no background is drawn here, because topLeft is already the
			// first dot.
			for (int r = 0; r < rows; r++)
			{
				for (int c = 0; c < charsPerRow; c++)
				{
					int i = r * charsPerRow + c;
					// Each char is taken as a display code and the cast keeps its low 8 bits. A
					// null or short text shows blanks.
					DrawCHAR(dc, (byte)(text != null && i < text.Length ? text[i] : ' '),
						topLeft.X + c * (charWidth(cs) + cs.spaceBetweenChars), topLeft.Y + r * (charHeight(cs) + cs.spaceBetweenRows), cs);
				}
			}
		}

		// one character; x, y: its top left dot
		public static void DrawCHAR(System.Windows.Media.DrawingContext dc, byte ch, double x, double y, UI.DisplayCharSettings cs)
		{
			if (dc == null || cs == null)
				return;
			byte[] cols = getCharColumns(ch);
			for (int c = 0; c < DOTS_X; c++)
			{
				for (int r = 0; r < DOTS_Y; r++)
				{
					// Dot spacing can differ between x (spaceBetweenDotsX) and y
					// (spaceBetweenDotsY), unlike the GDI+ settings.
					dc.DrawRectangle((cols[c] & (1 << r)) != 0 ? cs.bOn : cs.bOff, null, new System.Windows.Rect(
						x + c * (cs.dotSize.Width + cs.spaceBetweenDotsX), y + r * (cs.dotSize.Height + cs.spaceBetweenDotsY),
						cs.dotSize.Width, cs.dotSize.Height));
				}
			}
		}

		private static double charWidth(UI.DisplayCharSettings cs)
		{
			return DOTS_X * cs.dotSize.Width + (DOTS_X - 1) * cs.spaceBetweenDotsX;
		}

		private static double charHeight(UI.DisplayCharSettings cs)
		{
			return DOTS_Y * cs.dotSize.Height + (DOTS_Y - 1) * cs.spaceBetweenDotsY;
		}

		#endregion WPF (ElnoNex, UIPLCDisplay)

		private static byte[] NewFont()
		{
			// Two hex digits per byte, parsed in base 16.
			var f = new byte[font20to7F_A0toFF.Length / 2];
			for (int i = 0; i < f.Length; i++)
				f[i] = System.Convert.ToByte(font20to7F_A0toFF.Substring(i * 2, 2), 16);
			return f;
		}
	}
}

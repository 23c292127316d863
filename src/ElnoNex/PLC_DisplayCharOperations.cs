using System.Collections.Generic;
using System.Text;
using UTILS;

namespace ElnoNex
{
	// Characters of the smartPLC display (ST7032-0D, English/Japan ROM, OPR2,OPR1=(1,0)).
	// A "display code string" holds one char per display code (0-255); an N operand #"..." keeps up to 4 codes,
	// the first in the lowest byte.
	public static class PLC_DisplayCharOperations
	{
		#region [Private data members]

		// UTF16 character of each display code 0xA0-0xFF; codes 0x20-0x7F are ASCII except these three
		private const string codesA0toFF =
			" ｡｢｣､･ｦｧｨｩｪｫｬｭｮｯｰｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿ" +
			"ﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝﾞﾟ" +
			"αäβεμσρɡ√¹ʝˣ¢£ñö" +
			"ƿɋθ∞ΩüΣπẋｙ千万円÷\u3000█";

		private static readonly char[] codeToChar_ = NewCodeToChar();
		/// <summary>
		/// Built from codeToChar_, so it has to stay declared after it, because static initializers
		/// run in textual order.
		/// </summary>
		private static readonly Dictionary<char, char> charToCode_ = NewCharToCode();

		#endregion [Private data members]

		#region [Public methods]

		public static bool IsDoubleQuotationMark(char ch)
		{
			return Utils.IsDoubleQuotationMark(ch);
		}

		// value of an N operand -> display code string (lowest byte first, up to the highest non-zero byte)
		public static string ToSmartPLC_DisplayCodeString(int value)
		{
			var sb = new StringBuilder(4);
			// The uint cast makes >> fill with zeros, so a negative value stops after 4 bytes.
			// Zero bytes in the middle are kept but high zero bytes are dropped: 0x00004241 gives
			// 2 codes, and 0 gives "".
			for (uint v = (uint)value; v != 0; v >>= 8)
				sb.Append((char)(v & 0xFF));
			return sb.ToString();
		}

		// display code string -> value of an N operand; null if it is not 1 to 4 display codes
		public static int? FromSmartPLC_DisplayCodeStringToInt(string codes)
		{
			if (string.IsNullOrEmpty(codes) || codes.Length > 4)
				return null;
			uint accum = 0;
			for (int i = 0; i < codes.Length; i++)
			{
				if (codes[i] > 0xFF)
					return null;
				// The first code goes to the lowest byte: codes 0x41, 0x42 give 0x4241.
				accum |= (uint)codes[i] << (i * 8);
			}
			return (int)accum;
		}

		// display code string -> UTF16 text; insertESC puts '\' before '"' and '\' (text of an operand token)
		public static string FromSmartPLC_DiplayCodeToString(this string codes, bool insertESC)
		{
			if (codes == null)
				return null;
			var sb = new StringBuilder(codes.Length + 2);
			foreach (char code in codes)
			{
				// Chars above 0xFF are not display codes and pass through unchanged.
				char ch = code <= 0xFF ? codeToChar_[code] : code;
				if (insertESC && (ch == '"' || ch == '\\'))
					sb.Append('\\');
				sb.Append(ch);
			}
			return sb.ToString();
		}

		// UTF16 text -> display code string; null if a character is not on the display
		public static string ToSmartPLC_DiplayCodeString(string text)
		{
			if (text == null)
				return null;
			var sb = new StringBuilder(text.Length);
			foreach (char ch in text)
			{
				if (!charToCode_.TryGetValue(ch, out char code))
					return null;
				sb.Append(code);
			}
			return sb.ToString();
		}

		// the characters between double quotation marks of an operand text (e.g. #"ｱｲ") are turned into display codes
		// (forward == false) or back from display codes into UTF16 (forward == true); escaped characters stay escaped
		public static string ToSmartPLC_DiplayCodeStringFromOperandString(string operandText, bool forward)
		{
			if (operandText == null)
				return null;
			var sb = new StringBuilder(operandText.Length);
			bool inQuotes = false, isEsc = false;
			foreach (char ch in operandText)
			{
				if (!inQuotes || (!isEsc && IsDoubleQuotationMark(ch)))
				{
					// Any mark IsDoubleQuotationMark accepts opens or closes the quoted part and
					// is written as '"'.
					inQuotes ^= IsDoubleQuotationMark(ch);
					sb.Append(IsDoubleQuotationMark(ch) ? '"' : ch);
					continue;
				}
				bool escaped = isEsc;
				// An unescaped '\' starts an escape and is copied as it is; the next character is
				// converted but never closes the quotes.
				isEsc = !isEsc && ch == '\\';
				if (isEsc)
				{
					sb.Append(ch);
					continue;
				}
				string conv = forward ? FromSmartPLC_DiplayCodeToString(ch.ToString(), false) : ToSmartPLC_DiplayCodeString(ch.ToString());
				if (conv == null)
					return null;
				// '¥' becomes code 0x5C, which is the char '\'. Without the added '\' it would
				// start an escape when the text is parsed.
				if (!forward && !escaped && conv == "\\")
					sb.Append('\\');
				sb.Append(conv);
			}
			return sb.ToString();
		}

		#endregion [Public methods]

		#region [Private methods]

		private static char[] NewCodeToChar()
		{
			var t = new char[256];
			for (int i = 0; i < 0xA0; i++)
				t[i] = (char)i;
			t[0x5C] = '¥';
			t[0x7E] = '→';
			t[0x7F] = '←';
			for (int i = 0xA0; i <= 0xFF; i++)
				t[i] = codesA0toFF[i - 0xA0];
			return t;
		}

		private static Dictionary<char, char> NewCharToCode()
		{
			var d = new Dictionary<char, char>(256);
			// Going downwards lets the lowest code win where a character appears at several codes;
			// the blank at 0x20 and 0xA0 maps to 0x20.
			for (int i = 0xFF; i >= 0; i--)
				d[codeToChar_[i]] = (char)i;
			// '\' is not in the table because 0x5C shows '¥'. It is still accepted as code 0x5C,
			// so it reads back as '¥'.
			d['\\'] = '\\';
			return d;
		}

		#endregion [Private methods]
	}
}

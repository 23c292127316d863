/*
 * Models one PLC instruction operand: an operand type (such as DM or X), an address or number, a
 * long flag and a from-characters flag. A static table (opInfo_) drives most of the code, giving
 * each type its name, mask bit, long capability and readable and writable address ranges. Text
 * tokens are parsed into operands by Token2Operand, which uses GetOpType's binary search over that
 * table and then IsValidForRead. Operands go to and from a compact byte form with ToBin and
 * NewFromBin, and are formatted for display through a per-operand ViewFormat lookup. A lazily
 * created, process-wide OperandLabelManager holds operand comment names and raises
 * OpCommentNameChanged when one of them changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static ElnoNex.PLC_Operand;
using UTILS;
using static UTILS.Utils;
using System.Text;

namespace ElnoNex
{
	/// <summary>
	/// Instances are mutable through their properties, yet they also serve as dictionary keys
	/// through Equals and GetHashCode, so an operand must not be changed while it is stored as a
	/// key.
	/// </summary>
	public class PLC_Operand : ICanDoBin
	{
		#region [Public structs and enums]

		/// <summary>
		/// DoOperationOnOperandsOfOPT calls this once for each readable address, passing its own
		/// extra arguments through unchanged.
		/// </summary>
		public delegate void DoOperationOnOperand(PLC_Operand op, params object[] p);

		/// <summary>
		/// Holds one row of the type table; rows are found by casting the OpType value to an index
		/// into opInfo_.
		/// </summary>
		public struct OpInfo
		{
			public OpType opt;
			public string opName;
			/// <summary>
			/// True when the type allows a long operand, which spans the address and the next one
			/// (value and value + 1).
			/// </summary>
			public bool canBeL;
			/// <summary>
			/// When true, the last two decimal digits of an address must be 0..15 inside each
			/// hundred, so addresses such as 116..199 are gaps.
			/// </summary>
			public bool isAMG16;
			/// <summary>
			/// A single distinct bit per type, so callers can OR them into a set of types that
			/// GetOperTypesListFromMask decodes.
			/// </summary>
			public uint mask;
			public EnJpText comment;
			/// <summary>
			/// Inclusive from..to ranges. Null means the range check can never pass, although N is
			/// handled before that check in IsValidForRead.
			/// </summary>
			public Range[] vValsRead;
			public Range[] vValsWrite;
		};

		public enum OpType : byte
		{
			/// <summary>
			/// Each value indexes opInfo_ and is stored in the binary header. One-letter names must
			/// stay at 1..6 and two-letter names at 7..10, each sorted, because GetOpType
			/// binary-searches those slices.
			/// </summary>
			NOP = 0, N, C, M, T, X, Y, CM, CR, DM, TM, invalid, OPTYPE_LIMIT = invalid
		}

		#endregion [Public structs and enums]

		#region [Public static members]

		public static readonly Range[] OP_C_vValsRead = new Range[] { new Range(0, 99) };
		/// <summary>
		/// Ranges such as 1215..1305 include gap addresses like 1216..1299. They are filtered out
		/// later by the isAMG16 checks, not here.
		/// </summary>
		public static readonly Range[] OP_M_vValsRead = new Range[] { new Range(0, 1202), new Range(1210, 1212), new Range(1215, 1305), new Range(1400, 1404), new Range(1500, 1513), new Range(1515, 4915) };
		public static readonly Range[] OP_T_vValsRead = new Range[] { new Range(0, 99) };
		public static readonly Range[] OP_X_vValsRead = new Range[] { new Range(0, 15), new Range(100, 103), new Range(200, 204) };
		public static readonly Range[] OP_Y_vValsRead = new Range[] { new Range(0, 15), new Range(100, 103), new Range(200, 202) };
		public static readonly Range[] OP_CM_vValsRead = new Range[] { new Range(0, 9) };
		public static readonly Range[] OP_CR_vValsRead = new Range[] { new Range(0, 915) };
		public static readonly Range[] OP_DM_vValsRead = new Range[] { new Range(0, 1203), new Range(1210, 1214), new Range(1216, 1218), new Range(1220, 1224), new Range(1230, 1243), new Range(1300, 1999) };
		/// <summary>
		/// TM addresses from 900 upward are mapped down by 800 in GetIdx, so 947 becomes index 147.
		/// </summary>
		public static readonly Range[] OP_TM_vValsRead = new Range[] { new Range(0, 99), new Range(900, 908), new Range(910, 912), new Range(914, 917), new Range(920, 927), new Range(930, 935), new Range(940, 947) };
		public static readonly Range[] OP_M_vValsWrite = new Range[] { new Range(0, 1115), new Range(1215, 1300), new Range(1400, 1400), new Range(1404, 1404), new Range(1500, 1503), new Range(1506, 1511), new Range(1515, 4915) };
		public static readonly Range[] OP_Y_vValsWrite = new Range[] { new Range(0, 15), new Range(100, 103), new Range(200, 202) };
		public static readonly Range[] OP_CM_vValsWrite = new Range[] { new Range(0, 9) };
		public static readonly Range[] OP_CR_vValsWrite = new Range[] { new Range(0, 915) };
		public static readonly Range[] OP_DM_vValsWrite = new Range[] { new Range(0, 1203), new Range(1210, 1212), new Range(1216, 1218), new Range(1220, 1224), new Range(1230, 1243), new Range(1300, 1999) };
		/// <summary>
		/// Write ranges are kept apart from read ranges. A type without a write array (C, T, X, N)
		/// can never pass IsValidForWrite.
		/// </summary>
		public static readonly Range[] OP_TM_vValsWrite = new Range[] { new Range(0, 99), new Range(900, 908), new Range(914, 917), new Range(924, 927) };

		/// <summary>
		/// Row order must match the OpType values, because every lookup indexes this array with
		/// (int)opt.
		/// </summary>
		public static readonly OpInfo[] opInfo_ = {
																								new OpInfo{opt = OpType.NOP, opName = null,  canBeL = false, isAMG16 = false, mask = 0x0001, vValsRead = null,				vValsWrite = null,				comment = new EnJpText("No operand","オペランドなし")},
																								new OpInfo{opt = OpType.N,   opName = "#",   canBeL = true,  isAMG16 = false, mask = 0x0002, vValsRead = null,				vValsWrite = null,				comment = new EnJpText("Number","数値")},
																								new OpInfo{opt = OpType.C,   opName = "C",   canBeL = false, isAMG16 = false, mask = 0x0004, vValsRead = OP_C_vValsRead,   vValsWrite = null,				comment = new EnJpText("Counter","カウンタ")},
																								new OpInfo{opt = OpType.M,   opName = "M",   canBeL = false, isAMG16 = true,  mask = 0x0008, vValsRead = OP_M_vValsRead,   vValsWrite = OP_M_vValsWrite,		comment = new EnJpText("Internal/Special auxiliary relay","内部補助リレー / 特殊補助リレー")},
																								new OpInfo{opt = OpType.T,   opName = "T",   canBeL = false, isAMG16 = false, mask = 0x0010, vValsRead = OP_T_vValsRead,   vValsWrite = null,				comment = new EnJpText("Timer","タイマ")},
																								new OpInfo{opt = OpType.X,   opName = "X",   canBeL = false, isAMG16 = true,  mask = 0x0020, vValsRead = OP_X_vValsRead,   vValsWrite = null,				comment = new EnJpText("Input relay","入力リレー")},
																								new OpInfo{opt = OpType.Y,   opName = "Y",   canBeL = false, isAMG16 = true,  mask = 0x0040, vValsRead = OP_Y_vValsRead,   vValsWrite = OP_Y_vValsWrite,		comment = new EnJpText("Output relay","出力リレー")},
																								new OpInfo{opt = OpType.CM,  opName = "CM",  canBeL = true,  isAMG16 = false, mask = 0x0080, vValsRead = OP_CM_vValsRead,  vValsWrite = OP_CM_vValsWrite,		comment = new EnJpText("Control Memory - word access","コントロールメモリ ワードアクセス")},
																								new OpInfo{opt = OpType.CR,  opName = "CR",  canBeL = false, isAMG16 = true,  mask = 0x0100, vValsRead = OP_CR_vValsRead,  vValsWrite = OP_CR_vValsWrite,		comment = new EnJpText("Control Memory - bit access","コントロールメモリ ビットアクセス")},
																								new OpInfo{opt = OpType.DM,  opName = "DM",  canBeL = true,  isAMG16 = false, mask = 0x0200, vValsRead = OP_DM_vValsRead,  vValsWrite = OP_DM_vValsWrite,		comment = new EnJpText("Data Memory","データメモリ")},
																								new OpInfo{opt = OpType.TM,  opName = "TM",  canBeL = true,  isAMG16 = false, mask = 0x0400, vValsRead = OP_TM_vValsRead,  vValsWrite = OP_TM_vValsWrite,		comment = new EnJpText("Temporary Memory","テンポラリ メモリ")},
																							};
		/// <summary>
		/// Only the top bit is set, which lies outside every per-type mask bit (0x0001..0x0400).
		/// </summary>
		public static uint OP_WRITE_MASK = 0x80000000;

		/// <summary>
		/// Gives the first opInfo_ index for a name of the given length: 1 for one-letter names and
		/// 7 for two-letter names. Any other length gets 11 (invalid), which makes GetOpType reject
		/// it.
		/// </summary>
		public static int OpNameLength2IdxFirst(int len)
		{
			switch (len)
			{
				case 2: return 7;
				case 1: return 1;
			}
			return 11;
		}

		/// <summary>
		/// Gives the last index of the same slice: 6 for one-letter names and 10 for two-letter
		/// names.
		/// </summary>
		public static int OpNameLength2IdxLast(int len)
		{
			switch (len)
			{
				case 2: return 10;
				case 1: return 6;
			}
			return 11;
		}
		#endregion [Public static members]

		#region [Private static and constant members]

		/// <summary>
		/// Holds the largest compact index (see GetIdx) for each type. It is filled by the static
		/// constructor; -1 means the type has no read ranges.
		/// </summary>
		private static int[] maxIdx_ = new int[11];
		/// <summary>
		/// Lazily built, per-type caches filled by GetAddressValidityMaskList.
		/// </summary>
		private static List<ushort>[] validAddressMaskList_ = new List<ushort>[11];

		/// <summary>
		/// Built-in display formats. Lookup goes through Equals and GetHashCode, so TM914 and
		/// TM914L are separate keys, while the from-characters flag is ignored.
		/// </summary>
		private static Dictionary<PLC_Operand, ViewFormat> dictViewFormatDefault_ = new Dictionary<PLC_Operand, ViewFormat>()
																								{
																									{ new PLC_Operand(OpType.TM, 914, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 915, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 916, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 917, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 914, true, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 915, true, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 916, true, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 924, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 925, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 926, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 927, false, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 924, true, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 925, true, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 926, true, false), ViewFormat.CHAR },
																									{ new PLC_Operand(OpType.TM, 900, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 901, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 906, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 907, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 920, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 921, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 923, false, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 932, true, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.TM, 934, true, false), ViewFormat.SPECIAL },
																									{ new PLC_Operand(OpType.DM, 1230, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1230, true, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1231, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1232, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1232, true, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1233, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1234, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1234, true, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1235, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1238, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1238, true, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1239, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1240, false, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1240, true, false), ViewFormat.IP },
																									{ new PLC_Operand(OpType.DM, 1241, false, false), ViewFormat.IP },

																								};

		/// <summary>
		/// Runs after the field initializers, so opInfo_ is already set. FindMaxIdx calls GetIdx
		/// with checkWithIdxMax false because maxIdx_ still holds zeros at this point. For M, the
		/// last range end 4915 gives 49*16+15 = 799.
		/// </summary>
		static PLC_Operand()
		{
			for (int i = 0; i < maxIdx_.Length; i++)
			{
				maxIdx_[i] = FindMaxIdx((OpType)(byte)i);
			}
		}

		#endregion [Private static and constant members]

		#region [Private data members]

		private OpType opt_;
		private int value_;
		private bool isLong_;
		private bool isFromChars_;

		#endregion [Private data members]

		#region [Constructors]

		/// <summary>
		/// An out-of-range enum value becomes invalid. The from-characters flag is kept only for N
		/// and is forced to false for every other type.
		/// </summary>
		public PLC_Operand(OpType oper, int val = -1, bool islong = false, bool isFromChars = false)
		{
			opt_ = ((byte)oper >= (byte)OpType.NOP && (byte)oper < (byte)OpType.invalid) ? oper : OpType.invalid;
			value_ = val;
			isLong_ = islong;
			isFromChars_ = (opt_ == OpType.N) ? isFromChars : false;
		}

		#endregion [Constructors]

		#region [Static methods]

		/// <summary>
		/// Parses only the first token that TokenMaster returns. A missing token, or one shorter
		/// than two characters, gives null.
		/// </summary>
		public static PLC_Operand GetNewOperand(string s)
		{
			TokenMaster tm = new TokenMaster(s);
			string tok = tm.FindNextToken();
			return (string.IsNullOrEmpty(tok) || tok.Length < 2) ? null : Token2Operand(tok);
		}

		/// <summary>
		/// Parses forms such as DM100, DM100L, #-5 or #"AB". It returns null when the type is
		/// unknown, the number overflows, or the address fails IsValidForRead.
		/// </summary>
		public static PLC_Operand Token2Operand(string token)
		{
			if (string.IsNullOrEmpty(token) || token.Length < 2)
				return null;
			PLC_Operand op = new PLC_Operand(OpType.invalid, 0);
			// A trailing L or l is removed before parsing and marks the operand long.
			if (token.EndsWith("L", StringComparison.OrdinalIgnoreCase))
			{
				op.isLong_ = true;
				token = token.Remove(token.Length - 1);
			}
			char digit;
			int lastIndexOfNumber = -1;
			uint weight = 1;
			uint accum = 0;
			bool isSurrounded = false;
			// Handles a quoted literal. Text before the opening quote becomes the type name, a
			// backslash escapes the next character, and up to four characters of 0..0xFF are
			// packed little-endian. For example, #"AB" gives 0x41 | 0x42<<8 = 0x4241.
			if (token.Last() == '\"')
			{
				var tokenLength = token.Length - 1;
				isSurrounded = true;
				var preData = true;
				var isPrevCharEscChar = false;
				// In the quoted case, weight counts the characters stored so far, not a decimal
				// weight.
				weight = 0;
				for (int i = 0; i < tokenLength; i++)
				{
					digit = token[i];
					if (preData)
					{
						if (digit == '\"')
						{
							preData = false;
							if (lastIndexOfNumber >= 0)
								return null;
							lastIndexOfNumber = i;
						}
						continue;
					}
					else if (!isPrevCharEscChar && digit == '\"')
						return null;
					isPrevCharEscChar = (!isPrevCharEscChar && digit == '\\');
					if (isPrevCharEscChar)
						continue;
					if (weight > 3 || digit > 0xFF)
						return null;
					accum |= (uint)(token[i] << ((int)weight++ * 8));
					continue;
				}
				// A dangling backslash, or empty quotes (weight 0), is rejected. Three or four
				// characters need 32 bits, so the operand is forced long.
				if (isPrevCharEscChar)
					return null;
				if (weight < 1)
					return null;
				if (weight > 2)
					op.isLong_ = true;
				op.value_ = (int)accum;
				op.isFromChars_ = true;
			}
			else
			{
				// Scans digits from the right. Stopping at the first non-digit leaves the name and
				// sign to the left of lastIndexOfNumber.
				for (int i = token.Length - 1; i >= 0; i--)
				{
					digit = token[i];
					if (digit < '0' || digit > '9')
						break;
					// A digit at position 0 means there is no type name. Weight 0 means an
					// eleventh digit, which is also rejected.
					if (i == 0 || weight == 0)
						return null;
					// Handles the tenth digit, where accum must stay within the int range. The
					// value 2147483648 is allowed only with a leading '-', which yields
					// int.MinValue.
					if (weight == 1000000000)
					{
						if (digit > '2')
							return null;
						if (digit == '2')
						{
							if (accum > 147483648 || (accum == 147483648 && (i == 0 || token[i - 1] != '-')))
								return null;
						}
						lastIndexOfNumber = i;
						accum += ((uint)(weight * (digit - '0')));
						weight = 0;
						continue;
					}
					lastIndexOfNumber = i;
					accum += ((uint)(weight * (digit - '0')));
					weight *= 10;
				}
				// Returns null when no digit was found.
				if (lastIndexOfNumber < 1)
					return null;
				digit = token[lastIndexOfNumber - 1];
				// A '-' or '+' directly before the digits is consumed as a sign, so it is not
				// treated as part of the type name. For example, #-5 gives -5, which is then
				// forced long because it is negative.
				if (digit == '-')
				{
					--lastIndexOfNumber;
					op.value_ = (int)(accum == 2147483648 ? 0x80000000 : (uint)(accum * -1));
				}
				else
				{
					op.value_ = (int)accum;
					if (digit == '+')
						--lastIndexOfNumber;
				}
			}
			// Any value outside 0..0xFFFF needs 32 bits, so it is marked long whatever the suffix
			// said.
			if (op.value_ < 0 || op.value_ > 0xFFFF)
				op.isLong_ = true;
			if (lastIndexOfNumber < 1)
				return null;
			OpType t = GetOpType(token.Substring(0, lastIndexOfNumber));
			op.opt_ = t;
			if (!op.IsValidForRead())
				op.opt_ = OpType.invalid;
			// A quoted literal is accepted only for the number type N.
			return ((byte)op.opt_ >= (byte)OpType.invalid || (isSurrounded && op.opt_ != OpType.N)) ? null : op;
		}

		public static string GetOpName(OpType op)
		{
			return ((byte)op > (byte)OpType.NOP && (byte)op < (byte)OpType.invalid) ? opInfo_[(int)op].opName : "";
		}

		/// <summary>
		/// An empty token gives NOP. Otherwise it does a case-insensitive binary search in the
		/// slice that matches the name length. For example, "X" searches 1..6: middle 4 ("T") is
		/// below "X", so left becomes 4, then middle 5 matches X.
		/// </summary>
		public static OpType GetOpType(string token)
		{
			if (string.IsNullOrEmpty(token))
				return OpType.NOP;
			int left = OpNameLength2IdxFirst(token.Length);
			int right = OpNameLength2IdxLast(token.Length);
			if (left >= (int)OpType.invalid || right >= (int)OpType.invalid || left > right)
				return OpType.invalid;

			while (left < right)
			{
				// Rounding the midpoint up, with left = middle on greater, keeps the loop moving
				// until left equals right. That last candidate is checked after the loop.
				int middle = (left + right + 1) / 2;
				int c = string.Compare(token, opInfo_[middle].opName, true);
				if (c == 0)
					return (OpType)(byte)middle;
				if (c < 0)
					right = middle - 1;
				else
					left = middle;
			}
			return (string.Compare(token, opInfo_[right].opName, true) == 0) ? (OpType)(byte)right : OpType.invalid;
		}

		public static string GetComment(OpType op)
		{
			return ((byte)op > (byte)OpType.NOP && (byte)op < (byte)OpType.invalid) ? opInfo_[(int)op].comment.Text : "";
		}

		public static bool GetCanBeL(OpType op)
		{
			return ((byte)op > (byte)OpType.NOP && (byte)op < (byte)OpType.invalid) ? opInfo_[(int)op].canBeL : false;
		}

		public static uint GetMask(OpType op)
		{
			return ((byte)op < (byte)OpType.NOP || (byte)op >= (byte)OpType.invalid) ? 0 : opInfo_[(int)op].mask;
		}

		/// <summary>
		/// Values below 2 hold at most the NOP bit, so they give an empty list. Types are added in
		/// a fixed display order (N, X, Y, M, T, C, CR, TM, DM, CM), not in enum order.
		/// </summary>
		public static List<PLC_Operand.OpType> GetOperTypesListFromMask(uint mask)
		{
			var l = new List<PLC_Operand.OpType>();
			if (mask < 2)
				return l;
			if ((mask & opInfo_[(int)PLC_Operand.OpType.N].mask) > 0)
				l.Add(PLC_Operand.OpType.N);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.X].mask) > 0)
				l.Add(PLC_Operand.OpType.X);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.Y].mask) > 0)
				l.Add(PLC_Operand.OpType.Y);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.M].mask) > 0)
				l.Add(PLC_Operand.OpType.M);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.T].mask) > 0)
				l.Add(PLC_Operand.OpType.T);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.C].mask) > 0)
				l.Add(PLC_Operand.OpType.C);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.CR].mask) > 0)
				l.Add(PLC_Operand.OpType.CR);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.TM].mask) > 0)
				l.Add(PLC_Operand.OpType.TM);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.DM].mask) > 0)
				l.Add(PLC_Operand.OpType.DM);
			if ((mask & opInfo_[(int)PLC_Operand.OpType.CM].mask) > 0)
				l.Add(PLC_Operand.OpType.CM);
			return l;
		}

		/// <summary>
		/// Maps an address to a compact index. For isAMG16 types, hundreds become groups of 16:
		/// X203 gives 2*16+3 = 35, and X120 gives -1. TM addresses of 900 and above drop by 800.
		/// Indices above maxIdx_ give -1 unless checkWithIdxMax is false.
		/// </summary>
		public static int GetIdx(OpType opt, int value, bool checkWithIdxMax = true)
		{
			if (Utils.IsNotInInterval<OpType>(opt, OpType.N, OpType.TM))
				return -1;
			if (opInfo_[(int)opt].isAMG16)
			{
				int r = value % 100;
				if (r > 15)
					return -1;
				value = (value / 100) * 16 + r;
			}
			else if (opt == OpType.TM && value >= 900)
				value -= 800;
			return (checkWithIdxMax && value > maxIdx_[(int)opt]) ? -1 : value;
		}

		public static int GetMaxIdx(OpType opt)
		{
			return Utils.IsNotInInterval<OpType>(opt, OpType.N, OpType.TM) ? -1 : maxIdx_[(int)opt];
		}

		/// <summary>
		/// Visits every readable address of the type as a short, plain operand. It does nothing for
		/// NOP, N, invalid types or a null callback.
		/// </summary>
		public static void DoOperationOnOperandsOfOPT(OpType opt, DoOperationOnOperand doOperationOnOperand, params object[] p)
		{
			if (doOperationOnOperand == null || (byte)opt <= (byte)OpType.NOP || (byte)opt >= (byte)OpType.invalid)
				return;
			Range[] r = opInfo_[(int)opt].vValsRead;
			bool iA = opInfo_[(int)opt].isAMG16;
			if (r == null || r.Length < 1)
				return;
			for (int i = 0; i < r.Length; i++)
			{
				var k = r[i];
				// When a range starts inside a gap, the start moves to the next hundred: 116
				// becomes 200.
				if (iA && k.from % 100 > 15)
					k.from = ((k.from / 100) + 1) * 100; // skip AMG16 holes
				for (int j = k.from; j <= k.to; j++)
				{
					doOperationOnOperand(new PLC_Operand(opt, j), p);
					// skip AMG16 holes
					if (iA && j % 100 >= 15)// 0-15
						j = ((j / 100) + 1) * 100 - 1;
				}
			}
		}

		/// <summary>
		/// Builds one ushort per group of addresses, with one bit per valid address. isAMG16 types
		/// use groups of a hundred and bits 0..15; other types use groups of ten and bits 0..9. For
		/// X this gives [0xFFFF, 0x000F, 0x001F].
		/// </summary>
		public static IReadOnlyList<ushort> GetAddressValidityMaskList(OpType opt)
		{
			if (opt <= OpType.NOP || opt >= OpType.invalid)
				return null;
			// The first call returns the mutable list it just cached. Later calls return a
			// read-only wrapper around the same list.
			if (validAddressMaskList_[(int)opt] != null)
				return validAddressMaskList_[(int)opt].AsReadOnly();
			Range[] r = opInfo_[(int)opt].vValsRead;
			if (r == null || r.Length < 1)
				return null;
			bool iA = opInfo_[(int)opt].isAMG16;
			List<ushort> l = new List<ushort>();
			for (int i = 0; i < r.Length; i++)
			{
				var k = r[i];
				if (iA && k.from % 100 > 15)
					k.from = ((k.from / 100) + 1) * 100; // skip AMG16 holes
				for (int j = k.from; j <= k.to; j++)
				{
					int idxOfUshort = iA ? j / 100 : j / 10;
					int bitForValidOp = iA ? j % 100 : j % 10;
					if (bitForValidOp < 16)
					{
						while (idxOfUshort >= l.Count)
							l.Add(0);
						l[idxOfUshort] |= (ushort)(1 << bitForValidOp);
					}
					// skip AMG16 holes
					if (iA && j % 100 >= 15)// 0-15
						j = ((j / 100) + 1) * 100 - 1;
				}
			}
			validAddressMaskList_[(int)opt] = l;
			return l;
		}

		/// <summary>
		/// Null-safe comparison that ignores the from-characters flag (non-strict Equals).
		/// </summary>
		public static bool Equals(PLC_Operand op1, PLC_Operand op2)
		{
			return op1 == null ? (op2 == null) : op1.Equals(op2, false);
		}

		/// <summary>
		/// A caller-supplied entry in dictViewFormatUser takes priority over the built-in table.
		/// When neither has the operand, the result is DEFAULT.
		/// </summary>
		public static ViewFormat GetViewFormatForOp(PLC_Operand op, Dictionary<PLC_Operand, ViewFormat> dictViewFormatUser)
		{
			ViewFormat resultViewFormat = ViewFormat.DEFAULT;
			if (op == null)
				return ViewFormat.DEFAULT;
			if (dictViewFormatUser?.TryGetValue(op, out resultViewFormat) == true)
				return resultViewFormat;
			if (dictViewFormatDefault_.TryGetValue(op, out resultViewFormat))
				return resultViewFormat;
			return ViewFormat.DEFAULT;
		}

		/// <summary>
		/// A DEFAULT format falls back to defaultVF when defaultVF passes the DECIMAL..SPECIAL
		/// interval check, and to DECIMAL otherwise.
		/// </summary>
		public static string GetFromatedValueString(PLC_Operand op, int value, ViewFormat defaultVF, bool insertESCchar, Dictionary<PLC_Operand, ViewFormat> dictViewFormatUser)
		{
			ViewFormat viewFormat = GetViewFormatForOp(op, dictViewFormatUser);
			if (viewFormat == ViewFormat.DEFAULT)
				viewFormat = Utils.IsInInterval<ViewFormat>(defaultVF, ViewFormat.DECIMAL, ViewFormat.SPECIAL) ? defaultVF : ViewFormat.DECIMAL;
			switch (viewFormat)
			{
				default:
				case ViewFormat.DEFAULT:
				case ViewFormat.DECIMAL:
					break;
				case ViewFormat.HEX:
					// Uses 8 hex digits for long operands or values outside 0..0xFFFF, and 4
					// otherwise. For example, 255 on a short operand gives 0x00FF.
					return string.Format("0x{0}", value.ToString((op?.IsLong_ == true || Utils.IsNotInInterval(value, 0, 0xFFFF)) ? "X8" : "X4"));
				case ViewFormat.CHAR:
					return string.Format("\"{0}\"", PLC_DisplayCharOperations.ToSmartPLC_DisplayCodeString(value)?.FromSmartPLC_DiplayCodeToString(insertESCchar));
				case ViewFormat.IP:
					// A long or missing operand is shown as one whole value. For a short operand,
					// an even address gets a leading dot and an odd address a trailing dot.
					if (op == null || op.IsLong_)
						return Utils.ToDotSeparatedByteValuesString(value, false);
					return ((op.Value_ % 2) == 0) ? string.Format(".{0}", value.ToDotSeparatedByteValuesString(true)) : string.Format("{0}.", value.ToDotSeparatedByteValuesString(true));
				case ViewFormat.SPECIAL:
					// Only the TM addresses listed below get special text, each one for a
					// particular long or short form. Every other case falls through to plain
					// decimal.
					if (op != null && op.Type_ == OpType.TM)
					{
						if (op.Value_ == 900 && !op.IsLong_)//900:String insertion mode setting
							return PLC.GetDisplayModeAsString(value, true);
						if (op.Value_ == 901 && !op.IsLong_)//901:String deletion mode setting
							return PLC.GetDisplayModeAsString(value, false);
						if (op.Value_ == 906 && !op.IsLong_)
							return (string.Format("[{0}]", PLC.GetValueWithUnitAsString(1, value)));
						if (op.Value_ == 907 && !op.IsLong_)
							return (string.Format("[{0}]", PLC.GetValueWithUnitAsString(1, value)));
						if (op.Value_ == 920 && !op.IsLong_)
							return value.ToString("0ﾟC");
						if (op.Value_ == 921 && !op.IsLong_)
							return value.ToString("0ﾟC");
						if (op.Value_ == 923 && !op.IsLong_)
							return (value.ToDecimalString(1) + "ﾟC");
						if (op.Value_ == 932 && op.IsLong_)
							return value.ToDecimalString(1);
						if (op.Value_ == 934 && op.IsLong_)
							return value.ToDecimalString(1);
					}
					break;
			}
			return value.ToString();
		}

		#endregion [Static methods]

		#region [ICanDoBin methods]

		/// <summary>
		/// Writes a header byte (type &lt;&lt; 2, bit 1 for long, bit 0 for from-characters), then
		/// 4 value bytes through AddInt, or 2 bytes low-first. For example, DM100 becomes 0x24 0x64
		/// 0x00. It returns null for operands that fail IsValidForRead.
		/// </summary>
		public List<Byte> ToBin()
		{
			if (!IsValidForRead())
				return null;
			var r = new List<Byte>();
			int b = (byte)opt_ << 2;
			if (isLong_)
				b |= 2;
			if (isFromChars_)
				b |= 1;
			r.Add((Byte)b);
			if (isLong_)
				r.AddInt(value_);
			else
			{
				r.Add((Byte)(value_ & 0xFF));
				r.Add((Byte)((value_ >> 8) & 0xFF));
			}
			return r;
		}

		public BinDataType GetBinDataType()
		{
			return BinDataType.OPERAND;
		}

		/// <summary>
		/// Reads one operand starting at index, needing at least three bytes there. It advances
		/// index past the consumed bytes only on success; on null, index is left unchanged.
		/// </summary>
		public static PLC_Operand NewFromBin(List<Byte> binData, ref int index)
		{
			if (binData == null || index < 0 || (binData.Count < (index + 3)))
				return null;
			// The upper six bits can encode values past invalid, so the type is range-checked
			// before anything else is read.
			OpType opt = (OpType)(binData[index] >> 2);
			if ((byte)opt <= (byte)OpType.NOP || (byte)opt >= (byte)OpType.invalid)
				return null;
			bool isLong = ((binData[index] & 2) == 2);
			bool isFrChrs = ((binData[index] & 1) == 1);
			int val;
			int idx = index + 1;
			if (isLong)
			{
				if (!binData.GetInt(out val, idx))
					return null;
				idx += 4;
			}
			else
			{
				val = binData[idx] | (binData[idx + 1] << 8);
				idx += 2;
			}
			PLC_Operand op = new PLC_Operand(opt, val, isLong, isFrChrs);
			if (op == null || !op.IsValidForRead())
				return null;
			index = idx;
			return op;
		}

		/// <summary>
		/// Succeeds only when the whole list is exactly one operand with no trailing bytes.
		/// </summary>
		public static PLC_Operand NewFromBin(List<Byte> binData)
		{
			if (binData == null || binData.Count < 1)
				return null;
			int index = 0;
			PLC_Operand op = NewFromBin(binData, ref index);
			return (op != null && index == binData.Count) ? op : null;
		}

		#endregion [ICanDoBin methods]

		#region [Properties]

		/// <summary>
		/// The setter does no validation. Later calls to IsValidForRead or IsValidForWrite are what
		/// reject a bad type.
		/// </summary>
		public OpType Type_
		{
			get { return opt_; }
			set { opt_ = value; }
		}

		public int Value_
		{
			get { return value_; }
			set { value_ = value; }
		}

		public bool IsLong_
		{
			get { return isLong_; }
			set { isLong_ = value; }
		}

		public bool IsFromChars_
		{
			get { return isFromChars_; }
			// The from-characters flag can be set only on N operands, matching the constructor's
			// rule.
			set { if (opt_ == OpType.N) isFromChars_ = value; else isFromChars_ = false; }
		}

		public uint Mask_
		{
			get { return GetMask(opt_); }
		}

		public int Idx
		{
			// Returns -1 for gap addresses, addresses above the type's maximum, and types outside
			// N..TM.
			get { return GetIdx(opt_, value_); }
		}

		#endregion [Properties]

		#region [Public methods]

		/// <summary>
		/// Takes the largest GetIdx over the range ends. This works because the highest address in
		/// each range maps to that range's highest index.
		/// </summary>
		protected static int FindMaxIdx(OpType opt)
		{
			if (opt < OpType.NOP || opt >= OpType.invalid)
				return -1;
			Range[] r = opInfo_[(int)opt].vValsRead;
			if (r == null)
				return -1;
			int maxIdx = -1;
			foreach (var q in r)
			{
				int j = GetIdx(opt, q.to, false);
				if (j > maxIdx)
					maxIdx = j;
			}
			return maxIdx;
		}

		/// <summary>
		/// Splits a long or from-characters operand into a short, plain operand at value, or at
		/// value + 1 when getHigh is set on a long one. For example, DM100L with getHigh gives
		/// DM101. A plain short operand returns this same instance. Types with no read ranges, such
		/// as N, give null.
		/// </summary>
		public PLC_Operand GetNormalizedOperand(bool getHigh)
		{
			if (opt_ <= OpType.NOP || opt_ >= OpType.invalid || opInfo_[(int)opt_].vValsRead == null)
				return null;
			if (isLong_ || isFromChars_)
				return new PLC_Operand(opt_, (isLong_ && getHigh) ? value_ + 1 : value_);
			return this;
		}

		/// <summary>
		/// For operand 0 of a timer-group instruction or CNT, returns a T or C operand with the
		/// same value. All other valid cases return this instance. Validation through
		/// PLC_Instruction runs only when doValidate is set.
		/// </summary>
		public PLC_Operand GetTimerCounterHackOperand(PLC_Instruction.InsType inst, int idx, bool doValidate)
		{
			if (inst <= PLC_Instruction.InsType.NOP || inst >= PLC_Instruction.InsType.invalid)
				return null;
			if (doValidate && PLC_Instruction.ValidateOperand(inst, this, idx) != PLC_Instruction.PLCInsRetCode.OK)
				return null;
			int numOfOperands = PLC_Instruction.GetNumOfOperands(inst);
			if (numOfOperands < 1 || idx < 0 || idx >= numOfOperands)
				return null;
			if (opt_ <= OpType.NOP || opt_ >= OpType.invalid)
				return null;
			if (idx == 0)
			{
				if (PLC_Instruction.GroupTimer_.Contains(inst))
					return new PLC_Operand(OpType.T, value_);//timer case
				if (inst == PLC_Instruction.InsType.CNT)
					return new PLC_Operand(OpType.C, value_);//counter case
			}
			return this;
		}

		public string OpName()
		{
			return GetOpName(opt_);
		}

		public string Comment()
		{
			return GetComment(opt_);
		}

		public bool CanBeL()
		{
			return GetCanBeL(opt_);
		}

		public PLC_Operand Copy()
		{
			return new PLC_Operand(opt_, value_, isLong_, isFromChars_);
		}

		/// <summary>
		/// A long operand must fit both of its addresses inside a single range. DM1202L passes, but
		/// DM1203L fails because 1203 is the end of its range.
		/// </summary>
		public bool IsValidForWrite()
		{
			if (opt_ <= OpType.NOP || opt_ >= OpType.invalid)
				return false;
			if (isLong_ && !(opInfo_[(int)opt_].canBeL))
				return false;
			if (opInfo_[(int)opt_].isAMG16 && ((value_ % 100) > 15))
				return false;
			if (opInfo_[(int)opt_].vValsWrite == null)
				return false;
			for (int i = 0; i < opInfo_[(int)opt_].vValsWrite.Length; i++)
			{
				var r = opInfo_[(int)opt_].vValsWrite[i];
				if (value_ < r.from)
					continue;
				if (value_ > (isLong_ ? (r.to - 1) : r.to))
					continue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// The same checks as IsValidForWrite, except that N needs no range: a long N is always
		/// valid and a short N must be 0..0xFFFF.
		/// </summary>
		public bool IsValidForRead()
		{
			if (opt_ <= OpType.NOP || opt_ >= OpType.invalid)
				return false;
			if (isLong_ && !(opInfo_[(int)opt_].canBeL))
				return false;
			if (opInfo_[(int)opt_].isAMG16 && ((value_ % 100) > 15))
				return false;
			if (opt_ == OpType.N)
			{
				if (isLong_)
					return true;
				return !(value_ < 0 || value_ > 0xFFFF);
			}
			if (opInfo_[(int)opt_].vValsRead == null)
				return false;
			for (int i = 0; i < opInfo_[(int)opt_].vValsRead.Length; i++)
			{
				var r = opInfo_[(int)opt_].vValsRead[i];
				if (value_ < r.from)
					continue;
				if (value_ > (isLong_ ? (r.to - 1) : r.to))
					continue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Operands share memory when they have the same type (other than N) and their address
		/// spans [v, v or v+1] intersect. For example, DM100L and DM101 share memory.
		/// </summary>
		public bool IsSharingMemoryWith(PLC_Operand op)
		{
			if (op == null || (byte)op.opt_ <= (byte)OpType.N || (byte)op.opt_ >= (byte)OpType.invalid || op.opt_ != opt_)
				return false;
			var rt1 = new Range(value_, isLong_ ? (value_ + 1) : value_);
			var rt2 = new Range(op.value_, op.isLong_ ? (op.value_ + 1) : op.value_);
			var intersect = rt1 & rt2;
			return (intersect.IsValid);
		}

		// default label of the operand in the active project (the operand label editor shows Key.DefaultLabel)
		public string DefaultLabel => ProjectManager.AP?.olm?.GetDefaultOperandLabel(this);

		/// <summary>
		/// Gives, for example, "DM100L" or "#-5", with no quoting.
		/// </summary>
		public string GetTypeValueString()
		{
			return GetOpName(opt_) + value_.ToString() + (isLong_ ? "L" : "");
		}

		/// <summary>
		/// Gives an empty string for NOP and invalid types. A from-characters N is shown as its
		/// quoted text.
		/// </summary>
		public override string ToString()
		{
			if (opt_ <= OpType.NOP || opt_ >= OpType.invalid)
				return "";
			if (isFromChars_ && opt_ == OpType.N)
				return new StringBuilder(GetOpName(opt_))
										.Append('\"')
										.Append(PLC_DisplayCharOperations.ToSmartPLC_DisplayCodeString(value_)?.FromSmartPLC_DiplayCodeToString(true))
										.Append('\"')
										.Append(isLong_ ? "L" : "")
										.ToString();
			return GetTypeValueString();
		}

		/// <summary>
		/// Marks an invalid type as "?" and an unknown byte such as 0x1F as "?1F?". When
		/// opTXTnoUNICODE is set, quoted text with any character failing the ' '..0x7F check falls
		/// back to the numeric form.
		/// </summary>
		public string ToStringEvenInvalid(bool opTXTnoUNICODE)
		{
			if (opt_ <= OpType.NOP)
				return "";
			if (opt_ >= OpType.invalid)
				return (opt_ == OpType.invalid) ? "?" : string.Format("?{0:X2}?", (byte)opt_);
			if (isFromChars_ && opt_ == OpType.N)
			{
				var r = new StringBuilder(GetOpName(opt_))
										.Append('\"')
										.Append(PLC_DisplayCharOperations.ToSmartPLC_DisplayCodeString(value_)?.FromSmartPLC_DiplayCodeToString(true))
										.Append('\"')
										.Append(isLong_ ? "L" : "")
										.ToString();
				if (opTXTnoUNICODE)
				{
					string s = r;
					for (int i = 0; i < s.Length; i++)
					{
						if (Utils.IsNotInInterval(s[i], ' ', (Char)0x7F))
							return GetTypeValueString();
					}
				}
				return r;
			}
			return GetTypeValueString();
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;
			PLC_Operand other = obj as PLC_Operand;
			return (other != null && this.Equals(other, false));
		}

		/// <summary>
		/// Non-strict equality ignores the from-characters flag, so #"A" equals #65. Strict
		/// equality also compares that flag.
		/// </summary>
		public bool Equals(PLC_Operand op, bool isStrict = false)
		{
			return op != null && opt_ == op.opt_ && value_ == op.value_ && isLong_ == op.isLong_
				&& ((isStrict && isFromChars_ != op.isFromChars_) ? false : true);
		}

		/// <summary>
		/// Leaves out the from-characters flag to stay consistent with non-strict Equals. The type
		/// goes into bit 24 for long operands and bit 16 for short ones, so DM100 gives (9 &lt;&lt;
		/// 16) ^ 100.
		/// </summary>
		public override int GetHashCode()
		{
			return value_ ^ (isLong_ ? ((byte)opt_ << 24) : ((byte)opt_ << 16));
		}

		#endregion [Public methods]

		#region [Operand comment names of the v1 program: the labels of one OperandLabelManager]

		public class OpCommentNameChangedEventArgs : EventArgs
		{
			public PLC_Operand op_ { get; set; }
			public string newCommentName_ { get; set; }

			public OpCommentNameChangedEventArgs(PLC_Operand op, string newCommentName)
			{
				op_ = op;
				newCommentName_ = newCommentName;
			}
		}

		// a saved comment name (the .fsb file's SerializeOperandCommentName)
		public interface ICommentName
		{
			PLC_Operand getOperand();
			string getOpCommName();
		}

		public static event EventHandler OpCommentNameChanged;

		private static OperandLabelManager opCommentNames_;

		/// <summary>
		/// Creates the manager and calls Init on first access. The field is assigned before Init
		/// runs, so Init's own access to this property sees a non-null field and does not recurse.
		/// </summary>
		private static OperandLabelManager OpCommentNames_
		{
			get
			{
				if (opCommentNames_ == null)
				{
					opCommentNames_ = new OperandLabelManager();
					Init();
				}
				return opCommentNames_;
			}
		}

		public static string GetOpCommentName(PLC_Operand op)
		{
			return OpCommentNames_.GetOpLabel(op);
		}

		/// <summary>
		/// Raises OpCommentNameChanged, with typeof(PLC_Operand) as the sender, only when
		/// SetOpLabel returns true and doNotify is set.
		/// </summary>
		public static void SetOpCommentName(PLC_Operand op, string commentName, bool doNotify)
		{
			if (op == null || !OpCommentNames_.SetOpLabel(op, commentName, false) || !doNotify)
				return;
			OpCommentNameChanged?.Invoke(typeof(PLC_Operand), new OpCommentNameChangedEventArgs(op, commentName));
		}

		public static IEnumerable<KeyValuePair<PLC_Operand, string>> GetOpCommentNames()
		{
			return OpCommentNames_.GetOpLabels();
		}

		public static void resetOpCommentName()
		{
			OpCommentNames_.resetOpLabels();
		}

		/// <summary>
		/// Loads saved names without raising OpCommentNameChanged for each one.
		/// </summary>
		public static void inportOpCommentName<T>(T[] commentNames) where T : ICommentName
		{
			if (commentNames == null)
				return;
			foreach (T cn in commentNames)
				SetOpCommentName(cn.getOperand(), cn.getOpCommName(), false);
		}

		// re-localise the default comment names after a language switch of the program
		public static void Init()
		{
			// Picks Japanese when the current UI culture's two-letter name is "ja", and English
			// for every other culture.
			OpCommentNames_.SetLanguageOfDefaultLabels(
				System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? Language.Japanese : Language.English);
		}

		#endregion [Operand comment names of the v1 program: the labels of one OperandLabelManager]
	}
}

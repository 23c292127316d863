/*
 * Describes and checks one PLC instruction: a type from InsType plus up to three operands, with
 * per-type rules kept in the static insInfo_ table (name, ladder block type, allowed operand
 * masks, which operands are written, bilingual comment). Every constructor ends in validate(),
 * which runs the static Validate with warnings off and caches the result that IsValid_ reads. The
 * Type_ setter revalidates as well. Instructions are built from mnemonic text, v1 string arrays,
 * hot keys or binary data, and NewFromBin reads the layout that ToBin writes. Static
 * initialization order matters: insNames_ feeds insInfo_, which feeds nameToType_.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UTILS;

namespace ElnoNex
{
	// One PLC instruction: the firmware instruction code and up to 3 operands.
	// InsType values are the firmware's 6-bit instruction codes (PLC.InsCodeTo takes insCode & 0x3F),
	// ordered like PLC_Operand.OpType: by name length, then alphabetically.
	public class PLC_Instruction : ICanDoBin
	{
		#region [Public structs and enums]

		/// <summary>
		/// Each value indexes insNames_ and insInfo_. INSTRUCTION_LAST is both the table size minus
		/// one and the invalid marker, so insInfo_ also has an entry for invalid.
		/// </summary>
		public enum InsType : byte
		{
			/// <summary>
			/// NOP lies outside IsInsType, so it is never valid, never parsed by name and
			/// GetInsName returns "" for it.
			/// </summary>
			NOP = 0,
			LD, OR,
			ADD, ANB, AND, ANF, ANL, ANP, CMP, CNT, DEC, DIV, END, INC, JOG, LDA, LDB, LDF, LDP, MOV,
			MPP, MPS, MRD, MUL, ORB, ORF, ORL, ORP, OUB, OUT, PLS, RES, SET, STA, SUB, TMH, TMI, TMR, TMS,
			ANFB, ANPB, DIFD, DIFU, KEEP, LDFB, LDPB, ORFB, ORPB,
			INSTRUCTION_LAST,
			invalid = INSTRUCTION_LAST,

			/// <summary>
			/// These are aliases with the same numeric values as MPS and MPP, so code comparing
			/// InsType values cannot tell them apart.
			/// </summary>
			ERSR_BASES = MPS,		// stack push before a branch
			TRANSFERRING_MC = MPP,	// stack pop replacing the last MRD
		}

		/// <summary>
		/// Only OK makes an instruction valid. WARNING_ZERO_VALUE comes only from Validate with
		/// ignoreWarnings true.
		/// </summary>
		public enum PLCInsRetCode
		{
			OK = 0,
			OK_FALSE,
			FAIL,
			INV_PARAM,
			TKR_NOT_AN_INSTRUCTION_TOKEN,
			TKR_NOT_AN_OPERAND_TOKEN,
			TKR_TOO_MANY_OPERAND_TOKEN,
			INV_INSTRUCTION,
			MISSING_OPERAND,
			TOO_MANY_OPERANDS,
			INV_OPERAND_TYPE,
			INV_OPERAND_ADDRESS,
			INV_OPERAND_NOT_WRITABLE,
			INV_OPERAND_LONG,
			INV_OPERAND_VALUE,
			INV_OPERAND_Y100_Y102,
			INV_OPERAND_MOV_L,
			WARNING_ZERO_VALUE,
		}

		public struct InsInfo
		{
			public string name;
			public Block.BlockType blkt;	// block type of the ladder, invalid if the instruction has no block
			public InsType[] itGMT;		// contact: instruction for grouping mode LD, AND, OR
			public uint[] opMasks;		// allowed operand types (PLC_Operand masks), one per operand
			public byte writeMask;			// bit i set: operand i is written
			public EnJpText comment;
		}

		public struct MultiBlockInfo
		{
			public int nblocks;
		}

		#endregion [Public structs and enums]

		#region [Public static members]

		/// <summary>
		/// Each operand type has one bit, and an operand is accepted when the AND of the allowed
		/// mask and op.Mask_ is non-zero.
		/// </summary>
		const uint mN = 0x0002, mC = 0x0004, mM = 0x0008, mT = 0x0010, mX = 0x0020, mY = 0x0040, mCM = 0x0080, mCR = 0x0100, mDM = 0x0200, mTM = 0x0400;
		/// <summary>
		/// mBitR lists the bit devices that can be read and mBitW the bit devices that can be
		/// written; mWord lists the word devices. mAny allows every type above.
		/// </summary>
		const uint mBitR = mX | mY | mM | mT | mC | mCR;
		const uint mBitW = mY | mM | mCR;
		const uint mWord = mCM | mDM | mTM;
		const uint mAny = mN | mBitR | mWord;

		private static readonly string[] insNames_ = {
			"NOP", "LD", "OR",
			"ADD", "ANB", "AND", "ANF", "ANL", "ANP", "CMP", "CNT", "DEC", "DIV", "END", "INC", "JOG", "LDA", "LDB", "LDF", "LDP", "MOV",
			"MPP", "MPS", "MRD", "MUL", "ORB", "ORF", "ORL", "ORP", "OUB", "OUT", "PLS", "RES", "SET", "STA", "SUB", "TMH", "TMI", "TMR", "TMS",
			"ANFB", "ANPB", "DIFD", "DIFU", "KEEP", "LDFB", "LDPB", "ORFB", "ORPB", "" };

		/// <summary>
		/// Indexed by (int)InsType. It must be initialized before nameToType_, which reads it, and
		/// static fields initialize in textual order.
		/// </summary>
		public static readonly InsInfo[] insInfo_ = NewInsInfo();

		/// <summary>
		/// Number of ladder blocks the instruction spans: KEEP has SET/RES inputs on 2 blocks and
		/// JOG has CW/CCW/HIGH on 3. GetNumOfReqBlocks reads this before insInfo_.
		/// </summary>
		public static readonly Dictionary<InsType, MultiBlockInfo> multiBlockInstructions_ = new Dictionary<InsType, MultiBlockInfo>
		{
			{ InsType.KEEP, new MultiBlockInfo { nblocks = 2 } },
			{ InsType.JOG, new MultiBlockInfo { nblocks = 3 } },
		};

		public static readonly HashSet<InsType> GroupTimer_ = new HashSet<InsType> { InsType.TMR, InsType.TMH, InsType.TMS, InsType.TMI };
		public static readonly HashSet<InsType> GroupCounterTimer_ = new HashSet<InsType> { InsType.TMR, InsType.TMH, InsType.TMS, InsType.TMI, InsType.CNT };
		public static readonly HashSet<InsType> GroupContact_ = new HashSet<InsType> {
			InsType.LD, InsType.LDB, InsType.LDP, InsType.LDPB, InsType.LDF, InsType.LDFB,
			InsType.AND, InsType.ANB, InsType.ANP, InsType.ANPB, InsType.ANF, InsType.ANFB,
			InsType.OR, InsType.ORB, InsType.ORP, InsType.ORPB, InsType.ORF, InsType.ORFB };
		public static readonly HashSet<InsType> GroupHasToGoToTheLastColumn_ = new HashSet<InsType> {
			InsType.OUT, InsType.OUB, InsType.END, InsType.CNT, InsType.TMR, InsType.TMH, InsType.TMS, InsType.TMI, InsType.MOV,
			InsType.STA, InsType.INC, InsType.DEC, InsType.CMP, InsType.DIFU, InsType.DIFD, InsType.KEEP, InsType.SET, InsType.RES,
			InsType.PLS, InsType.JOG };
		public static readonly HashSet<InsType> GroupCanUseDisplayString = new HashSet<InsType> { InsType.LDA, InsType.MOV, InsType.CMP };
		/// <summary>
		/// Both names refer to the same set instance, so a change through one shows through the
		/// other.
		/// </summary>
		public static readonly HashSet<InsType> GroupDisplayChars_ = GroupCanUseDisplayString;

		#endregion [Public static members]

		#region [Private data members]

		/// <summary>
		/// Keys compare case-insensitively, so "ld" and "LD" both give InsType.LD.
		/// </summary>
		private static readonly Dictionary<string, InsType> nameToType_ = NewNameToType();
		/// <summary>
		/// GetInsComplementType searches both directions, e.g. LDP gives LDPB and LDPB gives LDP.
		/// </summary>
		private static readonly InsType[][] complementPairs_ = {
			new[] { InsType.LD, InsType.LDB }, new[] { InsType.AND, InsType.ANB }, new[] { InsType.OR, InsType.ORB },
			new[] { InsType.LDP, InsType.LDPB }, new[] { InsType.ANP, InsType.ANPB }, new[] { InsType.ORP, InsType.ORPB },
			new[] { InsType.LDF, InsType.LDFB }, new[] { InsType.ANF, InsType.ANFB }, new[] { InsType.ORF, InsType.ORFB },
			new[] { InsType.OUT, InsType.OUB } };

		private InsType type_;
		/// <summary>
		/// Always 3 slots; slots past NumOfOperands_ are expected to be null, and Validate reports
		/// TOO_MANY_OPERANDS otherwise.
		/// </summary>
		private readonly PLC_Operand[] ops_ = new PLC_Operand[3];
		private PLCInsRetCode validationResult_;

		#endregion [Private data members]

		#region [Constructors]

		// an instruction without operands; a bare AND / OR combines the two last blocks (ANL / ORL)
		public PLC_Instruction(InsType it)
			: this(it == InsType.AND ? InsType.ANL : it == InsType.OR ? InsType.ORL : it, null, null, null)
		{
		}

		/// <summary>
		/// The operand objects are stored by reference, not copied. Validation runs at once, so an
		/// invalid combination still builds an object whose IsValid_ is false.
		/// </summary>
		public PLC_Instruction(InsType it, PLC_Operand op1, PLC_Operand op2, PLC_Operand op3)
		{
			type_ = it;
			ops_[0] = op1;
			ops_[1] = op2;
			ops_[2] = op3;
			validate();
		}

		public PLC_Instruction(InsType it, IReadOnlyList<PLC_Operand> ops)
			: this(it, GetOp(ops, 0), GetOp(ops, 1), GetOp(ops, 2))
		{
		}

		/// <summary>
		/// The copy shares its operand objects with the source. A null source gives an invalid
		/// instruction rather than an exception.
		/// </summary>
		public PLC_Instruction(PLC_Instruction ins)
			: this(ins?.type_ ?? InsType.invalid, ins?.ops_[0], ins?.ops_[1], ins?.ops_[2])
		{
		}

		#endregion [Constructors]

		#region [Static methods]

		public static PLC_Instruction NewInstruction(InsType it, IReadOnlyList<PLC_Operand> ops)
		{
			var ins = new PLC_Instruction(it, ops);
			// Returns null instead of an invalid instruction, unlike GetNewInstruction.
			return ins.IsValid_ ? ins : null;
		}

		// one line of mnemonic text, e.g. "LD M1201"
		public static PLC_Instruction NewInstruction(string mpLine)
		{
			var tm = new TokenMaster(mpLine);
			InsType it = GetInsType(tm.FindNextToken());
			if (it == InsType.invalid)
				return null;
			var ops = new List<PLC_Operand>();
			for (string tok = tm.FindNextToken(); tok != null; tok = tm.FindNextToken())
			{
				// A fourth operand token fails the whole line.
				if (ops.Count >= 3)
					return null;
				// Quoted text such as #"ｱｲ" is turned into display codes before parsing; a
				// character missing from the display gives null, so the line fails.
				PLC_Operand op = PLC_Operand.GetNewOperand(PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeStringFromOperandString(tok, false));
				if (op == null)
					return null;
				ops.Add(op);
			}
			return NewInstruction(it, ops);
		}

		// v1: {insName, op1, op2, op3}; never null, Type_ is invalid when the name is unknown
		public static PLC_Instruction GetNewInstruction(string[] strIns)
		{
			// A null or empty array gives an invalid type. Missing or empty operand strings leave
			// that slot null, so the result is always an object and validity shows only in
			// IsValid_.
			InsType it = GetInsType(strIns == null || strIns.Length < 1 ? null : strIns[0]);
			var ops = new PLC_Operand[3];
			for (int i = 0; i < ops.Length; i++)
			{
				string s = strIns != null && i + 1 < strIns.Length ? strIns[i + 1] : null;
				ops[i] = string.IsNullOrEmpty(s) ? null : PLC_Operand.GetNewOperand(PLC_DisplayCharOperations.ToSmartPLC_DiplayCodeStringFromOperandString(s, false));
			}
			return new PLC_Instruction(it, ops);
		}

		public static InsType GetInsType(string token)
		{
			return (token != null && nameToType_.TryGetValue(token, out InsType it)) ? it : InsType.invalid;
		}

		// hot key of the v1 program -> instruction (the keys of the v2 instruction commands, UILadderCommands)
		public static InsType GetInsType(KeyShortcut ks)
		{
			if (ks == null)
				return InsType.invalid;
			// The table is built on the first call and reused afterwards.
			if (hotKeys_ == null)
				hotKeys_ = new Dictionary<KeyShortcut, InsType> {
					{ new KeyShortcut(System.Windows.Input.Key.A, false, false, false), InsType.LD },
					{ new KeyShortcut(System.Windows.Input.Key.A, true, false, false), InsType.LDB },
					{ new KeyShortcut(System.Windows.Input.Key.B, false, false, false), InsType.LDB },
					{ new KeyShortcut(System.Windows.Input.Key.F, false, false, false), InsType.LDF },
					{ new KeyShortcut(System.Windows.Input.Key.P, false, false, false), InsType.LDP },
					{ new KeyShortcut(System.Windows.Input.Key.O, false, false, false), InsType.OUT },
					{ new KeyShortcut(System.Windows.Input.Key.O, true, false, false), InsType.OUB },
					{ new KeyShortcut(System.Windows.Input.Key.C, false, false, false), InsType.CNT },
					{ new KeyShortcut(System.Windows.Input.Key.T, false, false, false), InsType.TMR },
					{ new KeyShortcut(System.Windows.Input.Key.T, true, false, false), InsType.TMH },
					{ new KeyShortcut(System.Windows.Input.Key.T, false, true, false), InsType.TMS },
					{ new KeyShortcut(System.Windows.Input.Key.T, true, true, false), InsType.TMI },
					{ new KeyShortcut(System.Windows.Input.Key.P, false, true, false), InsType.PLS },
					{ new KeyShortcut(System.Windows.Input.Key.J, false, true, false), InsType.JOG },
					{ new KeyShortcut(System.Windows.Input.Key.E, false, false, false), InsType.END },
					{ new KeyShortcut(System.Windows.Input.Key.D, false, false, false), InsType.DIFD },
					{ new KeyShortcut(System.Windows.Input.Key.U, false, false, false), InsType.DIFU },
					{ new KeyShortcut(System.Windows.Input.Key.K, false, false, false), InsType.KEEP },
					{ new KeyShortcut(System.Windows.Input.Key.S, false, false, false), InsType.SET },
					{ new KeyShortcut(System.Windows.Input.Key.R, false, false, false), InsType.RES },
					{ new KeyShortcut(System.Windows.Input.Key.L, true, true, false), InsType.LDA },
					{ new KeyShortcut(System.Windows.Input.Key.S, true, true, false), InsType.STA },
					{ new KeyShortcut(System.Windows.Input.Key.M, true, true, false), InsType.MOV },
					{ new KeyShortcut(System.Windows.Input.Key.C, false, true, false), InsType.CMP },
					{ new KeyShortcut(System.Windows.Input.Key.I, false, true, false), InsType.INC },
					{ new KeyShortcut(System.Windows.Input.Key.D, false, true, false), InsType.DEC },
					{ new KeyShortcut(System.Windows.Input.Key.A, false, true, false), InsType.ADD },
					{ new KeyShortcut(System.Windows.Input.Key.S, false, true, false), InsType.SUB },
					{ new KeyShortcut(System.Windows.Input.Key.M, false, true, false), InsType.MUL },
					{ new KeyShortcut(System.Windows.Input.Key.D, true, true, false), InsType.DIV },
				};
			// Unlisted key combinations give invalid.
			return hotKeys_.TryGetValue(ks, out InsType it) ? it : InsType.invalid;
		}
		private static Dictionary<KeyShortcut, InsType> hotKeys_;

		public static InsType GetInsComplementType(InsType it)
		{
			foreach (var pair in complementPairs_)
			{
				if (pair[0] == it)
					return pair[1];
				if (pair[1] == it)
					return pair[0];
			}
			// Types without a B counterpart, such as ANL or MOV, give invalid.
			return InsType.invalid;
		}

		public static string GetInsName(InsType it)
		{
			return IsInsType(it) ? insInfo_[(int)it].name : "";
		}

		public static string GetComment(InsType it)
		{
			return IsInsType(it) ? insInfo_[(int)it].comment.Text : null;
		}

		public static int GetNumOfOperands(InsType it)
		{
			// The operand count is the length of the mask array, e.g. 3 for CNT and 0 for END or
			// MPS.
			return IsInsType(it) ? insInfo_[(int)it].opMasks.Length : 0;
		}

		public static int GetNumOfReqBlocks(InsType it)
		{
			if (multiBlockInstructions_.TryGetValue(it, out MultiBlockInfo mbi))
				return mbi.nblocks;
			// Types with a block type count one block; stack and block-combining types such as MPS
			// or ANL count 0.
			return IsInsType(it) && insInfo_[(int)it].blkt != Block.BlockType.invalid ? 1 : 0;
		}

		// re-localise after a language switch of the program
		public static void Init()
		{
			// Only a Japanese UI culture selects Japanese; every other culture falls back to
			// English.
			SettingManager.SetLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ja" ? Language.Japanese : Language.English);
		}

		// ignoreWarnings: false - only errors are reported (OK if there are only warnings); true - warnings are reported too
		public static PLCInsRetCode Validate(InsType it, IReadOnlyList<PLC_Operand> ops, bool ignoreWarnings)
		{
			if (!IsInsType(it))
				return PLCInsRetCode.INV_INSTRUCTION;
			// Each of the 3 slots is checked: slots below n must hold an acceptable operand, and
			// slots from n up must be null.
			int n = GetNumOfOperands(it);
			for (int i = 0; i < 3; i++)
			{
				PLC_Operand op = GetOp(ops, i);
				if (i >= n)
				{
					if (op != null)
						return PLCInsRetCode.TOO_MANY_OPERANDS;
					continue;
				}
				PLCInsRetCode rc = ValidateOperand(it, op, i);
				if (rc != PLCInsRetCode.OK)
					return rc;
			}
			// Reached only after the loop has proved both MOV operands non-null: a long source
			// with a 16-bit destination is rejected.
			if (it == InsType.MOV && GetOp(ops, 0).IsLong_ && !GetOp(ops, 1).IsLong_)
				return PLCInsRetCode.INV_OPERAND_MOV_L;
			if (ignoreWarnings)
			{
				// The last required operand is the divisor for DIV and the preset for timers; the
				// loop above has already proved it non-null. TMR with preset #0 gives
				// WARNING_ZERO_VALUE here.
				PLC_Operand last = GetOp(ops, n - 1);
				if ((it == InsType.DIV || GroupTimer_.Contains(it)) && last.Type_ == PLC_Operand.OpType.N && last.Value_ == 0)
					return PLCInsRetCode.WARNING_ZERO_VALUE;
			}
			return PLCInsRetCode.OK;
		}

		public static PLCInsRetCode ValidateOperand(InsType it, PLC_Operand op, int idx)
		{
			// An index outside the instruction's operand count is a parameter error, not a missing
			// operand.
			if (!IsInsType(it) || idx < 0 || idx >= GetNumOfOperands(it))
				return PLCInsRetCode.INV_PARAM;
			if (op == null)
				return PLCInsRetCode.MISSING_OPERAND;
			InsInfo ii = insInfo_[(int)it];
			if ((ii.opMasks[idx] & op.Mask_) == 0)
				return PLCInsRetCode.INV_OPERAND_TYPE;
			// A read-invalid operand is reported as a bad L use when it is long but cannot be
			// long; otherwise it is reported as a bad address.
			if (!op.IsValidForRead())
				return op.IsLong_ && !op.CanBeL() ? PLCInsRetCode.INV_OPERAND_LONG : PLCInsRetCode.INV_OPERAND_ADDRESS;
			// Bit idx of writeMask marks a written operand, e.g. OUT has 1 (operand 0) and MOV has
			// 2 (operand 1).
			if ((ii.writeMask & (1 << idx)) != 0 && !op.IsValidForWrite())
				return PLCInsRetCode.INV_OPERAND_NOT_WRITABLE;

			bool isN = op.Type_ == PLC_Operand.OpType.N;
			// Operand 0 of timers, CNT and PLS is a number: #0 to #99, or #0 to #255 for PLS,
			// never long and never from characters. TMR #100 gives INV_OPERAND_VALUE.
			bool numberOfTimerCounter = idx == 0 && (GroupCounterTimer_.Contains(it) || it == InsType.PLS);
			if (numberOfTimerCounter)
			{
				if (op.IsLong_ || op.IsFromChars_ || op.Value_ < 0 || op.Value_ > (it == InsType.PLS ? 255 : 99))
					return PLCInsRetCode.INV_OPERAND_VALUE;
				return PLCInsRetCode.OK;
			}
			// The type mask has already limited these operands to Y, so only the address is
			// checked here, and a long operand is refused.
			if ((it == InsType.JOG && idx == 0) || (it == InsType.PLS && idx == 1))
				return (op.Value_ == 100 || op.Value_ == 102) && !op.IsLong_ ? PLCInsRetCode.OK : PLCInsRetCode.INV_OPERAND_Y100_Y102;
			if (GroupTimer_.Contains(it) || it == InsType.CNT)
			{
				// The TMI preset must be long (L), and the presets of the other timers and CNT
				// must not be.
				if (it == InsType.TMI ? !op.IsLong_ : op.IsLong_)
					return PLCInsRetCode.INV_OPERAND_LONG;
				// Applies to non-N timer presets only; CNT operands skip this address limit.
				if (!isN && it != InsType.CNT && op.Value_ > 0x3FFF)
					return PLCInsRetCode.INV_OPERAND_ADDRESS;
				return PLCInsRetCode.OK;
			}
			// Character constants are accepted only by LDA, MOV and CMP.
			if (op.IsFromChars_ && !GroupCanUseDisplayString.Contains(it))
				return PLCInsRetCode.INV_OPERAND_TYPE;
			return PLCInsRetCode.OK;
		}

		public static string GetMessageFromRetCode(PLCInsRetCode rc, Language lang)
		{
			EnJpText t;
			switch (rc)
			{
				case PLCInsRetCode.OK: t = new EnJpText("OK", "OK"); break;
				case PLCInsRetCode.OK_FALSE: t = new EnJpText("No instruction", "命令なし"); break;
				case PLCInsRetCode.INV_PARAM: t = new EnJpText("Invalid parameter", "無効なパラメータ"); break;
				case PLCInsRetCode.TKR_NOT_AN_INSTRUCTION_TOKEN: t = new EnJpText("The first word is not an instruction", "最初の語は命令ではありません"); break;
				case PLCInsRetCode.TKR_NOT_AN_OPERAND_TOKEN: t = new EnJpText("Invalid operand", "無効なオペランド"); break;
				// Both codes share one message.
				case PLCInsRetCode.TKR_TOO_MANY_OPERAND_TOKEN:
				case PLCInsRetCode.TOO_MANY_OPERANDS: t = new EnJpText("Too many operands", "オペランドが多すぎます"); break;
				case PLCInsRetCode.INV_INSTRUCTION: t = new EnJpText("Invalid instruction", "無効な命令"); break;
				case PLCInsRetCode.MISSING_OPERAND: t = new EnJpText("An operand is missing", "オペランドが不足しています"); break;
				case PLCInsRetCode.INV_OPERAND_TYPE: t = new EnJpText("This operand type can not be used with the instruction", "このオペランドの種類はこの命令に使用できません"); break;
				case PLCInsRetCode.INV_OPERAND_ADDRESS: t = new EnJpText("Invalid operand address", "無効なオペランドのアドレス"); break;
				case PLCInsRetCode.INV_OPERAND_NOT_WRITABLE: t = new EnJpText("The operand can not be written", "このオペランドには書き込みできません"); break;
				case PLCInsRetCode.INV_OPERAND_LONG: t = new EnJpText("Invalid use of L (32 bit)", "L（32ビット）の使い方が正しくありません"); break;
				case PLCInsRetCode.INV_OPERAND_VALUE: t = new EnJpText("The number is out of range", "数値が範囲外です"); break;
				case PLCInsRetCode.INV_OPERAND_Y100_Y102: t = new EnJpText("Only Y100 or Y102 can be used", "Y100またはY102のみ使用できます"); break;
				case PLCInsRetCode.INV_OPERAND_MOV_L: t = new EnJpText("A 32 bit source needs a 32 bit (L) destination", "32ビットのソースには32ビット（L）の転送先が必要です"); break;
				case PLCInsRetCode.WARNING_ZERO_VALUE: t = new EnJpText("Warning: the value is 0", "警告：値が0です"); break;
				// Unlisted codes, FAIL among them, show the generic failure text.
				default: t = new EnJpText("Failed", "失敗"); break;
			}
			return t.GetText(lang);
		}

		public static PLC_Instruction NewFromBin(List<byte> binData, ref int index)
		{
			// The layout is a type byte, an operand count byte, then that many operands, and it
			// needs at least the two header bytes.
			if (binData == null || index < 0 || binData.Count < index + 2)
				return null;
			InsType it = (InsType)binData[index];
			int n = binData[index + 1];
			// The stored count must equal the type's operand count, so data written for another
			// operand count is refused.
			if (!IsInsType(it) || n != GetNumOfOperands(it))
				return null;
			int idx = index + 2;
			var ops = new PLC_Operand[3];
			for (int i = 0; i < n; i++)
			{
				ops[i] = PLC_Operand.NewFromBin(binData, ref idx);
				if (ops[i] == null)
					return null;
			}
			var ins = new PLC_Instruction(it, ops);
			if (!ins.IsValid_)
				return null;
			// index advances only on success, so on failure the caller's position is left where it
			// was.
			index = idx;
			return ins;
		}

		public static PLC_Instruction NewFromBin(List<byte> binData)
		{
			int index = 0;
			PLC_Instruction ins = NewFromBin(binData, ref index);
			// The whole list must be consumed; trailing bytes make it fail.
			return (ins != null && index == binData.Count) ? ins : null;
		}

		#endregion [Static methods]

		#region [ICanDoBin methods]

		// type, number of operands, operands
		public List<byte> ToBin()
		{
			if (!IsValid_)
				return null;
			// The header matches what NewFromBin expects: type byte, then operand count.
			var r = new List<byte> { (byte)type_, (byte)NumOfOperands_ };
			for (int i = 0; i < NumOfOperands_; i++)
			{
				List<byte> b = ops_[i].ToBin();
				if (b == null)
					return null;
				r.AddRange(b);
			}
			return r;
		}

		public BinDataType GetBinDataType()
		{
			return BinDataType.INSTRUCTION;
		}

		#endregion [ICanDoBin methods]

		#region [Properties]

		public InsType Type_
		{
			get { return type_; }
			// Setting the type revalidates the existing operands, which may now be too many, too
			// few or of the wrong type.
			set { type_ = value; validate(); }
		}

		public PLC_Operand Oper1_ { get { return ops_[0]; } }
		public PLC_Operand Oper2_ { get { return ops_[1]; } }
		public PLC_Operand Oper3_ { get { return ops_[2]; } }

		public int NumOfOperands_ { get { return GetNumOfOperands(type_); } }
		public string InsName_ { get { return GetInsName(type_); } }
		public bool IsValid_ { get { return validationResult_ == PLCInsRetCode.OK; } }
		public PLCInsRetCode ValidationResult_ { get { return validationResult_; } }
		public bool IsMultiBlock_ { get { return multiBlockInstructions_.ContainsKey(type_); } }

		// takes two words of the instruction memory
		public bool Is2Size_
		{
			get
			{
				// CNT and MOV always take two words; otherwise only a one-operand instruction with
				// a long N constant does, e.g. LDA with a long number.
				return type_ == InsType.CNT || type_ == InsType.MOV ||
					(NumOfOperands_ == 1 && ops_[0]?.Type_ == PLC_Operand.OpType.N && ops_[0].IsLong_);
			}
		}

		#endregion [Properties]

		#region [Public methods]

		public int NumOfOperands() { return NumOfOperands_; }
		public string InsName() { return InsName_; }

		// text shown on a v1 ladder cell: the comment name of the first operand (C / T for counters and timers), else the given comment
		public string GetBlockComment(string defaultComment)
		{
			if (!IsValid_ || NumOfOperands_ < 1 || ops_[0] == null)
				return defaultComment;
			// The copy keeps the retyping below off the stored operand: a timer or counter number
			// is looked up under T or C.
			PLC_Operand op = ops_[0].Copy();
			if (GroupCounterTimer_.Contains(type_))
				op.Type_ = type_ == InsType.CNT ? PLC_Operand.OpType.C : PLC_Operand.OpType.T;
			else if (NumOfOperands_ > 1)
				return defaultComment;
			string label = PLC_Operand.GetOpCommentName(op);
			return string.IsNullOrEmpty(label) ? defaultComment : label;
		}

		public IReadOnlyList<PLC_Operand> GetOperands()
		{
			// Returns only the slots this type uses. For an invalid instruction they may contain
			// nulls.
			return Array.AsReadOnly(ops_.Take(NumOfOperands_).ToArray());
		}

		// label of an input of a multi-block: 0 head, 1 middle input, 2 tail
		public string GetInputNameOfMB(int idx)
		{
			if (type_ == InsType.KEEP)
				return idx == 0 ? "SET" : idx == 2 ? "RES" : null;
			if (type_ == InsType.JOG)
				return idx == 0 ? "CW" : idx == 1 ? "CCW" : idx == 2 ? "HIGH" : null;
			return null;
		}

		public string ToStringEvenInvalid(bool opTXTnoUNICODE)
		{
			var sb = new StringBuilder(IsInsType(type_) ? InsName_ : "?");
			// Prints "?" for an unknown type and for each missing operand, so a MOV with only a
			// source prints "MOV <source> ?".
			int n = Math.Max(NumOfOperands_, ops_.Count(o => o != null));
			for (int i = 0; i < n; i++)
				sb.Append(' ').Append(ops_[i] == null ? "?" : ops_[i].ToStringEvenInvalid(opTXTnoUNICODE));
			return sb.ToString();
		}

		public override string ToString()
		{
			return ToStringEvenInvalid(false);
		}

		public bool Equals(PLC_Instruction ins)
		{
			if (ins == null || ins.type_ != type_)
				return false;
			for (int i = 0; i < ops_.Length; i++)
			{
				// Compares all 3 slots, including those beyond the operand count, so two null
				// slots count as equal.
				if (ops_[i] == null ? ins.ops_[i] != null : !ops_[i].Equals(ins.ops_[i]))
					return false;
			}
			return true;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as PLC_Instruction);
		}

		public override int GetHashCode()
		{
			int h = (int)type_;
			foreach (PLC_Operand op in ops_)
				h = h * 31 + (op?.GetHashCode() ?? 0);
			return h;
		}

		#endregion [Public methods]

		#region [Private methods]

		private void validate()
		{
			// Warnings are off here, so a zero divisor or preset does not make the instruction
			// invalid.
			validationResult_ = Validate(type_, ops_, false);
		}

		private static bool IsInsType(InsType it)
		{
			// Excludes NOP, INSTRUCTION_LAST and invalid.
			return it > InsType.NOP && it < InsType.INSTRUCTION_LAST;
		}

		private static PLC_Operand GetOp(IReadOnlyList<PLC_Operand> ops, int i)
		{
			return ops != null && i >= 0 && i < ops.Count ? ops[i] : null;
		}

		private static Dictionary<string, InsType> NewNameToType()
		{
			var d = new Dictionary<string, InsType>(StringComparer.OrdinalIgnoreCase);
			// Starts at 1, so NOP has no parse entry.
			for (int i = 1; i < (int)InsType.INSTRUCTION_LAST; i++)
				d[insInfo_[i].name] = (InsType)i;
			return d;
		}

		private static InsInfo[] NewInsInfo()
		{
			// One extra entry keeps lookups at INSTRUCTION_LAST in range.
			var t = new InsInfo[(int)InsType.INSTRUCTION_LAST + 1];
			void set(InsType it, Block.BlockType blkt, byte writeMask, string en, string jp, params uint[] masks)
			{
				t[(int)it] = new InsInfo { name = insNames_[(int)it], blkt = blkt, opMasks = masks, writeMask = writeMask, comment = new EnJpText(en, jp) };
			}
			void contacts(Block.BlockType blkt, InsType ld, InsType and, InsType or, string en, string jp)
			{
				foreach (InsType it in new[] { ld, and, or })
				{
					string mode = it == ld ? "Load" : it == and ? "AND series connection" : "OR parallel connection";
					string modeJp = it == ld ? "ロード" : it == and ? "AND直列接続" : "OR並列接続";
					set(it, blkt, 0, mode + ": " + en, modeJp + "：" + jp, mBitR);
					// Each contact of a group gets the same LD, AND, OR triple, so the editor can
					// switch between grouping modes.
					t[(int)it].itGMT = new[] { ld, and, or };
				}
			}
			const Block.BlockType none = Block.BlockType.invalid;

			// NOP has no block and no operands, so entry 0 is filled even though IsInsType rejects
			// NOP.
			t[0] = new InsInfo { name = insNames_[0], blkt = none, opMasks = new uint[0], comment = new EnJpText("No operation", "無処理") };
			contacts(Block.BlockType.CT, InsType.LD, InsType.AND, InsType.OR, "contact A (normally open)", "a接点");
			contacts(Block.BlockType.CTB, InsType.LDB, InsType.ANB, InsType.ORB, "contact B (normally closed)", "b接点");
			contacts(Block.BlockType.RE, InsType.LDP, InsType.ANP, InsType.ORP, "rising edge contact", "立ち上がりエッジ接点");
			contacts(Block.BlockType.REB, InsType.LDPB, InsType.ANPB, InsType.ORPB, "rising edge contact B", "反転立ち上がりエッジ接点");
			contacts(Block.BlockType.FE, InsType.LDF, InsType.ANF, InsType.ORF, "falling edge contact", "立ち下がりエッジ接点");
			contacts(Block.BlockType.FEB, InsType.LDFB, InsType.ANFB, InsType.ORFB, "falling edge contact B", "反転立ち下がりエッジ接点");
			set(InsType.ANL, none, 0, "AND of the two last blocks", "ブロック間の直列接続");
			set(InsType.ORL, none, 0, "OR of the two last blocks", "ブロック間の並列接続");
			set(InsType.MPS, none, 0, "Push the result to the stack", "演算結果をスタックに保存");
			set(InsType.MRD, none, 0, "Read the result from the stack", "スタックから演算結果を読み出し");
			set(InsType.MPP, none, 0, "Pop the result from the stack", "スタックから演算結果を取り出し");
			set(InsType.END, Block.BlockType.END, 0, "End of program", "プログラムの終了");
			set(InsType.OUT, Block.BlockType.CL, 1, "Output coil", "出力コイル", mBitW);
			set(InsType.OUB, Block.BlockType.CLB, 1, "Inverted output coil", "反転出力コイル", mBitW);
			set(InsType.SET, Block.BlockType.ILC, 1, "Set the relay", "リレーのセット", mBitW);
			set(InsType.RES, Block.BlockType.ILC, 1, "Reset the relay", "リレーのリセット", mBitW);
			set(InsType.KEEP, Block.BlockType.MB, 1, "Keep relay (SET / RES inputs)", "キープリレー（SET / RES入力）", mBitW);
			set(InsType.JOG, Block.BlockType.MB, 1, "Jog output on Y100 or Y102 (CW / CCW / HIGH inputs)", "Y100またはY102のジョグ出力（CW / CCW / HIGH入力）", mY);
			set(InsType.PLS, Block.BlockType.ILC, 2, "Pulse output #n on Y100 or Y102", "Y100またはY102のパルス出力 #n", mN, mY);
			set(InsType.DIFU, Block.BlockType.ILC, 1, "Relay ON for one scan on the rising edge", "立ち上がりで1スキャンON", mM);
			set(InsType.DIFD, Block.BlockType.ILC, 1, "Relay ON for one scan on the falling edge", "立ち下がりで1スキャンON", mM);
			set(InsType.TMR, Block.BlockType.ILC, 0, "Timer #n, 0.1 s units", "タイマ #n（0.1秒単位）", mN, mN | mWord);
			set(InsType.TMH, Block.BlockType.ILC, 0, "Timer #n, 0.01 s units", "タイマ #n（0.01秒単位）", mN, mN | mWord);
			set(InsType.TMS, Block.BlockType.ILC, 0, "Timer #n, 1 s units", "タイマ #n（1秒単位）", mN, mN | mWord);
			set(InsType.TMI, Block.BlockType.ILC, 0, "Timer #n, 32 bit preset (L)", "タイマ #n（32ビット設定値L）", mN, mWord);
			set(InsType.CNT, Block.BlockType.ILC, 0, "Counter #n", "カウンタ #n", mN, mAny, mAny);
			set(InsType.LDA, Block.BlockType.INS, 0, "Load the accumulator", "アキュムレータへロード", mN | mWord);
			set(InsType.STA, Block.BlockType.ILC, 1, "Store the accumulator", "アキュムレータをストア", mWord);
			set(InsType.MOV, Block.BlockType.INS, 2, "Move a value", "値の転送", mN | mWord, mWord);
			set(InsType.CMP, Block.BlockType.ILC, 0, "Compare with the accumulator", "アキュムレータと比較", mN | mWord);
			set(InsType.INC, Block.BlockType.ILC, 1, "Increment", "インクリメント", mWord);
			set(InsType.DEC, Block.BlockType.ILC, 1, "Decrement", "デクリメント", mWord);
			set(InsType.ADD, Block.BlockType.INS, 0, "Add to the accumulator", "アキュムレータに加算", mN | mWord);
			set(InsType.SUB, Block.BlockType.INS, 0, "Subtract from the accumulator", "アキュムレータから減算", mN | mWord);
			set(InsType.MUL, Block.BlockType.INS, 0, "Multiply the accumulator", "アキュムレータに乗算", mN | mWord);
			set(InsType.DIV, Block.BlockType.INS, 0, "Divide the accumulator", "アキュムレータを除算", mN | mWord);
			// The invalid entry has an empty name, no block and zero operands.
			t[(int)InsType.INSTRUCTION_LAST] = new InsInfo { name = insNames_[(int)InsType.INSTRUCTION_LAST], blkt = none, opMasks = new uint[0] };
			return t;
		}

		#endregion [Private methods]
	}
}

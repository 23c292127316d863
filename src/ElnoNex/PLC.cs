/*
 * Describes the layout of a small PLC: the sizes of its memory areas, lookup tables for display
 * text, units and errors, and decoding of packed 32-bit instruction words.
 * GetMPTextFromInstructionMemory walks an instruction array word by word and passes each word and
 * the word after it to InsCodeTo<string>. The same bit decoding in InsCodeTo can build a
 * PLC_Instruction instead of text, depending on the type argument. The unit helpers split one unit
 * code into a unit index (code / 4) and a number format (code % 4). The error lookups index
 * PLCErrorInfoData_ directly by the PLCErrorCode value, so the array order must follow the enum
 * order.
 */
using System.Collections.Generic;
using UTILS;

namespace ElnoNex
{
    public static class PLC
    {
        public const string PROG_NAME = "program.txt";

        public const int INSTRUCTION_MEM_SIZE = 6000;
        public const int MP_STACK_SIZE = 2; // 使用される最大は Main rung & Sub-rung
        public const int MP_STACK_BIT_SIZE = 64;
        public const int RLOS_BIT_SIZE = 32;
        public const int FLAGS_BIT_SIZE = 32;

        public const int TM_SPECIAL_INDEX = 900;
        public const int TM_NORMAL_SIZE = 100;
        public const int TM_EXPANSION_SIZE = 48;
        /// <summary>
        /// Equals TM_NORMAL_SIZE plus TM_EXPANSION_SIZE (100 + 48 = 148). This total, not the
        /// normal size alone, is what OpType2UI16ArraySize reports for TM.
        /// </summary>
        public const int TM_SIZE = 148;
        public const int CW_SIZE = 100;
        public const int TW_SIZE = 100;
        public const int X_SIZE = 3;
        public const int Y_SIZE = 3;
        public const int M_SIZE = 50;
        public const int C_SIZE = 7;
        public const int T_SIZE = 7;

        /// <summary>
        /// Each bit size is the word count of its area times 16, because the areas are UInt16
        /// arrays: X and Y 3 × 16 = 48, M 50 × 16 = 800, C and T 7 × 16 = 112.
        /// </summary>
        public const int X_BIT_SIZE = 48;
        public const int Y_BIT_SIZE = 48;
        public const int M_BIT_SIZE = 800;
        public const int C_BIT_SIZE = 112;
        public const int T_BIT_SIZE = 112;

        /// <summary>
        /// DM_FRAM_SIZE is DM_SIZE × 2 (2000 × 2 = 4000), and CM_FRAM_SIZE is CM_SIZE × 2 (10 × 2 =
        /// 20).
        /// </summary>
        public const int DM_FRAM_SIZE = 4000;
        public const int CM_FRAM_SIZE = 20;
        public const int FRAM_DM_START_IDX = 0;
        public const int ADR_DM = 0;
        /// <summary>
        /// The CM region starts right where the DM region ends: ADR_DM 0 + DM_FRAM_SIZE 4000 =
        /// 4000.
        /// </summary>
        public const int ADR_CM = 4000;
        public const int DM_SIZE = 2000;
        public const int CM_SIZE = 10;
        public const int CR_SIZE = 10;
        /// <summary>
        /// CR_BIT_SIZE is CR_SIZE × 16 (10 × 16 = 160), and DIF_BUF_BIT_SIZE below is DIF_BUF_SIZE
        /// × 16 (50 × 16 = 800).
        /// </summary>
        public const int CR_BIT_SIZE = 160;
        public const int DIF_BUF_SIZE = 50;
        public const int DIF_BUF_BIT_SIZE = 800;

        /// <summary>
        /// Must equal the number of entries in TEXT_ARY, which has 28. GetDisplayModeAsString uses
        /// this size as the upper bound of its 1-based lookup.
        /// </summary>
        public const int TEXT_ARY_SIZE = 28;
        public static readonly string[] TEXT_ARY=
        {
            "RUN",         "STANDBY",    "START",    "STOP",   "Temp",
            "Temp-Hi",     "Temp-Low",   "TotalCNT", "VR1",    "VR2",
            "VR3",         "VR4",        "DM",       "Load(kg)","Load-Hi",
            "Load-Low",    "Error!",     "ALM!",     "smartPLC", "Hello!!",
            "Pos.END",    "Pos. A",    "Pos. B",    "STEP",  "AUTO-M",
            "MANU-M",      "STEP-M",     "TEACH-M"
        };

        /// <summary>
        /// Unit codes run from 0 to 35. Dividing by 4 gives 0..8, which covers exactly the nine
        /// entries of VUNIT_STR_. Codes outside this range are replaced by 0 before use.
        /// </summary>
        public const int UNIT_ARY_SIZE = 36;

        /// <summary>
        /// Matches the nine entries of PAGE_HEADERS_ARY. Entry 0 ("FIRMWARE") also serves as the
        /// fallback for out-of-range page numbers.
        /// </summary>
        public const int PAGE_HEADERS_ARY_SIZE = 9;
        public static readonly string[] PAGE_HEADERS_ARY=
        {
            "FIRMWARE", "X7    X0", "X15   X8", "X103X100", "X204X200",
            "Y7    Y0", "Y15   Y8", "Y103Y100", "Y202Y200"
        };

        public const int TIMER_INDEX_MAX = 99;

        /// <summary>
        /// Indexed by unitCode / 4. Index 0 is the empty string, so code 0 and every out-of-range
        /// code print a bare number.
        /// </summary>
        public static readonly string[] VUNIT_STR_ = {"", "g", "kg", "Hz", "ms", "s", "mm", "m", "ﾟC" };

        /// <summary>
        /// Chosen by unitCode % 4: 0 prints the plain integer, 1 prints the absolute value with a
        /// leading "+", 2 and 3 go through Utils.ToDecimalString with 1 or 2 digits. VNF_invalid
        /// (4) can never come out of % 4.
        /// </summary>
        public enum ValNumFormat
        {
            VNF_INT, VNF_ABS, VNF_10, VNF_100, VNF_invalid
        }

        /// <summary>
        /// Read from the top two bits of a timer instruction word (insCode &gt;&gt; 30). The value
        /// 0 has no member, and TIMER_OP_TYPE2OP_TYPE turns it into OpType.invalid.
        /// </summary>
        public enum TimerOpType
        {
            TOPT_TM = 1,
            TOPT_DM = 2,
            TOPT_CM = 3
        }

        public enum BinBufType
        {
            BBT_AS = 0,
            BBT_LS = 1,
            BBT_NS = 2,
            /// <summary>
            /// BBT_INS is an alias with the same value as BBT_NS (2), so the two compare equal.
            /// </summary>
            BBT_INS = BBT_NS
        }
        /// <summary>
        /// Word counts per operand type. Types not listed here, such as N, have no entry, and the
        /// getter returns -1 for them.
        /// </summary>
        private static Dictionary<PLC_Operand.OpType, int> OpType2UI16ArraySize = new Dictionary<PLC_Operand.OpType, int> {
            {PLC_Operand.OpType.C, PLC.C_SIZE},
            {PLC_Operand.OpType.M, PLC.M_SIZE},
            {PLC_Operand.OpType.T, PLC.T_SIZE},
            {PLC_Operand.OpType.X, PLC.X_SIZE},
            {PLC_Operand.OpType.Y, PLC.Y_SIZE},
            {PLC_Operand.OpType.CR, PLC.CR_SIZE},
            {PLC_Operand.OpType.CM, PLC.CM_SIZE},
            {PLC_Operand.OpType.DM, PLC.DM_SIZE},
            {PLC_Operand.OpType.TM, PLC.TM_SIZE},
        };
        /// <summary>
        /// アドレスモードごと (Bit単位ではない）の配列要素数を返す。（この配列はUInt16の配列）
        /// </summary>
        /// <param name="opt"></param>
        /// <returns></returns>
        public static int GetUI16ArraySizeFromOpType(PLC_Operand.OpType opt)
        {
            int i;
            // TryGetValue keeps an unmapped type from throwing; the caller gets -1 instead and
            // must check for it before sizing anything.
            if (OpType2UI16ArraySize.TryGetValue(opt, out i)) return i;
            return -1;
        }

        /// <summary>
        /// Value 1000 is a special case that depends on the row. Values in 1..TEXT_ARY_SIZE are
        /// read 1-based (5 gives TEXT_ARY[4], "Temp"). Every other value, including 0, falls
        /// through to a row-specific TM label.
        /// </summary>
        public static string GetDisplayModeAsString(int value, bool isLowerRow)
        {
            if (value == 1000) { // TM924-7
                return isLowerRow ? "TM914-7" : "TM924-7";
            }
            if (Utils.IsInInterval(value, 1, PLC.TEXT_ARY_SIZE)) {
                return PLC.TEXT_ARY[value - 1];
            }
            return isLowerRow ? "TM902L" : "TM904L";
        }
        public static string GetPageHeaderAsString(int value)
        {
            // Unlike the display-mode lookup, this one indexes without subtracting 1, so 3 returns
            // PAGE_HEADERS_ARY[3], "X103X100". Any value outside 1..8, including 0, returns the
            // "FIRMWARE" header.
            if (Utils.IsInInterval(value, 1, PLC.PAGE_HEADERS_ARY_SIZE - 1)) {
                return PLC.PAGE_HEADERS_ARY[value];             
            }
            return PLC.PAGE_HEADERS_ARY[0];
        }
        /// <summary>
        /// TMRのDMの場合の単位文字列を返す
        /// </summary>
        /// <param name="unitCode"></param>
        public static string GetValUnitAsString(int unitCode)
        {
            // A code out of range is reset to 0 rather than rejected, so the caller gets the empty
            // unit string instead of an index error.
            if (Utils.IsNotInInterval(unitCode, 0, PLC.UNIT_ARY_SIZE - 1)) unitCode = 0;
            // Integer division drops the format bits. For example, code 9 gives 9 / 4 = 2, so
            // "kg". The same code's remainder, 9 % 4 = 1, is the format that the other helpers
            // use.
            sbyte unitCode_ = (sbyte)(unitCode / 4);
            return VUNIT_STR_[unitCode_];
        }
        public static PLC.ValNumFormat GetValUnitAsValNumFormat(int unitCode)
        {
            if (Utils.IsNotInInterval(unitCode, 0, PLC.UNIT_ARY_SIZE - 1)) unitCode = 0;
            // Only the low two bits of the code matter here. Code 10 gives 10 % 4 = 2, VNF_10,
            // whatever unit it carries.
            return (PLC.ValNumFormat)(unitCode % 4);
        }

        /// <summary>
        /// Combines the two halves of the unit code. For example, code 5 with value -12 gives unit
        /// 5 / 4 = 1 ("g") and format 5 % 4 = 1 (VNF_ABS), so the result is "+12g". Code 10 gives
        /// "kg" with one decimal place through Utils.ToDecimalString(value, 1).
        /// </summary>
        public static string GetValueWithUnitAsString(int value, int unitCode)
        {
            if (Utils.IsNotInInterval(unitCode, 0, PLC.UNIT_ARY_SIZE - 1)) unitCode = 0;
            sbyte unitCode_ = (sbyte)(unitCode / 4);
            // The format checks below run in order: ABS, then one decimal, then two decimals.
            // Format 0 (VNF_INT) falls through to the plain ToString at the end.
            byte numFmt = (byte)(unitCode % 4);
            if (numFmt == (byte)PLC.ValNumFormat.VNF_ABS) return "+" + System.Math.Abs(value).ToString() + VUNIT_STR_[unitCode_];
            if (numFmt == (byte)PLC.ValNumFormat.VNF_10) return Utils.ToDecimalString(value, 1) + VUNIT_STR_[unitCode_];
            if (numFmt == (byte)PLC.ValNumFormat.VNF_100) return Utils.ToDecimalString(value, 2) + VUNIT_STR_[unitCode_];
            return value.ToString() + VUNIT_STR_[unitCode_];
        }

        public static PLC_Operand.OpType TIMER_OP_TYPE2OP_TYPE(PLC.TimerOpType topt)
        {
            switch (topt) {
            case PLC.TimerOpType.TOPT_CM: return PLC_Operand.OpType.CM;
            case PLC.TimerOpType.TOPT_DM: return PLC_Operand.OpType.DM;
            case PLC.TimerOpType.TOPT_TM: return PLC_Operand.OpType.TM;
            }
            // Any other value, including 0 from the top two instruction bits, becomes invalid.
            // InsCodeTo treats that as an undecodable instruction and returns null.
            return PLC_Operand.OpType.invalid;
        }
        /// <summary>
        /// PLCのinsMemoryから文字列のリストを返す
        /// </summary>
        /// <param name="insMemory"></param>
        /// <returns></returns>
        public static List<string> GetMPTextFromInstructionMemory(uint[] insMemory)
        {
            List<string> sl = new List<string>();
            // The loop stops at the first zero word, after the line for an END instruction, or at
            // the end of the array, whichever comes first. An array that starts with 0 yields an
            // empty list.
            for(int idx = 0; idx < insMemory.Length; ++idx) {
                uint insCode = insMemory[idx];
                if(insCode == 0) break; // EOL
                uint insCodeEx = 0;
                // The next word is passed along as a possible extension. For the last element
                // there is none, so 0 stands in and any operands taken from it decode as 0.
                if (idx < insMemory.Length - 1) {
                    insCodeEx = insMemory[idx + 1];
                }
                // Bit 7 (0x80) only decides whether the next word is skipped as an extension.
                // InsCodeTo reads its operand-width flag from bit 6 (0x40), a separate bit.
                bool is16bit = ((insCode & 0x00000080) != 0);
                string asmCode = PLC.
                    InsCodeTo<string>(insCode, insCodeEx);
                // A null or empty result means InsCodeTo could not decode the word. The line then
                // shows both words in hex followed by the localized unknown-instruction message,
                // so the list keeps one entry per instruction.
                if (string.IsNullOrEmpty(asmCode)) {
                    asmCode = string.Format("0x{0:X8}(0x{1:X8}) //",
                        insCode, insCodeEx) +
                        EnumToString.GetText(MSG.UNKNOWN_INSTRUCTION_CODE);
                }

                sl.Add(asmCode);

                // Skipping the extension word keeps its value from being decoded as an instruction
                // of its own on the next pass.
                if(is16bit) {  ++idx; }
                // The END line has already been added, so END is the last entry. Words after END
                // are never read, even if they are nonzero.
                if((insCode & 0x0000003F) == 
                        (uint)PLC_Instruction.InsType.END) break;

            }
            return sl;
        }
        /// <summary>
        /// インストラクションコードは
        /// [8bit Instruction][8bit param1][16bit param2]の順
        /// </summary>
        /// <param name="insCode"></param>
        /// <param name="insCodeEx"></param>
        /// <returns></returns>
        public static TypeOfStringOrPLC_Instruction
                            InsCodeTo<TypeOfStringOrPLC_Instruction>(uint insCode, uint insCodeEx) where 
                            TypeOfStringOrPLC_Instruction : class
        {
            // The class constraint makes the default null. A type argument other than string or
            // PLC_Instruction matches no typeof branch below, so it gets null for every code.
            TypeOfStringOrPLC_Instruction rt;
            rt = default(TypeOfStringOrPLC_Instruction);

            // Bits 0–5 of the low byte give the instruction type, and bit 6 (0x40) marks a wide or
            // immediate operand. Bits 8–31 are split differently for each instruction type in the
            // branches below.
            PLC_Instruction.InsType it = (PLC_Instruction.InsType)(byte)(insCode & 0x0000003f);
            bool is16bitInt = ((insCode & 0x0000040) != 0);
            // Type values at or above invalid have no instruction and yield null, which
            // GetMPTextFromInstructionMemory turns into its hex fallback line.
            if (it >= PLC_Instruction.InsType.invalid)
                return default(TypeOfStringOrPLC_Instruction); // invalid inst code

            // The operand count is used only by the generic branches at the end. PLS, the timers,
            // CNT and MOV each have their own bit layout.
            int paramNum = PLC_Instruction.GetNumOfOperands(it);
            // PLS: bits 8–15 are an immediate number and bits 16–31 a Y address. For example, with
            // bits 8–15 = 3 and bits 16–31 = 5, the text is the instruction name followed by "#3
            // Y5".
            if(it == PLC_Instruction.InsType.PLS) {
                byte paramFor8 = (byte)(insCode >> 8);
                ushort paramFor16 = ((ushort)(insCode >> 16));
                // Each branch checks the type argument at run time and converts with "as", so one
                // decoder serves both the text and the object form.
                if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {

                    rt = string.Format("{0} #{1} Y{2}", PLC_Instruction.GetInsName(it),
                                    paramFor8, paramFor16) as TypeOfStringOrPLC_Instruction;
                } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {

                    rt = new PLC_Instruction(it,
                        new PLC_Operand(PLC_Operand.OpType.N, paramFor8, false, false),
                        new PLC_Operand(PLC_Operand.OpType.Y, paramFor16, false, false),
                        null) as TypeOfStringOrPLC_Instruction;
                }

            } else if(it == PLC_Instruction.InsType.TMH||
                      it == PLC_Instruction.InsType.TMR||it == PLC_Instruction.InsType.TMS) {
                // TMH/TMR/TMS: bits 8–15 hold the timer number. With bit 6 set, the second operand
                // is an immediate N. Otherwise the top two bits select the TM, DM or CM area.
                byte paramFor8 = (byte)(insCode >> 8);
                bool is16bit = is16bitInt;
                PLC.TimerOpType ttype = (PLC.TimerOpType)(insCode>>30);
                PLC_Operand.OpType paramFor8_2 = (is16bit) ? PLC_Operand.OpType.N : TIMER_OP_TYPE2OP_TYPE(ttype);
                // Only the area path can give invalid, when the top two bits are 0. The
                // instruction is then treated as undecodable.
                if (paramFor8_2 >= PLC_Operand.OpType.invalid)  return default(TypeOfStringOrPLC_Instruction);
                if(is16bit) {
                    // The immediate form uses all 16 upper bits, because no area code shares them.
                    var paramFor16 = (ushort)(insCode >> 16);
                    if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                        rt = string.Format("{0} #{1} {2}{3}", PLC_Instruction.GetInsName(it),
                               paramFor8, PLC_Operand.GetOpName(paramFor8_2), paramFor16) as TypeOfStringOrPLC_Instruction;
                    } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                        rt = new PLC_Instruction(it,
                               new PLC_Operand(PLC_Operand.OpType.N, paramFor8, false, false),
                               new PLC_Operand(paramFor8_2, paramFor16, false, false),
                               null) as TypeOfStringOrPLC_Instruction;
                     }
                } else {
                    // The 0x3fff mask removes bits 30–31, which carry the area code. For example,
                    // upper half 0x8064 gives area 2 (DM) and address 0x64 = 100, so "DM100".
                    var paramFor16 = (ushort)((insCode >> 16) & 0x3fff);
                    if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                        rt = string.Format("{0} #{1} {2}{3}", PLC_Instruction.GetInsName(it),
                               paramFor8, PLC_Operand.GetOpName(paramFor8_2), paramFor16) as TypeOfStringOrPLC_Instruction;
                    } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                        rt = new PLC_Instruction(it,
                               new PLC_Operand(PLC_Operand.OpType.N, paramFor8, false, false),
                               new PLC_Operand(paramFor8_2, paramFor16, false, false),
                               null) as TypeOfStringOrPLC_Instruction;
                    }
                }

            }else if(it == PLC_Instruction.InsType.TMI) {
                // TMI has no immediate form. It always reads the area from the top two bits and
                // the address from bits 16–29.
                byte paramFor8 = (byte)(insCode >> 8);
                PLC_Operand.OpType paramFor8_2 = TIMER_OP_TYPE2OP_TYPE((PLC.TimerOpType)(insCode>>30));
                if(paramFor8_2 >= PLC_Operand.OpType.invalid)  return default(TypeOfStringOrPLC_Instruction);

                var paramFor16 = (ushort)((insCode >> 16) & 0x3fff); 
                if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                    rt = string.Format("{0} #{1} {2}{3}L", PLC_Instruction.GetInsName(it),
                                    paramFor8, PLC_Operand.GetOpName(paramFor8_2), paramFor16) as TypeOfStringOrPLC_Instruction;
                } else  if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                    // The third constructor argument is true for the timer's memory operand. The
                    // text form marks the same width with the trailing "L".
                    rt = new PLC_Instruction(it,
                        new PLC_Operand(PLC_Operand.OpType.N, paramFor8, false, false),
                        new PLC_Operand(paramFor8_2, paramFor16, true, false),
                        null) as TypeOfStringOrPLC_Instruction;
                }

            } else if(it == PLC_Instruction.InsType.CNT) {
                // CNT: bits 8–11 and 12–15 are the types of the two memory operands, and bits
                // 16–31 the preset shown after "#". Both addresses come from the extension word:
                // the low half for the first operand, the high half for the second.
                PLC_Operand.OpType paramFor8_3 = (PLC_Operand.OpType)(byte)((insCode >> 8) & 0x0f);
                PLC_Operand.OpType paramFor8_4 = (PLC_Operand.OpType)(byte)((insCode >> 12) & 0x0f);
                if(paramFor8_3 >= PLC_Operand.OpType.invalid 
                    || paramFor8_4 >= PLC_Operand.OpType.invalid) 
                    return default(TypeOfStringOrPLC_Instruction);
                var paramFor16_2 = (ushort)(insCode >> 16);
                var paramFor16_3 = (ushort)(insCodeEx);
                var paramFor16_4 = (ushort)(insCodeEx >> 16);
                if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                    rt = string.Format("{0} #{1} {2}{3} {4}{5}",
                        PLC_Instruction.GetInsName(it), paramFor16_2, PLC_Operand.GetOpName(paramFor8_3),
                        paramFor16_3, PLC_Operand.GetOpName(paramFor8_4), paramFor16_4) as TypeOfStringOrPLC_Instruction;
                } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                    
                    rt = new PLC_Instruction(it,
                        new PLC_Operand(PLC_Operand.OpType.N, paramFor16_2, false, false),
                        new PLC_Operand(paramFor8_3, paramFor16_3, false, false),
                        new PLC_Operand(paramFor8_4, paramFor16_4, false, false)) as TypeOfStringOrPLC_Instruction;
                }
            } else if(it == PLC_Instruction.InsType.MOV) {
                // MOV: bits 8–11 give the source type and bits 12–15 the destination type. Bits
                // 16–31 hold the destination address, and bit 6 marks the destination as wide.
                PLC_Operand.OpType paramFor8_3 = (PLC_Operand.OpType)(byte)((insCode >> 8) & 0x0f);
                PLC_Operand.OpType paramFor8_4 = (PLC_Operand.OpType)(byte)((insCode >> 12) & 0x0f);
                if(paramFor8_3 >= PLC_Operand.OpType.invalid 
                    || paramFor8_4 >= PLC_Operand.OpType.invalid) 
                    return default(TypeOfStringOrPLC_Instruction);
                var paramFor16_2 = (ushort)(insCode >> 16);
                // An immediate source takes the whole extension word as a signed int. It is
                // flagged wide only when it lies outside 0..0xFFFF, so extension 0xFFFFFFFF gives
                // -1, flagged wide. The source is printed before the destination.
                if(paramFor8_3 == PLC_Operand.OpType.N) {
                    var paramFor16_3 = (int)(insCodeEx);
                    if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                        rt = string.Format("{0} {1}{2} {3}{4}{5}",
                            PLC_Instruction.GetInsName(it), PLC_Operand.GetOpName(paramFor8_3),
                            paramFor16_3, PLC_Operand.GetOpName(paramFor8_4), paramFor16_2, 
                            is16bitInt ? "L" :"") as TypeOfStringOrPLC_Instruction;
                    } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                        rt = new PLC_Instruction(it,
                            new PLC_Operand(paramFor8_3, paramFor16_3, Utils.IsNotInInterval(paramFor16_3, 0, 0xFFFF), false),
                            new PLC_Operand(paramFor8_4, paramFor16_2, is16bitInt, false),
                            null) as TypeOfStringOrPLC_Instruction;
                     }
                } else {
                    // A memory source takes its address from the low half of the extension word.
                    // Any nonzero high half marks the source as wide, which prints as "L".
                    var paramFor16_3 = (ushort)(insCodeEx);
                    bool is16bit_2 = (((ushort)(insCodeEx >> 16)) != 0);
                    if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                        rt = string.Format("{0} {1}{2}{3} {4}{5}{6}",
                            PLC_Instruction.GetInsName(it), PLC_Operand.GetOpName(paramFor8_3),
                            paramFor16_3, is16bit_2 ? "L" : "",
                            PLC_Operand.GetOpName(paramFor8_4), paramFor16_2, is16bitInt ? "L" : "") as TypeOfStringOrPLC_Instruction;
                     } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                        rt = new PLC_Instruction(it,
                            new PLC_Operand(paramFor8_3, paramFor16_3, is16bit_2, false),
                            new PLC_Operand(paramFor8_4, paramFor16_2, is16bitInt, false),
                            null) as TypeOfStringOrPLC_Instruction;
                    }
                }

            } else if(paramNum == 0) {
                // Instructions with no operands decode to just their name, and every bit above the
                // type field is ignored.
                if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                    rt = PLC_Instruction.GetInsName(it) as TypeOfStringOrPLC_Instruction;
                } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                    rt = new PLC_Instruction(it) as TypeOfStringOrPLC_Instruction;
                }

            } else if(paramNum == 1) {
                // Single-operand instructions use the full byte in bits 8–15 as the operand type,
                // not the 4-bit fields used by CNT and MOV.
                PLC_Operand.OpType paramFor8 = (PLC_Operand.OpType)(byte)((insCode >> 8) & 0xff);
                // An immediate with bit 6 set stores its value as a signed 32-bit int in the
                // extension word, not in the upper half of the instruction word.
                if(is16bitInt && paramFor8 == PLC_Operand.OpType.N) {
                    if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                        rt = string.Format("{0} {1}{2}", PLC_Instruction.GetInsName(it),
                            PLC_Operand.GetOpName(paramFor8), (int)(insCodeEx)) as TypeOfStringOrPLC_Instruction;
                    } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                        rt = new PLC_Instruction(it,
                            new PLC_Operand(paramFor8, (int)(insCodeEx), true, false),
                            null, null) as TypeOfStringOrPLC_Instruction;
                    }
                } else {
                    // Every other single-operand case checks the type first and then reads the
                    // address from bits 16–31. Bit 6 becomes the "L" width mark.
                    if(paramFor8 >= PLC_Operand.OpType.invalid)
                        return default(TypeOfStringOrPLC_Instruction);
                    var paramFor16 = (ushort)(insCode >> 16);
                    if(typeof(TypeOfStringOrPLC_Instruction) == typeof(string)) {
                        rt = string.Format("{0} {1}{2}{3}", PLC_Instruction.GetInsName(it),
                            PLC_Operand.GetOpName(paramFor8), paramFor16, is16bitInt ? "L" : "") as TypeOfStringOrPLC_Instruction;
                    } else if(typeof(TypeOfStringOrPLC_Instruction) == typeof(PLC_Instruction)) {
                        rt = new PLC_Instruction(it,
                            new PLC_Operand(paramFor8, paramFor16, is16bitInt, false),
                            null, null) as TypeOfStringOrPLC_Instruction;
                    }
                }
            } else return default(TypeOfStringOrPLC_Instruction);

            // Recognized types with two or more operands that are not PLS, a timer, CNT or MOV
            // have already returned null in the final else.
            return rt;
        }
        /// <summary>
        /// Entries are listed in PLCErrorCode order because the lookups index by (int)code, and the
        /// invalid entry must stay last as the fallback. Each entry holds English and Japanese
        /// texts and an eight-character display string.
        /// </summary>
        static readonly PLCErrorInfo[] PLCErrorInfoData_ = {
            new PLCErrorInfo(PLCErrorCode.OK,
                "No error", "エラーなし", "PLC OK! "),
            new PLCErrorInfo(PLCErrorCode.ASM_END_IS_MISSING,
                "program.txt: The instruction END is missing", "program.txt: 命令ENDがありません", 
                "END???  "),
            new PLCErrorInfo(PLCErrorCode.ASM_INVALID_CHARACTER,
                "program.txt: Invalid character", "program.txt: 無効な文字", "Char??? "),
            new PLCErrorInfo(PLCErrorCode.ASM_INVALID_INSTRUCTION,
                "program.txt: Invalid instruction/Undefined command", 
                "program.txt: 無効な命令/未定義コマンド", 
                "Command?"),
            new PLCErrorInfo(PLCErrorCode.ASM_INVALID_OPERAND,
                "program.txt: Invalid operand or missing operand (relative to instruction)",
                "program.txt: 無効なオペランドまたは欠落しているオペランド（命令に対する相対）",
                "Operand?"),
            new PLCErrorInfo(PLCErrorCode.ASM_LD_ANL_ORL_MISMATCH,
                "program.txt: Mismatch LD* and ANL/ORL", "program.txt: LD*とANL / ORLの不一致",
                "LD?ANL?O"),
            new PLCErrorInfo(PLCErrorCode.ASM_LINE_TOO_LONG, 
                "program.txt: Too long string/line", "program.txt: 長すぎる文字列/行",
                "Too long"),
            new PLCErrorInfo(PLCErrorCode.ASM_MPS_MPP_MISMATCH,
                "program.txt: Mismatch MPS or MPP, or MRD without MPS",
                "program.txt: MPSまたはMPPの不一致、またはMPSなしのMRD",
                "MPS?MPP!"),
            new PLCErrorInfo(PLCErrorCode.ASM_NO_LD, 
                "program.txt: No LD command before accessing RLO or not enough LDs before KEEP, JOG",
                "program.txt: RLOにアクセスする前にLDコマンドがない、またはKEEP、JOGの前に十分なLDがない",
                "No   LD!"),
            new PLCErrorInfo(PLCErrorCode.ASM_NO_LDA, 
                "program.txt: No LDA command before accessing internal register",
                "program.txt: 内部レジスタにアクセスする前にLDAコマンドがない",
                "No  LDA!"), 
            new PLCErrorInfo(PLCErrorCode.ASM_NO_PROGRAM, 
                "program.txt: Program is missing", "program.txt: プログラムが見つかりません",
                "No Prog."),
            new PLCErrorInfo(PLCErrorCode.ASM_PROGRAM_OVER_MEMORY, 
                "program.txt: Program over size - no memory space for other instruction",
                "program.txt: サイズを超えたプログラム - 他の命令用のメモリスペースがない",
                "Prog.OVR"),
            new PLCErrorInfo(PLCErrorCode.ASM_RESERVED1,
                "program.txt: Reserved-01", "program.txt: 予約01", "RSRVD-01"),
            new PLCErrorInfo(PLCErrorCode.ASM_TOO_MANY_MPS,
                "program.txt: Too many MPS", "program.txt: MPSが多すぎる",
                "MPS > 63"),
            new PLCErrorInfo(PLCErrorCode.ASM_TOO_MANY_OPERANDS,
                "program.txt: Too many operands", "program.txt: オペランドが多すぎます",
                "Many OPR"),
            new PLCErrorInfo(PLCErrorCode.ASM_TWO_COUNTERS_USE_ONE_ADR,
                "program.txt: Two of CNT are using same address",
                    "program.txt: CNTのうち2つが同じアドレスを使用している",
                "2CNT1ADR"),
            new PLCErrorInfo(PLCErrorCode.ASM_TWO_DIFS_USE_ONE_ADR,
                "program.txt: Two of DIFU/DIFD are using same address",
                    "program.txt: 2つのDIFU / DIFDが同じアドレスを使用しています",
                "2DIF1ADR"),
            new PLCErrorInfo(PLCErrorCode.ASM_TWO_OUT_USE_ONE_COIL,
                "program.txt: Two of OUT/OUB/PLS/JOG are using same output relay(coil)",
                "program.txt: OUT / OUT / PLS / JOGのうち2つが同じ出力リレー（コイル）を使用している",
                "2OUT->1Y"),
            new PLCErrorInfo(PLCErrorCode.ASM_TWO_TIMERS_USE_ONE_ADR,
                "program.txt: Two of TMR/TMH/TMS/TMI are using same address",
                "program.txt: TMR / TMH / TMS / TMIの2つが同じアドレスを使用している",
                "2TMx1ADR"),
            new PLCErrorInfo(PLCErrorCode.ASM_UNDEFINED_RELAY,
                "program.txt: Undefined Relay", "program.txt: 未定義のリレー", "Relay???"),
            new PLCErrorInfo(PLCErrorCode.ASM_UNHANDLED,
                "program.txt: Unhandled error", "program.txt: 未処理エラー", "Unhandl."),
            new PLCErrorInfo(PLCErrorCode.BIN_END_IS_MISSING,
                "END is missing", "ENDがありません", "END?!?  "),
            new PLCErrorInfo(PLCErrorCode.BIN_INVALID_INSTRUCTION,
                "Invalid instruction code in instruction memory",
                "命令メモリ内の無効な命令コード", "INScode?"),
            new PLCErrorInfo(PLCErrorCode.BIN_INVALID_OPERAND,
                "Invalid operand code (relative to instruction) in instruction memory",
                "命令メモリ内の無効なオペランドコード（命令に対して）",
                "OPERcode"),
            new PLCErrorInfo(PLCErrorCode.CONFIG_JOG_DM,
                "Configuration error in data memory - JOG",
                "データメモリの設定エラー -  JOG", "JOG DM !"),
            new PLCErrorInfo(PLCErrorCode.CONFIG_LOADCELL_DM,
                "Configuration error in data memory - loadcell",
                "データメモリの設定エラー -  ロードセル", "LDCEL DM"),
            new PLCErrorInfo(PLCErrorCode.CONFIG_PLS_DM,
                "Configuration error in data memory - PLS",
                "データメモリの設定エラー -  PLS", "PLS DM !"),
            new PLCErrorInfo(PLCErrorCode.FRAM_WRITING_FAILED,
                "Writing to FRAM has failed", "FRAMへの書き込みに失敗しました", "wrtFRAM?"),
            new PLCErrorInfo(PLCErrorCode.MAT_DIV_ZERO,
                "Division by zero", "ゼロ除算", "div zero"),
            new PLCErrorInfo(PLCErrorCode.MAT_OVERFLOW,
                "Arithmetic operation or INC/DEC: overflow/underflow",
                "算術演算またはINC / DEC：オーバーフロー/アンダーフロー",
                "Overflow"),
            new PLCErrorInfo(PLCErrorCode.TEST_FAILED,
                "Self test failed!", "自己診断に失敗しました。", "testFAIL"),
            new PLCErrorInfo(PLCErrorCode.invalid,
                "Unknown error code !?!", "不明なエラーコードです !?!", "Unknown!")
        };
        /// <summary>
        /// エラーコードに対応した文字列を返します。エラーコードが不正な値なら
        /// PLCErrorCode.invalidの文字列を返します。
        /// </summary>
        /// <param name="ec"></param>
        /// <returns></returns>
        public static string GetErrorDisplayText(PLCErrorCode ec)
        {
            // A code outside OK..invalid returns the last entry's text. The code invalid itself
            // lies inside the range and reaches the same entry by direct indexing.
            if (Utils.IsNotInInterval(ec, PLCErrorCode.OK, PLCErrorCode.invalid)) return PLCErrorInfoData_[PLCErrorInfoData_.Length - 1].DisplayText;
            return PLCErrorInfoData_[(int)ec].DisplayText;
        }
        /// <summary>
        /// エラーコードに対応した文字列を返します。エラーコードが不正な値なら
        /// PLCErrorCode.invalidの文字列を返します。
        /// </summary>
        /// <param name="ec"></param>
        /// <returns></returns>
        public static EnJpText GetErrorMessage(PLCErrorCode ec)
        {
            // Uses the same bounds and fallback as the display-text lookup, but returns the
            // bilingual message object instead.
            if (Utils.IsNotInInterval(ec, PLCErrorCode.OK, PLCErrorCode.invalid)) return PLCErrorInfoData_[PLCErrorInfoData_.Length - 1].Message;
            return PLCErrorInfoData_[(int)ec].Message;
        }

        /// <summary>
        /// エラーコードが不正な値であるかどうか判定する
        /// </summary>
        /// <param name="ec"></param>
        /// <returns></returns>
        public static bool IsErrorCodeValid(PLCErrorCode ec) { return Utils.IsInInterval(ec, PLCErrorCode.OK, PLCErrorCode.TEST_FAILED); }
    }
}

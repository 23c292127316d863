/*
 * Decodes the answers of one request group into dictionaries keyed by operand type and word index,
 * then answers bit, register and timer queries from them. The constructor walks each pair's
 * response and records the first error code. It then dispatches by function code, either to the
 * fixed-layout readers or to the request's own range or value list, which gives the order of the
 * words. Every reader stops at the end of the data, so a short answer leaves later entries absent.
 * Getters then return null or NOT_DEFINED instead of zero. TimerData packs one timer's state for
 * display and compares by value.
 */
using System;
using System.Collections.Generic;
using UTILS;

namespace ElnoNex
{
    /// <summary>
    /// A snapshot of smartPLC memory, decoded from the answers of one request group.
    /// Answer data (after the DFA header, little endian):
    ///   FC2 READ_BITS      X[3], Y[3], M[50], C bits[7], T bits[7], CR[10] (ui16)
    ///   FC3 READ_COUNTERS  counter values[100], C bits[7] (ui16)
    ///   FC4 READ_TIMERS    T bits[7], T running bits[7] (ui16), then timer values (ui32, 10 ms units) of timers 0..n-1
    ///   FC6                the requested ui16 words in request order
    ///   FC7                the requested ui16 words in request order (timer values in 10 ms units),
    ///                      then C bits[7], T bits[7], T running bits[7] (ui16)
    /// ui16 array indexes: X, Y, M, CR address / 100 (16 bits a word); C, T the number; TM 900.. at 100..; DM, CM the address.
    /// </summary>
    public class PLCData
    {
        /// <summary>
        /// NOT_DEFINED (0, the default) means the word holding the bit was not in the snapshot.
        /// </summary>
        public enum BitState : byte
        {
            NOT_DEFINED = 0,
            OFF = 1,
            ON = 2
        }

        /// <summary>
        /// The first non-OK code among the responses. Later errors do not replace it, and answers
        /// are still decoded after an error.
        /// </summary>
        public PLCErrorCode ErrorCode { get; } = PLCErrorCode.OK;

        // ui16 array words, key: GetKey(opType, index)
        private readonly Dictionary<int, ushort> words_ = new Dictionary<int, ushort>();
        // C and T bit words, key: GetKey(opType, wordIndex)
        private readonly Dictionary<int, ushort> ctBits_ = new Dictionary<int, ushort>();
        // T running bit words, key: wordIndex
        private readonly Dictionary<int, ushort> tRunning_ = new Dictionary<int, ushort>();
        // timer values in 10 ms units, key: timer number
        private readonly Dictionary<int, uint> tValues_ = new Dictionary<int, uint>();

        public PLCData(IReadOnlyList<DFCPair> pairs)
        {
            // A null list gives an empty snapshot with ErrorCode OK.
            if (pairs == null)
                return;

            foreach (DFCPair pair in pairs)
            {
                DFA dfa = pair?.Response;
                if (dfa == null)
                    continue;
                if (dfa.ErrorCode != PLCErrorCode.OK)
                {
                    if (ErrorCode == PLCErrorCode.OK)
                        ErrorCode = dfa.ErrorCode;
                    // An error answer that is only a header carries no data. Longer error answers
                    // are still decoded.
                    if (dfa.ByteCount == DataFrameCommunicationInfo.DFA_MIN_LENGTH_IN_BYTES)
                        continue;   // error answer without data
                }

                ArraySeg<byte> d = dfa.Data;
                // Each answer is decoded from the start of its own Data, so answers never share an
                // offset.
                int offset = 0;
                switch (dfa.FunctionCode)
                {
                    // The blocks follow each other in this fixed order; each reader returns the
                    // offset where the next block starts.
                    case DataFrameFunctionCode.READ_BITS:
                        offset = ReadWords(d, offset, PLC_Operand.OpType.X, PLC.X_SIZE);
                        offset = ReadWords(d, offset, PLC_Operand.OpType.Y, PLC.Y_SIZE);
                        offset = ReadWords(d, offset, PLC_Operand.OpType.M, PLC.M_SIZE);
                        offset = ReadBitWords(d, offset, ctBits_, PLC_Operand.OpType.C);
                        offset = ReadBitWords(d, offset, ctBits_, PLC_Operand.OpType.T);
                        ReadWords(d, offset, PLC_Operand.OpType.CR, PLC.CR_SIZE);
                        break;

                    case DataFrameFunctionCode.READ_COUNTERS:
                        offset = ReadWords(d, offset, PLC_Operand.OpType.C, PLC.CW_SIZE);
                        ReadBitWords(d, offset, ctBits_, PLC_Operand.OpType.C);
                        break;

                    case DataFrameFunctionCode.READ_TIMERS:
                        offset = ReadBitWords(d, offset, ctBits_, PLC_Operand.OpType.T);
                        // The running bit words are stored under the NOP type, so lookups must use
                        // GetKey(NOP, word), as GetTimerData does.
                        offset = ReadBitWords(d, offset, tRunning_, PLC_Operand.OpType.NOP);
                        // Each timer value takes 4 little-endian bytes, and one is stored only
                        // while 4 bytes remain. Timer t goes under key t, for at most PLC.TW_SIZE
                        // timers.
                        for (int t = 0; offset + 3 < d.Count && t < PLC.TW_SIZE; t++, offset += 4)
                            tValues_[t] = (uint)(d[offset] | (d[offset + 1] << 8) | (d[offset + 2] << 16) | (d[offset + 3] << 24));
                        break;

                    // The FC6 answer carries only words; the request's range list tells which
                    // operand and index each word belongs to. The list must therefore come from
                    // the request that produced this answer.
                    case DataFrameFunctionCode.READ_UI16ARRAY_RANGES:
                        if (pair.Request?.FC6RangeList == null)
                            break;
                        // Ranges are inclusive: a range from 10 to 12 takes three words, 6 bytes.
                        // T words go to tValues_ through SetWord.
                        foreach (DFQ.FC6Range r in pair.Request.FC6RangeList)
                            for (int i = r.range.from; i <= r.range.to && offset + 1 < d.Count; i++, offset += 2)
                                SetWord(r.opType, i, (ushort)(d[offset] | (d[offset + 1] << 8)));
                        break;

                    case DataFrameFunctionCode.READ_UI16ARRAY_AND_C_T_VALUES:
                        if (pair.Request?.FC7ValueList == null)
                            break;
                        // One word for each requested value, in request order. The loop stops as
                        // soon as fewer than 2 bytes are left.
                        foreach (DFQ.FC7Value v in pair.Request.FC7ValueList)
                        {
                            if (offset + 1 >= d.Count)
                                break;
                            SetWord(v.opType, v.index, (ushort)(d[offset] | (d[offset + 1] << 8)));
                            offset += 2;
                        }
                        // The trailing block is read only when three whole blocks of PLC.T_SIZE
                        // words (C bits, T bits, T running bits) fit. A partial tail is ignored.
                        if (offset + 3 * 2 * PLC.T_SIZE <= d.Count)
                        {
                            offset = ReadBitWords(d, offset, ctBits_, PLC_Operand.OpType.C);
                            offset = ReadBitWords(d, offset, ctBits_, PLC_Operand.OpType.T);
                            ReadBitWords(d, offset, tRunning_, PLC_Operand.OpType.NOP);
                        }
                        break;
                }
            }
        }

        /// <summary>Number of ui16 values of the op type's array (C, T: the values, not the bits)</summary>
        public static int GetUI16ValueCount(PLC_Operand.OpType opType)
        {
            // Unknown types give 0.
            switch (opType)
            {
                case PLC_Operand.OpType.C: return PLC.CW_SIZE;
                case PLC_Operand.OpType.T: return PLC.TW_SIZE;
                case PLC_Operand.OpType.X:
                case PLC_Operand.OpType.Y:
                case PLC_Operand.OpType.M:
                case PLC_Operand.OpType.CR:
                case PLC_Operand.OpType.CM:
                case PLC_Operand.OpType.DM:
                case PLC_Operand.OpType.TM:
                    return PLC.GetUI16ArraySizeFromOpType(opType);
            }
            return 0;
        }

        /// <summary>Index of the operand's (first) word in its ui16 array</summary>
        public static int GetUI16Index(PLC_Operand op)
        {
            // Types outside the open interval between N and invalid give -1.
            if (op == null || op.Type_ <= PLC_Operand.OpType.N || op.Type_ >= PLC_Operand.OpType.invalid)
                return -1;
            int i = PLC_Operand.GetIdx(op.Type_, op.Value_, false);
            // For types whose opInfo_ entry has isAMG16 set, the index is a bit index, so the word
            // is index / 16; for example, bit 37 is in word 2.
            return i < 0 ? -1 : PLC_Operand.opInfo_[(byte)op.Type_].isAMG16 ? i / 16 : i;
        }

        public BitState GetBit(PLC_Operand op)
        {
            if (op == null)
                return BitState.NOT_DEFINED;

            ushort? w;
            int bit;
            switch (op.Type_)
            {
                case PLC_Operand.OpType.X:
                case PLC_Operand.OpType.Y:
                case PLC_Operand.OpType.M:
                case PLC_Operand.OpType.CR:
                    // X, Y, M and CR bits come from words_: bit index 37, for example, is bit 5 of
                    // word 2.
                    int i = PLC_Operand.GetIdx(op.Type_, op.Value_, false);
                    if (i < 0)
                        return BitState.NOT_DEFINED;
                    bit = i % 16;
                    w = GetWord(op.Type_, i / 16);
                    break;
                case PLC_Operand.OpType.C:
                case PLC_Operand.OpType.T:
                    // C and T bits come from ctBits_, addressed by the operand's number: T 20, for
                    // example, is bit 4 of word 1.
                    bit = op.Value_ % 16;
                    w = Get(ctBits_, GetKey(op.Type_, op.Value_ / 16));
                    break;
                default:
                    return BitState.NOT_DEFINED;
            }

            if (w == null)
                return BitState.NOT_DEFINED;
            return (w.Value & (1 << bit)) != 0 ? BitState.ON : BitState.OFF;
        }

        /// <summary>Word k of the op type's bit array (C, T: the bit words; others: the ui16 array word)</summary>
        public ushort? GetBitArrayData(PLC_Operand.OpType opType, int k)
        {
            if (opType == PLC_Operand.OpType.C || opType == PLC_Operand.OpType.T)
                return Get(ctBits_, GetKey(opType, k));
            return GetWord(opType, k);
        }

        /// <summary>Value of a register operand (C, T, CM, DM, TM; L: 32 bit)</summary>
        public int? GetReg(PLC_Operand op)
        {
            if (op == null)
                return null;
            if (op.Type_ == PLC_Operand.OpType.T)
            {
                // The T value comes from tValues_, which holds both the 32-bit FC4 values and the
                // T words from FC6 and FC7, all in 10 ms units.
                if (tValues_.TryGetValue(op.Value_, out uint t))
                    return (int)t;
                return GetWord(op.Type_, op.Value_);
            }
            if (op.Type_ != PLC_Operand.OpType.C && op.Type_ != PLC_Operand.OpType.CM && op.Type_ != PLC_Operand.OpType.DM && op.Type_ != PLC_Operand.OpType.TM)
                return null;

            int idx = GetUI16Index(op);
            ushort? lo = GetWord(op.Type_, idx);
            if (lo == null)
                return null;
            // A long operand joins two consecutive words, the lower index as the low half. For
            // example, 0x5678 and 0x1234 give 0x12345678. Sums of 0x80000000 or more come out
            // negative after the int cast.
            if (!op.IsLong_)
                return lo.Value;
            ushort? hi = GetWord(op.Type_, idx + 1);
            if (hi == null)
                return null;
            return (int)((uint)lo.Value | ((uint)hi.Value << 16));
        }

        /// <summary>The operand's (first) ui16 word</summary>
        public ushort? GetReg16(PLC_Operand op)
        {
            if (op == null)
                return null;
            // Returns only the first word, even for a long operand.
            return GetWord(op.Type_, GetUI16Index(op));
        }

        public TimerData GetTimerData(int idx)
        {
            // An index outside 0..PLC.TIMER_INDEX_MAX, as checked by Utils.IsNotInInterval, gives
            // null.
            if (Utils.IsNotInInterval(idx, 0, PLC.TIMER_INDEX_MAX))
                return null;

            ushort? on = Get(ctBits_, GetKey(PLC_Operand.OpType.T, idx / 16));
            ushort? running = Get(tRunning_, GetKey(PLC_Operand.OpType.NOP, idx / 16));
            uint? value = null;
            if (tValues_.TryGetValue(idx, out uint t))
                value = t;
            // Null only when neither the timer's bit word nor its value was read. A missing
            // running word reads as not running.
            if (on == null && value == null)
                return null;

            int mask = 1 << (idx % 16);
            // The value is in 10 ms units, so dividing by 100 gives seconds: 1234 becomes "12.34".
            // The invariant culture keeps a dot as the decimal separator.
            return new TimerData(on != null && (on.Value & mask) != 0, running != null && (running.Value & mask) != 0,
                                 value == null ? null : (value.Value / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
        }

        private static int GetKey(PLC_Operand.OpType opType, int index)
        {
            // The type goes above bit 16 and the index into the low 16 bits. An index of 65536 or
            // more would wrap onto the same key as a smaller one.
            return ((int)opType << 16) | (index & 0xFFFF);
        }

        private static ushort? Get(Dictionary<int, ushort> dict, int key)
        {
            if (dict.TryGetValue(key, out ushort w))
                return w;
            return null;
        }

        private ushort? GetWord(PLC_Operand.OpType opType, int index)
        {
            // A negative index, as from an unknown operand, gives null instead of a masked key.
            if (index < 0)
                return null;
            return Get(words_, GetKey(opType, index));
        }

        private void SetWord(PLC_Operand.OpType opType, int index, ushort w)
        {
            // T values go to tValues_ so that GetReg and GetTimerData find FC4, FC6 and FC7 values
            // in one place.
            if (opType == PLC_Operand.OpType.T)
                tValues_[index] = w;
            else
                words_[GetKey(opType, index)] = w;
        }

        private int ReadWords(ArraySeg<byte> d, int offset, PLC_Operand.OpType opType, int count)
        {
            // Stops after count words or at the end of the data, whichever comes first. The
            // returned offset points just past the last whole word.
            for (int i = 0; i < count && offset + 1 < d.Count; i++, offset += 2)
                words_[GetKey(opType, i)] = (ushort)(d[offset] | (d[offset + 1] << 8));
            return offset;
        }

        private static int ReadBitWords(ArraySeg<byte> d, int offset, Dictionary<int, ushort> dict, PLC_Operand.OpType opType)
        {
            // Always reads PLC.T_SIZE words, for the C bit, T bit and running blocks alike, and
            // stops early at the end of the data.
            for (int i = 0; i < PLC.T_SIZE && offset + 1 < d.Count; i++, offset += 2)
                dict[GetKey(opType, i)] = (ushort)(d[offset] | (d[offset + 1] << 8));
            return offset;
        }
    }

    /// <summary>State of one timer for display</summary>
    public class TimerData
    {
        public bool IsON { get; }
        public bool IsRunning { get; }
        /// <summary>Timer value in seconds ("12.34"), null if not read</summary>
        public string Text { get; }

        public TimerData(bool isON, bool isRunning, string text)
        {
            IsON = isON;
            IsRunning = isRunning;
            Text = text;
        }

        public override bool Equals(object obj)
        {
            TimerData td = obj as TimerData;
            return td != null && td.IsON == IsON && td.IsRunning == IsRunning && td.Text == Text;
        }

        public override int GetHashCode()
        {
            // Built from the same three fields as Equals, so equal objects get equal hash codes.
            return (Text?.GetHashCode() ?? 0) ^ (IsON ? 1 : 0) ^ (IsRunning ? 2 : 0);
        }
    }
}

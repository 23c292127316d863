/*
 * Builds the byte frames of data frame requests to the PLC and keeps, next to each frame, the
 * request values needed to check its answer. Each public factory checks its input, packs the data
 * in little-endian order and returns null on anything invalid. The private constructor then adds
 * the two start bytes, the byte count and the function code in front, and the CRC16 behind.
 * NumOfReqValues and the kept range and value lists let CheckIsOperIsRequested tell which operands
 * an answer will carry. Two requests are equal when their frames hold the same bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MODBUS;
using UTILS;

namespace ElnoNex {
    /// <summary>
    /// DataFrame reQuest to the smartPLC (the answer is a DFA).
    /// </summary>
    //      [CSByte]   [CSByte]   [CSByte]                 [CSByte]        [Array of Bytes]  [CSUShort]
    //     +Start byte+ +Mode byte+ +Byte Count (whole frame)+ +Function Code+ +Data          + +CRC 16 (LE)+
    //
    // Data by function code (all numbers little endian):
    //   FC0-4, FC9      none
    //   FC5             per range: u16 from, u16 to (instruction memory addresses, inclusive)
    //   FC6             per range: u16 OpType, u16 from, u16 to (ui16 array indexes, inclusive)
    //   FC7             per value: u16 (OpType << 12 | ui16 array index)
    //   FC8             u8 OpType, u8 L, u16 address, i32 value
    //   FC10/11/12 open u16 0 | close, i32 size (FC11: -1 deletes the file), name, 0
    //   FC10 read       u16 fileID | close, i32 fromByte, u16 length
    //   FC11 write      u16 fileID | close, u16 blockID, data
    //   FC12 read       u16 dirID | close, u8 DirItemDataType
    public class DFQ {

        /// <summary>
        /// Set in the top bit of a file or directory ID word to ask the PLC to close it after this
        /// request; the lower 15 bits carry the ID itself.
        /// </summary>
        public const UInt16 CLOSE_FLAG = 0x8000;

        public enum DirItemDataType : byte {
            DT_UNKNOWN = 0,
            DT_FILE = 1,
            DT_DIR = 2
        }

        /// <summary>
        /// The whole frame, ready to send; ByteCount is its length.
        /// </summary>
        public byte[] TxBuffer { get; }
        public int ByteCount { get; }
        public DataFrameFunctionCode FunctionCode { get; }
        /// <summary>FC5-7: number of values the answer must hold, else -1</summary>
        public int NumOfReqValues { get; }

        public IReadOnlyList<Range> FC5RangeList { get; }
        public IReadOnlyList<FC6Range> FC6RangeList { get; }
        public IReadOnlyList<FC7Value> FC7ValueList { get; }
        public FC10Value FC10V { get; }
        public FC11Value FC11V { get; }
        public FC12Value FC12V { get; }


        /// <summary>
        /// The frame is DFQ_MIN_LENGTH_IN_BYTES plus the data length, and null data gives a frame
        /// without data. The CRC16 covers every byte before the last two and is stored low byte
        /// first.
        /// </summary>
        private DFQ(DataFrameFunctionCode fc, byte[] data, int nOfReqValues = -1) {
            int bc = DataFrameCommunicationInfo.DFQ_MIN_LENGTH_IN_BYTES + (data?.Length ?? 0);
            byte[] tx = new byte[bc];
            tx[0] = DataFrameCommunicationInfo.DFSB0;
            tx[1] = DataFrameCommunicationInfo.DFSB1;
            // The count byte holds the length of the whole frame, start bytes and CRC included.
            tx[2] = (byte)bc;
            tx[3] = (byte)fc;
            data?.CopyTo(tx, 4);
            ushort crc = MB.CRC16(tx, bc - 2);
            tx[bc - 2] = (byte)crc;
            tx[bc - 1] = (byte)(crc >> 8);

            TxBuffer = tx;
            ByteCount = bc;
            FunctionCode = fc;
            NumOfReqValues = nOfReqValues;
        }

        /// <summary>
        /// Adds the kept request values; only the ones that belong to the function code are given,
        /// and the others stay null.
        /// </summary>
        private DFQ(DataFrameFunctionCode fc, byte[] data, int nOfReqValues, IReadOnlyList<Range> fc5, IReadOnlyList<FC6Range> fc6, IReadOnlyList<FC7Value> fc7,
                    FC10Value fc10 = null, FC11Value fc11 = null, FC12Value fc12 = null)
            : this(fc, data, nOfReqValues) {
            FC5RangeList = fc5;
            FC6RangeList = fc6;
            FC7ValueList = fc7;
            FC10V = fc10;
            FC11V = fc11;
            FC12V = fc12;
        }

        private static bool IsDataTooLong(int length) {
            return length > DataFrameCommunicationInfo.DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES;
        }

        /// <summary>Request without data: FIRMWARE, SCAN_NUMBER_AND_PULSES, READ_BITS, READ_COUNTERS, READ_TIMERS, DO_SYSTEM_RESET</summary>
        public static DFQ NewDFQ(DataFrameFunctionCode fc) {
            switch (fc) {
                case DataFrameFunctionCode.FIRMWARE:
                case DataFrameFunctionCode.SCAN_NUMBER_AND_PULSES:
                case DataFrameFunctionCode.READ_BITS:
                case DataFrameFunctionCode.READ_COUNTERS:
                case DataFrameFunctionCode.READ_TIMERS:
                case DataFrameFunctionCode.DO_SYSTEM_RESET:
                    // All other function codes need data and give null here.
                    return new DFQ(fc, null);
            }
            return null;
        }

        /// <summary>FC5: instruction memory words of the ranges (at most 126 words in all)</summary>
        public static DFQ NewDFQ_ReadInsMemory(List<Range> ranges) {
            // The number of ranges must be from 1 to DFQ_FC5_MAX_RANGES.
            if (ranges == null || ranges.Count < 1 || ranges.Count > DataFrameCommunicationInfo.DFQ_FC5_MAX_RANGES) {
                return null;
            }
            List<byte> data = new List<byte>(ranges.Count * 4);
            int n = 0;
            foreach (Range r in ranges) {
                if (r.from > r.to || Utils.IsNotInInterval(r.from, 0, PLC.INSTRUCTION_MEM_SIZE - 1) || Utils.IsNotInInterval(r.to, 0, PLC.INSTRUCTION_MEM_SIZE - 1)) {
                    return null;
                }
                // Ranges are inclusive, so from 10 to 12 asks for 3 words.
                n += r.to - r.from + 1;
                AddU16(data, r.from);
                AddU16(data, r.to);
            }
            // The total is checked after all ranges, since one long range or many short ones can
            // both exceed what one answer can hold.
            if (n > DataFrameCommunicationInfo.DFA_FC5_MAX_RET_VALUES) {
                return null;
            }
            // AsReadOnly wraps the caller's list without copying it, so later changes to that list
            // show in FC5RangeList.
            return new DFQ(DataFrameFunctionCode.READ_INSTRUCTION_MEMORY_RANGES, data.ToArray(), n, ranges.AsReadOnly(), null, null);
        }

        /// <summary>FC6: ui16 array words of the ranges (at most 252 words in all)</summary>
        public static DFQ NewDFQ_ReadUI16Ranges(List<FC6Range> ranges) {
            if (ranges == null || ranges.Count < 1 || ranges.Count > DataFrameCommunicationInfo.DFQ_FC6_MAX_RANGES) {
                return null;
            }
            List<byte> data = new List<byte>(ranges.Count * 6);
            int n = 0;
            foreach (FC6Range r in ranges) {
                // Bounds are not checked here because FC6Range.New already checked them. A null
                // entry, as New returns for a bad range, rejects the whole list.
                if (r == null) {
                    return null;
                }
                n += r.range.to - r.range.from + 1;
                // Each range takes 6 bytes: OpType, from, to.
                AddU16(data, (int)r.opType);
                AddU16(data, r.range.from);
                AddU16(data, r.range.to);
            }
            if (n > DataFrameCommunicationInfo.DFA_FC6_MAX_RET_VALUES) {
                return null;
            }
            return new DFQ(DataFrameFunctionCode.READ_UI16ARRAY_RANGES, data.ToArray(), n, null, ranges.AsReadOnly(), null);
        }

        /// <summary>FC7: the values, split into as many requests as needed</summary>
        public static List<DFQ> NewDFQList_ReadUI16Values(List<FC7Value> values) {
            if (values == null || values.Count < 1) {
                return null;
            }
            // Capacity for one request per DFQ_FC7_MAX_VALUES values, plus one for the rest.
            List<DFQ> dfqs = new List<DFQ>(values.Count / DataFrameCommunicationInfo.DFQ_FC7_MAX_VALUES + 1);
            List<FC7Value> part = new List<FC7Value>(DataFrameCommunicationInfo.DFQ_FC7_MAX_VALUES);
            List<byte> data = new List<byte>(DataFrameCommunicationInfo.DFQ_FC7_MAX_VALUES * 2);
            for (int i = 0; i < values.Count; i++) {
                FC7Value v = values[i];
                // Null values are skipped, so the requests hold only the non-null ones.
                if (v != null) {
                    part.Add(v);
                    // Operand type in the top 4 bits and index in the lower 12: an OpType of value
                    // 2 with index 5 gives 0x2005.
                    AddU16(data, ((int)v.opType << 12) | v.index);
                }
                // A request is completed when it is full or at the last input value, so every
                // request but the last holds DFQ_FC7_MAX_VALUES values. part is replaced rather
                // than cleared, because the new DFQ keeps a read-only view of it. data can be
                // cleared, since ToArray copied it.
                if (part.Count > 0 && (part.Count == DataFrameCommunicationInfo.DFQ_FC7_MAX_VALUES || i == values.Count - 1)) {
                    dfqs.Add(new DFQ(DataFrameFunctionCode.READ_UI16ARRAY_AND_C_T_VALUES, data.ToArray(), part.Count, null, null, part.AsReadOnly()));
                    part = new List<FC7Value>(DataFrameCommunicationInfo.DFQ_FC7_MAX_VALUES);
                    data.Clear();
                }
            }
            // When all values are null, no request is made and the result is null.
            return dfqs.Count > 0 ? dfqs : null;
        }

        /// <summary>FC8: writes the requested value into the operand</summary>
        public static DFQ NewDFQ_SetOperandData(RequestForNewDataValue req) {
            // A null request, or one without an operand, gives null.
            PLC_Operand op = req?.Operand;
            if (op == null) {
                return null;
            }
            List<byte> data = new List<byte>(8);
            // Operand type byte, then 1 for a long operand or 0, then the operand's address from
            // Value_, then the 32-bit value.
            data.Add((byte)op.Type_);
            data.Add((byte)(op.IsLong_ ? 1 : 0));
            AddU16(data, op.Value_);
            data.AddInt(req.RequestedValue);
            return new DFQ(DataFrameFunctionCode.SET_OPERAND_DATA, data.ToArray());
        }

        /// <param name="close">close the file right after opening it (FC10: only its length is answered)</param>
        /// <param name="isWrite">false: FC10 READ_FILE, true: FC11 WRITE_FILE</param>
        /// <param name="size">FC11: size of the file to write (-1 deletes it)</param>
        public static DFQ NewDFQ_OpenFile(string name, bool close, bool isWrite, int size) {
            // A read open sends size -1; only a write open sends the given size.
            byte[] data = GetOpenData(name, close, isWrite ? size : -1);
            if (data == null) {
                return null;
            }
            return new DFQ(isWrite ? DataFrameFunctionCode.WRITE_FILE : DataFrameFunctionCode.READ_FILE, data);
        }

        public static DFQ NewDFQ_DeleteFile(string name) {
            // Deleting is a write open with size -1 and the close flag, so no file is left open.
            return NewDFQ_OpenFile(name, true, true, -1);
        }

        public static DFQ NewDFQ_OpenDir(string path, bool close) {
            // Directories are opened with size 0.
            byte[] data = GetOpenData(path, close, 0);
            if (data == null) {
                return null;
            }
            return new DFQ(DataFrameFunctionCode.READ_DIR, data);
        }

        public static DFQ NewDFQ_ReadFile(FC10Value v) {
            if (v == null) {
                return null;
            }
            List<byte> data = new List<byte>(8);
            // fileID already carries the close flag, set by FC10Value.New.
            AddU16(data, v.fileID);
            data.AddInt(v.fromByte);
            AddU16(data, v.length);
            return new DFQ(DataFrameFunctionCode.READ_FILE, data.ToArray(), -1, null, null, null, fc10: v);
        }

        public static DFQ NewDFQ_WriteFile(FC11Value v) {
            if (v?.data == null) {
                return null;
            }
            List<byte> data = new List<byte>(4 + v.data.Count);
            AddU16(data, v.fileID);
            AddU16(data, v.blockID);
            data.AddRange(v.data);
            return new DFQ(DataFrameFunctionCode.WRITE_FILE, data.ToArray(), -1, null, null, null, fc11: v);
        }

        public static DFQ NewDFQ_ReadDir(FC12Value v) {
            if (v == null) {
                return null;
            }
            List<byte> data = new List<byte>(3);
            // The close flag is added only here, because FC12Value.New rejects IDs that already
            // have it.
            AddU16(data, v.dirID | (v.close ? CLOSE_FLAG : 0));
            data.Add((byte)v.type);
            return new DFQ(DataFrameFunctionCode.READ_DIR, data.ToArray(), -1, null, null, null, fc12: v);
        }

        /// <summary>True if the answer to this request holds the data of op</summary>
        public bool CheckIsOperIsRequested(PLC_Operand op) {
            // Decides from the function code and from the kept ranges or values whether the answer
            // to this request will hold op. Function codes not listed never do.
            if (op == null) {
                return false;
            }
            PLC_Operand.OpType opType = op.Type_;
            switch (FunctionCode) {
                case DataFrameFunctionCode.READ_BITS:
                    return opType == PLC_Operand.OpType.X || opType == PLC_Operand.OpType.Y || opType == PLC_Operand.OpType.M || opType == PLC_Operand.OpType.CR;
                case DataFrameFunctionCode.READ_COUNTERS:
                    return opType == PLC_Operand.OpType.C;
                case DataFrameFunctionCode.READ_TIMERS:
                    return opType == PLC_Operand.OpType.T;
                case DataFrameFunctionCode.READ_UI16ARRAY_RANGES:
                    // A long operand needs two words, so its next index must lie in the same
                    // range: with range 0 to 9, a long operand at index 9 gives false.
                    int idx = PLCData.GetUI16Index(op);
                    foreach (FC6Range r in FC6RangeList) {
                        if (r.opType == opType && Utils.IsInInterval(idx, r.range.from, r.range.to) && (!op.IsLong_ || idx + 1 <= r.range.to)) {
                            return true;
                        }
                    }
                    return false;
                case DataFrameFunctionCode.READ_UI16ARRAY_AND_C_T_VALUES:
                    // New returns null for an index outside the array. Contains compares by opType
                    // and index through FC7Value.Equals.
                    FC7Value v = FC7Value.New(opType, PLCData.GetUI16Index(op));
                    if (v == null || !FC7ValueList.Contains(v)) {
                        return false;
                    }
                    // For a long operand the following word must have been asked for too. A null
                    // from New is never found, since the list holds no null.
                    return !op.IsLong_ || FC7ValueList.Contains(FC7Value.New(opType, v.index + 1));
            }
            return false;
        }

        /// <summary>
        /// Compares only the frame bytes, so requests built from equal input are equal whatever
        /// lists they keep.
        /// </summary>
        public override bool Equals(object obj) {
            DFQ dfq = obj as DFQ;
            if (dfq == null || dfq.ByteCount != ByteCount) {
                return false;
            }
            for (int i = 0; i < ByteCount; i++) {
                if (dfq.TxBuffer[i] != TxBuffer[i]) {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode() {
            // Hashes the same bytes that Equals compares, so equal frames hash alike.
            int h = ByteCount;
            for (int i = 0; i < ByteCount; i++) {
                h = h * 31 + TxBuffer[i];
            }
            return h;
        }

        public override string ToString() {
            return $"DFQ({FunctionCode}, {ByteCount})";
        }

        private static byte[] GetOpenData(string name, bool close, int size) {
            // Null or empty names give null, as do names longer than DFQ_FILE_NAME_MAX bytes.
            if (string.IsNullOrEmpty(name)) {
                return null;
            }
            // ASCII encoding gives one byte per char and turns each non-ASCII char into '?'.
            byte[] nameBytes = Encoding.ASCII.GetBytes(name);
            if (nameBytes.Length > DataFrameCommunicationInfo.DFQ_FILE_NAME_MAX) {
                return null;
            }
            // 2 bytes for the close word, 4 for the size, then the name and its 0 terminator: name
            // length plus 7.
            List<byte> data = new List<byte>(nameBytes.Length + 7);
            AddU16(data, close ? CLOSE_FLAG : 0);
            data.AddInt(size);
            data.AddRange(nameBytes);
            data.Add(0);
            // The whole data must also fit DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES, else the result is
            // null.
            return IsDataTooLong(data.Count) ? null : data.ToArray();
        }

        /// <summary>
        /// Low byte first, keeping only the lower 16 bits of v: 0x1234 gives 0x34, then 0x12.
        /// </summary>
        private static void AddU16(List<byte> data, int v) {
            data.Add((byte)v);
            data.Add((byte)(v >> 8));
        }

        // ------------- request values

        /// <summary>FC6: a range of a ui16 array (indexes as in PLCData.GetUI16Index)</summary>
        public class FC6Range {
            public readonly PLC_Operand.OpType opType;
            public readonly Range range;

            private FC6Range(PLC_Operand.OpType opType, Range range) {
                this.opType = opType;
                this.range = range;
            }

            /// <summary>
            /// The OpType must have a ui16 array (count at least 1), and from and to must lie
            /// inside it with from not above to; otherwise New gives null.
            /// </summary>
            public static FC6Range New(PLC_Operand.OpType opType, Range range) {
                int size = PLCData.GetUI16ValueCount(opType);
                if (size < 1 || range.from > range.to || Utils.IsNotInInterval(range.from, 0, size - 1) || Utils.IsNotInInterval(range.to, 0, size - 1)) {
                    return null;
                }
                return new FC6Range(opType, range);
            }
        }

        /// <summary>FC7: one word of a ui16 array (indexes as in PLCData.GetUI16Index)</summary>
        public class FC7Value {
            public readonly PLC_Operand.OpType opType;
            public readonly int index;

            private FC7Value(PLC_Operand.OpType opType, int index) {
                this.opType = opType;
                this.index = index;
            }

            public static FC7Value New(PLC_Operand.OpType opType, int index) {
                if (Utils.IsNotInInterval(index, 0, PLCData.GetUI16ValueCount(opType) - 1)) {
                    return null;
                }
                return new FC7Value(opType, index);
            }

            public override bool Equals(object obj) {
                FC7Value v = obj as FC7Value;
                return v != null && v.opType == opType && v.index == index;
            }

            public override int GetHashCode() {
                // Equal type and index give equal hashes, as Equals requires.
                return ((int)opType << 16) | index;
            }

            public override string ToString() {
                return $"{opType}[{index}]";
            }
        }

        /// <summary>FC10: read length bytes from fromByte; fileID holds the close flag</summary>
        public class FC10Value {
            public readonly UInt16 fileID;
            public readonly int fromByte;
            public readonly UInt16 length;

            private FC10Value(UInt16 fileID, int fromByte, UInt16 length) {
                this.fileID = fileID;
                this.fromByte = fromByte;
                this.length = length;
            }

            public static FC10Value New(UInt16 fileID, int fromByte, UInt16 length, bool close) {
                // An ID of 0, with or without the close flag, is rejected. A close flag already in
                // the given ID is kept, and it is set when close is true.
                if ((fileID & ~CLOSE_FLAG) == 0 || fromByte < 0 || length > DataFrameCommunicationInfo.DFA_MAX_DATA_LENGTH_IN_BYTES - 6) {
                    return null;
                }
                return new FC10Value((UInt16)(fileID | (close ? CLOSE_FLAG : 0)), fromByte, length);
            }
        }

        /// <summary>FC11: write block blockID; fileID holds the close flag</summary>
        public class FC11Value {
            public readonly UInt16 fileID;
            public readonly UInt16 blockID;
            public readonly ArraySeg<byte> data;

            private FC11Value(UInt16 fileID, UInt16 blockID, ArraySeg<byte> data) {
                this.fileID = fileID;
                this.blockID = blockID;
                this.data = data;
            }

            public static FC11Value New(UInt16 fileID, UInt16 blockID, ArraySeg<byte> data, bool close) {
                // The 4 bytes taken off the limit are the fileID and blockID words that
                // NewDFQ_WriteFile writes before the data.
                if ((fileID & ~CLOSE_FLAG) == 0 || data == null || data.Count > DataFrameCommunicationInfo.DFQ_MAX_REQ_DATA_LENGTH_IN_BYTES - 4) {
                    return null;
                }
                return new FC11Value((UInt16)(fileID | (close ? CLOSE_FLAG : 0)), blockID, data);
            }
        }

        /// <summary>FC12: read the next directory item of type (DT_UNKNOWN: any)</summary>
        public class FC12Value {
            public readonly UInt16 dirID;
            public readonly DirItemDataType type;
            public readonly bool close;

            private FC12Value(UInt16 dirID, DirItemDataType type, bool close) {
                this.dirID = dirID;
                this.type = type;
                this.close = close;
            }

            public static FC12Value New(UInt16 dirID, DirItemDataType type, bool close) {
                // Unlike FC10 and FC11, the ID must come without the close flag; the flag is kept
                // apart in close.
                if (dirID == 0 || (dirID & CLOSE_FLAG) != 0) {
                    return null;
                }
                return new FC12Value(dirID, type, close);
            }
        }
    }
}

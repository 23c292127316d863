using System;
using MODBUS;
using UTILS;

namespace ElnoNex {
    /// <summary>
    /// Parsed data frame received from the device. Frame layout: 0xFF, 0x99, byte count (ui16, low
    /// byte first), function code, error code, data, CRC16. The byte count covers the whole frame
    /// including the CRC, so the data is always ByteCount - 8 bytes long.
    /// </summary>
    public class DFA {

        public ushort ByteCount { get; }
        public DataFrameFunctionCode FunctionCode { get; }
        public PLCErrorCode ErrorCode { get; }
        public ArraySeg<byte> Data { get; }


        private DFA(DataFrameFunctionCode fCode, DataFrameErrorCode eCode, ushort bc, ArraySeg<byte> data) {
            FunctionCode = fCode;
            // INVALID_REQUEST_DATA is folded into OTHER. The cast keeps the numeric value, so
            // every other DataFrameErrorCode appears in ErrorCode as the PLCErrorCode with the
            // same number.
            ErrorCode = (PLCErrorCode)(eCode == DataFrameErrorCode.EC_INVALID_REQUEST_DATA ? DataFrameErrorCode.EC_OTHER : eCode);
            ByteCount = bc;
            Data = data;
        }


        /// <param name="length">number of arr bytes to read. If out of bounds it is set to arr.Length</param>
        /// <param name="IsNotEnoughData">True if the frame's byte count is greater than length. False otherway</param>
        /// <returns>null if length is not in the frame size bounds or arr is invalid</returns>
        //      [CSByte]   [CSByte]   [CSUShort]  [CSByte]        [CSByte]         [Array of Bytes]     [CSUShort]
        //     +Start byte+ +Mode byte+ +Byte Count+ +Function Code+ +Error Code (0)+ +Data            + +CRC 16      +
        public static DFA NewDFA(byte[] arr, out bool IsNotEnoughData, int length = -1) {
            // values to be returned before checking arr
            IsNotEnoughData = false;
            // A null array gives null with IsNotEnoughData false, so the caller treats it as
            // invalid data, not as "read more".
            if (arr == null) {
                return null;
            }

            // The default length of -1 falls outside this range, so by default the whole array is
            // parsed.
            if (Utils.IsNotInInterval(length, 1, arr.Length)) {  // if out of bounds take all values from arr
                length = arr.Length;
            }
            // 8 is the smallest possible frame: 2 start bytes + 2 count bytes + function code +
            // error code + 2 CRC bytes. 512 is the largest frame accepted.
            if (Utils.IsNotInInterval(length, 8, 512)) { // any length must be in [MIN, MAX] bounds
                return null;
            }

            // The start pair 0xFF, 0x99 is the same pair that DFC.FindDFStartReturnDFSB1Idx
            // searches for.
            if (arr[0] != 255) {
                return null;
            }
            if (arr[1] != 153) {
                return null;
            }

            // The byte count is little endian, e.g. arr[2] = 0x14, arr[3] = 0x00 gives 20.
            int bc = arr[2] | (arr[3] << 8);
            if (Utils.IsNotInInterval(bc, 8, 512)) { // 8 is the minimum size of a valid frame.
                return null;
            }

            byte fCode = arr[4];
            // Only function codes 0 to 12 are accepted.
            if (fCode >= 13) {
                return null;
            }
            byte eCode = arr[5];
            // An error code passes if the PLC accepts it or DataFrameErrorCode defines it. Only
            // when both reject it is the frame dropped.
            if (!PLC.IsErrorCodeValid((PLCErrorCode)eCode)) {
                if (!Enum.IsDefined(typeof(DataFrameErrorCode), eCode)) {
                    return null;
                }
            }

            // This check comes after all header checks, so "need more bytes" is signalled only for
            // a header that looks valid. It also comes before the CRC, which would otherwise read
            // past the bytes received so far.
            if (bc > length) {
                IsNotEnoughData = true;
                return null;
            }
            // The CRC runs over the whole frame including its own two CRC bytes, and a result of 0
            // counts as intact.
            if (MB.CRC16(arr, bc) != 0) {
                return null;
            }

            // Only the frame's bytes are copied, so the DFA never shares the caller's buffer,
            // which DFC keeps reusing. The data starts at offset 6 and is bc - 8 bytes long, e.g.
            // bc = 20 gives 12 data bytes.
            byte[] data = new byte[bc];
            Array.Copy(arr, data, bc);
            return new DFA((DataFrameFunctionCode)fCode, (DataFrameErrorCode)eCode, (ushort)bc, new ArraySeg<byte>(data, 6, bc - 8));
        }

        /// <param name="bc">the number of bytes from the start byte until to the CRC 16 (not included)</param>
        /// <param name="nOfReqValues">For the functions {READ_INSTRUCTION_MEMORY_RANGES, READ_UI16ARRAY_RANGES, READ_UI16ARRAY_AND_C_T_VALUES}. Number of memory values requested</param>
        /// <returns></returns>
        public static bool IsNotValidBC(DataFrameFunctionCode fCode, int bc, int nOfReqValues = -1) {
            // Range rules per function code, for example: READ_BITS needs exactly 168 bytes and
            // READ_COUNTERS exactly 222. READ_TIMERS accepts 36..436 with (bc - 4) divisible by 4,
            // so 40 passes and 38 fails.
            if (Utils.IsNotInInterval(bc, 8, 512)) {   // As it is in NewDFA
                return true;
            }
            if (fCode == DataFrameFunctionCode.FIRMWARE) {
                return bc < 24;

            } else if (fCode == DataFrameFunctionCode.SCAN_NUMBER_AND_PULSES) {
                return bc != 20;

            } else if (fCode == DataFrameFunctionCode.READ_BITS) {
                return bc != 5 + 163;

            } else if (fCode == DataFrameFunctionCode.READ_COUNTERS) {
                return bc != 5 + 217;

            } else if (fCode == DataFrameFunctionCode.READ_TIMERS) {
                return bc < 32 + 4 || bc > 432 + 4 || (bc - 4) % 4 != 0; // minimum and maximum, number of timers is a multiple of 4

            } else if (fCode == DataFrameFunctionCode.READ_INSTRUCTION_MEMORY_RANGES) {
                // nOfReqValues must be supplied here. With the default of -1 the expected count is
                // 4, which is below 8, so every frame is rejected. Example: 10 values need 10 * 4
                // + 8 = 48 bytes.
                return bc != nOfReqValues * 4 + 8;   // a ui32 for each value, must be same bytes requested on request frame

            } else if (fCode == DataFrameFunctionCode.READ_UI16ARRAY_RANGES) {
                return bc != nOfReqValues * 2 + 8;   // a ui16 for each value, 2 bytes, must be same bytes requested on request frame

            } else if (fCode == DataFrameFunctionCode.READ_UI16ARRAY_AND_C_T_VALUES) {
                // This is only a lower bound. With the default nOfReqValues of -1 the bound is 6,
                // so every count that passed the 8..512 check is accepted.
                return bc < nOfReqValues * 2 + 8;   // as previous + counters and timers and marks

            } else if (fCode == DataFrameFunctionCode.SET_OPERAND_DATA) {
                return bc != 16;

            } else if (fCode == DataFrameFunctionCode.READ_FILE) {
                // READ_FILE and READ_DIR are checked only against the general 8..512 range.
                return false;

            } else if (fCode == DataFrameFunctionCode.WRITE_FILE) {
                return bc != 12;  // Only the response frame is checked here

            } else if (fCode == DataFrameFunctionCode.READ_DIR) {
                return false;

            } else {
                // Function codes not listed above are always invalid.
                return true;
            }
        }

        public override string ToString() {
            return $"DFA({FunctionCode}, {ErrorCode}).Data = {Data}";
        }

    }
}

namespace ElnoNex
{
    public delegate void DFCResponseCallback(IDeviceDataReadOnly dd, DFCPair dfcPair);

    /// <summary>
    /// Sent as one byte. File errors sit at 0xC5..0xC8, above every named PLCErrorCode (0..31), so
    /// they stay distinct after a cast.
    /// </summary>
    public enum DataFrameErrorCode : byte
    {
        EC_NO_ERROR = 0,
        EC_FILE_NOT_FOUND = 0xC5,       // FC10-12: no such file or directory
        EC_FILE_CREATE_FAILED = 0xC6,   // FC11: file cannot be created or deleted
        EC_FILE_BAD_ID = 0xC7,          // FC10-12: no open file or directory with this id
        EC_FILE_IO_ERROR = 0xC8,        // FC10-12: read, write or block order error
        EC_OTHER = 0xFE,
        /// <summary>
        /// 255 is 0xFF, one above EC_OTHER (0xFE).
        /// </summary>
        EC_INVALID_REQUEST_DATA = 255
    }

    /// <summary>Reply error codes as PLCErrorCode values (DFA.ErrorCode); file function errors are &gt;= FC_11_C5.</summary>
    public static class ResponseErrorCode
    {
        /// <summary>
        /// The cast keeps the byte value 0xC5 (197). No named PLCErrorCode reaches it, so any reply
        /// code at or above this is a file function error.
        /// </summary>
        public const PLCErrorCode FC_11_C5 = (PLCErrorCode)DataFrameErrorCode.EC_FILE_NOT_FOUND;
    }

    public enum DataFrameFunctionCode : byte
    {
        FIRMWARE = 0,
        SCAN_NUMBER_AND_PULSES = 1,
        READ_BITS = 2,
        READ_COUNTERS = 3,
        READ_TIMERS = 4,
        READ_INSTRUCTION_MEMORY_RANGES = 5,
        READ_UI16ARRAY_RANGES = 6,
        READ_UI16ARRAY_AND_C_T_VALUES = 7,
        SET_OPERAND_DATA = 8,
        DO_SYSTEM_RESET = 9,
        READ_FILE = 10,
        WRITE_FILE = 11,
        READ_DIR = 12,
        /// <summary>
        /// 13 is the first value past READ_DIR (12), so valid function codes are 0..12.
        /// </summary>
        INVALID_OR_LENGTH = 13
    }
}

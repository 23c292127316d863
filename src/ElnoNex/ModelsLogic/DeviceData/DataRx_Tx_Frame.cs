namespace ElnoNex
{
    public delegate void DFCResponseCallback(IDeviceDataReadOnly dd, DFCPair dfcPair);

    public enum DataFrameErrorCode : byte
    {
        EC_NO_ERROR = 0,
        EC_INVALID_REQUEST_DATA = 255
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
        INVALID_OR_LENGTH = 13
    }
}

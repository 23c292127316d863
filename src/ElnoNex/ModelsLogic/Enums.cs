/*
 * Defines shared enumerations and one selection struct used across the editor, device
 * communication and file handling: bit-flag sets for directions and ladder node kinds, numeric
 * result codes, message identifiers and PLC error codes. Several enums give one value more than
 * one name, so comparisons by value treat those names as the same member.
 */
using System;

namespace ElnoNex
{
    /// <summary>
    /// The composite members are unions of the single bits: HORIZONTAL 3 = LEFT 1 | RIGHT 2 and
    /// VERTICAL 12 = UP 4 | DOWN 8. So (d &amp; HORIZONTAL) != 0 is true for either side.
    /// </summary>
    [Flags]
    public enum Direction : byte
    {
        NONE = 0,
        LEFT = 1,
        RIGHT = 2,
        HORIZONTAL = 3,

        UP = 4,
        DOWN = 8,
        VERTICAL = 12,
    }

    public enum HRESULT : int
    {
        /// <summary>
        /// The hex literals exceed int.MaxValue, so unchecked casts are needed to store them in
        /// this int-based enum; the results are the negative values given in the comments.
        /// </summary>
        ERROR_ACCESS_DENIED = unchecked((int)0x80070005), // -2147024891
        ERROR_DISK_FULL = unchecked((int)0x80070070), // -2147024784
        ERROR_OPERATION_ABORTED = unchecked((int)0x800703E3), // -2147023901
    }

    // http://stackoverflow.com/questions/2033912/c-sharp-how-to-pass-points-by-reference
    public struct LadderSelectionForUndoMaster
    {
        public LadderPosition apc; // selected from point
        public LadderPosition psc; // !apc unmodifiable panel selection bound
        /// <summary>
        /// A default instance of this struct has NotNull false, so an unset selection reads as
        /// empty until a caller sets the flag.
        /// </summary>
        public bool NotNull; // if apc == null && psc == null
    }

    /// <summary>
    /// Stored as a byte; invalid is 3, placed after the last real language.
    /// </summary>
    public enum Language : byte
    {
        Default = 0,
        English = 1,
        Japanese = 2,
        invalid = 3
    }

    public enum MBRowCheckMode : byte
    {
        STRICT = 0, // if OPERAND is null => return RetCode.INV_BIN_DATA
        NORMAL = 1, // IcPseudo.Type.ONLY default check
        NO_CHECK = 2,
        /// <summary>
        /// SELECTION is an alias with value 2, so it is equal to NO_CHECK in comparisons and a
        /// switch cannot branch on the two separately.
        /// </summary>
        SELECTION = NO_CHECK, // blocks of a selection have no rows yet
    }

    /// <summary>
    /// Message identifiers are numbered 0 to 38 without gaps; the explicit numbers keep each value
    /// fixed if members are reordered.
    /// </summary>
    public enum MSG : int
    {
        COMPILATION_FAILED = 0,
        COMPILATION_FAILED_TRY_SAVE = 1,
        UNKNOWN_INSTRUCTION_CODE = 2,
        EDITOR_PROGRAM_INVALID = 3,
        PLC_PROGRAM_INVALID = 4,
        PLC_HAS_NEWER_FIRMWARE_REASON = 5,
        PLC_PROGRAM_DIFFERENT = 6,
        TRY_TO_CONTINUE = 7,

        BUG_IN_DOT_NET = 8,
        EDIT_MODE_WARNING = 9,
        ILLEGAL_INPUT = 10,
        OUT_OF_RANGE = 11,
        PRINTER_IN_ERROR_CONDITION = 12,
        PRINTING_ERROR = 13,
        CLOSING = 14,

        IMPORT_OPERAND_LABELS = 15,
        EXPORT_OPERAND_LABELS = 16,
        OPERAND_LABELS = 17,
        MNEMONIC_PROGRAM = 18,

        DM_STARTED = 19,
        DM_STOPPED = 20,
        DM_LOGS_CLEARED = 21,

        DM_SERIAL_PORT_REMOVED = 22,
        DM_DISK_REMOVED = 23,
        DM_RUN_STOP_RUN = 24,
        DM_NEW_DEVICE = 25,
        DM_USER_SELECTED_DEVICE_SUCCESS = 26,
        DM_USER_SELECTED_DEVICE_FAIL = 27,
        DM_SEND_RESET_REQUEST = 28,

        RX_UNEXPECTED_DATA = 29,
        RX_INVALID_DATA = 30,
        RX_INVALID_DATA_MAX = 31,
        RX_TIMEOUT_MAX = 32,
        RX_TIMEOUT_RESEND = 33,

        TX_TIMEOUT = 34,
        TX_TIMEOUT_MAX = 35,

        SP_ERROR = 36,

        IO_CREATE_BACKUP = 37,
        IO_Q_IGNORE_ERR_AND_TRY_SAVE = 38
    }

    /// <summary>
    /// Members are powers of two from 0x01 to 0x100, so one NodeType value can hold several kinds
    /// at once, e.g. CONTACT | OUTPUT = 0x03. TERMINAL at 0x100 needs more than a byte, so the enum
    /// keeps the default int base.
    /// </summary>
    [Flags]
    public enum NodeType
    {
        NONE = 0,
        CONTACT = 0x01,
        OUTPUT = 0x02,
        FUNCTION = 0x04,
        END = 0x08,
        GROUP = 0x10,
        BRANCH = 0x20,
        VIRTUAL = 0x40,
        SOURCE = 0x80,
        TERMINAL = 0x100,
    }

    public enum OperationState : byte
    {
        NONE,
        START,
        RUN,
        END
    }

    /// <summary>
    /// Fits in a byte. Besides the values 0 to 31 declared here, ResponseErrorCode.FC_11_C5 casts
    /// 0xC5 into this type, so reply values at or above it mark file-function errors and are not
    /// named members.
    /// </summary>
    public enum PLCErrorCode : byte
    {
        OK = 0,

        ASM_END_IS_MISSING = 1,
        ASM_INVALID_CHARACTER = 2,
        ASM_INVALID_INSTRUCTION = 3,
        ASM_INVALID_OPERAND = 4,
        ASM_LD_ANL_ORL_MISMATCH = 5,
        ASM_LINE_TOO_LONG = 6,
        ASM_MPS_MPP_MISMATCH = 7,
        ASM_NO_LD = 8,
        ASM_NO_LDA = 9,
        ASM_NO_PROGRAM = 10,
        ASM_PROGRAM_OVER_MEMORY = 11,
        ASM_RESERVED1 = 12,
        ASM_TOO_MANY_MPS = 13,
        ASM_TOO_MANY_OPERANDS = 14,
        ASM_TWO_COUNTERS_USE_ONE_ADR = 15,
        ASM_TWO_DIFS_USE_ONE_ADR = 16,
        ASM_TWO_OUT_USE_ONE_COIL = 17,
        ASM_TWO_TIMERS_USE_ONE_ADR = 18,
        ASM_UNDEFINED_RELAY = 19,
        ASM_UNHANDLED = 20,

        BIN_END_IS_MISSING = 21,
        BIN_INVALID_INSTRUCTION = 22,
        BIN_INVALID_OPERAND = 23,

        CONFIG_JOG_DM = 24,
        CONFIG_LOADCELL_DM = 25,
        CONFIG_PLS_DM = 26,

        FRAM_WRITING_FAILED = 27,

        MAT_DIV_ZERO = 28,
        MAT_OVERFLOW = 29,

        TEST_FAILED = 30,

        invalid = 31
    }

    /// <summary>
    /// Success is positive (OK is 1), 0 means nothing was done and every failure is negative, from
    /// -1 to -77, so a caller can test the sign of the result.
    /// </summary>
    public enum RetCode : int
    {
        OK = 1,
        OK_FALSE = 0,
        FAIL = -1,
        NOT_IMPLEMENTED = -2,
        DEAD = -3,
        INV_PARAM = -4,
        INV_TYPE = -5,
        EMPTY = -6,
        NO_BLOCK = -7,
        NO_RUNG = -8,
        NO_BLOCK_RUNG = -9,
        NO_COMMENT_RUNG = -10,
        NO_LDR = -11,
        NO_SEL = -12,
        NO_CLIP = -13,
        NO_UNDO_REC = -14,
        INV_MB = -15,
        INV_BLOCK = -16,
        INV_COL = -17,
        RUNG_MAX = -18,
        LAST_BLOCK_RUNG = -19,
        INV_BIN_DATA = -20,
        NULL_BIN_DATA = -21,
        MB_IN_WAY = -22,
        NBR_IN_WAY = -23,
        OUT_OF_AREA = -24,
        NULL_IN_LIST = -25,

        IO_INV_FILE = -26,
        IO_INV_CHECKSUM = -27,
        IO_FILE_NOT_FOUND = -28,
        IO_INV_PATH = -29,
        IO_SECURITY = -30,
        IO_EXCEPTION = -31,

        OUT_OF_MEMORY = -32,
        OPERATION_FAILED = -33,

        MP_INV_TOKEN = -34,
        MP_INV_INSTRUCTION = -35,
        MP_INV_OPERAND = -36,
        MP_INV_TEXT_LINE = -37,
        MP_NO_PROGRAM = -38,
        MP_NO_END = -39,
        MP_NO_LD = -40,
        MP_NO_LDA = -41,
        MP_LD_ANL_ORL_MISMATCH = -42,
        MP_MPS_MPP_MISMATCH = -43,
        MP_TOO_MANY_MPS = -44,
        MP_TOO_MANY_OPERANDS = -45,
        MP_TWO_COUNTERS_USE_ONE_ADR = -46,
        MP_TWO_DIFS_USE_ONE_ADR = -47,
        MP_TWO_OUT_USE_ONE_COIL = -48,
        MP_TWO_TIMERS_USE_ONE_ADR = -49,
        MP_PROGRAM_OVER_MEMORY = -50,
        MP_WRITE_ERROR = -51,
        MP_ASM_LINE_TOO_LONG = -52,

        LDR_LOOSE_WIRE = -53,
        LDR_INV_CON_SW_TW = -54,
        LDR_INV_CON_SW_ON = -55,
        LDR_INV_CON_CN_TW = -56,
        LDR_INV_CON = -57,
        LDR_INV_CON_SN_IN = -58,
        LDR_INV_CON_SN_OUT = -59,
        LDR_INV_CON_SN_SHORTCUT = -60,
        LDR_INV_CON_MB_WITH_OTHER_NODES = -61,
        LDR_INV_CON_MB_IN_SHORTCUT = -62,
        LDR_INV_CON_MISSING_NODES = -63,
        LDR_INV_CON_FORBIDDEN_NET = -64,
        LDR_INV_CON_NO_SW = -65,
        LDR_INV_CON_NO_TW = -66,
        IC_INV = -67,

        FM_FAILED = -68, // FileManager
        FM_READ_FAILED = -69,
        FM_WRITE_FAILED = -70,
        FM_DELETE_FAILED = -71,
        FM_CREATE_FAILED = -72,
        FM_OPEN_FAILED = -73,
        FM_OPERATION_CANCELED = -74,
        /// <summary>
        /// BadState, Cancel, OK_X and NO_PATH_GIVEN all alias OK_FALSE (0), so they compare equal
        /// to each other, and ToString may print any of these names for 0.
        /// </summary>
        BadState = OK_FALSE, // no error, nothing done (RenameToBackupIfExists: no file to back up)
        FM_CB_BADSTATE = -75,
        Cancel = OK_FALSE, // FileManager.GetFilePath: dialog cancelled
        ERR_DOMAIN = -76,
        FM_DEL_FILE_FAILED = -77,
        OK_X = OK_FALSE, // no error, nothing done (as BadState)
        NO_PATH_GIVEN = OK_FALSE, // FileManager.GetFilePath: dialog cancelled
    }

    public enum SetMode : byte
    {
        RESET = 0,
        SET = 1,
        TOGGLE = 2,
    }
}

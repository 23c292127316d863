namespace ElnoNex
{
    /// <summary>
    /// Each tag is two ASCII letters read low byte first: 0x504F is stored as bytes 4F 50, giving
    /// "OP".
    /// </summary>
    public enum BinDataType : ushort
    {
        NONE = 0x0,
        OPERAND = 0x504F, // OP
        INSTRUCTION = 0x4E49, // IN
        BLOCK = 0x4B42, // BK
        MULTIBLOCK_DEFINE = 0x424D, // MB
        RUNG = 0x4752, // RG
        SELECTION = 0x6E53, // Sn
        LADDER = 0x524C, // LR
        MP_EDITOR = 0x4550, // PE
        FILE_HEADER = 0x4846, // FH
        OPERAND_LABEL_MANAGER = 0x6D6F, //om
    }
}

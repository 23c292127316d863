/*
 * Pairs a PLC error code with English and Japanese message text and a separate display string, all
 * fixed at construction and read-only afterwards.
 */
namespace ElnoNex
{
    public struct PLCErrorInfo
    {
        public PLCErrorCode Code { get; }
        public UTILS.EnJpText Message { get; }
        public string DisplayText { get; }

        public PLCErrorInfo(
            PLCErrorCode code, 
            string msgEN,
            string msgJP,
            string displayText)
        {
            this.Code = code;
            this.Message = new UTILS.EnJpText(msgEN, msgJP);
            this.DisplayText = displayText;
        }
    }
}

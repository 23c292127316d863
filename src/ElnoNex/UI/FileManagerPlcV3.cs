using static ElnoNex.UI.TExtension;
using System.Windows;

namespace ElnoNex.UI
{
    public enum FMFileAction
    {
        READ_FROM_PLC, // ReadFromPLC
        WRITE_TO_PLC, // WriteToPLC
        DELETE_FROM_PLC, // DeleteFromPLC
    }

    public enum FMState
    {
        NO_DEVICE,
        OK,
        CANCELED, // UserCancel
        ENQUEUE_ERROR,
        /// <summary>
        /// IDLE equals NO_DEVICE (0). The two are indistinguishable at runtime, and a switch cannot
        /// case both.
        /// </summary>
        IDLE = NO_DEVICE, // without a device no operation can be in progress
    }
}

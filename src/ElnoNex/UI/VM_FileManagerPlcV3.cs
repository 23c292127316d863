/*
 * Declares the callbacks that report a directory listing or a file transfer for one device,
 * together with the operation's RetCode.
 */
using System.Diagnostics; // Debug.Assert
using System.Text; // StringBuilder

namespace ElnoNex.UI
{
    public delegate void VMFMDirContentTransferCallback(IDeviceDataReadOnly dd, DirectoryContentTransferInfo dcti, RetCode retCode);
    public delegate void VMFMFileTransferCallback(IDeviceDataReadOnly dd, FileTransferInfo fti, RetCode retCode);

}

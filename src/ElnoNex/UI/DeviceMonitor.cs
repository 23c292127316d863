using System; // Int16 Int32 Int64 Object String
using System.Collections.Generic; // List
using System.Diagnostics; // Debug.Assert
using System.Text; // StringBuilder
using System.Threading; // Interlocked
using System.Windows; // MessageBoxResult
using System.Windows.Media.Imaging; // BitmapImage BitmapCacheOption
using System.Windows.Threading;

namespace ElnoNex.UI
{
    /// <summary>
    /// No explicit values, so NO_DEVICE is 0 and default(DMState) reads as NO_DEVICE.
    /// </summary>
    public enum DMState
    {
        NO_DEVICE,
        OK,
        ENQUEUE_ERROR
    }
}

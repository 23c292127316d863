/*
 * Signature of a cell's paint routine, which Block.OnPaint calls with the current paint arguments.
 */
using System.Windows.Forms;

namespace ElnoNex
{
    public delegate void PaintEvent(PaintEventArgs e);
}

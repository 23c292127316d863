using System.Windows;
using System.Windows.Media;

namespace ElnoNex.UI
{
    // Look of the smartPLC display characters drawn by PLC_DisplayUtils in WPF (UIPLCDisplay);
    // the one for the Windows Forms program is ElnoNex.DisplayCharSettings.
    public class DisplayCharSettings
    {
        public Brush background;        // area around the characters
        public Brush bOn;               // dot on
        public Brush bOff;              // dot off
        public Size dotSize;            // size of one dot
        public double spaceBetweenChars;
        public double spaceBetweenDotsX;
        public double spaceBetweenDotsY;
        public double spaceBetweenRows;
    }
}

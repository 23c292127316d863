/*
 * Extension methods that write single pixels, axis-aligned thick lines, and filled or outlined
 * rectangles into a WriteableBitmap with 32 bits per pixel. The Color-based helpers turn a color
 * into bytes in B, G, R, A order, premultiplying by alpha for Pbgra32. A private writer then
 * checks bounds, format and frozen state before writing. Lines and rectangle fills become clipped
 * x and y Ranges that WriteColorToPixels paints with one WritePixels call, and rectangle borders
 * are four DrawLinePbgra32 calls. Failed writes are caught and reported as false or ignored.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace UTILS
{
    public static class UtilsWriteableBitmap
    {
        public static bool ErasePixel(this WriteableBitmap wb, int x, int y)
        {
            // Writes zero to every channel; there are no bounds or format checks, so a bad pixel
            // only shows as the caught exception returning false.
            byte[] colorData = { 0, 0, 0, 0 }; // 32 bits

            try {
                wb.WritePixels(new Int32Rect(x, y, 1, 1), colorData, 4, 0);
                return true;
            }
            catch { return false; }
        }


        public static bool DrawPixel(this WriteableBitmap wb, int x, int y, int pixelValue)
        {
            // Takes the low byte first, so 0xFF102030 is written as bytes 0x30, 0x20, 0x10, 0xFF.
            byte[] colorData = { (byte)pixelValue, (byte)(pixelValue >> 8), (byte)(pixelValue >> 16), (byte)(pixelValue >> 24) }; // 32 bits

            try
            {
                wb.WritePixels(new Int32Rect(x, y, 1, 1), colorData, 4, 0);
                return true;
            }
            catch { return false; }
        }
        public static bool DrawPixel(this WriteableBitmap wb, Color c, int x, int y)
        {
            // Any other format is refused, because it would need a different byte layout.
            if (wb.Format == PixelFormats.Bgra32)
                return wb.DrawPixelBgra32(c, x, y);
            else if (wb.Format == PixelFormats.Pbgra32)
                return wb.DrawPixelPbgra32(c, x, y);
            else
                return false;
        }
        public static bool DrawPixelBgra32(this WriteableBitmap wb, Color c, int x, int y)
        {
            byte[] colorData = { c.B, c.G, c.R, c.A }; // 32 bits

            return wb.DrawPixel(colorData, x, y);
        }
        public static bool DrawPixelPbgra32(this WriteableBitmap wb, Color c, int x, int y)
        {            
            // Premultiplies with (channel * (A + 1)) >> 8: R 200 at A 128 gives 25800 >> 8 = 100,
            // A 255 leaves 200 unchanged, and A 0 gives 0.
            int a1 = c.A + 1;
            byte[] colorData = { (byte)((c.B * a1) >> 8), (byte)((c.G * a1) >> 8), (byte)((c.R * a1) >> 8), c.A }; // 32 bits

            return wb.DrawPixel(colorData, x, y);
        }
        static bool DrawPixel(this WriteableBitmap wb, byte[] colorData, int x, int y)
        {
            // Bounds are checked before writing, so an out-of-bitmap point returns false without
            // reaching WritePixels.
            if (x.IsNotInInterval(0, wb.PixelWidth - 1) || y.IsNotInInterval(0, wb.PixelHeight - 1) || wb?.Format.BitsPerPixel != 32 || wb.IsFrozen)
                return false;
            try
            {
                wb.WritePixels(new Int32Rect(x, y, 1, 1), colorData, 4, 0);
                return true;
            }
            catch (Exception) { }
            return false;
        }


        public static void DrawLinePbgra32(this WriteableBitmap wb, Point p1, Point p2, Color c, int thickness)
        {
            int a1 = c.A + 1;
            byte[] cd = { (byte)((c.B * a1) >> 8), (byte)((c.G * a1) >> 8), (byte)((c.R * a1) >> 8), c.A };

            if (thickness < 1)
                return;

            // Point coordinates are truncated to whole pixels before the line is classified.
            int x1 = (int)p1.X, y1 = (int)p1.Y, x2 = (int)p2.X, y2 = (int)p2.Y;

            if (x1 == x2 || y1 == y2)
            {
                Range rX, rY;
                if (x1 == x2)
                {
                    // Thickness extends left of x1: thickness 3 at x1 10 covers columns 8..10.
                    int i1 = x1 - ((thickness + 1) / 2);
                    rX = new Range(i1, i1 + thickness - 1);
                    // The end point is excluded; a reversed pair gives an invalid range, and
                    // nothing is drawn.
                    rY = new Range(y1, y2 - 1);
                }
                else
                {
                    int i2 = y1 - ((thickness + 1) / 2);
                    rY = new Range(i2, i2 + thickness - 1);
                    rX = new Range(x1, x2 - 1);
                }

                wb.WriteColorToPixels(cd, rX, rY);
            }
            else
                throw new NotImplementedException("Diagonal Line is not implemented.");
        }

        static void WriteColorToPixels(this WriteableBitmap wb, byte[] ColorData, Range rX, Range rY)
        {
            // Обрезать диапазоны
            rX &= new Range(0, wb.PixelWidth - 1);
            rY &= new Range(0, wb.PixelHeight - 1);

            // Проверка на ошибки
            if (rX.IsNotValid || rY.IsNotValid || ColorData?.Length != 4 || wb?.Format.BitsPerPixel != 32 || wb.IsFrozen)
                return;

            // Fills the buffer by repeating the four color bytes, one copy per pixel of the
            // clipped block.
            byte[] ToWrite = new byte[rX.Length * rY.Length * 4];
            for (int ic = 0; ic < ToWrite.Length; ic++)
                ToWrite[ic] = ColorData[ic % 4];

            try
            {
                // The source rectangle lies at the start of the buffer, and rX.from, rY.from place
                // it in the bitmap.
                wb.WritePixels(new Int32Rect(0, 0, rX.Length, rY.Length), ToWrite, rX.Length * 4, rX.from, rY.from);
            }
            catch (Exception) { }
        }

        public static void DrawRectanglePbgra32(this WriteableBitmap wb, Color cBrush, Color cPen, Rect rect, int thickness)
        {
            if (cPen == Colors.Transparent || thickness < 0)
                thickness = 0;

            if (cBrush != Colors.Transparent)
            {
                int a1 = cBrush.A + 1;
                byte[] cd = { (byte)((cBrush.B * a1) >> 8), (byte)((cBrush.G * a1) >> 8), (byte)((cBrush.R * a1) >> 8), cBrush.A };

                int i1 = (int)rect.Left, i2 = (int)rect.Top;
                // Both ends are inclusive, so the fill covers Width + 1 columns: Left 10, Width 5
                // fills 10..15.
                Range rX = new Range(i1, i1 + (int)rect.Width), rY = new Range(i2, i2 + (int)rect.Height);

                wb.WriteColorToPixels(cd, rX, rY);
            }

            if (thickness > 0)
            {
                int ithicknessHalf = (thickness + 1) / 2;
                int il = (int)rect.Left - ithicknessHalf;
                // Thickness 3, Left 10, Right 20 give il 8 and ir 21. The horizontal edges then
                // cover columns 8..20, which match the vertical borders at 8..10 and 18..20, so
                // the corners are filled.
                int ir = (int)rect.Right + thickness - ithicknessHalf;

                wb.DrawLinePbgra32(new Point(il, rect.Top), new Point(ir, rect.Top), cPen, thickness);
                wb.DrawLinePbgra32(new Point(rect.Left, rect.Top), new Point(rect.Left, rect.Bottom), cPen, thickness);
                wb.DrawLinePbgra32(new Point(rect.Right, rect.Top), new Point(rect.Right, rect.Bottom), cPen, thickness);
                wb.DrawLinePbgra32(new Point(il, rect.Bottom), new Point(ir, rect.Bottom), cPen, thickness);
            }
        }
    }
}

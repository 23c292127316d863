using System.Drawing;
using System.Linq;
using ElnoNex;
using Xunit;

namespace ElnoNex.Tests
{
    // the forms and helpers of the v1 program (FS Ladder)
    public class V1FormsTests
    {
        [Fact]
        public void DisplayUtilsDrawsNAsDotCharacters()
        {
            var dchs = new DisplayCharSettings { bOn = Brushes.Black, bOff = Brushes.White, background = Brushes.Red, dotSize = new Size(1, 1), spaceBetweenDots = 0, spaceBetweenChars = 2 };
            PLC_DisplayUtils.getSizeOfCHARs(false, dchs, out int w, out int h);
            Assert.Equal((2 + 2 * (5 + 2), 2 * 2 + 7), (w, h));
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                    PLC_DisplayUtils.drawCHARsFromN(g, 'A' | ('1' << 8), false, 0, 0, dchs);
                string Row(int x, int y) => string.Concat(Enumerable.Range(x, 5).Select(i => bmp.GetPixel(i, y).R == 0 ? '#' : '.'));
                // 'A' (lowest byte first), then '1'
                Assert.Equal(new[] { ".###.", "#...#", "#...#", "#...#", "#####", "#...#", "#...#" }, Enumerable.Range(2, 7).Select(y => Row(2, y)));
                Assert.Equal(new[] { "..#..", ".##..", "..#..", "..#..", "..#..", "..#..", ".###." }, Enumerable.Range(2, 7).Select(y => Row(9, y)));
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
            }
        }
    }
}

/*
 * Computes the point arrays, paths and rectangles for drawing the parts of a ladder-diagram cell,
 * either an X-by-Y area or a square of size side. Relay shapes take their insets from the
 * Block.points table, which is keyed by Relay. Every call builds and returns new geometry.
 */
using System.Drawing;
using System.Drawing.Drawing2D;


namespace ElnoNex
{
	public static class Funx
	{
		public static bool matchStr(string ins, string[] insAry)
		{
			// A null or empty ins is never a match, even when insAry holds an empty string.
			// Otherwise elements are compared by exact, case-sensitive string equality.
			if (string.IsNullOrEmpty(ins)) return false;
			foreach (string elm in insAry)
			{
				if (elm == ins) return true;
			}
			return false;
		}

		public static Point[] horizonP(Bias bias, int X, int Y, float PenWid = .0f)
		{
			// Half the pen width is truncated and forced to at least 1, so a thin pen stays inside
			// the area: a width of 0 or 1 gives 1, and a width of 4 gives 2.
			int delta = (int)(PenWid * .5);
			if (delta == 0) delta = 1;
			int lenv = Y >> 1; // scale vertical direction

			int h;
			if (bias == Bias.upper)		h = (int)delta;
			else if (bias == Bias.lower)	h = Y - (int)delta;
			else							h = lenv;

			return new Point[2] { new Point(0, h), new Point(X, h) };
		}

		public static Point[] verticalP(Bias bias, int X, int Y, float PenWid = .0f)
		{
			int delta = (int)(PenWid * .5);
			if (delta == 0) delta = 1;
			int lenv = Y >> 1; // scale vertical direction

			// Any bias other than left puts the line at the right edge. rightUpper runs from the
			// top to just past the middle, and rightLower from just above the middle to the
			// bottom. With Y=40 and delta=1 these give 0..21 and 19..40, so the two halves overlap
			// at the centre.
			int v = bias == Bias.left ? delta : X - delta;
			int s = bias == Bias.rightLower ? lenv - delta : 0;
			int e = bias == Bias.rightUpper ? lenv + delta : Y;
			return new Point[2] { new Point(v, s), new Point(v, e) };
		}

		public static Point[] relayP(Relay relay, Bias bias, int side, bool isRelay = true)
		{
			Point p = Block.points[relay];
			// The line starts at the left edge (0) or the right edge (side) and runs inward to the
			// relay's X inset, at half height.
			int frm = bias == Bias.left ? 0 : side;
			int rel = bias == Bias.left ? p.X : side - p.X;
			int half = side >> 1;
			if (isRelay)
			{
				// The last two points form the relay's vertical contact line, which runs from
				// inset p.Y down to side - p.Y at the same X.
				return new Point[4] { new Point(frm, half), new Point(rel, half), new Point(rel, p.Y), new Point(rel, side - p.Y) };
			}
			else
			{
				return new Point[2] { new Point(frm, half), new Point(rel, half) };
			}
		}
		public static GraphicsPath relayArrowGP(Relay relay, int side, float penWidth)
		{
			GraphicsPath gp = new GraphicsPath();
			Point p = Block.points[Relay.narrow];
			// The arrow head is the span side/16 wide on each side of the centre line, so side=32
			// gives a head 4 px across whose base sits at mid-height.
			float center = side / 2f;
			float left = side / 16f;
			float sta = relay == Relay.upArr ? side - p.Y : p.Y;
			// The shaft stops a pen width short of the far inset, so the pen's thickness does not
			// push the tip past the inset.
			float end = relay == Relay.upArr ? p.Y + penWidth : side - p.Y - penWidth;
			gp.AddLine(new PointF(center, sta), new PointF(center, end));
			// Closing the figure keeps the shaft as a separate figure, so the head polyline does
			// not connect to the shaft's start.
			gp.CloseFigure();
			gp.AddLines(new PointF[3] { new PointF(center - left, center), new PointF(center, end), new PointF(center + left, center) });
			return gp;
		}
		public static Point[] relayBar(Bias bias, int side)
		{
			Point p = Block.points[Relay.circle];
			// Draws a diagonal across the circle inset, from the upper-right corner to the
			// lower-left corner.
			return new Point[2] { new Point(side - p.X, p.Y), new Point(p.X, side - p.Y) };
		}

		public static Point[] linkedRelay(Bias UpCenLow, int side, Bias LR = Bias.none)
		{
			Point p = Block.points[Relay.wide];
			if (UpCenLow == Bias.center)
			{
				// Any LR other than left, including the default none, puts the vertical link at
				// the right inset.
				int x = LR == Bias.left ? p.X : side - p.X;
				return new Point[2] { new Point(x, side), new Point(x, 0) };
			}
			else
			{
				int y = UpCenLow == Bias.upper ? side : 0;
				int y2 = UpCenLow == Bias.upper ? p.Y : side - p.Y;
				// The four points form a U shape. upper makes a bar at inset p.Y with legs down to
				// the bottom edge; lower makes a bar at side - p.Y with legs up to the top edge.
				Point[] ret = { new Point(p.X, y), new Point(p.X, y2), new Point(side - p.X, y2), new Point(side - p.X, y) };
				return ret;
			}
		}
		public static Rectangle relayRect(Relay relay, int side)
		{
			Point p = Block.points[relay];
			// The rectangle is inset equally on all sides: side=32 with p=(8,6) gives (8, 6, 16,
			// 20).
			return new Rectangle(p.X, p.Y, side - (p.X * 2), side - (p.Y * 2));
		}
	}
}

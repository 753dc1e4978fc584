using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// Shared brushes and pens, and helpers that replace a font, brush or pen by a new one
	/// (the old one is disposed).
	/// </summary>
	public static class ExtGraphics
	{
		const string font_name = "Tahoma";

		public static Brush link_brush = new SolidBrush(Color.Blue);
		public static Brush hint_brush = new SolidBrush(Color.LightYellow);
		public static Brush blackBrush = new SolidBrush(Color.Black);
		public static Pen blackPen = new Pen(Color.Black);

		public static Font createFont(Font old, int size, FontStyle style)
		{
			if (old != null)
			{
				old.Dispose();
			}
			return new Font(font_name, size, style);
		}

		public static Brush createBrush(Brush old, Color color)
		{
			if (old != null)
			{
				old.Dispose();
			}
			return new SolidBrush(color);
		}

		public static Pen createPen(Pen old, Color color)
		{
			if (old != null)
			{
				old.Dispose();
			}
			return new Pen(color);
		}
	}
}

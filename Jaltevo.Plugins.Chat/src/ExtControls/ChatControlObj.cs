namespace ExtControls
{
	/// <summary>
	/// A clickable area painted in the last paint (a link or a smiley): a hit inside it calls
	/// on_click with the area's left-top corner and the point relative to it.
	/// </summary>
	public class ChatControlObj
	{
		public delegate void OnClickD(int left, int top, int x, int y, string text);

		int left;
		int top;
		int right;
		int bottom;
		string text;
		OnClickD on_click;

		public ChatControlObj(int left, int top, int right, int bottom, string text, OnClickD on_click)
		{
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
			this.text = text;
			this.on_click = on_click;
		}

		public bool DoHit(int x, int y)
		{
			if (x < left || x >= right || y < top || y >= bottom)
			{
				return false;
			}
			if (on_click != null)
			{
				on_click(left, top, x - left, y - top, text);
			}
			return true;
		}
	}
}

using System.Drawing;

namespace ExtControls
{
	public delegate void ChatColorChangedD();

	/// <summary>
	/// The control's colours by ChatColorType; setting one tells the owner through the delegate.
	/// </summary>
	public class ChatColors
	{
		Color[] colors = new Color[(int)ChatColorType.Selection + 1];
		ChatColorChangedD on_changed;

		public ChatColors(ChatColorChangedD on_changed)
		{
			this.on_changed = on_changed;
		}

		public Color this[ChatColorType type]
		{
			get { return colors[(int)type]; }
			set
			{
				colors[(int)type] = value;
				if (on_changed != null)
				{
					on_changed();
				}
			}
		}
	}
}

/*
 * Holds one option's controls, top, text and stage as public fields with no logic; references
 * start null and numbers zero.
 */
using System.Windows.Forms;

namespace Jaltevo.Plugins.Icq
{
	/// <summary>
	/// object to store data about each option tag
	/// </summary>
	public class TagData
	{
		public Label label;
		public TextBox textbox;
		public Button button;
		public Control ctrl;
		public int top;
		public string text;
		public int stage;
		public PictureBox pb;
	}
}

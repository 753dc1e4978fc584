/*
 * Holds references tying one contact to its tree node, group nodes, dialog, text box and tab.
 */
namespace mChat.Core
{
	public class ContactIFace
	{
		public Controls.mgsView.mgsViewTreeNode	node;
		public Controls.mgsView.mgsViewTreeNode	group;
		public Controls.GroupNode				group_node;
		
		public mChat.Core.mChatDialog	dialog;
		public mChat.Controls.GSTextBox	stb;
		public mChat.Controls.mgsTabItem tb;

		public bool Visible;
		public int	cnt;
	}
}

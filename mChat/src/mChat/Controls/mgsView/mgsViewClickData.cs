/*
 * Mutable holder for one click: its position, block number and block object.
 */
namespace mChat.Controls.mgsView
{
	public class mgsViewClickData
	{
		public int X;
		public int Y;
		public int BlockID;
		public mgsViewBlock block;
	}
}

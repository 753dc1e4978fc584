using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// What a message element needs from the control that paints it: fonts, brushes, smileys,
	/// and the registration of visible smileys and clickable objects (links, smiley hints).
	/// </summary>
	public interface ChatGrData
	{
		Brush GetSelectionBrush();
		void AddVisibleSmile(ImageElement image_element, int x, int y, ChatMessageType mess_type, bool selected);
		Brush GetTextBrush(ChatMessageType mess_type, Element.ElType ext_type);
		Font GetElemFont(ChatMessageType mess_type, Element.ElType ext_type);
		ChatSmilesData GetSmiles();
		Brush GetBackBrush(ChatMessageType type);
		void AddVisibleObject(int left, int top, int right, int bottom, string text, ChatControlObj.OnClickD on_click);
		void OnLinkHit(int left, int top, int x, int y, string text);
		void OnShowText(int left, int top, int x, int y, string text);
	}

	public enum ChatMessageType { Incoming, Outgoing, HistIncoming, HistOutgoing, SysInfo, AuthReq }

	/// <summary>
	/// Message: one message at a time is current; Text: free selection by dragging.
	/// Lines is the line-wise mode, handled as Text.
	/// </summary>
	public enum ChatSelectType { Message, Text, Lines = Text }

	public enum ChatColorType
	{
		DefaultText, IncomingText, OutgoingText, Delim, IncomingHeader, OutgoingHeader,
		IncomingBack, OutgoingBack, HistInc, HistOutg, SysInfoBack, AuthReq, Selection
	}

	/// <summary>
	/// The selected range, from begin to end as the mouse went (not ordered).
	/// </summary>
	internal struct Selection
	{
		public SelectionData begin;
		public SelectionData end;
		public bool used;
	}

	/// <summary>
	/// A smiley painted in the last paint, redrawn by the animation thread.
	/// </summary>
	internal class VisibleSmile
	{
		public ImageElement image_element;
		public int x;
		public int y;
		public bool selected;
		public ChatMessageType mess_type;
	}
}

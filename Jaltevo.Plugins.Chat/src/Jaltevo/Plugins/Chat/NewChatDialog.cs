/*
 * Puts the generic ChatControl behind the chat window interface ImgsChatDialogControl. It maps
 * mChat messages to ChatMessageType values and applies the time, nick and smiley options from
 * ChatPlugin; fonts, colours and the selection mode come from the configuration. Each message is
 * added between LockPaint and UnlockPaint, and the scroll check runs in between, so the view
 * follows new messages only when it was already at the end. Links saved in the control leave
 * through the static OnSaveLink event and reach the notify queue as a StoreURL command.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using mChat.Core;

using ExtControls;

namespace Jaltevo.Plugins.Chat
{
	public class NewChatDialog : ImgsChatDialogControl
	{
		ChatControl control;

		public NewChatDialog()
		{
			control = new ChatControl();
			// OnSaveLink is static and shared by all dialogs. Removing the static handler before
			// adding it leaves exactly one subscription, however many dialogs are created.
			ExtControls.ChatControl.OnSaveLink -= new EventHandler(ChatControl_SaveLink);
			ExtControls.ChatControl.OnSaveLink += new EventHandler(ChatControl_SaveLink);
		}

		private static void ChatControl_SaveLink(object sender, EventArgs e)
		{
			// The event's sender carries the link text, not a control.
			string link = (string)sender;
			EvtetoEvent store_url = new EvtetoEvent();
			store_url.Command = "StoreURL";
			store_url.ParamString = link;
			Global.NotifyQueue.onProtocolNotify(store_url);
		}

		public void SetSmiles(ChatSmilesData smiles)
		{
			control.Smiles = smiles;
		}
	 

		public string SelectedText
		{
			get { return control.GetSelectedText(); }
			// Assignments are ignored; only reading has an effect.
			set { }
		}

		public void AddMessage(mChatMessage msg)
		{
			// Messages flagged DenyInterfaceShow are dropped before the paint lock is taken.
			if (msg.DenyInterfaceShow)
				return;

			bool is_hist_msg = msg.direction == mChatMessageDirection.HistIncoming
				|| msg.direction == mChatMessageDirection.HistOutgoing;

			ChatMessageType mtype;
			string nick = null;

			// An authorization request wins over the direction. Any direction not matched below,
			// plain incoming among them, becomes Incoming.
			if (msg.type == mChatMessageType.AuthRequest)
				mtype = ChatMessageType.AuthReq;
			else if (msg.direction == mChatMessageDirection.HistIncoming)
				mtype = ChatMessageType.HistIncoming;
			else if (msg.direction == mChatMessageDirection.Outgoing)
				mtype = ChatMessageType.Outgoing;
			else if (msg.direction == mChatMessageDirection.HistOutgoing)
				mtype = ChatMessageType.HistOutgoing;
			else
				mtype = ChatMessageType.Incoming;

			// frommsg is preferred; tomsg is used only when frommsg is null, and with the option
			// off the nick stays null.
			if (ChatPlugin.optShowNick)
			{
				if (msg.frommsg != null)
					nick = msg.frommsg.DisplayName;
				else if (msg.tomsg != null)
					nick = msg.tomsg.DisplayName;
			}

			control.LockPaint();


			// The data height before the add is kept so that ScrollToBottomIfNeeded can tell
			// whether the view was at the end.
			int last_data_height = control.GetDataHeight();

			control.AddMessage(mtype, ChatPlugin.optShowTime ? msg.msgtime : null, nick, msg.msgtext,
				ChatPlugin.optUseSmiles, ChatPlugin.optConcatMess);

			ScrollToBottomIfNeeded(last_data_height);

			// History messages pass false to UnlockPaint; all other messages pass true.
			control.UnlockPaint(!is_hist_msg);
		}

		public void AddMessage(string msg, mChatMessageType type)
		{
			// Every type other than AuthRequest shows as SysInfo, with no time, no nick, no
			// smileys and no concatenation.
			ChatMessageType mtype = ChatMessageType.SysInfo;
			switch (type)
			{
				case mChatMessageType.AuthRequest:
					mtype = ChatMessageType.AuthReq;
					break;

				case mChatMessageType.InfoReply:
					mtype = ChatMessageType.SysInfo;
					break;
			}
			control.LockPaint();

			int last_data_height = control.GetDataHeight();
			control.AddMessage(mtype, null, null, msg, false, false);

			ScrollToBottomIfNeeded(last_data_height);

			control.UnlockPaint(true);
		}

		void ScrollToBottomIfNeeded(int last_data_height)
		{
            
			bool at_bottom = false;
			int curr_height = control.GetGrHeight();
			
			// When the graphic height exceeds the earlier data height, the old content fitted in
			// the view and the new message is followed. Otherwise the view follows when the gap is
			// under 4. For example, 1000 - 300 - 698 = 2 follows, while 1000 - 300 - 600 = 100
			// leaves the view where it is.
			at_bottom |= curr_height > last_data_height;
			if (!at_bottom)
				at_bottom |= last_data_height - curr_height - control.ScrollPos < 4;

			if (at_bottom)
			{
				// The last message becomes the current one before the scroll, which matters in
				// message selection mode.
				control.CurrentIndex = control.Count - 1;
				control.ScrollToBottom();
			}
		}

		public void Clear()
		{
			control.Clear();
		}
		
		public Control getControl()
		{
			return control;
		}

		public void InitControl(Rectangle rect)
		{
			control.Bounds = rect;
			// Applies the configuration without reformatting, since a new control has no text to
			// rebuild yet.
			ConfigureChat(false);
		}

		public void ScrollToMessage(int msg)
		{
		}

		public void ConfigureChat(bool reformat_text)
		{
			// Each read falls back to the control's present value when the key is missing, so
			// unset options keep the control's defaults.
			control.StartChangeProperties();

			control.FontSize      = ConfigParser.Instance.ReadIntValue(Consts.optFontSize, control.FontSize);
			control.UseDelim      = ConfigParser.Instance.ReadBoolValue(Consts.optUseDelim, control.UseDelim);
			// Only an explicit true gives message selection; a missing key gives line selection.
			control.SelectionType = ConfigParser.Instance.ReadBoolValue(Consts.optSelMess, false) ? ChatSelectType.Message : ChatSelectType.Lines;

			control.ColorValues[ChatColorType.DefaultText]       = ConfigParser.Instance.ReadColorValue(Consts.optTextColor, control.ColorValues[ChatColorType.DefaultText]);
			control.ColorValues[ChatColorType.Delim]             = ConfigParser.Instance.ReadColorValue(Consts.optDelimColor, control.ColorValues[ChatColorType.Delim]);
			control.ColorValues[ChatColorType.HistInc]           = ConfigParser.Instance.ReadColorValue(Consts.optIncHistBackColor, control.ColorValues[ChatColorType.HistInc]);
			control.ColorValues[ChatColorType.HistOutg]          = ConfigParser.Instance.ReadColorValue(Consts.optOutHistBackColor, control.ColorValues[ChatColorType.HistOutg]);
			control.ColorValues[ChatColorType.IncomingBack]      = ConfigParser.Instance.ReadColorValue(Consts.optIncBackColor, control.ColorValues[ChatColorType.IncomingBack]);
			control.ColorValues[ChatColorType.IncomingHeader]    = ConfigParser.Instance.ReadColorValue(Consts.optIncTimeColor, control.ColorValues[ChatColorType.IncomingHeader]);
			control.ColorValues[ChatColorType.OutgoingBack]      = ConfigParser.Instance.ReadColorValue(Consts.optOutBackColor, control.ColorValues[ChatColorType.OutgoingBack]);
			control.ColorValues[ChatColorType.OutgoingHeader]    = ConfigParser.Instance.ReadColorValue(Consts.optOutTimeColor, control.ColorValues[ChatColorType.OutgoingHeader]);
			control.ColorValues[ChatColorType.SysInfoBack]       = ConfigParser.Instance.ReadColorValue(Consts.optInfoColor, control.ColorValues[ChatColorType.SysInfoBack]);
			control.ColorValues[ChatColorType.IncomingText]      = ConfigParser.Instance.ReadColorValue(Consts.optIncTextColor, control.ColorValues[ChatColorType.IncomingText]);
			control.ColorValues[ChatColorType.OutgoingText]      = ConfigParser.Instance.ReadColorValue(Consts.optOutTextColor, control.ColorValues[ChatColorType.OutgoingText]);
			control.ColorValues[ChatColorType.AuthReq]           = ConfigParser.Instance.ReadColorValue(Consts.optSysReqColor, control.ColorValues[ChatColorType.AuthReq]);
			control.ColorValues[ChatColorType.Selection]         = ConfigParser.Instance.ReadColorValue(Consts.optSelColor, control.ColorValues[ChatColorType.Selection]);

			// Rebuilds the existing messages with the current smiley option, still inside the
			// property-change bracket, so the result is shown once at StopChangeProperties.
			if (reformat_text)
				control.ReformatText(ChatPlugin.optUseSmiles);

			control.StopChangeProperties();

		}
		
		public void ScrollView(mgsChatDialogScrollDirection dir)
		{
			switch (dir)
			{
				// Forward scrolls by -1 and Backward by 1; any other direction does nothing.
				case mgsChatDialogScrollDirection.Forward:
					control.Scroll(-1);
					break;

				case mgsChatDialogScrollDirection.Backward:
					control.Scroll(1);
					break;
			}
		}
	}
}

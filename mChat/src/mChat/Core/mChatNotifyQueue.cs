/*
 * Fans each client event out to every subscriber of the matching event, calling handlers one by
 * one so that a throwing handler is logged through ConfigParser and the others still run. Message
 * traffic passes through two stages: onIncomingMessage leads into onReceiveMessage, and
 * onSendingMessage leads into onOutgoingMessage. A first-stage subscriber can set DropMessage on
 * the message to stop the second stage.
 */
using System;
using System.Windows.Forms;
using mChat.Core;

namespace mChat.Core
{
	public class mChatNotifyQueue
	{
		public event mChatEvent OnIncomingMessage;
		public event mChatEvent OnReceiveMessage;
		public event mChatEvent OnSendingMessage;
		public event mChatEvent OnOutgoingMessage;
		public event mChatEvent OnNetworkError;
		public event mChatEvent OnProtocolNotify;
		public event mChatEvent OnContactChangeStatus;
		public event mChatEvent OnCreateContactDialog;
		public event mChatEvent OnAfterCreateContactDialog;
		public event mChatEvent OnCloseContactDialog;
		public event mChatEvent OnAddContact;
		public event mChatEvent OnReloadConfig;
		public event mChatEvent OnAfterInitPlugins;
		public event mChatEvent OnAfterLoadConfig;
		public mChatNotifyQueue()
		{
		}
		/// <summary>
		/// The invocation list is walked by hand instead of calling the multicast delegate once.
		/// That way an exception from one handler is caught and logged, and the handlers after it
		/// still run. A null target means no subscribers, so nothing happens.
		/// </summary>
		private void PostMessage(object eventdata,mChatEvent target)
		{
			if (target==null) return;
			Delegate[] handlers = target.GetInvocationList();
			mChatEvent MyNotifier;
			foreach (Delegate d in handlers)
			{
				MyNotifier = (mChatEvent)d;
				try
				{
					MyNotifier(eventdata);
				}
				catch (Exception mye)
				{
					ConfigParser.Instance.ALog(mye.Message);
				}
			}
		}
		/// <summary>
		/// eventdata must be an mChatMessage, or the cast throws before any handler runs. A message
		/// with empty text reaches no subscriber. If an OnIncomingMessage handler sets DropMessage
		/// to true, OnReceiveMessage never fires for that message.
		/// </summary>
		public void onIncomingMessage(object eventdata)
		{
			mChatMessage Msg=(mChatMessage)eventdata;
			if (Msg.msgtext==string.Empty)
				return;
			PostMessage(eventdata,OnIncomingMessage);
			if (Msg.DropMessage==true)
				return;
			onReceiveMessage(Msg);
		}
		public void onReceiveMessage(object eventdata)
		{
			PostMessage(eventdata,OnReceiveMessage);
		}
		/// <summary>
		/// This follows the same two-stage rule as onIncomingMessage. Empty text is ignored, and
		/// DropMessage set by an OnSendingMessage handler keeps OnOutgoingMessage from firing.
		/// </summary>
		public void onSendingMessage(object eventdata)
		{
			mChatMessage Msg=(mChatMessage)eventdata;
			if (Msg.msgtext==string.Empty)
				return;
			PostMessage(eventdata,OnSendingMessage);
			if (Msg.DropMessage==true)
				return;
			onOutgoingMessage(Msg);
		}
		public void onOutgoingMessage(object eventdata)
		{
			PostMessage(eventdata,OnOutgoingMessage);
		}
		public void onNetworkError(object eventdata)
		{
			PostMessage(eventdata,OnNetworkError);
		}
		public void onProtocolNotify(object eventdata)
		{
			PostMessage(eventdata,OnProtocolNotify);
		}
		public void onContactChangeStatus(object eventdata)
		{
			PostMessage(eventdata,OnContactChangeStatus);
		}
		public void onCreateContactDialog(object eventdata)
		{
			PostMessage(eventdata,OnCreateContactDialog);
		}
		public void onAfterCreateContactDialog(object eventdata)
		{
			PostMessage(eventdata,OnAfterCreateContactDialog);
		}
		public void onCloseContactDialog(object eventdata)
		{
			PostMessage(eventdata,OnCloseContactDialog);
		}
		public void onAddContact(object eventdata)
		{
			PostMessage(eventdata,OnAddContact);
		}
		public void onReloadConfig(object eventdata)
		{
			PostMessage(eventdata,OnReloadConfig);
		}
		public void onAfterInitPlugins(object eventdata)
		{
			PostMessage(eventdata,OnAfterInitPlugins);
		}
		public void onAfterLoadConfig(object eventdata)
		{
			PostMessage(eventdata,OnAfterLoadConfig);
		}

	}
}

/*
 * Stand-in for Microsoft.WindowsCE.Forms.MessageWindow and Message (the hidden message-only
 * window of the .NET Compact Framework). Only the unused OpenNETCF NotifyIcon needs them: the
 * window has no native handle on the desktop, and WndProc receives nothing but what a caller
 * passes to it.
 */
using System;

namespace Microsoft.WindowsCE.Forms
{
	public struct Message
	{
		public int Msg;
		public IntPtr LParam;
	}

	public class MessageWindow
	{
		public IntPtr Hwnd
		{
			get { return IntPtr.Zero; }
		}

		protected virtual void WndProc(ref Message m)
		{
		}
	}
}

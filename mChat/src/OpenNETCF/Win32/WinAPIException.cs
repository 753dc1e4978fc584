using System;
using System.Runtime.InteropServices;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// The exception that is thrown when a wrapped Win32-level Windows Native Function fails
	/// </summary>

	public class WinAPIException : Exception
	{
		private int win32Error = 0;

		public WinAPIException(string Message) : base(Message + " " + GetErrorMessage(Marshal.GetLastWin32Error()))
		{
			win32Error = Marshal.GetLastWin32Error();
		}

		public WinAPIException(Exception ex) : base(ex.Message)
		{
		}

		public WinAPIException(string Message, int ErrorCode) : base (Message + " " + GetErrorMessage(ErrorCode))
		{
			win32Error = ErrorCode;
		}

		public int Win32Error
		{
			get
			{
				return win32Error;
			}
		}

		internal static string GetErrorMessage(int ErrNo)
		{
            return "";
		}
	}
}

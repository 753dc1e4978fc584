/*
 * Holds the four parts of a window message (window handle, message number, wParam, lParam) as a
 * value type with read/write properties, plus a result slot that only code in this assembly can
 * reach.
 */
namespace OpenNETCF.Windows.Forms
{
	using System;

	/// <summary>
	/// Summary description for MSG.
	/// </summary>
	public struct Message
	{		
		public IntPtr HWnd 
		{
			get { return m_hwnd;}	//HWND サブクラス化されたメッセージを受け取るウィンドウ
			set { m_hwnd = value; }
		}
		public int Msg
		{
			get { return m_wm; }
			set { m_wm = value; }
		}
		public IntPtr WParam
		{
			get { return m_wParam; }
			set { m_wParam = value; }
		}
		public IntPtr LParam
		{
			get { return m_lParam; }
			set { m_lParam = value; }
		}

		internal IntPtr m_hwnd;
		internal int m_wm;
		internal IntPtr m_wParam;
		internal IntPtr m_lParam;
		internal IntPtr m_lRes;

		/// <summary>
		/// Creates a message struct with the specified parameters
		/// </summary>
		/// <param name="hwnd"></param>
		/// <param name="msg"></param>
		/// <param name="wparam"></param>
		/// <param name="lparam"></param>
		/// <returns></returns>
		public static Message Create( IntPtr hwnd , int msg , 
			IntPtr wparam , IntPtr lparam )
		{
			// Every field, including the result that has no property, is assigned before return
			// because C# requires a local struct to be fully assigned before use; the result
			// starts at zero.
			Message m;

			m.m_hwnd = hwnd;
			m.m_wm = msg;
			m.m_wParam = wparam;
			m.m_lParam = lparam;
			m.m_lRes = IntPtr.Zero;

			return m;
		}
	}
}

/*
 * Shows an icon in the system notification area and turns tray mouse messages into Click,
 * DoubleClick, MouseDown and MouseUp events. Everything sent to the shell lives in one 152-byte
 * buffer, written field by field at fixed offsets. The constructor fills it, and IconHandle and
 * Text patch it. A hidden MessageWindow is registered in that buffer as the receiver of tray
 * callbacks, and its WndProc forwards them to this component. Visible adds or removes the icon
 * through Shell_NotifyIcon, using the shell32 or coredll entry point as Global.RunningDevice
 * selects.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Reflection;
using System.ComponentModel;
using OpenNETCF;
using Microsoft.WindowsCE.Forms;
using mChat.Core;

namespace OpenNETCF.Windows.Forms
{
	/// <summary>
	/// This class is a Windows CE implementation of NotifyIcon from the full Windows.Forms
	/// </summary>
	/// <example>This sample shows the system tray icon being added and removed repeatedly.
	/// <code>private OpenNETCF.Windows.Forms.NotifyIcon notifyIcon2;
	/// private System.Windows.Forms.MenuItem exitMenuItem;
	/// private System.Windows.Forms.MenuItem sampleMenuItem;
	/// private System.Windows.Forms.CheckBox checkBox;
	/// private System.ComponentModel.IContainer components;
	/// 
	/// public Form1()
	/// {
	///		InitializeComponent();
	/// }
	/// 
	/// private void checkBox_CheckedChanged(object sender, System.EventArgs e)
	/// {
	///		// this sets the icon showing and hiding as well
	///		notifyIcon2.Visible = checkBox.Checked;
	/// }
	/// </code>
	/// </example>
	public sealed class NotifyIcon : System.ComponentModel.Component
	{
		/// <summary>
		/// Receives the tray callbacks: its handle is written at offset 4 of the buffer, and only
		/// messages carrying the id written at offset 16 are translated.
		/// </summary>
		private sealed class NotifyIconMessageWindow : MessageWindow
		{
			// Fields
			private NotifyIcon m_parent;

			// Methods
			public NotifyIconMessageWindow(NotifyIcon parent)
			{
				this.m_parent = parent;
			}

			protected override void WndProc(ref Microsoft.WindowsCE.Forms.Message m)
			{
				// 0x4e is the same value the constructor stores at offset 16; LParam then selects
				// the mouse case.
				if (((uint) m.Msg) == 0x4e)
				{
					switch (((int) m.LParam))
					{
						// The code maps 0x201 and 0x202 to left button down and up, and 0x204 and
						// 0x205 to right button down and up. No position is reported.
						case 0x201:
							this.m_parent.OnMouseDown(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 0, 0, 0));
							break;

						case 0x202:
							this.m_parent.OnMouseUp(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, 0, 0, 0));
							break;

						// For 0x203 the flag is set before DoubleClick is raised, so the up
						// message that follows raises MouseUp but not Click.
						case 0x203:
							this.m_parent.OnMouseDown(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 2, 0, 0, 0));
							this.m_parent.m_doubleclick = true;
							this.m_parent.OnDoubleClick(new EventArgs());
							break;

						case 0x204:
							this.m_parent.OnMouseDown(new System.Windows.Forms.MouseEventArgs(System.Windows.Forms.MouseButtons.Right, 1, 0, 0, 0));
							break;

						case 0x205:
							this.m_parent.OnMouseUp(new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0));
							break;
					}
				}
				// Every message, handled or not, still reaches the base window procedure.
				base.WndProc(ref m);
			}
		}
		// Fields
		private static uint id = 10;
		/// <summary>
		/// Offsets used: 0 is the size, 4 the window handle, 8 the icon id, 12 the flags, 16 the
		/// callback message, 20 the icon handle, and 24 the tooltip text, which takes 0x80 bytes,
		/// or 64 UTF-16 characters.
		/// </summary>
		private byte[] m_data;
		private NotifyIconMessageWindow m_msgwnd;
		/// <summary>
		/// The constructor sets Icon and Message; the Text setter adds ToolTip. Each writes the
		/// result to offset 12.
		/// </summary>
		private NotifyIconFlags m_flags;
		private bool m_visible;
		/// <summary>
		/// A double-click sets this and the next OnMouseUp clears it, so one Click is skipped after
		/// each double-click.
		/// </summary>
		private bool m_doubleclick;

		// Methods
		[DllImport("coredll.dll", EntryPoint="Shell_NotifyIcon", SetLastError=true)]
		private static extern bool PPC_Shell_NotifyIcon(NotifyIconMessage dwMessage, [MarshalAs(UnmanagedType.LPArray, SizeConst=152)] byte[] lpData);
		[DllImport("coredll.dll", EntryPoint="ExtractIconEx", SetLastError=true)]
		private static extern IntPtr PPC_ExtractIconEx(string lpszFile, int hIconIndex, int hiconLarge, ref IntPtr hIcon, uint nIcons);
		[DllImport("shell32.dll", EntryPoint="Shell_NotifyIcon", SetLastError=true)]
		private static extern bool PC_Shell_NotifyIcon(NotifyIconMessage dwMessage, [MarshalAs(UnmanagedType.LPArray, SizeConst=152)] byte[] lpData);
		[DllImport("shell32.dll", EntryPoint="ExtractIconEx", SetLastError=true)]
		private static extern IntPtr PC_ExtractIconEx(string lpszFile, int hIconIndex, int hiconLarge, ref IntPtr hIcon, uint nIcons);

		public NotifyIcon()
		{
			m_msgwnd = new NotifyIconMessageWindow(this);
			m_data = new byte[0x98];
			BitConverter.GetBytes(m_data.Length).CopyTo(m_data, 0);
			// Each instance takes the next value of the static id, which starts at 10, so icons
			// created in one process get distinct ids.
			BitConverter.GetBytes(id).CopyTo(m_data, 8);
			id += 1;
			IntPtr hIcon = IntPtr.Zero;
			// Takes icon 0 from the file of the assembly that called this constructor; the
			// handle it writes to hIcon is stored as the icon handle.
			ExtractIconEx(Assembly.GetCallingAssembly().GetName().CodeBase, 0, 0, ref hIcon, 1);
			BitConverter.GetBytes((int) hIcon).CopyTo(m_data, 20);
			// Message makes the shell send the callback message at offset 16 to the window.
			m_flags = NotifyIconFlags.Icon | NotifyIconFlags.Message;
			BitConverter.GetBytes((uint) m_flags).CopyTo(m_data, 12);
			BitConverter.GetBytes(0x4e).CopyTo(m_data, 16);
			BitConverter.GetBytes((int) m_msgwnd.Hwnd).CopyTo(m_data, 4);
		}

		protected override void Dispose(bool disposing)
		{
			// Hiding removes a shown icon from the tray; if the icon was not shown, the setter
			// does nothing.
			this.Visible = false;
			base.Dispose(disposing);
		}

		public IntPtr IconHandle
		{
			// Reads and writes go straight to offset 20 as a 32-bit value. A change reaches the
			// shell only on the next Add, because this class never sends Modify.
			get { return new IntPtr(BitConverter.ToInt32(m_data, 20));}
			set { BitConverter.GetBytes(value.ToInt32()).CopyTo(m_data, 20); }
		}

		public string Text
		{
			get 
			{
				string str = Encoding.Unicode.GetString(m_data, 24, 0x80);
				// The setter always leaves a zero character at the end of the 64-character area,
				// so IndexOf finds one; an untouched buffer yields an empty string.
				return str.Substring(0, str.IndexOf('\0'));
			}
			set
			{ 
				// At most 63 characters fit. For example, "Online" becomes 12 bytes at offset 24,
				// and the rest of the 128-byte area stays zero.
				if (value.Length >= 0x40)
				{
					throw new ArgumentException("NotifyIcon.Text must be less than 64 characters long.");
				}
				// Clearing first removes leftover characters from a longer earlier text.
				Array.Clear(m_data, 24, 0x80);
				Encoding.Unicode.GetBytes(value).CopyTo(m_data, 24);
				m_flags |= NotifyIconFlags.ToolTip;
				BitConverter.GetBytes((uint) m_flags).CopyTo(m_data, 12);
			}
		}

		[DefaultValue(false)]
		public bool Visible
		{
			get { return this.m_visible; }
			set
			{
				// Shell_NotifyIcon is called only when the state changes. On failure an
				// ExternalException is thrown and m_visible keeps its old value.
				if (m_visible != value)
				{
					if (value)
					{
						if (!Shell_NotifyIcon(NotifyIconMessage.Add, m_data))
						{
							throw new ExternalException("Error adding NotifyIcon");
						}
						this.m_visible = true;
					}
					else
					{
						if (!Shell_NotifyIcon(NotifyIconMessage.Delete, m_data))
						{
							throw new ExternalException("Error deleting NotifyIcon");
						}
						this.m_visible = false;
					}
				}
			}
		}

		public event EventHandler Click;

		private void OnClick(EventArgs e)
		{
			MouseButtons buttons;
			buttons = Control.MouseButtons;
			if (Click != null)
			{
				Click(this, e);
			}
		}

		public event EventHandler DoubleClick;

		private void OnDoubleClick(EventArgs e)
		{
			if (DoubleClick != null)
			{
				DoubleClick(this, e);
			}
		}

		public event MouseEventHandler MouseUp;
        
		private void OnMouseUp(MouseEventArgs e)
		{
			if (MouseUp != null)
			{
				MouseUp(this, e);
			}
			// A plain press and release raises MouseUp and then Click. After a double-click only
			// MouseUp is raised, and the flag is reset either way.
			if (!this.m_doubleclick)
			{
				this.OnClick(new EventArgs());
			}
			this.m_doubleclick = false;
		}

		public event MouseEventHandler MouseDown;

		private void OnMouseDown(MouseEventArgs e)
		{
			if (MouseDown != null)
			{
				MouseDown(this, e);
			}
		}

		// Native functions
		private static bool Shell_NotifyIcon(NotifyIconMessage dwMessage, [MarshalAs(UnmanagedType.LPArray, SizeConst=0x98)] byte[] lpData)
		{
            // A Global.RunningDevice value of "PC" selects shell32; any other value selects
            // coredll.
            if (Global.RunningDevice == "PC")
			    return PC_Shell_NotifyIcon(dwMessage, lpData);
            else
                return PPC_Shell_NotifyIcon(dwMessage, lpData);
		}

		/// <summary>
		/// Uses the same platform switch as Shell_NotifyIcon.
		/// </summary>
		private static IntPtr ExtractIconEx(string lpszFile, int hIconIndex, int hiconLarge, ref IntPtr hIcon, uint nIcons)
		{
            if (Global.RunningDevice == "PC")
			    return PC_ExtractIconEx(lpszFile, hIconIndex, hiconLarge, ref hIcon, nIcons);
            else
            return PPC_ExtractIconEx(lpszFile, hIconIndex, hiconLarge, ref hIcon, nIcons);
		}

		// Enums
		[System.Flags]
		private enum NotifyIconFlags : uint
		{
			ToolTip = 0x00000004,
			Message = 0x00000001,
			Icon = 0x00000002,
		}

		private enum NotifyIconMessage : uint
		{
			Add = 0x00000000,
			Modify = 0x00000001,
			Delete = 0x00000002,
		}
	}
}

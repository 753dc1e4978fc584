/*
 * The tray icon of the main window: Add shows the given icon handle (or the window's own icon when
 * the handle is empty) in the notification area, Remove takes it away, and a click on it raises
 * Click.
 */
using System;
using System.Drawing;
using mChat.Core;

namespace Evteto.Interface
{
    public class MyNotifyIcon
    {
        public event EventHandler Click;

        private System.Windows.Forms.NotifyIcon icon;

        public MyNotifyIcon()
        {
        }

        public void Add(IntPtr hIcon)
        {
            icon = new System.Windows.Forms.NotifyIcon();
            icon.Icon = (hIcon != IntPtr.Zero) ? Icon.FromHandle(hIcon) : Global.MainForm.Icon;
            icon.Text = Global.MainForm.Text;
            icon.Click += new EventHandler(icon_Click);
            icon.Visible = true;
        }

        public void Remove()
        {
            if (icon == null)
                return;
            icon.Visible = false;
            icon.Dispose();
            icon = null;
        }

        private void icon_Click(object sender, EventArgs e)
        {
            if (Click != null)
                Click(this, e);
        }
    }
}

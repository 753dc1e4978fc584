/*
 * Stand-in for OpenNETCF.Win32.Win32Window, the device's window-handle wrapper: FromControl takes a
 * control's window, the explicit cast gives its handle, and SetForegroundWindow brings the form
 * owning that handle to the front.
 */
using System;
using System.Windows.Forms;

namespace OpenNETCF.Win32
{
    public class Win32Window
    {
        private IntPtr hwnd;

        private Win32Window(IntPtr handle)
        {
            hwnd = handle;
        }

        public static Win32Window FromControl(Control c)
        {
            return new Win32Window(c.Handle);
        }

        public static explicit operator IntPtr(Win32Window w)
        {
            return w.hwnd;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Control c = Control.FromHandle(hWnd);
            if (c == null)
                return false;
            Form f = c.FindForm();
            if (f == null)
                return false;
            if (!f.Visible)
                f.Show();
            if (f.WindowState == FormWindowState.Minimized)
                f.WindowState = FormWindowState.Normal;
            f.BringToFront();
            f.Activate();
            return true;
        }
    }
}

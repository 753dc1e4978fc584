/*
 * Exposes a native window handle that callers can pass to platform calls.
 */
using System;

namespace OpenNETCF.Windows.Forms
{
    public interface IWin32Window
    {
        IntPtr Handle { get; }
    }
}

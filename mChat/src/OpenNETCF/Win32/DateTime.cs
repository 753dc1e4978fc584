/*
 * Native Windows CE constants for styling common controls, sending messages to them and reading
 * their notifications: month-calendar and date-time-picker styles, messages and notification
 * codes, edit and window styles, HTML-control styles, and the NMHDR header that opens every
 * WM_NOTIFY payload. The values mirror the platform headers, so they must not be renumbered. The
 * [Flags] enums are combined with bitwise OR into one style value for a control.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenNETCF.Win32;

namespace OpenNETCF.Win32
{
    internal enum MCS
    {
        DAYSTATE = 0x01,
        MULTISELECT = 0x2,
        WEEKNUMBERS = 0x4,
        SHOWNONE = 0x80,
        NOTODAYCIRCLE = 0x08,
        NOTODAY = 0x10,
    }
    /// <summary>
    /// These are the results of the picker's get-system-time message: VALID means a date was
    /// written into the caller's structure, and NONE means the none box is unchecked and no date
    /// was set.
    /// </summary>
    internal enum GDT
    {
        ERROR = -1,
        VALID = 0,
        NONE = 1,
    }
    /// <summary>
    /// These bits say which ends of a picker range are set; use MIN | MAX (3) when both limits
    /// apply.
    /// </summary>
    internal enum GDTR
    {
        MIN = 0x1,
        MAX = 0x2,
    }
    [Flags]
    internal enum HS
    {
        NOFITTOWINDOW = 0x1,
        CONTEXTMENU = 0x2,
        CLEARTYPE = 0x4,
        NOSCRIPTING = 0x8,
        INTEGRALPAGING = 0x10,
        NOSCROLL = 0x20,
        NOIMAGES = 0x40,
        NOSOUNDS = 0x80,
        NOACTIVEX = 0x100,
        NOSELECTION = 0x200,
        NOFOCUSRECT = 0x400,
    }
    [Flags]
    public enum ES
    {
        LEFT = 0x0,
        CENTER = 0x1,
        RIGHT = 0x2,
        MULTILINE = 0x4,
        UPPERCASE = 0x8,
        LOWERCASE = 0x10,
        PASSWORD = 0x20,
        AUTOVSCROLL = 0x40,
        AUTOHSCROLL = 0x80,
        NOHIDESEL = 0x100,
        OEMCONVERT = 0x400,
        READONLY = 0x800,
        WANTRETURN = 0x1000,
        NUMBER = 0x2000,
        COMBOBOX = 0x0200,
    }
    [Flags]
    public enum WS
    {
        BORDER = 0x800000,
        CAPTION = 0xC00000,
        CHILD = 0x40000000,
        CHILDWINDOW = 0x40000000,
        CLIPSIBLINGS = 0x4000000,
        DISABLED = 0x8000000,
        DLGFRAME = 0x400000,
        GROUP = 0x20000,
        HSCROLL = 0x100000,
        ICONIC = 0x100001,
        MAXIMIZE = 0x100002,
        MAXIMIZEBOX = 0x20000,
        MINIMIZE = 0x20001,
        MINIMIZEBOX = 0x10000,
        OVERLAPPED = 0xC00000,
        OVERLAPPEDWINDOW = 0xC00000,
        /// <summary>
        /// Written as int.MinValue because the enum is int-backed, and the high bit 0x80000000
        /// cannot be written as a positive int literal.
        /// </summary>
        POPUP = -2147483648,
        /// <summary>
        /// The composite includes the sign bit from POPUP, so its numeric value is negative.
        /// </summary>
        POPUPWINDOW = POPUP | BORDER | SYSMENU,
        SIZEBOX = 0x40000,
        SYSMENU = 0x80000,
        TABSTOP = 0x10000,
        THICKFRAME = 0x40000,
        TILED = 0xC00000,
        TILEDWINDOW = 0xC80000,
        VISIBLE = 0x10000000,
        VSCROLL = 0x200000,
    }
    internal enum MCN
    {
        /// <summary>
        /// Codes are negative offsets from FIRST; for example, SELCHANGE is -749 and SELECT is
        /// -746.
        /// </summary>
        FIRST = -750,
        SELCHANGE = (FIRST + 1),
        GETDAYSTATE = (FIRST + 3),
        SELECT = (FIRST + 4),
        SELECTNONE = (FIRST + 5)             // last in this list
    }
    /// <summary>
    /// Sequential layout keeps the fields in native order so the struct can be read from a
    /// WM_NOTIFY lParam; do not reorder or resize them. The code field holds DTN, MCN or TCN
    /// values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NMHDR
    {
        public IntPtr hwndFrom;
        public int idFrom;
        public int code;
    }
    public enum DTN
    {
        DROPDOWN = -754,
        CLOSEUP = -753,
        DATETIMECHANGE = -759,
        FORMATW = -743,
        USERSTRINGW = -745,
        WMKEYDOWNW = -744,
        FORMATQUERYW = -742,
    }
    public enum TCN
    {
        FIRST = -550,
        /// <summary>
        /// These count downward from FIRST, so SELCHANGED is -551 and SELCHANGING is -552.
        /// </summary>
        SELCHANGED = (FIRST - 1),
        SELCHANGING = (FIRST - 2)
    }
    internal enum DTM
    {
        /// <summary>
        /// Messages are offsets from the common-control base 0x1000, so GETSYSTEMTIME is 0x1001.
        /// </summary>
        GETSYSTEMTIME = (0x1000+1),
        SETSYSTEMTIME = (0x1000+2),
        GETRANGE = (0x1000+3),
        SETRANGE = (0x1000+4),
        SETFORMATA = (0x1000+5),
        SETFORMATW = (0x1000+50),
        SETMCCOLOR = (0x1000+6),
        GETMCCOLOR = (0x1000+7),
        GETMONTHCAL = (0x1000+8),
        SETMCFONT = (0x1000+9),
        GETMCFONT = (0x1000+10),
    }
    [Flags]
    internal enum DTS
    {
        UPDOWN = 0x1,
        SHOWNONE = 0x2,
        /// <summary>
        /// SHORTDATEFORMAT is zero, so it is the default when no format flag is set, and a bitwise
        /// test for it always yields zero. TIMEFORMAT (0x9) includes the UPDOWN bit 0x1.
        /// </summary>
        SHORTDATEFORMAT = 0x0,
        LONGDATEFORMAT = 0x4,
        TIMEFORMAT = 0x9,
        APPCANPARSE = 0x10,
        RIGHTALIGN = 0x20,
        NONEBUTTON = 0x80,
     }
    public enum TimeZoneState : int
    {
        Unknown = 0,
        Standard = 1,
        Daylight = 2,
    }
}
namespace OpenNETCF.Windows.Forms
{
    public enum PowerLineStatus : byte
    {
        /// <summary>
        /// Unplugged
        /// </summary>
        Offline = 0x00,
        /// <summary>
        /// Connected to external power source
        /// </summary>
        Online = 0x01,
        /// <summary>
        /// Connected to back-up power source
        /// </summary>
        BackupPower = 0x02,
        /// <summary>
        /// Unknown status
        /// </summary>
        Unknown = 0xFF,
    }
}

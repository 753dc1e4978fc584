/*
 * Native list-box style flags, ORed into the window style when a list box is created.
 */
using System;

namespace OpenNETCF.Win32
{
	[Flags]
	public enum LBS
	{
		NOTIFY				        =	0x0001,
		SORT				        =	0x0002,
		NOREDRAW			        =	0x0004,
		MULTIPLESEL			            =	0x0008,
		NOINTEGRALHEIGHT	        =	0x0100,
		MULTICOLUMN			        =	0x0200,
		WANTKEYBOARDINPUT	        =	0x0400,
		EXTENDEDSEL			        =	0x0800,
		DISABLENOSCROLL		        =	0x1000,
        HASSTRINGS			        =	0x0040,
		USETABSTOPS			        =	0x0080,
		NODATA				        =	0x2000,
		/// <summary>
		/// The WS members are cast to int because members of a different enum cannot be ORed into
		/// this one directly; the result adds notify and sort to a vertical scroll bar and border.
		/// </summary>
		STANDARD			        =   (NOTIFY | SORT | (int)WS.VSCROLL | (int)WS.BORDER)
	}
}

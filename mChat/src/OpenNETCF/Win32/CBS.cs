/*
 * Declares combo box style bits as a Flags enum, so styles can be combined with bitwise OR.
 */
using System;

using System.Runtime.CompilerServices;

namespace OpenNETCF.Win32
{
  [Flags]
  public enum CBS
  {
    DROPDOWN = 0x0002,
    DROPDOWNLIST = 0x0003,
    AUTOHSCROLL = 0x0040,
    OEMCONVERT = 0x0080,
    SORT = 0x0100,
    HASSTRINGS = 0x0200,
    NOINTEGRALHEIGHT = 0x0400,
    DISABLENOSCROLL = 0x0800,
    UPPERCASE = 0x2000,
    LOWERCASE = 0x4000
  }
}

/*
 * Static property that reads clipboard text as Unicode and returns an empty string when none is
 * present; writing places the given string on the clipboard as its data object.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;


namespace mChat.Core
{
	public class mgsClipboard
	{
		public static string Text
		{
			get
			{
				IDataObject do_clipboard = Clipboard.GetDataObject();
				if (do_clipboard==null) return string.Empty;

				// Only the UnicodeText format is read here, unlike TextContextMenu, which reads
				// DataFormats.Text.
				if (do_clipboard.GetDataPresent(DataFormats.UnicodeText))
				{
					return (string)do_clipboard.GetData(DataFormats.UnicodeText);
				}
				return string.Empty;
			}

			set
			{
				Clipboard.SetDataObject(value);
			}
		}
	}
}

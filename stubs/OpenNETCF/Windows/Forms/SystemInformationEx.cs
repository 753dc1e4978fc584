/*
 * Stand-in for OpenNETCF.Windows.Forms.SystemInformationEx (Windows CE system metrics): the
 * desktop values of System.Windows.Forms.SystemInformation.
 */
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public class SystemInformationEx
	{
		public static int MenuHeight
		{
			get { return SystemInformation.MenuHeight; }
		}

		public static int VerticalScrollBarWidth
		{
			get { return SystemInformation.VerticalScrollBarWidth; }
		}
	}
}

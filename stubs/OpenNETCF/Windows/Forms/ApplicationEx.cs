/*
 * Stand-in for OpenNETCF.Windows.Forms.ApplicationEx (the device message loop of OpenNETCF):
 * on the desktop the standard Windows Forms loop runs the main form.
 */
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
	public class ApplicationEx
	{
		public static void Run(Form mainForm)
		{
			Application.Run(mainForm);
		}
	}
}

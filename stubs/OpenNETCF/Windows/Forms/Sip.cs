/*
 * Stand-in for OpenNETCF.Windows.Forms.Sip (the Windows CE soft input panel): the desktop has no
 * on-screen keyboard, so only the requested visibility is kept.
 */
namespace OpenNETCF.Windows.Forms
{
	public class Sip
	{
		private bool _visible = false;

		public bool Visible
		{
			get { return _visible; }
			set { _visible = value; }
		}
	}
}

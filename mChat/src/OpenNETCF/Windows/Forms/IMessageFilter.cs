/*
 * Contract for inspecting a window message, passed by reference so it can be changed.
 */
using Microsoft.WindowsCE.Forms;

namespace OpenNETCF.Windows.Forms
{
	public interface IMessageFilter
	{
        bool PreFilterMessage(ref Message m);
    }
}

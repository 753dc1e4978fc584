/*
 * List view row that also remembers a plugin's module file name and its initial checked state.
 */
using System.Windows.Forms;

namespace Jaltevo.Plugins.PluginSelector
{
  public class MyListViewItem : System.Windows.Forms.ListViewItem
  {
    public bool DefaultChecked = false;
    public string PluginDLLName = string.Empty;

    public MyListViewItem() : base()
    {
    }
  } 
}

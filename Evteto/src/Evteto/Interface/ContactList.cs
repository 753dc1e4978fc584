/*
 * The main window's helper for the contact list: the image list of the standard toolbar (the
 * skin's INTF icons, registered in Global.Images under INTF_<NAME>) and new group nodes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using mChat.Core;
using mChat.Controls;
using mChat.Controls.mgsView;

namespace Evteto.Interface
{
    public class ContactList
    {
        public ContactList()
        {
        }

        public ImageList LoadImages()
        {
            int qvga = ConfigParser.Instance.settings_vgamode ? 2 : 1;
            if (Global.Images.ImageList.Images.Count == 0)
                Global.Images.ImageList.ImageSize = new Size(16 * qvga, 16 * qvga);
            ConfigParser.Instance.SkinData.LoadIcons("INTF", "");
            return Global.Images.ImageList;
        }

        public GroupNode AddNewGroup(string name, UInt64 id)
        {
            GroupNode g = new GroupNode();
            g.Text = name;
            g.Key = name;
            g.gtag = id;
            g.tn = new mgsViewTreeNode();
            g.tn.IsGroup = true;
            g.tn.ImageIndex = 0;
            g.tn.Text = "<b>" + name + "</b>";
            g.tn.Tag = g;
            return g;
        }
    }
}

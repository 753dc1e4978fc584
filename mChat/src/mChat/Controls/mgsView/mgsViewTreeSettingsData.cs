/*
 * Holds the edit state of one settings tree entry: which control to draw, the stored value, the
 * share of width it takes, and links to its node and drawn block. visible_value reads and writes
 * the text that the layout placed in the node's blocks.
 */
using System;
using mChat.Controls.mgsView;


namespace mChat.Controls.mgsView
{
    public class mgsViewTreeSettingsData
    {
        public mgsViewControlTypes ControlStyle;
        public String[] value;
        public mgsViewBlock control_block;
        public mgsViewTreeNode node;

        /// <summary>
        /// The getter returns empty when there is no node or fewer than three blocks. The setter
        /// does no such checks.
        /// </summary>
        public String visible_value
        {
            get
            {
                if (node == null)
                {
                    return string.Empty;
                }
                if (node.blocks.Count < 3)
                {
                    return string.Empty;
                }
                if (ControlStyle == mgsViewControlTypes.Combobox)
                {
                    return node.blocks[node.blocks.Count - 2].Text;
                }
                else
                {
                    return node.blocks[node.blocks.Count - 1].Text;
                }
            }
            set
            {
                if (ControlStyle == mgsViewControlTypes.Combobox)
                {
                    node.blocks[node.blocks.Count - 2].Text = value;
                    return;
                }
                node.blocks[node.blocks.Count - 1].Text = value;
                
            }
        }

        /// <summary>
        /// Percent of the column width kept for the control.
        /// </summary>
        public int percent = 10;

        public string selected_value = string.Empty;
    }
}

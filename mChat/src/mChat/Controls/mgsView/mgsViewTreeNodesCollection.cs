/*
 * Keeps every node of the tree in one ArrayList in display order, with groups and their children
 * interleaved. Add does case-insensitive sorted insertion with CompareStringsMax, ordering groups
 * among groups and top-level contacts among contacts; with DisableSorting it appends. parent leads
 * to the mgsViewNodeCollection and through it to the control. Add reads the control's first
 * template and Images width to set each node's icons per row. Remove(node) also keeps the group's
 * ChildCount in step.
 */
#region Using Directives

using System;
using System.Windows.Forms;
using System.Collections;

using mChat.Core;
#endregion

namespace mChat.Controls.mgsView
{
#region Класс коллекции узлов
    /// <summary>
    /// Коллекция Node`ов
    /// </summary>
    public class mgsViewTreeNodesCollection
    {
        /// <summary>
        /// When true, Add appends instead of sorting; node Add sets it briefly to keep a child next
        /// to its group.
        /// </summary>
        public bool DisableSorting = false;
        /// <summary>
        /// Must be set, with its owner, before Add is called.
        /// </summary>
        public mgsViewNodeCollection parent=null;
        private ArrayList _elems=new ArrayList();
        /// <summary>
        /// Очистить список
        /// </summary>
        public void Clear()
        {
            this._elems.Clear();
        }
        /// <summary>
        /// количество узлов
        /// </summary>
        public int Count
        {
            get
            {
                return this._elems.Count;
            }      
        }
        /// <summary>
        /// Получить индекс Node`a
        /// </summary>
        /// <param name="node">Node</param>
        /// <returns>Индекс</returns>
        public int GetIndex(mgsViewTreeNode node)
        {
            return this._elems.IndexOf(node);
        }

        /// <summary>
        /// Exact, case-sensitive Text match combined with the group flag; returns the first match
        /// in list order, or null.
        /// </summary>
        public mgsViewTreeNode FindByCaption(string caption,bool isGroup)
        {
            foreach (mgsViewTreeNode node in this._elems)
            {
                if ((node.Text == caption) & (node.IsGroup == isGroup))
                    return node;
            }
            return null;
        }
        /// <summary>
        /// Индексатор доступа к Node
        /// </summary>
        public mgsViewTreeNode this[int index]
        {
            get
            {
                // An index at or past the end returns null instead of throwing; a negative index
                // is still rejected by ArrayList.
                if (index < this._elems.Count)
                    return (mgsViewTreeNode)this._elems[index];
                else
                    return null;

            }
            set
            {
                // A write past the end is silently ignored.
                if (index < this._elems.Count)
                    this._elems[index] = value;
            }
        }

        /// <summary>
        /// Добавить Node
        /// </summary>
        /// <param name="node">Node</param>
        /// <returns>Индекс Node</returns>
        public int Add(mgsViewTreeNode node)
        {
            // Icons per row equal strip width divided by icon height: a 256 px strip of 16 px
            // icons gives 16. ImagesHeight must be non-zero.
            mgsViewTree owner = this.parent.owner;
            int img_height = ((owner.templates[0] as mgsViewTemplateColumn).ImagesHeight);
            node.ImageLineCount = (owner.Images.Width / img_height);
            node.Nodes = this;
            if(this.DisableSorting)
                return this._elems.Add(node);
            int i,groups;
            // Skips contacts and invisible groups, then inserts before the first visible group
            // whose text sorts after the new one. Example: groups "Family" and "Work" with new
            // "Friends" insert at Work's position, after Family's contacts.
            if (node.IsGroup)
            {
                i = 0;
                groups = 0;
                while (i < this._elems.Count)
                {
                    if (this[i].IsGroup == false)
                    {
                        i++;
                        continue;
                    }
                    groups++;
                    if(this[i].Visible==false)
                    {
                        i++;
                        continue;
                    }
                    if (node.CompareStringsMax(node.Text,this[i].Text))
                    {
                        i++;
                        continue;
                    }
                    else
                        return(this.InsertAt(i, node));

                }
                if(i<this._elems.Count)
                    this._elems.Insert(i,node);
                else
                {
                    // When no later group is found: append if any group exists, otherwise place
                    // the new group in front of the existing contacts.
                    if(groups>0)
                        this._elems.Add(node);
                    else
                    {
                        if (this._elems.Count == 0)
                            this._elems.Add(node);
                        else
                            return (this.InsertAt(0, node));
                    }
                }
                return i;
            }
            // Skips groups, deeper nodes and invisible ones, inserting before the first remaining
            // node whose text sorts after the new one, else at the end.
            i = 0;
            while (i < this._elems.Count)
            {
                if (this[i].IsGroup == true)
                {
                    i++;
                    continue;
                }
                if(this[i].Level>node.Level)
                {
                    i++;
                    continue;
                }
                if(this[i].Visible==false)
                {
                    i++;
                    continue;
                }
                
                if (node.CompareStringsMax(node.Text, this[i].Text))
                {
                    i++;
                    continue;
                }
                else
                    return (this.InsertAt(i, node));
            }
            return (this.InsertAt(i, node));

        }

        /// <summary>
        /// Inserts at the exact position without sorting and without setting ImageLineCount.
        /// </summary>
        public int InsertAt(int index, mgsViewTreeNode node)
        {
            this._elems.Insert(index, node);
            node.Nodes = this;
            return index;
        }
        /// <summary>
        /// Удалить Node
        /// </summary>
        /// <param name="node">Node</param>
        public void Remove(mgsViewTreeNode node)
        {
            //удаляем счетчик
            if (node.Level > 0)
            {
                
                // For a child, walks back to the nearest node one level up, its group, and
                // decrements that group's ChildCount.
                int node_index = this.GetIndex(node);
                for(int i = node_index-1;i>=0;i--)
                {
                    mgsViewTreeNode test=this[i];
                    if (test.Level == node.Level - 1)
                    {
                        test.ChildCount--;
                        break;
                    }
                    

                }

            }
            // Removes only this node; any children following it stay in the list.
            this._elems.Remove(node);
        }

        /// <summary>
        /// Удалить Node по индексу
        /// </summary>
        /// <param name="index">Индекс</param>
        public void Remove(int index)
        {
            // Removal by index adjusts no ChildCount.
            this._elems.RemoveAt(index);
        }
        public void ReSortLevels()
        {
        }
        
    }
    #endregion

}

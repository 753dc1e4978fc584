/*
 * Presents the tree's node list to the base view as a block collection. Count and the indexer
 * expose the concatenated blocks of every visible, enabled node in list order. That concatenation
 * is cached and rebuilt only when cache_bad is set, as node Add and Collapsed do. Blocks enter
 * only through nodes: Add returns -1 and the indexer setter discards its value.
 */
#region Using Directives

using System.Windows.Forms;

using mChat.Core;
#endregion
namespace mChat.Controls.mgsView
{
#region Класс узлов
    public class mgsViewNodeCollection : ImgsViewBlockCollection
    {
        /// <summary>
        /// Set by the tree constructor; nodes and the node list use it to reach the control.
        /// </summary>
        public mgsViewTree owner=null;
        private mgsViewTreeNodesCollection _elems;
        private int _height;

        private mgsViewBlockCollection block_cache = new mgsViewBlockCollection();
        /// <summary>
        /// True forces a rebuild on the next Count or indexer read.
        /// </summary>
        public bool cache_bad = true;

        public mgsViewNodeCollection()
        {
            this._elems = new mgsViewTreeNodesCollection();
            this._elems.parent = this;
        }
        public mgsViewTreeNodesCollection Values
        {
            get
            {
                return this._elems;
            }
            set
            {
                this._elems = value;
            }
        }
        /// <summary>
        /// Resets only Height; the nodes and the block cache are kept.
        /// </summary>
        public void Clear()
        {
            this._height = 0;
        }
        /// <summary>
        /// Indexes the visible-block list, not the node list.
        /// </summary>
        public mgsViewBlock this[int index]
        {
            get
            {
                if (this.cache_bad)
                    this.RefreshCache();

                return this.block_cache[index];
            }
            set
            {
            }
        }

        /// <summary>
        /// Example: A visible with 2 blocks, B disabled, C visible with 1 block gives cache A0, A1,
        /// C0 and Count 3.
        /// </summary>
        public void RefreshCache()
        {
            this.block_cache.Clear();
            for (int i = 0, count = this._elems.Count; i < count; i++)
            {
                if (this._elems[i].Visible && !this._elems[i].Disable)
                    for (int j = 0; j < this._elems[i].blocks.Count; j++)
                        this.block_cache.Add(this._elems[i].blocks[j]);
            }
            this.cache_bad = false;
        }
        public mgsViewBlockCollection BlockCache
        {
            get
            {
                 return this.block_cache;
            }
        }
        public int Add(mgsViewBlock block)
        {
            return -1;
        }
        public int Count
        {
            get
            {

                if (this.cache_bad)
                {
                    this.RefreshCache();
                }
                return this.block_cache.Count;
                

                
            }
        }
        /// <summary>
        /// Stored only; nothing here derives it.
        /// </summary>
        public int Height
        {
            get
            {
                return this._height;
            }
            set
            {
                this._height = value;
            }
        }
    }
    

#endregion

}

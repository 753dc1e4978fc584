/*
 * Holds the data behind a message view: blocks that carry text or picture content, colours, layout
 * rectangles and animation frame state, plus an ordered list of those blocks with a running
 * height. Selecting a block swaps its colours for the selection colours and keeps the old pair so
 * they can be restored. Setting the animation-ended flag to true notifies listeners.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections;
using System.Windows.Forms;

namespace mChat.Controls.mgsView
{
    public class mgsViewBlockCollection: ImgsViewBlockCollection
    {
        public Font DefaultFont;
        /// <summary>
        /// Backing list in insertion order; Add appends and returns the new index, which callers
        /// can use with the indexer.
        /// </summary>
        private ArrayList _elems;
        /// <summary>
        /// Public and also exposed through Height; Clear resets it to zero together with the list.
        /// </summary>
        public int _height = 0;

        public virtual void Clear()
        {
            _elems.Clear();
            _height = 0;
        }

        public int Height
        {
            get { return _height; }
            set { _height = value; }
        }

        public mgsViewBlockCollection()
        {
            _elems = new ArrayList();
        }

        /// <summary>
        /// Reading an index outside the list throws from ArrayList, while writing one at or past
        /// Count is silently ignored.
        /// </summary>
        public virtual mgsViewBlock this[int key]
        {
            get { return (mgsViewBlock)_elems[key]; }
            set { if (_elems.Count > key) _elems[key] = value; }
        }

        public virtual int Add(mgsViewBlock block)
        {
            return _elems.Add(block);
        }

        /// <summary>
        /// A position equal to or greater than Count is ignored, so Insert cannot append; use Add
        /// for that.
        /// </summary>
        public void Insert(int pos, mgsViewBlock block)
        {
            if (pos < _elems.Count)
                _elems.Insert(pos, block);
        }

        public void RemoveRange(int pos, int count)
        {
            _elems.RemoveRange(pos, count);
        }

        public virtual int Count
        {
            get { return _elems.Count; }
        }
    }

    public class mgsViewBlock
    {
        public bool FillBlock = false;

        public Color BackColor;
        public Color ForeColor;

        public Color SelectedBackColor = Color.White;
        public Color SelectedForeColor = Color.Red;
        private bool _selected = false;
        private Color unselected_back;
        private Color unselected_fore;

        /// <summary>
        /// The colour swap runs only when the state really changes, so setting true twice still
        /// keeps the original colours in unselected_back and unselected_fore for the later restore.
        /// </summary>
        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Text blocks whose text is empty never change state or colours, so Selected stays
                // false for them.
                if (Type == mgsViewBlockType.Text && Text == string.Empty) return;

                if (value && !_selected)
                {
                    unselected_back = BackColor;
                    unselected_fore = ForeColor;
                    ForeColor = SelectedForeColor;
                    BackColor = SelectedBackColor;
                }
                else if (!value && _selected)
                {
                    ForeColor = unselected_fore;
                    BackColor = unselected_back;
                }
                _selected = value;

            }
        }

        public string Text;
        public int ItemNo;
        public mgsViewBlockType Type;
        public int Font;

        public mgsViewBlockStyle style;

        public Rectangle ClientRectangle = new Rectangle(0, 0, 0, 0);
        public Rectangle CustomRectangle = new Rectangle(0, 0, 0, 0);
        public Rectangle ImageRectangle = new Rectangle(0, 0, 0, 0);
        public int HOffset;
        public int AbsTop;
        public object Tag;
        public object owner;
        public int OffsetLeft = 0;
        public int OffsetTop = 0;
        public int FrameWidth = 16;
        public int FrameHeight = 16;
        public Bitmap CustomSmile;

        public ArrayList FramesTiming;
      

        public int TotalFrames;
        public int CurrentFrame;
        public int CurrentFrameTime;


        public int CurrentFrameTimeVisible;

        public Bitmap FrameCache;
        public Rectangle FrameRectangle;

        public int MaxWorkCycles = 0;
        public int CurrentWorkCycle = 0;

        private bool _animEnded = false;


        /// <summary>
        /// Each assignment of true raises OnAnimationEnd with this block as sender and null
        /// arguments, even if the flag was already true; assigning false raises nothing.
        /// </summary>
        public bool AnimEnded
        {
            get
            {
                return _animEnded;
            }

            set
            {
                _animEnded = value;
                if (_animEnded && animation_end != null)
                    animation_end(this, null);
            }
        }
        private event EventHandler animation_end;
        /// <summary>
        /// Add and remove are serialized with a lock on the block, but the handler is invoked
        /// outside that lock.
        /// </summary>
        public event EventHandler OnAnimationEnd
        {
            add { lock (this) { animation_end += value; } }
            remove { lock (this) { animation_end -= value; } }
        }
    }
}

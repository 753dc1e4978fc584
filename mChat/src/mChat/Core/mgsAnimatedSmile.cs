/*
 * An animated image: a horizontal strip of FramesCount frames of Width x Height, each shown for
 * its FramesTiming entry in 100 ms units; MaxWorkCycles > 0 stops it after that many cycles.
 * mgsAnimationCollection holds them by index and gives null for an index never set.
 */
using System.Collections;
using System.Drawing;

namespace mChat.Core
{
	public class mgsAnimatedSmile
	{
		public Bitmap smiley;
		public int Width;
		public int Height;
		public int FramesCount;
		public int MaxWorkCycles = 0;
		public ArrayList FramesTiming = new ArrayList();
	}

	public class mgsAnimationCollection
	{
		private Hashtable _elems = new Hashtable();

		public mgsAnimatedSmile this[int index]
		{
			get
			{
				return (mgsAnimatedSmile)_elems[index];
			}
			set
			{
				_elems[index] = value;
			}
		}
	}
}

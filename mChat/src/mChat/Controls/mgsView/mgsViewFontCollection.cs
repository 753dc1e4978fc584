/*
 * Caches fonts under integer tags so that each distinct combination of name, size and style is
 * created only once. Add returns the tag of a matching font when there is one, and otherwise
 * stores a new font. Clear disposes every cached font.
 */
using System.Drawing;
using System.Collections;

namespace mChat.Controls.mgsView
{
	public class mgsViewFontCollection
	{
		public mgsViewFontCollection()
		{
			_elems = new Hashtable();
		}

		private Hashtable _elems;
		
		public void Clear()
		{
			foreach( object f in _elems.Values )
				((Font)f).Dispose();
			_elems.Clear();
		}

		public Font this[int key]
		{
			get
			{
				return (Font) _elems[key];
			}
			set
			{
				_elems.Remove( key );
				_elems.Add( key, value );
			}
		}

		public int Add(string fontname, float size, FontStyle style)
		{
			IDictionaryEnumerator e = _elems.GetEnumerator();
			int tag = -1;

			while(e.MoveNext())
			{
				Font f = (Font)e.Value;
				if(f.Name == fontname && f.Size == size && f.Style == style)
				{
					tag = (int)e.Key;
					break;
				}
			}

			if(tag == -1)
			{
				// A new tag is the current count, or the next free tag above it; the first font gets tag 0.
				tag = _elems.Count;
				while(_elems.ContainsKey(tag))
					tag++;
				_elems.Add(tag, new Font( fontname, size, style));
			}
			return tag;
		}

		public int Count
		{
			get
			{
				return _elems.Count;
			}
		}
	}
}

using System.Collections.Generic;
using System.Drawing;

namespace ExtControls
{
	/// <summary>
	/// One smiley: its text, the image index handed to OnPaintImage, its size, and the frame
	/// periods (ms) when it is animated.
	/// </summary>
	public class SmileCorr
	{
		public string text;
		public int image_index;
		public int width;
		public int height;
		public List<int> periods = new List<int>();
	}

	/// <summary>
	/// The smiley table: the texts to look for in a message and how to draw them.
	/// </summary>
	public class ChatSmilesData
	{
		public delegate void OnPaintImageD(Graphics g, int index, int x, int y, int width, int height, int frame);

		public OnPaintImageD OnPaintImage = null;

		List<SmileCorr> corrs = new List<SmileCorr>();
		// indexes into corrs, longest text first; the corr list itself keeps its order
		List<int> search_order = null;

		public void Clear()
		{
			corrs.Clear();
			search_order = null;
		}

		public void AddCorr(string text, int image_index, int width, int height)
		{
			SmileCorr corr = new SmileCorr();
			corr.text = text;
			corr.image_index = image_index;
			corr.width = width;
			corr.height = height;
			corrs.Add(corr);
			search_order = null;
		}

		/// <summary>
		/// Adds a frame period to the smiley added last.
		/// </summary>
		public void AddPeriod(int period)
		{
			if (corrs.Count != 0)
			{
				corrs[corrs.Count - 1].periods.Add(period);
			}
		}

		public SmileCorr this[int corr_index]
		{
			get { return corrs[corr_index]; }
		}

		public void BeforeSearch()
		{
			if (search_order != null)
			{
				return;
			}
			List<int> order = new List<int>();
			for (int i = 0; i < corrs.Count; i++)
			{
				if (corrs[i].text.Length != 0)
				{
					order.Add(i);
				}
			}
			order.Sort(delegate(int a, int b)
			{
				int res = corrs[b].text.Length - corrs[a].text.Length;
				return res != 0 ? res : a - b;
			});
			search_order = order;
		}

		/// <summary>
		/// The first smiley in text at or after from (the longest one where several start there).
		/// </summary>
		public bool FindSmile(string text, int from, out int image_index, out int pos, out string smile,
			out int width, out int height, out int corr_index)
		{
			BeforeSearch();

			image_index = pos = width = height = corr_index = -1;
			smile = null;

			foreach (int i in search_order)
			{
				SmileCorr corr = corrs[i];
				int p = text.IndexOf(corr.text, from, System.StringComparison.Ordinal);
				if (p != -1 && (pos == -1 || p < pos))
				{
					pos = p;
					corr_index = i;
				}
			}

			if (corr_index == -1)
			{
				return false;
			}

			SmileCorr found = corrs[corr_index];
			image_index = found.image_index;
			smile = found.text;
			width = found.width;
			height = found.height;
			return true;
		}
	}
}

/*
 * Finds smileys in message text for mgsViewTemplateStringSmileys. The list comes from
 * ConfigParser.settings_smileys, "code index code index ...", where '_' stands for a space inside
 * a code. CheckWord gives the smiley index of one word, or -1. Since the template splits text at
 * spaces, ReplaceSmileys first turns each code that contains a space into its '_' form, set apart
 * by spaces, so it stays one word.
 */
using System.Collections;
using mChat.Core;

namespace mChat.Controls.mgsView
{
	public class ImageResolver
	{
		private Hashtable codes = null;
		private ArrayList spaced = new ArrayList();

		private void Init()
		{
			if (codes != null)
				return;
			Hashtable c = new Hashtable();
			string[] sm = ConfigParser.Instance.settings_smileys.Split(' ');
			for (int i = 0; i + 1 < sm.Length; i += 2)
			{
				int index;
				if (sm[i] == string.Empty || !int.TryParse(sm[i + 1], out index))
					continue;
				c[sm[i]] = index;
				string text = sm[i].Replace("_", " ");
				c[text] = index;
				if (text != sm[i])
					spaced.Add(sm[i]);
			}
			// Longer codes are replaced first, so one that contains another is kept whole.
			spaced.Sort(new LengthComparer());
			codes = c;
		}

		public int CheckWord(string word)
		{
			Init();
			object index = codes[word];
			if (index == null)
				return -1;
			return (int)index;
		}

		public string ReplaceSmileys(string text)
		{
			Init();
			foreach (string code in spaced)
				text = text.Replace(code.Replace("_", " "), " " + code + " ");
			return text;
		}

		private class LengthComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				return ((string)y).Length - ((string)x).Length;
			}
		}
	}
}

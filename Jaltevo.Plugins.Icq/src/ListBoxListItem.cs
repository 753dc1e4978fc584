/*
 * Pairs a display Name, which a list box shows through ToString, with the SSI_Item it stands for.
 */
using System;

namespace Jaltevo.Plugins.Icq
{
	public class ListBoxListItem
	{
		public string Name = String.Empty;
		public SSI_Item item;

		public ListBoxListItem()
		{
		}

		public override string ToString()
		{
			return Name;
		}
	}
}

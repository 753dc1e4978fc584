/*
 * The contact list of all protocols (Global.Contacts). Items maps FullID ("Proto\ID") to the
 * ContactItem; Groups maps a group name to its GroupNode in the contact tree. The contact db
 * (<app>contacts.cdb) is UTF-8 text, one contact per line: ID, DisplayName and the options string
 * (ContactItemOptionsCollection.ToString), separated by tabs. Load(tree, ...) rebuilds the tree
 * from the items: one group node per GroupName (none when interface_disablegroups is set) and one
 * node per contact, and links each contact to its nodes through ci["interface"], keeping the
 * dialog, tab and text box of a contact that already had one.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using mChat.Controls;
using mChat.Controls.mgsView;

namespace mChat.Core
{
	public class ContactList2
	{
		public Hashtable Items = new Hashtable();
		public Hashtable Groups = new Hashtable();

		/// <summary>
		/// Throws ArgumentException when a contact with the same FullID is already listed.
		/// </summary>
		public void Add(ContactItem ci)
		{
			lock (Items.SyncRoot)
				Items.Add(ci.FullID, ci);
		}

		public ContactItem Add(string id, string name, mChatProtocolPlugin owner, bool autoAdded)
		{
			ContactItem ci = new ContactItem();
			ci.ID = id;
			ci.DisplayName = name;
			ci.options["Proto"] = owner.GetProtocolID();
			ci.options["AutoAdded"] = autoAdded.ToString();
			ci.owner = owner;
			Add(ci);
			return ci;
		}

		public ContactItem Find(string fullId)
		{
			return (ContactItem)Items[fullId];
		}

		public ContactItem Find(string id, string protoId)
		{
			return Find(protoId + "\\" + id);
		}

		public ContactItem Find(string id, mChatProtocolPlugin p)
		{
			return Find(id, p.GetProtocolID());
		}

		public void Remove(ContactItem ci)
		{
			lock (Items.SyncRoot)
				Items.Remove(ci.FullID);
		}

		public void Clear()
		{
			lock (Items.SyncRoot)
				Items.Clear();
			Groups.Clear();
		}

		public void SetStatus(string proto, mChatProtocolStatus status)
		{
			lock (Items.SyncRoot)
			{
				foreach (ContactItem ci in Items.Values)
				{
					if (ci.options["Proto"] == proto)
						ci.status = status;
				}
			}
		}

		/// <summary>
		/// Replaces the list and its groups with the contents of the db; a missing file leaves it empty. The owner
		/// is the installed protocol named by the Proto option.
		/// </summary>
		public void Load(string path)
		{
			Hashtable items = new Hashtable();
			if (File.Exists(path))
			{
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
				{
					string[] f = line.Split('\t');
					if (f.Length < 3)
						continue;
					ContactItem ci = new ContactItem();
					ci.ID = f[0];
					ci.DisplayName = f[1];
					ci.options.LoadFromString(f[2]);
					ci.owner = (mChatProtocolPlugin)Global.InstalledProtocols[ci.options["Proto"]];
					items[ci.FullID] = ci;
				}
			}
			lock (Items.SyncRoot)
			{
				Items.Clear();
				foreach (DictionaryEntry de in items)
					Items.Add(de.Key, de.Value);
			}
			Groups.Clear();
		}

		/// <summary>
		/// Writes every contact, or every contact but the automatically added ones.
		/// </summary>
		public void Save(string path, bool saveAutoAdded)
		{
			ArrayList keys;
			lock (Items.SyncRoot)
				keys = new ArrayList(Items.Keys);
			keys.Sort(StringComparer.Ordinal);
			StringBuilder sb = new StringBuilder();
			foreach (string key in keys)
			{
				ContactItem ci = Find(key);
				if (ci == null)
					continue;
				if (!saveAutoAdded && ci.options["AutoAdded"] == bool.TrueString)
					continue;
				sb.Append(ci.ID).Append('\t').Append(ci.DisplayName.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '));
				sb.Append('\t').Append(ci.options.ToString()).Append("\r\n");
			}
			File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
		}

		/// <summary>
		/// Rebuilds the tree. A contact node shows the status icon ((int)status + ci.ImageIndex)
		/// and the display name, and is hidden while offline when hideOffline is set. Groups keep
		/// their collapsed state between rebuilds (new ones follow interface_collapse_groups) and
		/// show "(online/total)" with interface_showcounters; groups created in the interface stay
		/// even while empty. The selected contact stays selected.
		/// </summary>
		public void Load(mgsViewTree tree, bool hideOffline, bool visibleBefore)
		{
			ConfigParser cfg = ConfigParser.Instance;
			bool nogroups = cfg.ReadBoolValue("interface_disablegroups", false);
			bool collapse = cfg.ReadBoolValue("interface_collapse_groups", true);
			bool counters = cfg.ReadBoolValue("interface_showcounters", true);
			bool sortbystatus = cfg.ReadBoolValue("interface_sort_by_status", false);

			object selected = (tree.SelectedNode != null) ? tree.SelectedNode.Tag : null;
			tree.SelectedNode = null;
			tree.Nodes.Clear();
			tree.items.Clear();

			ArrayList contacts;
			lock (Items.SyncRoot)
				contacts = new ArrayList(Items.Values);

			// group name -> contacts, and the online count per group
			Hashtable members = new Hashtable();
			Hashtable online = new Hashtable();
			foreach (ContactItem ci in contacts)
			{
				string gname = nogroups ? string.Empty : GroupNameOf(ci);
				if (members[gname] == null)
				{
					members[gname] = new ArrayList();
					online[gname] = 0;
				}
				((ArrayList)members[gname]).Add(ci);
				if (ci.status != mChatProtocolStatus.Offline)
					online[gname] = (int)online[gname] + 1;
			}

			Hashtable old_groups = Groups;
			Hashtable groups = new Hashtable();
			if (!nogroups)
			{
				foreach (string gname in old_groups.Keys)
				{
					if (members[gname] == null)
					{
						members[gname] = new ArrayList();
						online[gname] = 0;
					}
				}
			}

			foreach (string gname in members.Keys)
			{
				ArrayList list = (ArrayList)members[gname];
				GroupNode gn = null;
				if (!nogroups)
				{
					GroupNode old = (GroupNode)old_groups[gname];
					gn = new GroupNode();
					gn.Text = gname;
					gn.Key = gname;
					gn.Total = list.Count;
					gn.Online = (int)online[gname];
					if (old != null)
						gn.gtag = old.gtag;
					foreach (ContactItem ci in list)
					{
						UInt64 gtag;
						if (UInt64.TryParse(ci.options["ServerGrpID"], out gtag))
						{
							gn.gtag = gtag;
							break;
						}
					}
					gn.tn = new mgsViewTreeNode();
					gn.tn.IsGroup = true;
					gn.tn.Tag = gn;
					gn.tn.Text = counters ? "<b>" + gname + "</b>" + String.Format(" ({0}/{1})", gn.Online, gn.Total) : "<b>" + gname + "</b>";
					tree.Add(null, gn.tn);
					gn.tn.Collapsed = (old != null && old.tn != null) ? old.tn.Collapsed : collapse;
					gn.tn.ImageIndex = gn.tn.Collapsed ? 0 : 1;
					groups[gname] = gn;
				}

				foreach (ContactItem ci in list)
				{
					mgsViewTreeNode node = new mgsViewTreeNode();
					node.Text = ci.DisplayName;
					node.Tag = ci;
					if (sortbystatus)
						node.SortLevel = (ci.status == mChatProtocolStatus.Offline) ? 3 : 2;
					bool visible = !(hideOffline && ci.status == mChatProtocolStatus.Offline);
					node.Visible = visible;
					tree.Add((gn != null) ? gn.tn : null, node);
					node.ImageIndex = (int)ci.status + ci.ImageIndex;

					ContactIFace iface = ci["interface"] as ContactIFace;
					if (iface == null)
						iface = new ContactIFace();
					iface.node = node;
					iface.group = (gn != null) ? gn.tn : null;
					iface.group_node = gn;
					iface.Visible = visible;
					ci["interface"] = iface;
					if (ci == selected)
						tree.SelectedNode = node;
				}
			}
			Groups = groups;
			tree.ForceRefreshItems();
		}

		/// <summary>
		/// Contacts without a group go to the group named by "[cl]nogroup".
		/// </summary>
		private string GroupNameOf(ContactItem ci)
		{
			string gname = ci.options["GroupName"];
			if (gname == string.Empty)
				gname = ConfigParser.Instance.GetLangValue("[cl]nogroup");
			return gname;
		}

		/// <summary>
		/// Puts the status icon ((int)status + ci.ImageIndex, as Load does) and the x-status icon
		/// the protocol stored in nsave ("XStatus": x-status number 1..37, drawn from row 4 of the
		/// icon strip on) on the node: flags are {xstatus and client together, client icon,
		/// x-status icon, x-status instead of the status icon}; no protocol stores a client icon,
		/// so the first two have nothing to show.
		/// </summary>
		public void SetAdditionalIcons(mgsViewTreeNode node, ContactItem ci, bool[] flags)
		{
			node.ImageIndex = (int)ci.status + ci.ImageIndex;
			int xst = ci.nsave.GetInt("XStatus", 0);
			int xicon = (xst > 0 && ci.status != mChatProtocolStatus.Offline) ? 63 + xst : -1;
			int second = -1;
			if (xicon != -1 && flags[3])
			{
				node.ImageIndex = xicon;
				xicon = -1;
			}
			if (xicon != -1 && flags[2])
				second = xicon;
			if (node.SecondImageIndex != second)
				node.SecondImageIndex = second;
		}
	}
}

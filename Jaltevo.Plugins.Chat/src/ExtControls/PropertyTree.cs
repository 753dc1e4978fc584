/*
 * Rows are recorded by the add methods into a display-order list and a name index, and buildTree
 * turns each row that has no controls yet into a Label plus, for non-header rows, an editor
 * control. LayoutRows then stacks all built rows at one fixed height from the scroll offset; it
 * runs after buildTree, on resize and when the column ratio changes. Each row's value field keeps
 * the last known value: the get methods refresh it from the editor when there is one, and the set
 * methods write both the field and the editor. A colour row's button opens a dialog and finds its
 * row again through the button's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ExtControls
{
	/// <summary>
	/// A scrolling list of named options under headers: a caption on the left and an editor on
	/// the right (a number box, a check box, or a colour button opening a colour dialog).
	/// Rows are added first, then buildTree creates the editors; values are read and set by name.
	/// </summary>
	public class PropertyTree : Panel
	{
		enum RowType { Header, Integer, Boolean, Color }

		/// <summary>
		/// One option or header. value is a boxed int, bool or Color matching type, and label and
		/// editor stay null until buildTree has run for the row; headers never get an editor.
		/// </summary>
		class Row
		{
			public RowType type;
			public string name;
			public string caption;
			public object value;
			public Label label;
			public Control editor;
		}

		/// <summary>
		/// rows holds insertion order, which is also the display order; by_name holds only named
		/// rows, so headers, whose name is null, are reachable only through rows.
		/// </summary>
		List<Row> rows = new List<Row>();
		Dictionary<string, Row> by_name = new Dictionary<string, Row>();
		/// <summary>
		/// Both parts start at 1, an even split. confColWidths needs two parts whose sum is not
		/// zero, because LayoutRows divides by that sum.
		/// </summary>
		int caption_part = 1;
		int value_part = 1;

		public PropertyTree()
		{
			AutoScroll = true;
		}

		public void addHeader(string caption)
		{
			AddRow(RowType.Header, null, caption, null);
		}

		public void addInt(string name, string caption, int value)
		{
			AddRow(RowType.Integer, name, caption, value);
		}

		public void addBool(string name, string caption, bool value)
		{
			AddRow(RowType.Boolean, name, caption, value);
		}

		public void addColor(string name, string caption, Color value)
		{
			AddRow(RowType.Color, name, caption, value);
		}

		public int getInt(string name)
		{
			// An unknown name throws KeyNotFoundException from the dictionary. Before buildTree
			// there is no editor, so the value given to addInt or setInt is returned unchanged.
			Row row = by_name[name];
			if (row.editor != null)
			{
				// The editor's decimal Value is cast to int and stored back into the row, so the
				// row reflects what the user last entered.
				row.value = (int)((NumericUpDown)row.editor).Value;
			}
			return (int)row.value;
		}

		public bool getBool(string name)
		{
			Row row = by_name[name];
			if (row.editor != null)
			{
				row.value = ((CheckBox)row.editor).Checked;
			}
			return (bool)row.value;
		}

		/// <summary>
		/// There is no editor read here, unlike getInt and getBool: a colour reaches row.value only
		/// through setColor, which the colour button's dialog also calls.
		/// </summary>
		public Color getColor(string name)
		{
			return (Color)by_name[name].value;
		}

		public void setInt(string name, int value)
		{
			Row row = by_name[name];
			row.value = value;
			if (row.editor != null)
			{
				NumericUpDown nud = (NumericUpDown)row.editor;
				// The editor is clamped to its range, which buildTree sets to 0..100. For example
				// setInt(name, 250) stores 250 in row.value but shows 100, and a later getInt
				// reads 100 back from the editor.
				nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, value));
			}
		}

		public void setBool(string name, bool value)
		{
			Row row = by_name[name];
			row.value = value;
			if (row.editor != null)
			{
				((CheckBox)row.editor).Checked = value;
			}
		}

		public void setColor(string name, Color value)
		{
			Row row = by_name[name];
			row.value = value;
			if (row.editor != null)
			{
				row.editor.BackColor = value;
			}
		}

		/// <summary>
		/// The caption column takes caption_part / (caption_part + value_part) of the width.
		/// </summary>
		public void confColWidths(int caption_part, int value_part)
		{
			this.caption_part = caption_part;
			this.value_part = value_part;
			LayoutRows();
		}

		/// <summary>
		/// Can run again after more rows are added: rows that already have a label are skipped, so
		/// only the new rows get controls.
		/// </summary>
		public void buildTree()
		{
			// Layout is suspended while the controls are added, so the panel does not relayout
			// once per added control.
			SuspendLayout();
			foreach (Row row in rows)
			{
				if (row.label != null)
				{
					continue;
				}
				row.label = new Label();
				row.label.Text = row.caption;
				switch (row.type)
				{
					case RowType.Header:
						// Headers reuse the panel's current Font in bold and get no editor, which
						// is why LayoutRows gives them the full width.
						row.label.Font = new Font(Font, FontStyle.Bold);
						break;
					case RowType.Integer:
						NumericUpDown nud = new NumericUpDown();
						nud.Minimum = 0;
						nud.Maximum = 100;
						// The initial value is clamped the same way as in setInt, so an int
						// outside 0..100 shows as the nearest bound.
						nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, (int)row.value));
						row.editor = nud;
						break;
					case RowType.Boolean:
						CheckBox cb = new CheckBox();
						cb.Checked = (bool)row.value;
						row.editor = cb;
						break;
					case RowType.Color:
						Button bt = new Button();
						bt.BackColor = (Color)row.value;
						// The Tag links the button to its row, so the one shared click handler
						// knows which row to update.
						bt.Tag = row;
						bt.Click += new EventHandler(ColorButtonClick);
						row.editor = bt;
						break;
				}
				Controls.Add(row.label);
				if (row.editor != null)
				{
					Controls.Add(row.editor);
				}
			}
			ResumeLayout();
			// Positions are set only after ResumeLayout, once every new control is in Controls.
			LayoutRows();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			LayoutRows();
		}

		void AddRow(RowType type, string name, string caption, object value)
		{
			Row row = new Row();
			row.type = type;
			row.name = name;
			row.caption = caption;
			row.value = value;
			rows.Add(row);
			// A duplicate name replaces the index entry: name lookups then reach the later row,
			// while both rows stay displayed.
			if (name != null)
			{
				by_name[name] = row;
			}
		}

		void LayoutRows()
		{
			int width = ClientSize.Width;
			// Integer arithmetic. For example, a width of 300 with parts 1 and 2 gives a caption
			// column of 300 * 1 / 3 = 100.
			int caption_width = width * caption_part / (caption_part + value_part);
			int row_height = Font.Height + 8;
			// AutoScrollPosition.Y is zero or negative once scrolled, so the rows start above the
			// visible top and move with the scrolled content.
			int y = AutoScrollPosition.Y;
			foreach (Row row in rows)
			{
				if (row.label == null)
				{
					// Rows added since the last buildTree have no controls yet, so they take no
					// vertical space.
					continue;
				}
				if (row.type == RowType.Header)
				{
					row.label.SetBounds(2, y, width - 4, row_height);
				}
				else
				{
					// Non-header captions are indented by 8. The editor fills the rest of the row
					// minus a 4-pixel right margin, inset by 1 pixel at the top and bottom.
					row.label.SetBounds(8, y, caption_width - 8, row_height);
					row.editor.SetBounds(caption_width, y + 1, width - caption_width - 4, row_height - 2);
				}
				y += row_height;
			}
		}

		void ColorButtonClick(object sender, EventArgs e)
		{
			Button bt = (Button)sender;
			Row row = (Row)bt.Tag;
			// The dialog starts at the row's current colour and is disposed by the using block.
			// Only OK writes the new colour back, through setColor, which updates both the row and
			// the button.
			using (ColorDialog dlg = new ColorDialog())
			{
				dlg.Color = (Color)row.value;
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					setColor(row.name, dlg.Color);
				}
			}
		}
	}
}

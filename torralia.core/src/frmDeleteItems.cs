/*
 * Builds a confirmation list of items about to be deleted by a sync. Callers add rows through the
 * AddSelection overloads, each row carrying its item in Tag and starting ticked; after the dialog
 * closes GetSelection hands back every row's item with its tick. The title and info text name the
 * item type, the side being deleted from and a caption.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
	/// <summary>
	/// Lists the items a sync is about to delete, each ticked; the user unticks the ones to keep.
	/// GetSelection returns every row with its tick, so a sync that never shows the dialog deletes
	/// them all.
	/// </summary>
	public class frmDeleteItems : Form
	{
		public enum DeleteType { Outlook, Google, CalDav, CardDav, Evernote, PocketInformant, Simplenote, Todoist }

		public enum DeleteItemType { Contact, DistList, Event, Note, Task }

		public class DeleteEntry
		{
			public object Object;
			public bool Delete;
		}

		private ListView listView1;
		private Label lblInfo;
		private Button btnOK;
		private Button btnCancel;

		public frmDeleteItems(DeleteType deleteType, DeleteItemType itemType, string caption)
		{
			InitializeComponent();
			this.Text = "torraLia - Delete " + itemType + " items in " + deleteType;
			lblInfo.Text = string.Format("These {0} items were removed on the other side and will be deleted from {1} [{2}]. Untick the items to keep.", itemType, deleteType, caption);
		}

		private void InitializeComponent()
		{
			this.listView1 = new ListView();
			this.lblInfo = new Label();
			this.btnOK = new Button();
			this.btnCancel = new Button();
			this.lblInfo.Location = new Point(12, 9);
			this.lblInfo.Size = new Size(560, 32);
			this.listView1.Location = new Point(12, 44);
			this.listView1.Size = new Size(560, 280);
			this.listView1.View = View.Details;
			this.listView1.CheckBoxes = true;
			this.listView1.FullRowSelect = true;
			this.btnOK.Location = new Point(416, 334);
			this.btnOK.Text = "Delete";
			this.btnOK.DialogResult = DialogResult.OK;
			this.btnCancel.Location = new Point(497, 334);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.AcceptButton = this.btnOK;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new Size(584, 369);
			this.Controls.AddRange(new Control[] { this.lblInfo, this.listView1, this.btnOK, this.btnCancel });
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
		}

		public void AddSelection(string title, object item)
		{
			AddSelection(title, item, false);
		}

		/// <summary>
		/// A duplicate (an item paired more than once) is marked in the list.
		/// </summary>
		public void AddSelection(string title, object item, bool duplicate)
		{
			AddSelection(item, duplicate, new List<ColumnHeader> { new ColumnHeader { Text = "Item", Width = 540 } }, new List<string> { title });
		}

		public void AddSelection(object item, bool duplicate, List<ColumnHeader> columns, List<string> values)
		{
			// Only the first added row sets the columns; columns passed with later rows are
			// ignored, so later value lists must fit the first layout.
			if (listView1.Columns.Count == 0)
			{
				listView1.Columns.AddRange(columns.ToArray());
			}
			ListViewItem row = new ListViewItem(values.ToArray());
			row.Tag = item;
			// Rows start ticked, so deletion is the default for anything the user does not untick.
			row.Checked = true;
			if (duplicate)
			{
				// Text is the first column, so the marker follows the title, e.g. "Ann Lee
				// (duplicate)".
				row.Text += " (duplicate)";
				row.ForeColor = Color.DarkRed;
			}
			listView1.Items.Add(row);
		}

		public int GetItemCount()
		{
			return listView1.Items.Count;
		}

		public List<DeleteEntry> GetSelection()
		{
			List<DeleteEntry> entries = new List<DeleteEntry>();
			foreach (ListViewItem row in listView1.Items)
			{
				// Unticked rows are returned too, with Delete false, so the caller sees every item
				// it added.
				entries.Add(new DeleteEntry { Object = row.Tag, Delete = row.Checked });
			}
			return entries;
		}
	}
}

/*
 * Finds and removes duplicate items in an Outlook folder the user picks. Picking a folder runs
 * FindDuplicates, which reads every item in creation order, builds a text key per item from
 * KeyFields and keeps the groups with more than one member in _duplicates. The list shows one row
 * per group, and Remove, allowed for registered copies only, deletes all but the first item of
 * each group and then searches the folder again. Item properties are read and Delete is called
 * through late binding, so any Outlook item kind can be handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using torralia.core.utility;

namespace torralia.core.Forms
{
	/// <summary>
	/// Finds items that stand more than once in an Outlook folder (same kind, subject, addresses,
	/// dates and text) and deletes every copy but the oldest. Removing is for registered copies
	/// only.
	/// </summary>
	public class frmDupRemover : Form
	{
		// The fields two items must share to count as copies of each other.
		private static readonly string[] KeyFields = { "MessageClass", "Subject", "Email1Address", "CompanyName", "Start", "End", "DueDate", "Body" };

		private readonly _Application _outlook;
		private MAPIFolder _folder;
		private List<List<object>> _duplicates = new List<List<object>>();

		private Label lblFolder = new Label();
		private Button btnFolder = new Button();
		private ListView lvDuplicates = new ListView();
		private Button btnRemove = new Button();
		private Button btnClose = new Button();

		public frmDupRemover(_Application outlook)
		{
			_outlook = outlook;

			Text = "torraLia - Remove Duplicates";
			ClientSize = new System.Drawing.Size(460, 320);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;

			lblFolder.SetBounds(10, 14, 330, 20);
			lblFolder.Text = "Select the Outlook folder to search.";
			btnFolder.SetBounds(350, 10, 100, 24);
			btnFolder.Text = "Folder...";
			btnFolder.Click += OnSelectFolder;
			lvDuplicates.SetBounds(10, 44, 440, 230);
			lvDuplicates.View = View.Details;
			lvDuplicates.Columns.Add("Item", 340);
			lvDuplicates.Columns.Add("Copies", 80);
			btnRemove.SetBounds(240, 286, 100, 24);
			btnRemove.Text = "Remove";
			btnRemove.Enabled = false;
			btnRemove.Click += OnRemove;
			btnClose.SetBounds(350, 286, 100, 24);
			btnClose.Text = "Close";
			btnClose.DialogResult = DialogResult.Cancel;
			CancelButton = btnClose;

			Controls.AddRange(new Control[] { lblFolder, btnFolder, lvDuplicates, btnRemove, btnClose });
		}

		private void OnSelectFolder(object sender, EventArgs e)
		{
			// Cancelling the picker returns null; the previous folder and list then stay as they
			// were.
			MAPIFolder folder = _outlook.Session.PickFolder();
			if (folder == null)
				return;

			_folder = folder;
			lblFolder.Text = folder.FolderPath;
			FindDuplicates();
		}

		private static string GetKey(object item)
		{
			return string.Join("|", KeyFields.Select(field =>
			{
				try
				{
					return System.Convert.ToString(item.GetType().InvokeMember(field, BindingFlags.GetProperty, null, item, null));
				}
				catch
				{
					// The item kind has no such field.
					return "";
				}
			}));
		}

		/// <summary>
		/// Groups the folder's items by their key; each group of two or more is listed, oldest
		/// first.
		/// </summary>
		private void FindDuplicates()
		{
			Cursor = Cursors.WaitCursor;
			try
			{
				Items items = _folder.Items;
				// Sorting by creation time makes the first member of each group the oldest, which
				// is the copy removal keeps.
				items.Sort("[CreationTime]");

				Dictionary<string, List<object>> groups = new Dictionary<string, List<object>>();
				// Outlook's Items collection is indexed from 1 to Count.
				for (int i = 1; i <= items.Count; i++)
				{
					object item = items[i];
					string key = GetKey(item);
					if (!groups.ContainsKey(key))
						groups.Add(key, new List<object>());
					groups[key].Add(item);
				}

				_duplicates = groups.Values.Where(x => x.Count > 1).ToList();
				lvDuplicates.Items.Clear();
				foreach (List<object> group in _duplicates)
				{
					// The group is shown by its first item's Subject and its number of copies.
					ListViewItem lvi = new ListViewItem(System.Convert.ToString(group[0].GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, group[0], null)));
					lvi.SubItems.Add(group.Count.ToString());
					lvDuplicates.Items.Add(lvi);
				}
				// Remove is enabled only after a search found groups, so _folder is always set
				// when OnRemove runs.
				btnRemove.Enabled = _duplicates.Any();
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		private void OnRemove(object sender, EventArgs e)
		{
			// Registration is checked when removing, not when searching, so unregistered users
			// still see the duplicates.
			if (!Controller.IsRegistered())
			{
				MessageBox.Show("Feature only available in the registered version.", "torraLia", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			int removed = 0;
			foreach (List<object> group in _duplicates)
			{
				// Skip(1) keeps the oldest copy; a group of three loses two items.
				foreach (object copy in group.Skip(1))
				{
					try
					{
						copy.GetType().InvokeMember("Delete", BindingFlags.InvokeMethod, null, copy, null);
						// Counted only after a successful Delete; a failure is logged and the loop
						// goes on with the next copy.
						removed++;
					}
					catch (System.Exception ex)
					{
						EventLogger.TraceError("Failed to delete duplicate.", ex);
					}
				}
			}

			MessageBox.Show(string.Format("{0} duplicate item(s) removed.", removed), "torraLia");
			// Searching again refreshes the list from the folder, so copies that could not be
			// deleted show up once more.
			FindDuplicates();
		}
	}
}

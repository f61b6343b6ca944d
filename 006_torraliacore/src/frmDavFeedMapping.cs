using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using torralia.core.utility;
using Exception = System.Exception;

namespace torralia.core
{
    /// <summary>
    /// What the three CalDAV/CardDAV mapping dialogs share: server URL, user and password, the
    /// remote collection (typed, or picked from the list the server gives), the Outlook folder,
    /// the sync directions and deletes. The subclasses read and write their own mapping type.
    /// </summary>
    public class frmDavFeedMapping : Form
    {
        protected readonly _Application _outlook;
        protected readonly TextBox tbServer = new TextBox { Width = 360 };
        protected readonly TextBox tbUsername = new TextBox { Width = 360 };
        protected readonly TextBox tbPassword = new TextBox { Width = 360, UseSystemPasswordChar = true };
        protected readonly ComboBox cbCollection = new ComboBox { Width = 280 };
        protected readonly TextBox tbFolder = new TextBox { Width = 280, ReadOnly = true };
        protected readonly TextBox tbFeedName = new TextBox { Width = 360 };
        protected readonly CheckBox chkToOutlook = new CheckBox { Text = "Server to Outlook", AutoSize = true };
        protected readonly CheckBox chkToServer = new CheckBox { Text = "Outlook to server", AutoSize = true };
        protected readonly CheckBox chkAllowDeletes = new CheckBox { Text = "Allow deletes", AutoSize = true };
        protected readonly CheckBox chkConfirmDeletes = new CheckBox { Text = "Confirm deletes", AutoSize = true };
        protected readonly FlowLayoutPanel options = new FlowLayoutPanel { AutoSize = true, Width = 360, FlowDirection = FlowDirection.TopDown };
        protected MAPIFolder _folder;
        Dictionary<string, string> _collections = new Dictionary<string, string>();

        protected frmDavFeedMapping(_Application outlook, string title, string collectionLabel)
        {
            _outlook = outlook;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = MinimizeBox = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            var btnList = new Button { Text = "List", AutoSize = true };
            btnList.Click += OnListCollections;
            var btnBrowse = new Button { Text = "Browse...", AutoSize = true };
            btnBrowse.Click += OnBrowseFolder;
            var btnOk = new Button { Text = "OK", AutoSize = true };
            btnOk.Click += OnOK;
            var btnCancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            Action<string, Control> row = (label, control) =>
            {
                table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                table.Controls.Add(control);
            };
            row("Server URL:", tbServer);
            row("User name:", tbUsername);
            row("Password:", tbPassword);
            row(collectionLabel, Flow(cbCollection, btnList));
            row("Outlook folder:", Flow(tbFolder, btnBrowse));
            row("Name:", tbFeedName);
            row("Sync:", Flow(chkToOutlook, chkToServer));
            row("Deletes:", Flow(chkAllowDeletes, chkConfirmDeletes));
            row("Options:", options);
            row("", Flow(btnOk, btnCancel));
            Controls.Add(table);
        }

        static FlowLayoutPanel Flow(params Control[] controls)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            panel.Controls.AddRange(controls);
            return panel;
        }

        protected CheckBox AddOption(string text, bool value)
        {
            var check = new CheckBox { Text = text, AutoSize = true, Checked = value };
            options.Controls.Add(check);
            return check;
        }

        /// <summary>
        /// The folder of the mapping, or Outlook's default folder of the kind when there is none.
        /// </summary>
        protected void SetFolder(string folderId, string storeId, OlDefaultFolders defaultFolder)
        {
            try
            {
                _folder = !string.IsNullOrEmpty(folderId)
                              ? new OutlookService(_outlook).GetFolder(folderId, storeId)
                              : _outlook.Session.GetDefaultFolder(defaultFolder);
            }
            catch (Exception e)
            {
                EventLogger.TraceError("Outlook folder not found.", e);
            }
            tbFolder.Text = _folder != null ? _folder.FolderPath : "";
        }

        protected void SetCollection(string url, string name)
        {
            if (!string.IsNullOrEmpty(url))
            {
                _collections[string.IsNullOrEmpty(name) ? url : name] = url;
                cbCollection.Items.Add(string.IsNullOrEmpty(name) ? url : name);
                cbCollection.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The chosen collection: the URL behind a listed name, or the text typed in.
        /// </summary>
        protected string CollectionUrl
        {
            get
            {
                string url;
                return _collections.TryGetValue(cbCollection.Text, out url) ? url : cbCollection.Text.Trim();
            }
        }

        protected string CollectionName
        {
            get { return _collections.ContainsKey(cbCollection.Text) ? cbCollection.Text : CollectionUrl; }
        }

        /// <summary>
        /// Asks the server for the user's collections (display name to URL).
        /// </summary>
        protected virtual Dictionary<string, string> ListCollections()
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes the controls into the mapping.
        /// </summary>
        protected virtual void Apply()
        {
        }

        void OnListCollections(object sender, EventArgs e)
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                _collections = ListCollections();
                cbCollection.Items.Clear();
                cbCollection.Items.AddRange(_collections.Keys.Cast<object>().ToArray());
                if (cbCollection.Items.Count > 0)
                {
                    cbCollection.SelectedIndex = 0;
                }
                else
                {
                    MessageBox.Show(this, "No collections were found on the server.", Text);
                }
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Listing the server collections failed.", ex);
                MessageBox.Show(this, "Failed to read the server: " + ex.Message, Text);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        void OnBrowseFolder(object sender, EventArgs e)
        {
            var folder = _outlook.Session.PickFolder();
            if (folder != null)
            {
                _folder = folder;
                tbFolder.Text = folder.FolderPath;
            }
        }

        void OnOK(object sender, EventArgs e)
        {
            if (!Uri.IsWellFormedUriString(CollectionUrl, UriKind.Absolute) || _folder == null)
            {
                MessageBox.Show(this, "Please choose the server collection and the Outlook folder to sync with.", Text);
                return;
            }
            Apply();
            DialogResult = DialogResult.OK;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Mail;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Utils;
using GoogleLib.Service;

namespace GoogleLib.GmailNotes
{
	/// <summary>
	/// Notes kept as messages in a Gmail folder (label), over IMAP with the account's password.
	/// A note's key is its Message-ID. Messages cannot be changed, so an update appends the new
	/// text as a new message (new Message-ID and Date) and removes the old one. The server and port
	/// default to the appSettings "GmailImapServer" and "GmailImapPort" (Gmail's own when unset).
	/// </summary>
	public class GmailNotesService : IDisposable
	{
		private ImapClient _client;

		public Service.AuthMode AuthMode { get; set; }
		public string Server { get; set; } = ConfigurationManager.AppSettings["GmailImapServer"] ?? "imap.gmail.com";
		public int Port { get; set; } = int.Parse(ConfigurationManager.AppSettings["GmailImapPort"] ?? "993");
		public NetworkCredential Credentials { get; set; }

		/// <summary>
		/// Connects and signs in (AuthorizationFailed when the server refuses the account).
		/// </summary>
		public void Initialize(string appName)
		{
			Client();
		}

		/// <summary>
		/// Whether the server accepts the account.
		/// </summary>
		public bool IsAuthorized()
		{
			try
			{
				Client();
				return true;
			}
			catch (AuthorizationFailed)
			{
				return false;
			}
		}

		/// <summary>
		/// Signs out; the next call signs in again.
		/// </summary>
		public void Unauthorize()
		{
			if (_client != null && _client.IsConnected)
				_client.Disconnect(true);
		}

		private ImapClient Client()
		{
			if (_client == null)
				_client = new ImapClient();
			if (!_client.IsConnected)
				_client.Connect(Server, Port, SecureSocketOptions.Auto);
			if (!_client.IsAuthenticated)
			{
				try
				{
					_client.Authenticate(Credentials);
				}
				catch (AuthenticationException ex)
				{
					throw new AuthorizationFailed(ex.Message);
				}
			}
			return _client;
		}

		public List<string> GetMailboxes()
		{
			ImapClient client = Client();
			return client.GetFolders(client.PersonalNamespaces[0]).Select(x => x.FullName).ToList();
		}

		/// <summary>
		/// Opens the folder; FolderNotFoundException when there is none by that name.
		/// </summary>
		public string GetMailbox(string name)
		{
			return Open(name, FolderAccess.ReadOnly).FullName;
		}

		private IMailFolder Open(string mailbox, FolderAccess access)
		{
			IMailFolder folder = Client().GetFolder(mailbox);
			if (!folder.IsOpen || folder.Access < access)
				folder.Open(access);
			return folder;
		}

		public IEnumerable<MailMessage> GetMessages(string mailbox)
		{
			IMailFolder folder = Open(mailbox, FolderAccess.ReadOnly);
			List<MailMessage> messages = new List<MailMessage>();
			for (int i = 0; i < folder.Count; i++)
				messages.Add(ToMailMessage(folder.GetMessage(i)));
			return messages;
		}

		private IList<UniqueId> Find(IMailFolder folder, string messageId)
		{
			return folder.Search(SearchQuery.HeaderContains("Message-ID", messageId ?? ""))
				.Where(x => "<" + folder.GetMessage(x).MessageId + ">" == messageId).ToList();
		}

		/// <summary>
		/// Null when the folder holds no message with this Message-ID.
		/// </summary>
		public MailMessage FindByMessageId(string mailbox, string messageId)
		{
			IMailFolder folder = Open(mailbox, FolderAccess.ReadOnly);
			UniqueId uid = Find(folder, messageId).FirstOrDefault();
			return uid.IsValid ? ToMailMessage(folder.GetMessage(uid)) : null;
		}

		/// <summary>
		/// Appends the note; the message returned carries its new Message-ID and Date.
		/// </summary>
		public MailMessage InsertMessage(string mailbox, MailMessage message)
		{
			MimeMessage mime = new MimeMessage();
			mime.From.Add(new MailboxAddress("", Credentials.UserName));
			mime.Subject = message.Subject;
			mime.Date = DateTimeOffset.Now;
			mime.MessageId = MimeUtils.GenerateMessageId();
			mime.Body = new TextPart(message.IsBodyHtml ? "html" : "plain") { Text = message.Body ?? "" };
			Open(mailbox, FolderAccess.ReadWrite).Append(mime, MessageFlags.Seen);
			return ToMailMessage(mime);
		}

		/// <summary>
		/// Writes the note as a new message and removes the one with the old Message-ID; the
		/// message returned carries the new Message-ID.
		/// </summary>
		public MailMessage UpdateMessage(string mailbox, MailMessage message)
		{
			string oldId = message.Headers["Message-ID"];
			MailMessage written = InsertMessage(mailbox, message);
			if (oldId != null)
				Remove(mailbox, oldId);
			return written;
		}

		public void DeleteMessage(string mailbox, MailMessage message)
		{
			Remove(mailbox, message.Headers["Message-ID"]);
		}

		private void Remove(string mailbox, string messageId)
		{
			IMailFolder folder = Open(mailbox, FolderAccess.ReadWrite);
			IList<UniqueId> uids = Find(folder, messageId);
			if (uids.Count == 0)
				return;
			folder.AddFlags(uids, MessageFlags.Deleted, true);
			folder.Expunge(uids);
		}

		private static MailMessage ToMailMessage(MimeMessage mime)
		{
			MailMessage message = new MailMessage();
			message.Subject = mime.Subject ?? "";
			message.IsBodyHtml = mime.TextBody == null && mime.HtmlBody != null;
			message.Body = mime.TextBody ?? mime.HtmlBody ?? "";
			message.Headers["Message-ID"] = "<" + mime.MessageId + ">";
			if (mime.Headers.Contains(HeaderId.Date))
				message.Headers["Date"] = mime.Date.ToString("r", System.Globalization.CultureInfo.InvariantCulture);
			return message;
		}

		public void Dispose()
		{
			Unauthorize();
			if (_client != null)
				_client.Dispose();
		}
	}
}

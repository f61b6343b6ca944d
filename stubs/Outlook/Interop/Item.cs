// Stand-in for the Outlook interop: the item base every Outlook item kind shares. Fields live in a
// property bag (flat in the store JSON under their Outlook names); "no date" is 4501-01-01.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Outlook
{
	[JsonObject(MemberSerialization.OptIn)]
	public abstract class StandInItem
	{
		/// <summary>The date Outlook uses for "none".</summary>
		public static readonly DateTime None = new DateTime(4501, 1, 1);

		[JsonProperty(Order = -3)] public string MessageClass { get; set; }
		[JsonProperty(Order = -2)] public string EntryID { get; internal set; }
		[JsonExtensionData] internal Dictionary<string, JToken> Props = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);
		[JsonProperty("UserProperties", NullValueHandling = NullValueHandling.Ignore)] internal List<UserProperty> UserProps = new List<UserProperty>();
		[JsonProperty("Attachments", NullValueHandling = NullValueHandling.Ignore)] internal List<Attachment> AttachmentList = new List<Attachment>();

		internal MAPIFolder Folder;

		internal static StandInItem Create(string messageClass)
		{
			string mc = messageClass ?? "IPM.Note";
			StandInItem item;
			if (mc.StartsWith("IPM.Contact", StringComparison.OrdinalIgnoreCase)) item = new ContactItem();
			else if (mc.StartsWith("IPM.DistList", StringComparison.OrdinalIgnoreCase)) item = new DistListItem();
			else if (mc.StartsWith("IPM.Appointment", StringComparison.OrdinalIgnoreCase)) item = new AppointmentItem();
			else if (mc.StartsWith("IPM.Task", StringComparison.OrdinalIgnoreCase)) item = new TaskItem();
			else if (mc.StartsWith("IPM.StickyNote", StringComparison.OrdinalIgnoreCase)) item = new NoteItem();
			else item = new MailItem();
			item.MessageClass = mc;
			return item;
		}

		// Property bag access, named by the calling property.
		protected T G<T>(T dflt = default(T), [CallerMemberName] string n = null)
		{
			JToken t;
			return Props.TryGetValue(n, out t) && t.Type != JTokenType.Null ? t.ToObject<T>() : dflt;
		}
		protected string S([CallerMemberName] string n = null) { return G<string>(null, n); }
		protected DateTime D([CallerMemberName] string n = null) { DateTime d = G(None, n); return d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d; }
		protected void P(object v, [CallerMemberName] string n = null)
		{
			if (v is DateTime d) v = DateTime.SpecifyKind(d.Kind == DateTimeKind.Utc ? d.ToLocalTime() : d, DateTimeKind.Unspecified);
			Props[n] = v == null ? JValue.CreateNull() : JToken.FromObject(v);
			Saved = false;
		}

		public virtual string Subject { get { return S(); } set { P(value); } }
		public string Body { get { return S(); } set { P(value); Props.Remove("RTFBody"); } }
		public string Categories { get { return S(); } set { P(value); } }
		public OlSensitivity Sensitivity { get { return G<OlSensitivity>(); } set { P(value); } }
		public OlImportance Importance { get { return G(OlImportance.olImportanceNormal); } set { P(value); } }
		public DateTime CreationTime { get { return D(); } }
		public DateTime LastModificationTime { get { return D(); } }
		public string BillingInformation { get { return S(); } set { P(value); } }
		public string Companies { get { return S(); } set { P(value); } }
		public string Mileage { get { return S(); } set { P(value); } }
		public bool NoAging { get { return G<bool>(); } set { P(value); } }
		public bool UnRead { get { return G<bool>(); } set { P(value); } }
		public int InternetCodepage { get { return G(65001); } set { P(value); } }
		/// <summary>The body as RTF bytes; setting it sets Body to its text, as Outlook does.</summary>
		public object RTFBody
		{
			get { return G<byte[]>() ?? Encoding.Default.GetBytes(@"{\rtf1\ansi " + Regex.Replace(Body ?? "", @"[\\{}]", m => "\\" + m.Value).Replace("\r\n", "\n").Replace("\n", "\\par ") + "}"); }
			set
			{
				P(value);
				string rtf = Encoding.Default.GetString((byte[])value ?? new byte[0]);
				rtf = Regex.Replace(rtf, @"\{\\\*[^{}]*(\{[^{}]*\}[^{}]*)*\}|\{\\(fonttbl|colortbl|stylesheet)[^{}]*(\{[^{}]*\}[^{}]*)*\}", "");
				rtf = Regex.Replace(rtf, @"\\par[d]? ?|\\line ?", m => m.Value.StartsWith("\\pard") ? "" : "\r\n");
				rtf = Regex.Replace(rtf, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
				rtf = Regex.Replace(rtf, @"\\u(-?\d+)\??", m => ((char)(ushort)short.Parse(m.Groups[1].Value)).ToString());
				rtf = Regex.Replace(rtf, @"\\([{}\\])|\\[a-z]+-?\d* ?|[{}]", m => m.Groups[1].Value);
				P(rtf.Trim(), "Body");
			}
		}
		/// <summary>
		/// ConversationIndex is simply the EntryID here, and ConversationTopic is the full Subject.
		/// In Outlook, the index is a binary conversation header and the topic drops prefixes such
		/// as "RE:".
		/// </summary>
		public string ConversationIndex { get { return EntryID; } }
		public string ConversationTopic { get { return Subject; } }
		public bool AutoResolvedWinner { get { return true; } }
		public bool IsConflict { get { return false; } }
		public OlDownloadState DownloadState { get { return OlDownloadState.olFullItem; } }
		public OlRemoteStatus MarkForDownload { get { return G<OlRemoteStatus>(); } set { P(value); } }
		public int OutlookInternalVersion { get { return 160000; } }
		public string OutlookVersion { get { return Application.Running.Version.Substring(0, 4); } }
		/// <summary>
		/// This is the character length of the item's JSON, not the item's size in bytes as Outlook
		/// reports it.
		/// </summary>
		public int Size { get { return JsonConvert.SerializeObject(this).Length; } }
		public bool Saved { get; internal set; }
		public abstract OlObjectClass Class { get; }

		// Reminder and flag fields (tasks, flagged mail and contacts)
		public bool ReminderSet { get { return G<bool>(); } set { P(value); } }
		public DateTime ReminderTime { get { return D(); } set { P(value); } }
		public bool ReminderOverrideDefault { get { return G<bool>(); } set { P(value); } }
		public bool ReminderPlaySound { get { return G<bool>(); } set { P(value); } }
		public string ReminderSoundFile { get { return S(); } set { P(value); } }
		public DateTime ToDoTaskOrdinal { get { return D(); } set { P(value); } }
		public bool IsMarkedAsTask { get { return G<bool>(); } }
		public string TaskSubject { get { return S() ?? Subject; } set { P(value); } }
		public DateTime TaskDueDate { get { return D(); } set { P(value); Props["IsMarkedAsTask"] = true; } }
		public DateTime TaskStartDate { get { return D(); } set { P(value); Props["IsMarkedAsTask"] = true; } }
		public DateTime TaskCompletedDate { get { return D(); } set { P(value); } }

		public Account SendUsingAccount { get; set; }
		public Application Application { get { return Application.Running; } }
		public NameSpace Session { get { return Application.Running.Session; } }
		public virtual object Parent { get { return Folder; } }
		/// <summary>
		/// This is always null here, where Outlook returns the underlying MAPI IMessage object.
		/// </summary>
		public object MAPIOBJECT { get { return null; } }
		public UserProperties UserProperties { get { return new UserProperties(this); } }
		public ItemProperties ItemProperties { get { return new ItemProperties(this); } }
		public Attachments Attachments { get { return new Attachments(AttachmentList); } }
		public PropertyAccessor PropertyAccessor { get { return new PropertyAccessor(this); } }
		public Inspector GetInspector { get { return new Inspector(this); } }
		public Links Links { get { return new Links(); } }
		public Actions Actions { get { return new Actions(); } }
		public Conflicts Conflicts { get { return new Conflicts(); } }
		public FormDescription FormDescription { get { return new FormDescription { Name = MessageClass }; } }

		/// <summary>Stores the item in its folder (a new one gets its EntryID) and writes the store file.</summary>
		public virtual void Save()
		{
			Application.Running.Store.Save(this);
		}

		/// <summary>Moves the item to Deleted Items (it keeps its EntryID); from there it is gone for good.</summary>
		public virtual void Delete()
		{
			Application.Running.Store.Delete(this);
		}

		public object Move(MAPIFolder DestFldr)
		{
			Application.Running.Store.Move(this, DestFldr);
			return this;
		}

		public object Copy()
		{
			StandInItem copy = Create(MessageClass);
			JsonConvert.PopulateObject(JsonConvert.SerializeObject(this), copy);
			copy.EntryID = null;
			copy.Folder = Folder;
			return copy;
		}

		public void Close(OlInspectorClose SaveMode) { if (SaveMode == OlInspectorClose.olSave) Save(); }
		/// <summary>
		/// Display does nothing in this stub, and neither do PrintOut and ShowCategoriesDialog
		/// below. Outlook opens an inspector, prints and shows the categories dialog.
		/// </summary>
		public void Display(object Modal = null) { }
		public void PrintOut() { }
		public void ShowCategoriesDialog() { }

		public void SaveAs(string Path, object Type = null)
		{
			// Every format except olTXT is written here as indented JSON, where Outlook writes
			// MSG, RTF, HTML, vCard and the other formats. Text output is just the subject line
			// followed by the body.
			System.IO.File.WriteAllText(Path, Type is OlSaveAsType t && t != OlSaveAsType.olTXT ? JsonConvert.SerializeObject(this, Formatting.Indented) : Subject + Environment.NewLine + Body);
		}

		internal void Touch(DateTime now)
		{
			if (!Props.ContainsKey("CreationTime")) P(now, "CreationTime");
			P(now, "LastModificationTime");
			Saved = true;
		}
	}
}

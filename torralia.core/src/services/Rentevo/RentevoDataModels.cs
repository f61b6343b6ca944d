/*
 * Plain data classes describe a task service's records (projects, tags, contexts, tasks, comments,
 * notes, uploads, user info and teams) for XmlSerializer. Each public field maps to an element of
 * the same name, and most values are kept as raw strings. RentevoTask and RentevoNote add computed
 * properties that both XML and Json.NET skip; these turn the string fields into ints, booleans and
 * DateTime values. Their date properties use a DateTime in year 4501 to mean "no value", both when
 * reading and when writing.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;
namespace torralia.core.services.Rentevo
{
	[XmlRoot("share")]
	public class RentevoShare
	{
		[XmlElement]
		public string user_hash;
		[XmlElement]
		public string status;
		[XmlElement]
		public string email;
	}
	
	[XmlRootAttribute("project")]
	public class RentevoProject {
		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string name;
		
		[XmlElementAttribute()]
		public string body;

		[XmlElementAttribute()]
		public string tag;
		
		[XmlElementAttribute()]
		public string user_hash;
		
		[XmlElementAttribute()]
		public string sort;
		
		[XmlElementAttribute()]
		public bool is_inbox;
		
		[XmlElementAttribute()]
		public string ts;
		
		[XmlElementAttribute()]
		public string flag;
		
		/// <summary>
		/// Because XmlElement is on the array, each share is written as its own &lt;share&gt;
		/// element directly inside &lt;project&gt;, with no wrapper element. The field starts as an
		/// empty array, so a new project holds no shares rather than null.
		/// </summary>
		[XmlElementAttribute("share", typeof(RentevoShare), IsNullable=false)]
		public RentevoShare[] share = new RentevoShare[0] { };
	
		
	}

	[XmlRoot("tag")]
	public class RentevoTag
	{

		[XmlElementAttribute()]
		public string hash;

		[XmlElementAttribute()]
		public string name;

		[XmlElementAttribute()]
		public string ts;

		[XmlElementAttribute()]
		public string flag;
	}
	
	[XmlRootAttribute("context")]
	public class RentevoTaskContext {
		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string name;
		
		[XmlElementAttribute()]
		public string body;
		
		[XmlElementAttribute()]
		public string icon;
		
		[XmlElementAttribute()]
		public string count;
		
		[XmlElementAttribute()]
		public string sort;
		
		[XmlElementAttribute()]
		public string ts;
		
		[XmlElementAttribute()]
		public string flag;
	}
	
	
	/// <summary>
	/// Shares the "context" root name with RentevoTaskContext; this is the per-item reference with
	/// only a hash and sort position.
	/// </summary>
	[XmlRootAttribute("context")]
	public class RentevoContextRef {
		
		[XmlElementAttribute()]
		public string context_hash;
		
		/// <summary>
		/// context_sort is typed int here, while the other classes keep their sort values as
		/// strings.
		/// </summary>
		[XmlElementAttribute()]
		public int context_sort;
		
		[XmlElementAttribute()]
		public string flag;
	}
	
	[XmlRootAttribute("comment")]
	public class RentevoTaskComment {
		
		[XmlElementAttribute()]
		public string user_hash;
		
		[XmlElementAttribute()]
		public string body;
		
		[XmlElementAttribute()]
		public string body_show;
		
		
		/// <summary>
		/// date and flag start as empty strings rather than null.
		/// </summary>
		[XmlElementAttribute()]
		public string date = "";
		
		[XmlElementAttribute()]
		public string flag = "";
	}
	
	[XmlRootAttribute("task")]
	public class RentevoTask {
		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string id;
		
		[XmlElementAttribute()]
		public string name;

		[XmlElementAttribute()]
		public string name_show;

		[XmlElementAttribute()]
		public string date;
		
		[XmlElementAttribute()]
		public string datetime;
		
		[XmlElementAttribute()]
		public string recur;

		[XmlElementAttribute()]
		public string time;
		
		[XmlElementAttribute()]
		public string project_hash;
		
		[XmlElementAttribute()]
		public string project_sort;
		
		[XmlElementAttribute()]
		public string calendar_sort;
		
		/// <summary>
		/// Each referenced context appears as a repeated &lt;contexts&gt; element holding a
		/// context_hash, context_sort and flag, with no enclosing list element.
		/// </summary>
		[XmlElementAttribute("contexts")]
		public RentevoContextRef[] contexts;
		
		[XmlElementAttribute()]
		public string next;
		
		[XmlElementAttribute()]
		public string next_sort;
		
		[XmlElementAttribute()]
		public string by_user;
		
		[XmlElementAttribute()]
		public string re_user;
		
		[XmlElementAttribute("comments")]
		public RentevoTaskComment[] comments;
		
		[XmlElementAttribute()]
		public bool comment_unread;
		
		/// <summary>
		/// This serialized flag is independent of the Completed property below, which only checks
		/// whether date holds text.
		/// </summary>
		[XmlElementAttribute()]
		public bool completed;

		[XmlElementAttribute()]
		public string ts;

		[XmlElementAttribute()]
		public string flag;

		[XmlElementAttribute()]
		public string tag;

		/// <summary>
		/// Any value other than exactly "0" counts as recurring, including a null or empty recur.
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public bool IsRecurring
		{
			get
			{
				return recur != "0";
			}
		}
		[JsonIgnore]
		[XmlIgnore]
		public int ProjectSort
		{
			get
			{
				if (String.IsNullOrEmpty(project_sort))
					return 0;
				// Convert.ToInt32 throws OverflowException beyond the Int32 range and
				// FormatException on non-numeric text.
				return Convert.ToInt32(project_sort);
			}
			// The int is written back as text, so 12 becomes "12" and reads back as 12 through the
			// getter.
			set
			{
				project_sort =value.ToString();
			}
		}
		[XmlIgnore]
		[JsonIgnore]
		public int NextSort
		{
			get
			{
				if (String.IsNullOrEmpty(next_sort))
					return 0;
				// Same Int32 range and parse rule as ProjectSort; empty or null reads as 0.
				return Convert.ToInt32(next_sort);
			}
			set
			{
				next_sort = value.ToString();
			}
		}


		/// <summary>
		/// A task counts as completed whenever date is non-empty, whatever the completed field
		/// says.
		/// </summary>
		[JsonIgnore]
		[XmlIgnore]
		public bool Completed
		{
			get
			{
				return !String.IsNullOrEmpty(this.date);
			}
		}

		[JsonIgnore]
		[XmlIgnore]
		public bool HasDueDate
		{
			get
			{
				return !String.IsNullOrEmpty(this.datetime);
			}
		}

		/// <summary>
		/// Year 4501 stands for "no completion date". The getter returns 4501-01-01 when date is
		/// empty, and the setter clears date to null for any value whose year is 4501.
		/// </summary>
		[XmlIgnore]
		[JsonIgnore]
		public DateTime CompletedDate
		{
			get
			{
				if (String.IsNullOrEmpty(this.date))
					return new DateTime(4501, 1, 1);
				// The stored text is parsed as written and tagged Utc without shifting, which
				// matches the setter converting to UTC before formatting. For example, setting
				// 14:30 local time in a UTC+2 zone stores 12:30:00, which reads back as 12:30 Utc.
				return DateTime.SpecifyKind(DateTime.Parse(this.date) , DateTimeKind.Utc);
			}
			set
			{
				if (value.Year == 4501)
				{
					this.date = null;
					return;
				}
				
				// The format drops fractional seconds, so a value read back can differ from the
				// one set by up to a second.
				this.date = value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
			}
		}

		[XmlIgnore]
		[JsonIgnore]
		public DateTime DueDate
		{
			get
			{
				if (String.IsNullOrEmpty(this.datetime))
					return new DateTime(4501, 1, 1);
				return DateTime.SpecifyKind(DateTime.Parse(this.datetime) , DateTimeKind.Utc);
			}
			set
			{
				if (value.Year == 4501)
				{
					// Unlike CompletedDate, clearing here stores an empty string rather than null;
					// HasDueDate and the getter treat both the same.
					this.datetime = "";
					return;
				}
				
				this.datetime = value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
			}
		}
		
		[XmlIgnore]
		[JsonIgnore]
		public DateTime Modified
		{
			get
			{
				if (String.IsNullOrEmpty(this.ts))
					return new DateTime(4501, 1, 1);
				// This value is not tagged Utc, so its Kind is whatever DateTime.Parse yields, and
				// there is no setter: ts changes only through the field.
				return DateTime.Parse(this.ts);
			}
		}
	}

	
	[XmlRootAttribute("note")]
	public class RentevoNote {
		
		/// <summary>
		/// With no name given, the element is named "_comment_count", underscore included.
		/// </summary>
		[XmlElementAttribute()]
		public int _comment_count;
		
		[XmlElementAttribute()]
		public string id;
		
		[XmlElementAttribute()]
		public bool is_new;

		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string name;
		
		[XmlElementAttribute()]
		public string body;

		[XmlElementAttribute()]
		public string body_show;
		
		[XmlElementAttribute()]
		public string date;
		
		[XmlElementAttribute("contexts")]
		public RentevoContextRef[] contexts;
		
		[XmlElementAttribute()]
		public string project_hash;
		
		[XmlElementAttribute()]
		public string project_sort;
		
		[XmlElementAttribute()]
		public string ts;
		
		[XmlElementAttribute()]
		public string flag;

		[XmlIgnore]
		[JsonIgnore]
		public DateTime Modified
		{
			get
			{
				if (String.IsNullOrEmpty(this.ts))
					return new DateTime(4501, 1, 1);
				return DateTime.Parse(this.ts);
			}
		}


		/// <summary>
		/// dirty defaults to true and is serialized like the other fields, so a newly constructed
		/// note stays marked dirty until something sets it false.
		/// </summary>
		[XmlElement]
		public bool dirty = true;
	}
	
	[XmlRootAttribute("note_info")]
	public class RentevoNoteInfo {
		
		[XmlElementAttribute()]
		public string page;
		
		[XmlElementAttribute()]
		public string page_amount;
	}
	
	[XmlRootAttribute("upload")]
	public class RentevoUpload {
		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string url;
		
		[XmlElementAttribute()]
		public string date;
		
		[XmlElementAttribute()]
		public string size;
		
		[XmlElementAttribute("contexts")]
		public RentevoContextRef[] contexts;
		
		[XmlElementAttribute()]
		public string project_hash;
		
		[XmlElementAttribute()]
		public string project_sort;
		
		[XmlElementAttribute()]
		public string ts;
	}
	
	
	
	/// <summary>
	/// The expiry and every limit are kept as raw strings; nothing in these classes parses them.
	/// </summary>
	[XmlRootAttribute("userinfo")]
	public class RentevoUserInfo {
		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string name;
		
		[XmlElementAttribute()]
		public string free;
		
		[XmlElementAttribute()]
		public string time_expire;
		
		[XmlElementAttribute()]
		public string project_limit;
		
		[XmlElementAttribute()]
		public string context_limit;
		
		[XmlElementAttribute()]
		public string upload_limit;
		
		[XmlElementAttribute()]
		public string account_limit;
		
	}
	
	
	[XmlRootAttribute("team")]
	public class RentevoTeam {
		
		[XmlElementAttribute()]
		public string hash;
		
		[XmlElementAttribute()]
		public string name;
		
		[XmlElementAttribute()]
		public string url;
		
		[XmlElementAttribute()]
		public string flag;
	}
}

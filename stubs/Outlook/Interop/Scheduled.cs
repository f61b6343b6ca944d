// Stand-in for the Outlook interop: appointments (with occurrences of a recurring master) and tasks.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Outlook
{
	public abstract class _AppointmentItem : StandInItem
	{
		[JsonProperty("Recurrence", NullValueHandling = NullValueHandling.Ignore)] internal RecurrencePattern Pattern;
		[JsonProperty("Recipients", NullValueHandling = NullValueHandling.Ignore)] internal List<Recipient> RecipientList = new List<Recipient>();

		// Set on an occurrence of a recurring master.
		internal _AppointmentItem Master;
		internal DateTime OriginalDate;
		internal bool IsException;

		public override OlObjectClass Class { get { return OlObjectClass.olAppointment; } }

		public DateTime Start
		{
			get { return D(); }
			set
			{
				int minutes = Props.ContainsKey("End") ? Duration : 30;
				P(value);
				P(value.AddMinutes(minutes), "End");
			}
		}
		public DateTime End { get { return D(); } set { P(value); } }
		public int Duration { get { return (int)Math.Round((End - Start).TotalMinutes); } set { End = Start.AddMinutes(value); } }

		/// <summary>Turning it on moves Start and End to midnights, as Outlook does.</summary>
		public bool AllDayEvent
		{
			get { return G<bool>(); }
			set
			{
				P(value);
				if (!value) return;
				DateTime start = Start.Date, end = End.TimeOfDay > TimeSpan.Zero ? End.Date.AddDays(1) : End.Date;
				P(start, "Start");
				P(end > start ? end : start.AddDays(1), "End");
			}
		}
		public string Location { get { return S(); } set { P(value); } }
		public OlBusyStatus BusyStatus { get { return G(OlBusyStatus.olBusy); } set { P(value); } }
		public OlMeetingStatus MeetingStatus { get { return G<OlMeetingStatus>(); } set { P(value); } }
		public OlResponseStatus ResponseStatus { get { return G(MeetingStatus == OlMeetingStatus.olMeeting ? OlResponseStatus.olResponseOrganized : OlResponseStatus.olResponseNone); } } // a meeting the user sets up is one they organize
		public bool ResponseRequested { get { return G(true); } set { P(value); } }
		public int ReminderMinutesBeforeStart { get { return G(15); } set { P(value); } }
		public string Organizer { get { return S() ?? Application.Running.Session.CurrentUser.Name; } }
		/// <summary>The global object id (PidLidGlobalObjectId) in hex, as set through the PropertyAccessor or made from the EntryID.</summary>
		public string GlobalAppointmentID
		{
			get
			{
				JToken id;
				_AppointmentItem m = Master ?? this;
				return m.Props.TryGetValue("http://schemas.microsoft.com/mapi/id/{6ED8DA90-450B-101B-98DA-00AA003F1305}/00030102", out id) ? BitConverter.ToString(id.ToObject<byte[]>()).Replace("-", "") : "040000008200E00074C5B7101A82E00800000000" + new string('0', 32) + m.EntryID;
			}
		}
		public Recipients Recipients { get { return new Recipients(RecipientList); } }

		public TimeZone StartTimeZone { get { return new TimeZone(S() ?? TimeZone.Local); } set { P(value?.ID); } }
		public TimeZone EndTimeZone { get { return new TimeZone(S() ?? TimeZone.Local); } set { P(value?.ID); } }
		public DateTime StartInStartTimeZone { get { return StartTimeZone.FromLocal(Start); } }
		public DateTime EndInEndTimeZone { get { return EndTimeZone.FromLocal(End); } }

		public bool IsRecurring { get { return RecurrenceState != OlRecurrenceState.olApptNotRecurring; } }

		public OlRecurrenceState RecurrenceState
		{
			get { return Master != null ? (IsException ? OlRecurrenceState.olApptException : OlRecurrenceState.olApptOccurrence) : Pattern != null ? OlRecurrenceState.olApptMaster : OlRecurrenceState.olApptNotRecurring; }
		}

		/// <summary>An occurrence's parent is its recurring master.</summary>
		public override object Parent { get { return (object)Master ?? Folder; } }

		public RecurrencePattern GetRecurrencePattern()
		{
			if (Master != null) return Master.GetRecurrencePattern();
			if (Pattern == null) Pattern = new RecurrencePattern { DayOfWeekMask = (OlDaysOfWeek)(1 << (int)Start.DayOfWeek), DayOfMonth = Start.Day, MonthOfYear = Start.Month };
			Pattern.Owner = this;
			return Pattern;
		}

		public void ClearRecurrencePattern() { Pattern?.Reset(); Pattern = null; }

		/// <summary>The answer to a meeting request; the response goes into ResponseStatus.</summary>
		public object Respond(OlMeetingResponse Response, object fNoUI = null, object fAdditionalTextDialog = null)
		{
			P((OlResponseStatus)(int)Response, "ResponseStatus");
			// Outlook's Respond hands back the MeetingItem that carries the reply and honours
			// fNoUI and fAdditionalTextDialog. This stub ignores both flags, shows no dialog,
			// sends nothing and always returns null. It only records the response in
			// ResponseStatus.
			return null;
		}

		/// <summary>The occurrences of this series (changed ones as changed, deleted ones left out), for at most five years ahead.</summary>
		internal IEnumerable<StandInItem> Occurrences()
		{
			RecurrencePattern pattern = GetRecurrencePattern();
			foreach (DateTime d in pattern.Dates().TakeWhile(d => d <= DateTime.Today.AddYears(5)))
			{
				Exception ex = pattern.ExceptionList.FirstOrDefault(e => e.OriginalDate.Date == d);
				if (ex == null) yield return Occurrence(d + Start.TimeOfDay, null);
				else if (!ex.Deleted) yield return ex.AppointmentItem;
			}
		}

		/// <summary>An occurrence of this master at originalDate, with the fields of its exception when it has one.</summary>
		internal AppointmentItem Occurrence(DateTime originalDate, Dictionary<string, JToken> exceptionProps)
		{
			var o = new AppointmentItem { Master = this, OriginalDate = originalDate, IsException = exceptionProps != null, EntryID = EntryID, MessageClass = MessageClass, Folder = Folder };
			foreach (var p in Props) o.Props[p.Key] = p.Value.DeepClone();
			o.P(originalDate, "Start");
			o.P(originalDate.AddMinutes(Duration), "End");
			if (exceptionProps != null)
				foreach (var p in exceptionProps) o.Props[p.Key] = p.Value.DeepClone();
			o.AttachmentList = AttachmentList;
			o.RecipientList = RecipientList;
			o.Saved = true;
			return o;
		}

		public override void Save()
		{
			if (Master == null) { base.Save(); return; }
			Exception ex = ExceptionEntry();
			ex.Deleted = false;
			ex.Props.Clear();
			foreach (var p in Props) if (!Master.Props.TryGetValue(p.Key, out JToken m) || !JToken.DeepEquals(m, p.Value) || p.Key == "Start" || p.Key == "End") ex.Props[p.Key] = p.Value.DeepClone();
			IsException = true;
			Master.Save();
		}

		/// <summary>Deleting an occurrence leaves a deleted exception in the master.</summary>
		public override void Delete()
		{
			if (Master == null) { base.Delete(); return; }
			Exception ex = ExceptionEntry();
			ex.Deleted = true;
			ex.Props.Clear();
			Master.Save();
		}

		private Exception ExceptionEntry()
		{
			RecurrencePattern pattern = Master.GetRecurrencePattern();
			Exception ex = pattern.ExceptionList.FirstOrDefault(e => e.OriginalDate == OriginalDate);
			if (ex == null) pattern.ExceptionList.Add(ex = new Exception { Master = Master, OriginalDate = OriginalDate });
			return ex;
		}

		[OnDeserialized]
		internal void OnLoaded(System.Runtime.Serialization.StreamingContext context)
		{
			if (Pattern == null) return;
			Pattern.Owner = this;
			foreach (Exception e in Pattern.ExceptionList) e.Master = this;
		}
	}

	public class AppointmentItem : _AppointmentItem { }

	public abstract class _TaskItem : StandInItem
	{
		[JsonProperty("Recurrence", NullValueHandling = NullValueHandling.Ignore)] internal RecurrencePattern Pattern;
		[JsonProperty("Recipients", NullValueHandling = NullValueHandling.Ignore)] internal List<Recipient> RecipientList = new List<Recipient>();

		public override OlObjectClass Class { get { return OlObjectClass.olTask; } }
		public DateTime StartDate { get { return D(); } set { P(value); } }
		public DateTime DueDate { get { return D(); } set { P(value); } }
		public DateTime DateCompleted { get { return D(); } set { P(value); if (value != None && !Complete) Status = OlTaskStatus.olTaskComplete; else if (value == None && Complete) Status = OlTaskStatus.olTaskNotStarted; } } // a completion date marks the task complete, "none" undoes it

		/// <summary>Complete, Status and PercentComplete follow each other as in Outlook.</summary>
		public OlTaskStatus Status
		{
			get { return G<OlTaskStatus>(); }
			set
			{
				P(value);
				if (value == OlTaskStatus.olTaskComplete) { P(100, "PercentComplete"); if (DateCompleted == None) DateCompleted = DateTime.Today; }
				else if (PercentComplete == 100) P(0, "PercentComplete");
			}
		}
		public bool Complete { get { return Status == OlTaskStatus.olTaskComplete; } set { Status = value ? OlTaskStatus.olTaskComplete : OlTaskStatus.olTaskNotStarted; } }
		public int PercentComplete
		{
			get { return G<int>(); }
			set { P(value); if (value >= 100) Status = OlTaskStatus.olTaskComplete; else if (Status == OlTaskStatus.olTaskComplete || value > 0) P(value > 0 ? OlTaskStatus.olTaskInProgress : OlTaskStatus.olTaskNotStarted, "Status"); }
		}
		public string Owner { get { return S(); } set { P(value); } }
		public OlTaskOwnership Ownership { get { return G(OlTaskOwnership.olOwnTask); } }
		public OlTaskDelegationState DelegationState { get { return G<OlTaskDelegationState>(); } }
		public string Delegator { get { return S(); } }
		public OlTaskResponse ResponseState { get { return G<OlTaskResponse>(); } }
		public string Role { get { return S(); } set { P(value); } }
		public bool TeamTask { get { return G<bool>(); } set { P(value); } }
		public int TotalWork { get { return G<int>(); } set { P(value); } }
		public int ActualWork { get { return G<int>(); } set { P(value); } }
		public string CardData { get { return S(); } set { P(value); } }
		public string ContactNames { get { return S(); } set { P(value); } }
		public string Contacts { get { return S(); } set { P(value); } }
		public int Ordinal { get { return G<int>(); } set { P(value); } }
		public string SchedulePlusPriority { get { return S(); } set { P(value); } }
		public string StatusOnCompletionRecipients { get { return S(); } set { P(value); } }
		public string StatusUpdateRecipients { get { return S(); } set { P(value); } }
		public bool IsRecurring { get { return Pattern != null; } }
		public Recipients Recipients { get { return new Recipients(RecipientList); } }

		public RecurrencePattern GetRecurrencePattern()
		{
			DateTime start = StartDate != None ? StartDate : DueDate != None ? DueDate : DateTime.Today;
			if (Pattern == null) Pattern = new RecurrencePattern { DayOfWeekMask = (OlDaysOfWeek)(1 << (int)start.DayOfWeek), DayOfMonth = start.Day, MonthOfYear = start.Month };
			Pattern.Owner = this;
			return Pattern;
		}

		public void ClearRecurrencePattern() { Pattern?.Reset(); Pattern = null; }

		/// <summary>A recurring task leaves a completed copy and moves on to its next occurrence.</summary>
		public void MarkComplete()
		{
			if (Pattern != null)
			{
				var done = (_TaskItem)Copy();
				done.Pattern = null;
				done.Complete = true;
				done.Save();
				SkipRecurrence();
				return;
			}
			Complete = true;
		}

		/// <summary>Moves the dates to the next occurrence; false when the pattern has none left.</summary>
		public bool SkipRecurrence()
		{
			if (Pattern == null) return false;
			DateTime current = DueDate != None ? DueDate.Date : StartDate.Date;
			DateTime next = GetRecurrencePattern().Dates().FirstOrDefault(d => d > current);
			if (next == default(DateTime)) return false;
			TimeSpan shift = next - current;
			if (StartDate != None) StartDate = StartDate + shift;
			if (DueDate != None) DueDate = DueDate + shift;
			return true;
		}

		public TaskItem Assign() { P(OlTaskDelegationState.olTaskDelegationUnknown, "DelegationState"); return (TaskItem)this; }
		public void CancelResponseState() { P(OlTaskResponse.olTaskSimple, "ResponseState"); }
		/// <summary>
		/// Outlook uses fNoUI and fAdditionalTextDialog to decide whether to show a dialog. This
		/// stub ignores both and sends nothing: the response only lands in ResponseState on this
		/// same item.
		/// </summary>
		public TaskItem Respond(OlTaskResponse Response, object fNoUI, object fAdditionalTextDialog) { P(Response, "ResponseState"); return (TaskItem)this; }
		/// <summary>
		/// Outlook's Send sends the task request to the task's recipients. This stub only saves the
		/// item, so nothing leaves the store and no recipient gets a copy.
		/// </summary>
		public void Send() { Save(); }
		/// <summary>
		/// Outlook's StatusReport sends a status report to the task's status recipients and returns
		/// the report item. This stub sends nothing and always returns null.
		/// </summary>
		public object StatusReport() { return null; }

		[OnDeserialized]
		internal void OnLoaded(System.Runtime.Serialization.StreamingContext context)
		{
			if (Pattern != null) Pattern.Owner = this;
		}
	}

	public class TaskItem : _TaskItem { }
}

// Stand-in for the Outlook interop: recurrence of appointments and tasks, with the occurrences the
// pattern yields and the exceptions (moved, changed or deleted occurrences) kept with the master.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Outlook
{
	[JsonObject(MemberSerialization.OptIn)]
	public class RecurrencePattern
	{
		/// <summary>
		/// Every throw of this text here is a plain System.Exception, while Outlook raises it as a
		/// COMException, so a catch block for COMException does not see it with this stub.
		/// </summary>
		internal const string NoInstance = "You changed one of the recurrences of this item, and this instance no longer exists. Close any open items and try again.";

		internal StandInItem Owner;
		private DateTime _patternStart, _patternEnd = StandInItem.None;
		private int _occurrences;

		private OlRecurrenceType _type = OlRecurrenceType.olRecursWeekly;

		/// <summary>Setting it resets the day mask for daily (every day), and makes the owner recurring again
		/// when its pattern was cleared after this object was read, as in Outlook.</summary>
		[JsonProperty]
		public OlRecurrenceType RecurrenceType
		{
			get { return _type; }
			set
			{
				if (value != _type && value == OlRecurrenceType.olRecursDaily) DayOfWeekMask = 0;
				_type = value;
				if (Owner is _AppointmentItem a && a.Pattern == null) a.Pattern = this;
				if (Owner is _TaskItem t && t.Pattern == null) t.Pattern = this;
			}
		}
		[JsonProperty] public OlDaysOfWeek DayOfWeekMask { get; set; }
		[JsonProperty] public int DayOfMonth { get; set; }
		[JsonProperty] public int MonthOfYear { get; set; }
		[JsonProperty] public int Instance { get; set; }
		[JsonProperty] public int Interval { get; set; } = 1;
		/// <summary>
		/// This value is only stored, because Dates ignores it. A regenerating task therefore still
		/// repeats on the fixed pattern here, whereas in Outlook each next occurrence is set from
		/// when the previous one is completed.
		/// </summary>
		[JsonProperty] public bool Regenerate { get; set; }
		[JsonProperty] public bool NoEndDate { get; set; } = true;
		[JsonProperty("Exceptions")] internal List<Exception> ExceptionList = new List<Exception>();

		[JsonProperty]
		public DateTime PatternStartDate
		{
			get { return _patternStart == default(DateTime) ? OwnerStart.Date : _patternStart; }
			set
			{
				_patternStart = value.Date;
				if (Owner is _AppointmentItem a) a.Start = _patternStart + a.Start.TimeOfDay;
			}
		}

		[JsonProperty]
		public DateTime PatternEndDate
		{
			get { return NoEndDate ? StandInItem.None : _occurrences > 0 ? Dates().Take(_occurrences).LastOrDefault() : _patternEnd; }
			set { _patternEnd = value.Date; if (value.Date < StandInItem.None) { NoEndDate = false; _occurrences = 0; } }
		}

		[JsonProperty]
		public int Occurrences
		{
			get { return NoEndDate ? 0 : _occurrences > 0 ? _occurrences : Dates().Count(); }
			set { _occurrences = value; if (value > 0) NoEndDate = false; }
		}

		/// <summary>Time of day and length come from the item: appointments only.</summary>
		public DateTime StartTime
		{
			get { return new DateTime(1899, 12, 30) + OwnerStart.TimeOfDay; }
			set { if (Owner is _AppointmentItem a) a.Start = a.Start.Date + value.TimeOfDay; }
		}

		public DateTime EndTime
		{
			get { return Owner is _AppointmentItem a ? new DateTime(1899, 12, 30) + a.End.TimeOfDay : StartTime; }
			set { if (Owner is _AppointmentItem a) { DateTime end = a.Start.Date + value.TimeOfDay; a.End = end < a.Start ? end.AddDays(1) : end; } }
		}

		public int Duration
		{
			get { return Owner is _AppointmentItem a ? a.Duration : 0; }
			set { if (Owner is _AppointmentItem a) a.Duration = value; }
		}

		public Exceptions Exceptions { get { return new Exceptions(ExceptionList); } }

		/// <summary>Back to a fresh pattern for the owner's start: an object read before ClearRecurrencePattern
		/// keeps none of the old values, and setting its RecurrenceType makes the owner recurring again.</summary>
		internal void Reset()
		{
			_patternStart = default(DateTime); _patternEnd = StandInItem.None; _occurrences = 0; _type = OlRecurrenceType.olRecursWeekly;
			DayOfWeekMask = (OlDaysOfWeek)(1 << (int)OwnerStart.DayOfWeek); DayOfMonth = OwnerStart.Day; MonthOfYear = OwnerStart.Month;
			Instance = 0; Interval = 1; Regenerate = false; NoEndDate = true; ExceptionList = new List<Exception>();
		}

		private DateTime OwnerStart
		{
			get
			{
				if (Owner is _AppointmentItem a) return a.Start;
				if (Owner is _TaskItem t) return t.StartDate != StandInItem.None ? t.StartDate : t.DueDate != StandInItem.None ? t.DueDate : DateTime.Today;
				return DateTime.Today;
			}
		}

		/// <summary>The occurrence of the given date (a time of day other than midnight must be the start time).</summary>
		public AppointmentItem GetOccurrence(DateTime StartDate)
		{
			var master = Owner as _AppointmentItem;
			if (master == null || (StartDate.TimeOfDay != TimeSpan.Zero && StartDate.TimeOfDay != OwnerStart.TimeOfDay))
				throw new System.Exception(NoInstance);
			DateTime day = Dates().TakeWhile(d => d <= StartDate.Date).LastOrDefault();
			if (day != StartDate.Date)
				throw new System.Exception(NoInstance);
			Exception ex = ExceptionList.FirstOrDefault(e => e.OriginalDate.Date == day);
			if (ex == null)
				return master.Occurrence(day + OwnerStart.TimeOfDay, null);
			if (ex.Deleted || ex.AppointmentItem.Start != day + OwnerStart.TimeOfDay)
				throw new System.Exception(NoInstance);
			return ex.AppointmentItem;
		}

		/// <summary>Dates (no time) of the occurrences, in order, within the pattern's range.</summary>
		internal IEnumerable<DateTime> Dates()
		{
			DateTime start = PatternStartDate.Date;
			DateTime end = NoEndDate || _occurrences > 0 ? start.AddYears(100) : _patternEnd;
			int count = 0;
			foreach (DateTime d in Candidates(start))
			{
				if (d < start) continue;
				if (d > end || (_occurrences > 0 && !NoEndDate && count >= _occurrences)) yield break;
				count++;
				yield return d;
			}
		}

		private IEnumerable<DateTime> Candidates(DateTime start)
		{
			int interval = Math.Max(1, Interval);
			int mask = DayOfWeekMask == 0 ? 1 << (int)start.DayOfWeek : (int)DayOfWeekMask;
			switch (RecurrenceType)
			{
				case OlRecurrenceType.olRecursDaily:
					for (DateTime d = start; ; d = d.AddDays(DayOfWeekMask == 0 ? interval : 1))
						if (DayOfWeekMask == 0 || (mask & (1 << (int)d.DayOfWeek)) != 0) yield return d;
				case OlRecurrenceType.olRecursWeekly:
					for (DateTime w = start.AddDays(-(int)start.DayOfWeek); ; w = w.AddDays(7 * interval))
						for (int i = 0; i < 7; i++)
							if ((mask & (1 << i)) != 0) yield return w.AddDays(i);
				case OlRecurrenceType.olRecursMonthly:
				case OlRecurrenceType.olRecursMonthNth:
				case OlRecurrenceType.olRecursYearly:
				case OlRecurrenceType.olRecursYearNth:
					bool yearly = RecurrenceType == OlRecurrenceType.olRecursYearly || RecurrenceType == OlRecurrenceType.olRecursYearNth;
					bool nth = RecurrenceType == OlRecurrenceType.olRecursMonthNth || RecurrenceType == OlRecurrenceType.olRecursYearNth;
					int step = yearly ? 12 * Math.Max(1, Interval / 12) : interval;
					DateTime m = new DateTime(start.Year, yearly && MonthOfYear > 0 ? MonthOfYear : start.Month, 1);
					if (m > start) m = m.AddYears(-1);
					for (; ; m = m.AddMonths(step))
					{
						if (nth)
						{
							var days = Enumerable.Range(0, DateTime.DaysInMonth(m.Year, m.Month)).Select(i => m.AddDays(i)).Where(d => (mask & (1 << (int)d.DayOfWeek)) != 0).ToList();
							if (days.Count > 0) yield return Instance >= 5 || Instance > days.Count ? days[days.Count - 1] : days[Math.Max(1, Instance) - 1];
						}
						else
							yield return m.AddDays(Math.Min(DayOfMonth > 0 ? DayOfMonth : start.Day, DateTime.DaysInMonth(m.Year, m.Month)) - 1);
					}
			}
		}
	}

	/// <summary>A changed or deleted occurrence; the changed fields are kept flat beside OriginalDate.</summary>
	[JsonObject(MemberSerialization.OptIn)]
	public class Exception
	{
		internal _AppointmentItem Master;
		[JsonProperty] public DateTime OriginalDate { get; internal set; }
		[JsonProperty] public bool Deleted { get; internal set; }
		[JsonExtensionData] internal Dictionary<string, JToken> Props = new Dictionary<string, JToken>(StringComparer.OrdinalIgnoreCase);

		public AppointmentItem AppointmentItem
		{
			get
			{
				if (Deleted) throw new System.Exception(RecurrencePattern.NoInstance);
				return Master.Occurrence(OriginalDate, Props);
			}
		}
	}

	public class Exceptions : IEnumerable
	{
		private readonly List<Exception> _list;
		internal Exceptions(List<Exception> list) { _list = list; }
		public int Count { get { return _list.Count; } }
		/// <summary>
		/// An Index outside 1 to Count throws ArgumentOutOfRangeException from the list in this
		/// stub, unlike Outlook, which raises a COMException.
		/// </summary>
		public Exception this[int Index] { get { return _list[Index - 1]; } }
		public IEnumerator GetEnumerator() { return _list.ToList().GetEnumerator(); }
	}
}

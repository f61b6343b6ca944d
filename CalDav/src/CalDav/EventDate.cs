using System;
using System.Collections.Specialized;

namespace CalDav
{
    /// <summary>
    /// A DTSTART/DTEND/RECURRENCE-ID/EXDATE value. Read: 'Z' gives a Utc date, a TZID or no zone
    /// gives Unspecified (wall time), VALUE=DATE an all-day date. Written: a Utc (or Local) date
    /// without TZID as UTC with 'Z', a TZID as wall time under that zone (the TZID UTC as UTC with
    /// 'Z', no TZID), an all-day date as VALUE=DATE.
    /// </summary>
    public class EventDate : IHasParameters
    {
        public DateTime? Date { get; set; }
        public bool IsAllDay { get; set; }
        public NameValueCollection Parameters { get; set; }

        public EventDate()
        {
            Parameters = new NameValueCollection();
        }

        public NameValueCollection GetParameters()
        {
            var parameters = new NameValueCollection();
            if (IsAllDay)
            {
                parameters["VALUE"] = "DATE";
            }
            else if (Parameters != null && !string.IsNullOrEmpty(Parameters["TZID"]) && Parameters["TZID"] != "UTC" && Date.HasValue && Date.Value.Kind != DateTimeKind.Utc)
            {
                parameters["TZID"] = Parameters["TZID"];
            }
            return parameters;
        }

        public void Deserialize(string value, NameValueCollection parameters)
        {
            bool isDate;
            Date = Common.ParseDate(value, out isDate);
            IsAllDay = isDate || string.Compare(parameters["VALUE"], "DATE", true) == 0;
            Parameters = new NameValueCollection();
            if (!string.IsNullOrEmpty(parameters["TZID"]) && !IsAllDay)
            {
                Parameters["TZID"] = parameters["TZID"];
            }
        }

        public override string ToString()
        {
            if (!Date.HasValue)
            {
                return null;
            }
            if (IsAllDay)
            {
                return Common.FormatDate(Date.Value, true);
            }
            if (GetParameters()["TZID"] != null)
            {
                return Common.FormatDate(DateTime.SpecifyKind(Date.Value, DateTimeKind.Unspecified));
            }
            if (Parameters != null && Parameters["TZID"] == "UTC")
            {
                return Common.FormatDate(DateTime.SpecifyKind(Date.Value, DateTimeKind.Utc));
            }
            return Date.Value.Kind == DateTimeKind.Unspecified ? Common.FormatDate(Date.Value) : Common.FormatDate(Date.Value.ToUniversalTime());
        }
    }
}

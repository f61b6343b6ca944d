/*
 * Defines an exception for rejected credentials and the XML and JSON shapes of a ToodleDo task:
 * ToodleDoTaskId reads only a task's id, while ToodleDoTask keeps every task element as a raw
 * string. ToodleDoTask's JsonIgnore properties give typed views of those strings, converting
 * timestamps through ToodleDoService's Unix helpers and numeric codes through the nested enums.
 * Each read parses the string again and each write replaces it, so the strings are the only stored
 * state. Several getters parse without a null check, so test HasDueDate, HasStartDate or Completed
 * first.
 */
using System;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Xml.XPath;
using Newtonsoft.Json;
using torralia.core;

namespace torralia.core.services.Toodledo
{
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Shares the task root with ToodleDoTask so the same &lt;task&gt; XML can be read for its id
    /// alone.
    /// </summary>
    [XmlRoot("task")]
    public class ToodleDoTaskId
    {
        [XmlElement]
        public string id = null;
    }

    [XmlRoot("task")]
    public class ToodleDoTask
    {
        /// <summary>
        /// Codes are stored in the status string as their integer values, 0 to 10.
        /// </summary>
        public enum ToodleDoTaskStatus
        {
            None = 0,
            NextAction = 1,
            Active = 2,
            Planning = 3,
            Delegated = 4,
            Waiting = 5,
            Hold = 6,
            Postponed = 7,
            Someday = 8,
            Canceled = 9,
            Reference = 10,
        }

        public enum ToodleDoTaskPriority
        {
            None = -2,
            Negative = -1,
            Low = 0,
            Medium = 1,
            High = 2,
            /// <summary>
            /// Top has no explicit value and so takes 3, one past High.
            /// </summary>
            Top,
        }

        /// <summary>
        /// Members after NoRepeat count up implicitly, so Weekly is 1 and WithParent is 9;
        /// IsRepeating compares the raw repeat string with "0" and does not use this enum.
        /// </summary>
        public enum ToodleDoTaskRepeat
        {
            NoRepeat = 0,
            Weekly,
            Monthly,
            Yearly,
            Daily,
            Biweekly,
            Bimonthly,
            Semiannually,
            Quarterly,
            WithParent
        }

        /// <summary>
        /// ref is a C# keyword, so the field is named refid while XML and JSON both use ref.
        /// </summary>
        [XmlElement("ref"), JsonProperty(PropertyName = "ref")]
        public string refid = null;
        [XmlElement]
        public string id = null;
        [XmlElement]
        public string title = null;
        [XmlElement]
        public string folder = null;
        [XmlElement]
        public string context = null;
        [XmlElement]
        public string goal = null;
        [XmlElement]
        public string location = null;
        [XmlElement]
        public string priority = null;
        [XmlElement]
        public string status = null;
        [XmlElement]
        public string star = null;
        [XmlElement]
        public string duration = null;
        [XmlElement]
        public string remind = null;
        [XmlElement]
        public string starttime = null;
        [XmlElement]
        public string duetime = null;
        [XmlElement]
        public string completed = null;
        [XmlElement]
        public string duedatemod = null;
        [XmlElement]
        public string repeat = null;
        [XmlElement]
        public string repeatFrom = null;
        [XmlElement]
        public string tag = null;
        [XmlElement]
        public string duedate = null;
        [XmlElement]
        public string startdate = null;
        [XmlElement]
        public string note = null;
        [XmlElement]
        public string parent = null;
        [XmlElement]
        public string meta = null;

        [XmlElement]
        public string modified = null;

        [XmlElement]
        public string order = null;
        [XmlElement]
        public string children = null;
        /// <summary>
        /// XML names are case-sensitive, so this maps to element repeatfrom, separate from
        /// repeatFrom above.
        /// </summary>
        [XmlElement]	
		public string repeatfrom = null;
        [XmlElement]
        public string length = null;
        [XmlElement]
        public string timer = null;
        [XmlElement]
        public string timeron = null;
        [XmlElement]
        public string added = null;

        [JsonIgnore]
        public DateTime Created { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(added)); } }

        public void SetDueDate(DateTime date)
        {
            // A year of 4501 sets both duedate and duetime to "0"; any other date stores only the
            // midnight timestamp of its date and leaves duetime as it was.
            if (date.Year == 4501)
            {
                duedate = "0";
                duetime = "0";
            }
            else
            {
                duedate = ((long)ToodleDoService.ConvertToUnixTimestamp(date.Date)).ToString();
            }
        }

        [JsonIgnore]
        public DateTime DueDate
        {
            get
            {
                // long.Parse throws on a null, empty or non-numeric duedate.
                DateTime dueDateFromTODO = ToodleDoService.ConvertFromUnixTimestamp(long.Parse(duedate));

                if (!string.IsNullOrEmpty(duetime))
                {
                    DateTime dateFromTODO = ToodleDoService.ConvertFromUnixTimestamp(long.Parse(duetime));

                    // Keeps the calendar date of duedate and adds the time of day from duetime: a
                    // duedate on day D with a duetime whose time is 14:30 gives D at 14:30.
                    return dueDateFromTODO.Date.AddTicks(dateFromTODO.TimeOfDay.Ticks);
                }
                else
                    return dueDateFromTODO.Date;
            }
            set
            {
                // Unlike SetDueDate, a 4501 year sets duedate to null and leaves duetime alone,
                // and other values also write duetime as the full timestamp beside the midnight
                // duedate.
                if (value.Year == 4501)
                    duedate = null;
                else
                {
                    duedate = ((long)ToodleDoService.ConvertToUnixTimestamp(value.Date)).ToString();
                    duetime = ((long)ToodleDoService.ConvertToUnixTimestamp(value)).ToString();
                }
            }
        }

        /// <summary>
        /// These flags read both "0" and null or empty as absent, covering what the setters write
        /// for a 4501 year.
        /// </summary>
        [JsonIgnore]
        public bool IsRepeating
        {
            get
            {
                return repeat != "0" && !string.IsNullOrEmpty(repeat);
            }
        }

        [JsonIgnore]
        public bool HasDueDate
        {
            get
            {
                return duedate != "0" && !string.IsNullOrEmpty(duedate);
            }
        }

        [JsonIgnore]
        public bool HasStartDate
        {
            get
            {
                return startdate != "0" && !string.IsNullOrEmpty(startdate);
            }
        }

        [JsonIgnore]
        public DateTime StartDate
        {
            get
            {
                // Both strings are parsed, so this throws when starttime is missing even though
                // HasStartDate is true.
                DateTime startDateFromTODO = ToodleDoService.ConvertFromUnixTimestamp(long.Parse(startdate));
                DateTime dateFromTODO = ToodleDoService.ConvertFromUnixTimestamp(long.Parse(starttime));

                return startDateFromTODO.Date.AddTicks(dateFromTODO.TimeOfDay.Ticks);
            }
            set
            {
                // Writes only startdate, at midnight of the date; starttime is never changed here.
                if (value.Year == 4501)
                    startdate = "0";

                else
                {
                    startdate = ((long)ToodleDoService.ConvertToUnixTimestamp(value.Date)).ToString();
                }
            }
        }

        [JsonIgnore]
        public DateTime ModifiedDate
        {
            get
            {
                // An absent modified element yields DateTime.MinValue instead of throwing.
                if (string.IsNullOrEmpty(modified))
                    return DateTime.MinValue;
                else
                    return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(modified));
            }
        }

        [JsonIgnore]
        public DateTime CompletedDate
        {
            get
            {
                // int.Parse throws on a null completed, while "0" parses to timestamp zero.
                return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(completed));
            }
            set
            {
                if (value.Year == 4501)
                    completed = "0";
                else
                    completed = ((long)ToodleDoService.ConvertToUnixTimestamp(value)).ToString();
            }
        }

        [JsonIgnore]
        public bool Completed
        {
            get { return completed != "0" && !string.IsNullOrEmpty(completed); }
        }

        [JsonIgnore]
        public ToodleDoTaskStatus Status
        {
            get
            {
                // Enum.Parse accepts the numeric string, so "5" gives Waiting; a number outside 0
                // to 10 yields an undefined value without error, and text that is neither a number
                // nor a member name throws.
                if (string.IsNullOrEmpty(status))
                    return ToodleDoTaskStatus.None;
                else
                    return (ToodleDoTaskStatus)Enum.Parse(typeof(ToodleDoTaskStatus), status);
            }
            set
            {
                // Writes the integer code, so Delegated becomes "4".
                status = ((int)value).ToString();
            }
        }

        [JsonIgnore]
        public ToodleDoTaskPriority Priority
        {
            get
            {
                // Unlike Status, there is no empty check: a null priority throws, and "-2" parses
                // to None.
                return (ToodleDoTaskPriority)Enum.Parse(typeof(ToodleDoTaskPriority), priority);
            }
            set
            {
                priority = ((int)value).ToString();
            }
        }

        [JsonIgnore]
        public int Length
        {
            get
            {
                // int.Parse throws when length is null or empty.
                return int.Parse(this.length);
            }
            set
            {
                this.length = value.ToString();
            }
        }

        [JsonIgnore]
        public int Remind
        {
            get
            {
                // A missing remind reads as 0.
                return string.IsNullOrEmpty(remind) ? 0 : int.Parse(remind);
            }
            set
            {
                remind = value.ToString();
            }
        }
    }
}

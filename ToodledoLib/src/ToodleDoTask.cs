/*
 * Models a Toodledo task for XML and JSON serialization. Every wire value is kept as a raw string
 * field, and typed properties parse or format those strings: dates go through ToodleDoClient's
 * Unix-timestamp converters, and enums go through their integer codes. The Has/Is flags treat
 * null, empty and "0" as absent. The typed properties carry XmlIgnore and JsonIgnore, so only the
 * string fields reach either serializer.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace ToodledoLib
{
    /// <summary>
    /// Uses the same task root element name as ToodleDoTask but declares only id, so serializing it
    /// writes a task element holding nothing else.
    /// </summary>
    [XmlRoot("task")]
    public class ToodleDoTaskId
    {
        /// <summary>
        /// ******* Unique ID of the entity. This is a 32-character alphanumeric sting.
        /// </summary>
        [XmlElement]
        public string id;
    }
    /// <summary>
    /// A Task object retrieved from Toodledo
    /// </summary>
    [XmlRoot("task")]
    public class ToodleDoTask : ToodleDoEntity
    {
        /// <summary>
        /// Values run from -2 to 3, and Priority stores the chosen code as text; for example, High
        /// becomes "2".
        /// </summary>
        public enum ToodleDoTaskPriority : int
        {
            None = -2,
            Negative = -1,
            Low = 0,
            Medium = 1,
            High = 2,
            Top = 3,
        }

        /// <summary>
        /// These are the codes for the repeat field. IsRepeating does not read this enum: it treats
        /// any value other than null, empty or "0" as repeating.
        /// </summary>
        public enum ToodleDoTaskRepeat : int
        {
            NoRepeat = 0,
            Weekly = 1,
            Monthly = 2,
            Yearly = 3,
            Daily = 4,
            Biweekly = 5,
            Bimonthly = 6,
            Semiannually = 7,
            Quarterly = 8,
            WithParent = 9,
        }

        /// <summary>
        /// Status maps the status string to these codes; for example, "5" parses to Waiting, and an
        /// empty string gives None.
        /// </summary>
        public enum ToodleDoTaskStatus : int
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
            Reference = 10
        }

        /// <summary>
        /// ******* User assigned unique ID of the task. This is a human readable 32 bit alpha and underscore or hyphen string.
        /// </summary>
        [XmlElement("ref")]
        [JsonProperty("ref")]
        public string refid;

        /// <summary>
        /// Title.
        /// </summary>
        [XmlElement]
        public string title;

        /// <summary>
        /// folder.
        /// </summary>
        [XmlElement]
        public string folder;

        /// <summary>
        /// Context.
        /// </summary>
        [XmlElement]
        public string context;

        /// <summary>
        /// Goal.
        /// </summary>
        [XmlElement]
        public string goal;

        /// <summary>
        /// Location.
        /// </summary>
        [XmlElement]
        public string location;

        /// <summary>
        /// Priority.
        /// </summary>
        [XmlElement]
        public string priority;

        /// <summary>
        /// Status.
        /// </summary>
        [XmlElement]
        public string status;

        /// <summary>
        /// Star.
        /// </summary>
        [XmlElement]
        public string star;

        /// <summary>
        /// duration.
        /// </summary>
        [XmlElement]
        public string duration;

        [XmlElement]
        public string remind;

        [XmlElement]
        public string starttime;

        [XmlElement]
        public string duetime;

        [XmlElement]
        public string completed;

        [XmlElement]
        public string duedatemod;

        [XmlElement]
        public string repeat;

        [XmlElement]
        public string repeatFrom;

        [XmlElement]
        public string tag;

        [XmlElement]
        public string  duedate;

        [XmlElement]
        public string startdate;

        [XmlElement]
        public string note;

        [XmlElement]
        public string parent;

        [XmlElement]
        public string meta;

        [XmlElement]
        public string modified;

        [XmlElement]
        public string order;

        [XmlElement]
        public string children;

        [XmlElement]
        public string repeatfrom;

        /// <summary>
        /// Task length.
        /// </summary>
        [XmlElement]
        public string length;

        /// <summary>
        /// Timer state in minutes.
        /// </summary>
        [XmlElement]
        public string timer;

        [XmlElement]
        public string timeron;

        /// <summary>
        /// added.
        /// </summary>
        [XmlElement]
        public string added;

        /// <summary>
        /// Parses added with int.Parse before conversion, so a null, empty or non-numeric added
        /// throws.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DateTime Created { get { return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(added)); } }

        /// <summary>
        /// Set the due date. A year of 4501 clears the due date and time.
        /// </summary>
        public void SetDueDate(DateTime date)
        { 
            // Both fields become "0", which HasDueDate reads as having no due date.
            if (date.Year == 4501)
            {
                this.duedate = "0";
                this.duetime = "0";
            }
            else
            {
                // Only the day part is stored and duetime is left as it was, so an earlier time of
                // day survives a date change.
                duedate = ((long)ToodleDoClient.ConvertToUnixTimestamp(date.Date)).ToString();
            }
        }

        /// <summary>
        /// Due date and time of the task.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DateTime DueDate
        { get
            {
                // The day comes from duedate and the time of day from duetime. If duetime converts
                // to a moment at 14:30, the result is the duedate day at 14:30. long.Parse throws
                // when duedate is null or empty.
                var date = ToodleDoClient.ConvertFromUnixTimestamp(long.Parse(duedate));
                if (!string.IsNullOrEmpty(duetime))
                {
                    var time = ToodleDoClient.ConvertFromUnixTimestamp(long.Parse(duetime));
                    return date.Date.AddTicks(time.TimeOfDay.Ticks);
                }
                else
                    return date.Date;
            }
            set
            {
                // Unlike SetDueDate, the 4501 case sets duedate to null and leaves duetime
                // untouched; HasDueDate then reports false.
                if (value.Year == 4501)
                    duedate = null;
                else
                {
                    // duedate gets the start of the day and duetime gets the full moment, so the
                    // getter can rebuild both parts.
                    duedate = ((long)ToodleDoClient.ConvertToUnixTimestamp(value.Date)).ToString();
                    duetime = ((long)ToodleDoClient.ConvertToUnixTimestamp(value)).ToString();
                }
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool IsRepeating
        {
            get
            {
                // Null, empty and "0" all mean no repetition; any other text counts as repeating,
                // including codes outside ToodleDoTaskRepeat.
                return repeat != "0" && !string.IsNullOrEmpty(repeat);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool HasDueDate
        { 
            get
            { 
                // Uses the same absent test as IsRepeating, applied to duedate; DueDate's getter
                // parses duedate without this check.
                return duedate != "0" && !string.IsNullOrEmpty(duedate);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool HasStartDate
        {
            get
            {
                return startdate != "0" && !string.IsNullOrEmpty(startdate);
            }
        }

        /// <summary>
        /// date to start work on the task.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DateTime StartDate
        {
            get
            {
                // Works like DueDate: the day comes from startdate, and the time of day comes from
                // starttime when it is present.
                var date = ToodleDoClient.ConvertFromUnixTimestamp(long.Parse(startdate));
                if (!string.IsNullOrEmpty(starttime))
                {
                    var time = ToodleDoClient.ConvertFromUnixTimestamp(long.Parse(starttime));
                    return date.Date.AddTicks(time.TimeOfDay.Ticks);
                }
                else
                    return date.Date;
            }
            set
            {
                // The setter never touches starttime; 4501 stores "0", and any other value stores
                // the day only.
                if (value.Year == 4501)
                    startdate = "0";
                else
                    startdate = ((long)ToodleDoClient.ConvertToUnixTimestamp(value.Date)).ToString();
            }
        }

        /// <summary>
        /// modified date, DateTime.MinValue if not set.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DateTime ModifiedDate
        {
            get
            {
                // Unlike Created and CompletedDate, an empty modified field returns
                // DateTime.MinValue instead of reaching int.Parse.
                if (string.IsNullOrEmpty(modified))
                    return DateTime.MinValue;
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(modified));
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public DateTime CompletedDate
        {
            get
            {
                // Parses completed with int.Parse, so null or empty throws; Completed is the check
                // that does not throw.
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(completed));
            }
            set
            {
                // 4501 stores "0", which Completed reads as not completed; otherwise the full
                // moment is kept, not just the day.
                if (value.Year == 4501)
                    completed = "0";
                else
                    completed = ((long)ToodleDoClient.ConvertToUnixTimestamp(value)).ToString();
            }
        }
        
        [XmlIgnore]
        [JsonIgnore]
        public bool Completed
        {
            get
            {
                return completed != "0" && !string.IsNullOrEmpty(completed);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public ToodleDoTaskStatus Status {
            get
            {
                if (string.IsNullOrEmpty(status))
                    return ToodleDoTaskStatus.None;
                // Enum.Parse accepts the numeric text, so "3" becomes Planning; a number with no
                // named member still parses, to that raw value.
                return (ToodleDoTaskStatus)Enum.Parse(typeof(ToodleDoTaskStatus), status);
            }
            // Stores the integer code; for example, Hold becomes "6".
            set { status = ((int)value).ToString(); }
        }

        [XmlIgnore]
        [JsonIgnore]
        public ToodleDoTaskPriority Priority { 
            get 
            {
                // There is no empty check here: Enum.Parse throws on a null or empty priority,
                // unlike Status, which returns None.
                return (ToodleDoTaskPriority)Enum.Parse(typeof(ToodleDoTaskPriority), priority);
            } 
            set { priority = ((int)value).ToString(); } 
        }

        /// <summary>
        /// Length of time to complete the task. Setting goes to "length".
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public int Length
        {
            get
            {
                // A null or empty length reads as 0; non-numeric text makes int.Parse throw.
                if (!string.IsNullOrEmpty(length))
                    return int.Parse(length);
                return 0;
            }
            set
            {
                // Setting 0 writes "0" rather than leaving the field empty.
                length = value.ToString();
            }
        }

        /// <summary>
        /// The setting for "remind" in the ToodleDoTask.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public int Remind
        {
            get
            {
                // Follows the same rule as Length: null or empty reads as 0.
                if (!string.IsNullOrEmpty(remind))
                    return int.Parse(remind);
                return 0;
            }
            set { remind = value.ToString(); }
        }
    }
}

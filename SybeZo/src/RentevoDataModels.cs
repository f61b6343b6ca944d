/*
 * Defines the session state and the record shapes that XmlSerializer maps to and from XML
 * elements. Newtonsoft.Json attributes also appear on them. Each record keeps its values as public
 * fields, mostly strings. Properties marked XmlIgnore and JsonIgnore convert those strings to int,
 * bool or DateTime and are left out of both XML and JSON output. The year 4501 marks "no date" in
 * the DateTime properties, both when reading and when writing.
 */
using System;
using System.Net;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace SybeZo
{
    /// <summary>
    /// Holds the session values (cookies, token, credentials, key) in one object, and carries no
    /// XML mapping attributes, unlike the records below.
    /// </summary>
    public class RentevoContext
    {
        /// <summary>
        /// AppToken has no setter, so this initializer is the only place its value is set.
        /// </summary>
        private string _appToken = "YOUR_APP_TOKEN";
        private string _key;
        /// <summary>
        /// Credentials and Cookies start as empty objects, so they can be read before anything is
        /// assigned, though their setters accept null.
        /// </summary>
        private NetworkCredential _credentials = new NetworkCredential();
        private CookieCollection _cookies = new CookieCollection();
        private string _token;

        public CookieCollection Cookies
        {
            get { return _cookies; }
            set { _cookies = value; }
        }

        public string Token
        {
            get { return _token; }
            set { _token = value; }
        }

        public string AppToken
        {
            get { return _appToken; }
        }

        public NetworkCredential Credentials
        {
            get { return _credentials; }
            set { _credentials = value; }
        }

        public string Key
        {
            get { return _key; }
            set { _key = value; }
        }
    }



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

    [XmlRoot("project")]
    public class RentevoProject
    {
        [XmlElement]
        public string hash;
        [XmlElement]
        public string name;
        [XmlElement]
        public string body;
        [XmlElement]
        public string tag;
        [XmlElement]
        public string user_hash;
        [XmlElement]
        public string sort;
        [XmlElement]
        public bool is_inbox;
        [XmlElement]
        public string ts;
        [XmlElement]
        public string flag;
        /// <summary>
        /// With XmlElement on the array, each share is written as a repeated share element directly
        /// inside project, with no wrapping element. The empty default keeps a project built in
        /// code from holding a null array.
        /// </summary>
        [XmlElement("share")] 
        public RentevoShare[] share = new RentevoShare[] {};
    }

    [XmlRoot("tag")]
    public class RentevoTag
    {
        [XmlElement]
        public string hash;
        [XmlElement]
        public string name;
        [XmlElement]
        public string ts;
        [XmlElement]
        public string flag;
    }

    [XmlRoot("context")]
    public class RentevoTaskContext
    {
        [XmlElement]
        public string hash;
        [XmlElement]
        public string name;
        [XmlElement]
        public string body;
        [XmlElement]
        public string icon;
        [XmlElement]
        public string count;
        [XmlElement]
        public string sort;
        [XmlElement]
        public string ts;
        [XmlElement]
        public string flag;
    }

    /// <summary>
    /// This shares the "context" root name with RentevoTaskContext but carries only a reference
    /// and a sort order.
    /// </summary>
    [XmlRoot("context")]
    public class RentevoContextRef
    {
        [XmlElement]
        public string context_hash;
        /// <summary>
        /// Unlike the string sort fields elsewhere, this is an int, so XmlSerializer must parse it
        /// and rejects non-numeric text while deserializing.
        /// </summary>
        [XmlElement]
        public int context_sort;
        [XmlElement]
        public string flag;
    }

    [XmlRoot("comment")]
    public class RentevoTaskComment
    {
        [XmlElement]
        public string user_hash;
        [XmlElement]
        public string body;
        [XmlElement]
        public string body_show;
        /// <summary>
        /// An empty string makes XmlSerializer write an empty element, whereas a null string would
        /// leave the element out.
        /// </summary>
        [XmlElement]
        public string date = "";
        [XmlElement]
        public string flag = "";
    }

    [XmlRoot("task")]
    public class RentevoTask {
        /// <summary>
        /// Compares against "0" only, so a null or empty recur counts as recurring, and so does any
        /// other text.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool IsRecurring { get { return recur != "0"; } }

        [XmlElement]
        public string hash;
        [XmlElement]
        public string id;
        [XmlElement]
        public string name;
        [XmlElement]
        public string name_show;
        [XmlElement]
        public string date;
        [XmlElement]
        public string datetime;
        [XmlElement]
        public string recur;
        [XmlElement]
        public string time;
        [XmlElement]
        public string project_hash;
        [XmlElement]
        public string project_sort;

        /// <summary>
        /// Typed view of project_sort; being ignored, only the string field is serialized. The
        /// setter writes the plain decimal text of the int.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public int ProjectSort
        {
            // An empty or null project_sort reads as 0. Convert.ToInt32 throws on text outside
            // the int range.
            get { return string.IsNullOrEmpty(project_sort) ? 0 : Convert.ToInt32(project_sort); }
            set { project_sort = value.ToString(); }
        }

        [XmlIgnore, JsonIgnore]
        public int NextSort
        {
            // Same rules as ProjectSort: empty gives 0, and values outside the Int32 range throw.
            get { return string.IsNullOrEmpty(next_sort) ? 0 : Convert.ToInt32(next_sort); }
            set { next_sort = value.ToString(); }
        }

        [XmlElement]
        public string calendar_sort;
        /// <summary>
        /// Each reference becomes a repeated contexts element named by this attribute, so the
        /// context root name on RentevoContextRef is not used here.
        /// </summary>
        [XmlElement("contexts")]
        public RentevoContextRef[] contexts;
        [XmlElement]
        public string next;
        [XmlElement]
        public string next_sort;
        [XmlElement]
        public string by_user;
        [XmlElement]
        public string re_user;
        /// <summary>
        /// As with contexts, each comment is written as a repeated comments element rather than
        /// under the class's comment root.
        /// </summary>
        [XmlElement("comments")]
        public RentevoTaskComment[] comments;
        [XmlElement]
        public bool comment_unread;

        /// <summary>
        /// Reads only whether date is present, not the serialized completed flag below, so the two
        /// values are independent.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public bool Completed
        {
            get { return !string.IsNullOrEmpty(date); }
        }

        [XmlIgnore, JsonIgnore]
        public bool HasDueDate
        {
            get { return !string.IsNullOrEmpty(datetime); }
        }

        [XmlElement]
        public bool completed;
        [XmlElement]
        public string ts;
        [XmlElement]
        public string flag;
        [XmlElement]
        public string tag;

        [XmlIgnore, JsonIgnore]
        public DateTime CompletedDate
        {
            // An empty date gives the 4501 marker. Otherwise the text is parsed with the current
            // culture, and its kind is set to Utc without shifting the clock value.
            get { return string.IsNullOrEmpty(date) ? new DateTime(4501, 1, 1) : DateTime.SpecifyKind(DateTime.Parse(date), DateTimeKind.Utc); }
            set
            {
                // Any value whose year is 4501 clears date to null. Other values are converted
                // with ToUniversalTime, which treats an Unspecified kind as local, then written as
                // yyyy-MM-dd HH:mm:ss so the getter can parse it back.
                if (value.Year == 4501) date = null;
                else date = value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        [XmlIgnore, JsonIgnore]
        public DateTime DueDate
        {
            get { return string.IsNullOrEmpty(datetime) ? new DateTime(4501, 1, 1) : DateTime.SpecifyKind(DateTime.Parse(datetime), DateTimeKind.Utc); }
            set
            {
                // Clearing writes "" rather than null, so a cleared due date still serializes as
                // an empty element. Both forms read back as the 4501 marker because the getter
                // uses IsNullOrEmpty.
                if (value.Year == 4501) datetime = "";
                else datetime = value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        /// <summary>
        /// Unlike CompletedDate and DueDate, the parsed kind is left as Parse returns it rather
        /// than forced to Utc.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public DateTime Modified { get { return string.IsNullOrEmpty(ts) ? new DateTime(4501, 1, 1) : DateTime.Parse(ts); } }
    }

    [XmlRoot("note")]
    public class RentevoNote
    {
        /// <summary>
        /// An int field, so a non-numeric value in the XML makes deserialization fail.
        /// </summary>
        [XmlElement]
        public int _comment_count;
        [XmlElement]
        public string id;
        [XmlElement]
        public bool is_new;
        [XmlElement]
        public string hash;
        [XmlElement]
        public string name;
        [XmlElement]
        public string body;
        [XmlElement]
        public string body_show;
        [XmlElement]
        public string date;
        [XmlElement("contexts")]
        public RentevoContextRef[] contexts;
        [XmlElement]
        public string project_hash;
        [XmlElement]
        public string project_sort;
        [XmlElement]
        public string ts;

        [XmlIgnore, JsonIgnore]
        public DateTime Modified { get { return string.IsNullOrEmpty(ts) ? new DateTime(4501, 1, 1) : DateTime.Parse(ts); } }

        [XmlElement]
        public string flag;
        /// <summary>
        /// Serialized like the other fields, and every newly constructed note starts with this set
        /// to true.
        /// </summary>
        [XmlElement]
        public bool dirty = true;
    }

    [XmlRoot("note_info")]
    public class RentevoNoteInfo
    {
        /// <summary>
        /// Page values stay as text; nothing here converts them to numbers.
        /// </summary>
        [XmlElement]
        public string page;
        [XmlElement]
        public string page_amount;
    }

    [XmlRoot("upload")]
    public class RentevoUpload
    {
        [XmlElement] public string hash;
        [XmlElement] public string url;
        [XmlElement] public string date;
        [XmlElement] public string size;
        [XmlElement("contexts")]
        public RentevoContextRef[] contexts;
        [XmlElement] public string project_hash;
        [XmlElement] public string project_sort;
        [XmlElement] public string ts;
    }

    [XmlRoot("userinfo")]
    public class RentevoUserInfo
    {
        [XmlElement] public string hash;
        [XmlElement] public string name;
        [XmlElement] public string free;
        [XmlElement] public string time_expire;
        [XmlElement] public string project_limit;
        [XmlElement] public string context_limit;
        [XmlElement] public string upload_limit;
        [XmlElement] public string account_limit;
    }

    [XmlRoot("team")]
    public class RentevoTeam
    {
        [XmlElement] public string hash;
        [XmlElement] public string name;
        [XmlElement] public string url;
        [XmlElement] public string flag;
    }


    /// <summary>
    /// Has only a message constructor, so no inner exception can be attached through it.
    /// </summary>
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message)
            : base(message)
        {
        }
    }
}

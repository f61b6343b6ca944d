/*
 * Holds the session state a client keeps between calls and the entity types that XML and JSON
 * responses map onto: folders, contexts, locations, goals, notes and account information.
 * ToodleDoContext only stores tokens, cookies, a cache and a user name; it makes no requests
 * itself. The entity classes keep every value as a raw string so that both serializers round-trip
 * it unchanged. Their DateTime properties are computed on each read by parsing those strings with
 * int.Parse and passing the result to ToodleDoClient.ConvertFromUnixTimestamp. The two exception
 * types carry failure details back to callers.
 */
using System;
using System.Net;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using ObjectCache;
using Newtonsoft.Json;

namespace ToodledoLib
{
    /// <summary>
    /// Per-session container; every setter stores the value as given, with no validation or
    /// copying, so callers share the same CookieCollection and cache instances.
    /// </summary>
    public class ToodleDoContext
    {
        /// <summary>
        /// Exposed only through the getter-only AppToken property, so this initializer is the only
        /// place that assigns it.
        /// </summary>
        private String _appToken = "YOUR_APP_TOKEN"; 
        private NetworkCredential _credentials = new NetworkCredential();
        private CookieCollection _cookies = new CookieCollection();
        private string _key;
        private string _token;
        private string _refreshToken;
        /// <summary>
        /// Backs RefreshTokenExpiry; until it is set, the property reports DateTime.MinValue rather
        /// than a real expiry.
        /// </summary>
        private DateTime _tokenExpiry = DateTime.MinValue;
        /// <summary>
        /// Stays null until the Cache setter is called, so readers of Cache must handle null.
        /// </summary>
        private JsonObjectCache _cache;



        public CookieCollection Cookies
        {
            get
            {
                return _cookies;
            }
            set
            {
                _cookies = value;
            }
        }
        public DateTime RefreshTokenExpiry
        {
            get
            {
                return _tokenExpiry;
            }
            set
            {
                _tokenExpiry = value;
            }
        }

        
        public String Token
        {
            get
            {
                return _token;
            }
            set
            {
                _token = value;
            }
        }
        // refresh token
        public String RefreshToken
        {
            get
            {
                return _refreshToken;
            }
            set
            {
                _refreshToken = value;
            }
        }
        public String AppToken
        {
            get
            {
                return _appToken;
            }
            
        }
        public String Key
        {
            get
            {
                return _key;
            }
            set
            {
                _key = value;
            }
        }
        public JsonObjectCache Cache
        {
            get
            {
                return _cache;
            }
            set
            {
                _cache = value;
            }
        }
        public String Username { get; set; }
        



    }

   

    [XmlRootAttribute("folder")]
    public class ToodleDoFolder : ToodleDoEntity
    {
        /// <summary>
        /// The element is named "private", which is a C# keyword, so the field uses a different
        /// name and the attribute restores the wire name.
        /// </summary>
        [XmlElement("private")]
        public String Private;
        [XmlElement]
        public String archived;
        [XmlElement]
        public String order;
        [XmlElement]
        public String name;
    }

    [XmlRootAttribute("context")]
    public class ToodleDoTaskContext : ToodleDoEntity
    {
        [XmlElement]
        public String name;
        [XmlElement("private")]
        public string Private;
    }


        /// <summary>
        /// Same pattern as the other entities: public fields whose names match the response
        /// elements, and the XmlRoot name selects the element to deserialize.
        /// </summary>
        [XmlRootAttribute("location")]
        public class ToodleDoTaskLocation : ToodleDoEntity
        {
            [XmlElement]
            public String name;
            [XmlElement]
            public string description;
        }

        [XmlRootAttribute("goal")]
        public class ToodleDoTaskGoal : ToodleDoEntity
        {
            [XmlElement]
            public String name;
            [XmlElement]
            public string note;
            [XmlElement]
            public string contributes;
            [XmlElement]
            public string level;
            [XmlElement("private")]
            public string Private;
        }

   
    [XmlRootAttribute("note")]
    public class ToodleDoNote : ToodleDoEntity
    {
        [XmlElement]
        public String title;
        [XmlElement]
        public String folder;
        [XmlElement]
        public String context;
        [XmlElement]
        public String modified;
        [XmlElement("private")]
        public String _private;
        [XmlElement]
        public String added;
        [XmlElement]
        public String text;
        /// <summary>
        /// "ref" is a C# keyword, so the field is renamed and both the XML and the JSON mapping are
        /// pointed back at "ref".
        /// </summary>
        [XmlElement("ref")]
        [JsonProperty("ref")]
        public string refid;

        /// <summary>
        /// Derived on every read and excluded from both serializers, so only the raw modified
        /// string is persisted. A null or empty string returns DateTime.MinValue. Any other
        /// non-numeric text makes int.Parse throw FormatException, and a number outside the int
        /// range throws OverflowException.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DateTime ModifiedDate
        {
            get
            {
                if (String.IsNullOrEmpty(modified))
                    return DateTime.MinValue;

                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(modified));
            }
        }


        /// <summary>
        /// Follows the same rules as ModifiedDate, but reads added; "0" is parsed to 0 and then
        /// converted, while "" yields DateTime.MinValue.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public DateTime Created
        {
            get
            {
                if (String.IsNullOrEmpty(added))
                    return DateTime.MinValue;

                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(added));
            }
        }

    }

    [XmlRootAttribute("account")]
    public class ToodleDoAccountInfo : ToodleDoEntity
    {
        [XmlElement]
        public String userid;
        [XmlElement]
        public String alias;
        [XmlElement]
        public String pro;
        [XmlElement]
        public String dateformat;
        [XmlElement]
        public String hidemonths;
        [XmlElement]
        public String hotlistpriority;
        [XmlElement]
        public String hotlistduedate;
        [XmlElement]
        public String hotliststar;
        [XmlElement]
        public String hotliststatus;
        [XmlElement]
        public String showtabnums;

        /// <summary>
        /// Unlike the note properties, there is no empty check here, so a null hotlistduedate makes
        /// int.Parse throw ArgumentNullException and "" throws FormatException.
        /// </summary>
        [JsonIgnore]
        public DateTime LastListDueDate
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(hotlistduedate));
            }
        }

        /// <summary>
        /// Defaulting these fields to "0" means that when an element is absent from the response,
        /// the LastEdit/LastDelete getters parse "0" and call ConvertFromUnixTimestamp(0) instead
        /// of throwing on null.
        /// </summary>
        [XmlElement]
        public String lastedit_folder = "0";
        [XmlElement]
        public String lastedit_context = "0";
        [XmlElement]
        public String lastedit_goal = "0";
        [XmlElement]
        public String lastedit_location = "0";
        [XmlElement]
        public String lastedit_task = "0";
        [XmlElement]
        public String lastdelete_task = "0";
        [XmlElement]
        public String lastedit_note = "0";
        [XmlElement]
        public String lastedit_outline = "0";

        [XmlElement]
        public String lastedit_list = "0";
        [XmlElement]
        public String lastdelete_note = "0";


        /// <summary>
        /// All of these getters share one pattern: parse the matching string field with int.Parse
        /// and convert it. Each is recomputed on every access and kept out of JSON.
        /// </summary>
        [JsonIgnore]
        public DateTime LastEditFolder
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastedit_folder));
            }
        }

        [JsonIgnore]
        public DateTime LastEditContext
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastedit_context));
            }
        }

        [JsonIgnore]
        public DateTime LastEditGoal
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastedit_goal));
            }
        }

        [JsonIgnore]
        public DateTime LastEditLocation
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastedit_location));
            }
        }

        [JsonIgnore]
        public DateTime LastEditTask
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastedit_task));
            }
        }

        [JsonIgnore]
        public DateTime LastDeleteTask
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastdelete_task));
            }
        }

        [JsonIgnore]
        public DateTime LastEditNote
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastedit_note));
            }
        }

        [JsonIgnore]
        public DateTime LastDeleteNote
        {
            get
            {
                return ToodleDoClient.ConvertFromUnixTimestamp(int.Parse(lastdelete_note));
            }
        }
    }

    /// <summary>
    /// Carries only a message, which lets callers catch credential failures separately from other
    /// errors.
    /// </summary>
    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(String message) : base(message)
        {
        }
    }

    /// <summary>
    /// Adds the string ErrorCode next to the message, so callers can branch on the code without
    /// parsing the message text.
    /// </summary>
    public class ToodleDoException : Exception
    {
        public String ErrorCode { get; set; }

        public ToodleDoException(String message, String errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}

/*
 * Holds the settings of one calendar sync feed as public fields that XmlSerializer reads and
 * writes under the root element FeedMapping, plus a nested map from categories to colors. The
 * parameterless constructor gives a new feed its defaults, including a fresh FeedId and a sync
 * window of one year on either side of the current time. The copy constructor copies a stored
 * mapping field by field and converts two settings on the way. The plain keyword list becomes
 * keyword conditions, and the FlagAsPrivate flags become visibility types. Compare decides whether
 * two mappings hold equal settings by serializing each to JSON with Newtonsoft.Json and comparing
 * the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace torralia.core.configuration
{
    /// <summary>
    /// XmlSerializer creates instances through the public parameterless constructor and then
    /// overwrites each field found in the stored XML, so a constructor default survives only where
    /// the XML has no element for it. Field initializers run before either constructor body, so
    /// where both set a field the constructor wins; AssignCategoresToNewItems, for example, starts
    /// true from its initializer and ends false in a new instance.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("FeedMapping")]
    public class CalendarFeedMapping
    {
        /// <summary>
        /// Pairs a category with a color and a color id; only ColorCode carries the color into XML,
        /// because Color itself is excluded from XML serialization.
        /// </summary>
        [Serializable]
        public class ColorCategoryMap
        {
            [System.Xml.Serialization.XmlIgnore]
            public System.Drawing.Color Color { set; get; }
            public String ColorID { set; get; }
            public String Category { set; get; }

            /// <summary>
            /// Serializes the color as its 32-bit ARGB value under the element name Color; opaque
            /// pure red gives 0xFFFF0000, which as an Int32 is -65536, and reading -65536 back sets
            /// Color to that same ARGB value. A named color comes back as an unnamed ARGB color,
            /// which System.Drawing.Color equality treats as different even though every channel
            /// matches.
            /// </summary>
            [System.Xml.Serialization.XmlElement("Color")]
            public Int32 ColorCode
            {
                get { return this.Color.ToArgb(); }
                set { this.Color = System.Drawing.Color.FromArgb(value); }
            }
        }

        public bool PubFreeBusy;

        /// <summary>
        /// The default constructor sets this window to 365 days before and after the moment of
        /// construction.
        /// </summary>
        public DateTime SyncStartRange;
        public DateTime SyncEndRange;

        public bool SyncUseAllItems;

        public String FeedName = "";

        public string Username = "";
        public string Password = "";

        public string GoogleFeedName = "";
        public string GoogleFeedPath = "";

        public string OutlookFolderId = "";
        public string OutlookStoreId = "";
        public bool Sync2Google = true;
        public bool Sync2Outlook = true;
        public bool Enabled = true;

        public string[] Categories;
        public bool FilterByCategory;
        public bool UseGAuth = true;
        public bool PubPrivateData = true;
        public bool UseDefSyncRange = true;
        public bool SyncUseDayRange = true;
        public long SyncByDayStart = 30;
        public long SyncByDayEnd = 365;
        public bool OverwriteOlderEntries = true;
        public bool OnlySyncAcceptedMeetings = true;
        public bool AssignCategores = true;
        public bool AssignCategoresToNewItems = true;
        public bool SyncPrivateAppointments = true;
        public bool SyncPublicAppointments = true;
        public bool RestrictByCategory = false;
        public bool SyncAppointmentStatus = true;
        public bool SyncReminders = true;
        public bool SyncBody = true;
        public string DefaultReminderType = "POP-UP";
        public Boolean FlagAsPrivate = false;
        public bool ContinueOnError3;
        public String DefaultStatusType = "Default";
        public String DefaultOutlookVisibilityType = "Default";
        public String DefaultGoogleVisibilityType = "(Default)";
        public String DefaultOutlookStatusType = "Default";
        public bool FlagGoogleAsPrivate = false;
        public bool SyncParticipants = false;
        public bool EnableSSL = true;
        public bool SyncAsUTCOnly = false;
        public String TimeZoneName;
        public bool ConfirmDeletes = true;
        public bool DefReminderTypeAllItems = false;
        public SyncDirection PrimarySyncDirection = SyncDirection.Outlook2Google;
        public bool DefaultGoogleVisibilityAllItems = false;
        public bool DefaultOutlookVisibilityAllItems = false;
        public bool DefaultGoogleStatusAllItems = false;
        public bool DefaultOutlookStatusAllItems = false;
        public bool AllowTagColorUpdates;
        public bool SyncSubject = true;
        public bool IncludeHangoutLink = true;
        public bool SendOutlookMeetingResponses = false;
        public bool AssignNewItemCategory = false;
        public string AssignNewItemCategoryName;
        public bool AllowDeletes = true;
        public bool RemoveDuplicates = true;
        /// <summary>
        /// KeyworkFilter and FilterKeywords are the list form of the keyword filter; the copy
        /// constructor expands them into KeywordConditions, EnableKeywordFilter and KeywordAction
        /// when no conditions exist yet.
        /// </summary>
        public KeyworkFilter KeyworkFilter = KeyworkFilter.None;
        public String[] FilterKeywords = null;
        public bool EnableKeywordFilter = false;
        /// <summary>
        /// Null by default; the copy constructor fills it from FilterKeywords when it is null or
        /// empty.
        /// </summary>
        public List<KeywordCondition> KeywordConditions = null;
        public KeywordAction KeywordAction = KeywordAction.None;
        public DateTime SyncPoint2 = new DateTime(2009, 1, 1, 1, 0, 0);
        public string SecondaryReminderType = "Email";
        public bool SyncLocation = true;
        public bool AutoSyncCategoryWithTag = true;
        public bool AllowOutookNoteUpdates = true;
        /// <summary>
        /// Starts as an empty array rather than null, and the default constructor assigns a new
        /// empty array again.
        /// </summary>
        public ColorCategoryMap[] CategoryColorMap = new ColorCategoryMap[0];
        /// <summary>
        /// New instances get a random GUID string here, and the copy constructor and
        /// ShallowCopy-style copies carry it over, so two separately created mappings differ in
        /// this field while a copy keeps its source's id.
        /// </summary>
        public string FeedId;
        public String GoogleAccountType;

        public bool SyncTimeZone = true;
        public bool GoogleFeedReadOnly = false;
        public bool OnlySyncUncategorizedItems = false;
        public bool AllowDayRangeDeletes = false;
        public bool SyncPastDueReminders = false;
        public bool SecondaryReminder = false;

        public int SeconaryReminderMinutes;
        public bool SecondaryReminderUse = false;
        public bool UseOutlookDefaultReminder = false;
        public bool SyncWithCategory = false;
        public bool AllowGoogleAttendeeImpersonation = false;
        public bool SyncColorWithCategory = false;
        public string AttachmentPath = "_ATTACHMENTS\\";
        public ConflictResolution ConflictResolution;
        public string WebDavServer;
        public bool SyncAttachments = false;
        public bool ShowHiddenInvitations = false;
        public bool AllowMultiZone = false;
        public bool SyncRichText = false;
        public bool SyncColorProperty = false;
        public bool SyncCategories = false;


        /// <summary>
        /// Copies a stored mapping in three steps: it first expands the list form of the keyword
        /// filter if needed, then copies each field by plain assignment, then turns the private
        /// flags into visibility types. Arrays and lists such as Categories, FilterKeywords,
        /// KeywordConditions and CategoryColorMap are assigned, not cloned, so the copy and the
        /// source share those instances. A null argument throws NullReferenceException at the first
        /// field access.
        /// </summary>
        public CalendarFeedMapping(CalendarFeedMapping feedMapping)
        {
            // Runs only when keywords exist and no conditions do, so existing conditions are never
            // rebuilt; the results are written into the argument itself, which therefore changes
            // as well.
            if (feedMapping.FilterKeywords != null && feedMapping.FilterKeywords.Length > 0 && (feedMapping.KeywordConditions == null || !feedMapping.KeywordConditions.Any()))
            {
                // Keywords with KeyworkFilter None are still turned into conditions, but the
                // filter stays disabled.
                feedMapping.EnableKeywordFilter = (feedMapping.KeyworkFilter != KeyworkFilter.None);

                feedMapping.KeywordConditions = new List<KeywordCondition>();

                // Each keyword yields three contains-conditions, on subject, body and location in
                // that order; the keywords "lunch" and "gym" produce six conditions.
                foreach (var flt in feedMapping.FilterKeywords)
                {
                    var subject = new KeywordCondition();
                    subject.FieldName = "subject";
                    subject.Value = flt;
                    subject.ConditionType = KeywordConditionType.contains;

                    feedMapping.KeywordConditions.Add(subject);

                    subject = new KeywordCondition();
                    subject.FieldName = "body";
                    subject.Value = flt;
                    subject.ConditionType = KeywordConditionType.contains;
                    feedMapping.KeywordConditions.Add(subject);

                    subject = new KeywordCondition();
                    subject.FieldName = "location";
                    subject.Value = flt;
                    subject.ConditionType = KeywordConditionType.contains;
                    feedMapping.KeywordConditions.Add(subject);
                }

                // With KeyworkFilter None, KeywordAction keeps whatever value it already had.
                if (feedMapping.KeyworkFilter == KeyworkFilter.Include)
                {
                    feedMapping.KeywordAction = KeywordAction.Include;
                }
                else if (feedMapping.KeyworkFilter == KeyworkFilter.Exclude)
                {
                    feedMapping.KeywordAction = KeywordAction.Exclude;
                }
            }

            this.AssignNewItemCategory = feedMapping.AssignNewItemCategory;
            this.AssignNewItemCategoryName = feedMapping.AssignNewItemCategoryName;
            this.SyncCategories = feedMapping.SyncCategories;
            this.SyncColorProperty = feedMapping.SyncColorProperty;
            this.SendOutlookMeetingResponses = feedMapping.SendOutlookMeetingResponses;
            this.SyncRichText = feedMapping.SyncRichText;
            this.SyncAsUTCOnly = feedMapping.SyncAsUTCOnly;
            this.AttachmentPath = feedMapping.AttachmentPath;
            this.AllowMultiZone = feedMapping.AllowMultiZone;
            this.IncludeHangoutLink = feedMapping.IncludeHangoutLink;
            this.AllowTagColorUpdates = feedMapping.AllowTagColorUpdates;
            this.SyncTimeZone = feedMapping.SyncTimeZone;
            this.ShowHiddenInvitations = feedMapping.ShowHiddenInvitations;
            this.SyncAttachments = feedMapping.SyncAttachments;
            this.WebDavServer = feedMapping.WebDavServer;
            this.SyncSubject = feedMapping.SyncSubject;
            this.KeywordAction = feedMapping.KeywordAction;
            this.KeywordConditions = feedMapping.KeywordConditions;
            this.EnableKeywordFilter = feedMapping.EnableKeywordFilter;
            this.FilterKeywords = feedMapping.FilterKeywords;
            this.ConflictResolution = feedMapping.ConflictResolution;
            this.AllowOutookNoteUpdates = feedMapping.AllowOutookNoteUpdates;
            this.SyncColorWithCategory = feedMapping.SyncColorWithCategory;
            this.CategoryColorMap = feedMapping.CategoryColorMap;
            this.AllowGoogleAttendeeImpersonation = feedMapping.AllowGoogleAttendeeImpersonation;
            this.SyncWithCategory = feedMapping.SyncWithCategory;
            this.UseOutlookDefaultReminder = feedMapping.UseOutlookDefaultReminder;
            this.AutoSyncCategoryWithTag = feedMapping.AutoSyncCategoryWithTag;
            this.SyncLocation = feedMapping.SyncLocation;
            this.SecondaryReminderUse = feedMapping.SecondaryReminderUse;
            this.SeconaryReminderMinutes = feedMapping.SeconaryReminderMinutes;
            this.SecondaryReminder = feedMapping.SecondaryReminder;
            this.SecondaryReminderType = feedMapping.SecondaryReminderType;
            this.SyncPastDueReminders = feedMapping.SyncPastDueReminders;
            this.SyncPoint2 = feedMapping.SyncPoint2;
            this.AllowDayRangeDeletes = feedMapping.AllowDayRangeDeletes;
            this.AssignCategoresToNewItems = feedMapping.AssignCategoresToNewItems;
            this.DefReminderTypeAllItems = feedMapping.DefReminderTypeAllItems;
            this.OnlySyncUncategorizedItems = feedMapping.OnlySyncUncategorizedItems;
            this.RemoveDuplicates = feedMapping.RemoveDuplicates;
            this.GoogleFeedReadOnly = feedMapping.GoogleFeedReadOnly;

            this.AllowDeletes = feedMapping.AllowDeletes;
            this.SyncBody = feedMapping.SyncBody;

            this.GoogleAccountType = feedMapping.GoogleAccountType;

            this.FeedId = feedMapping.FeedId;
            this.FilterKeywords = feedMapping.FilterKeywords;
            this.KeyworkFilter = feedMapping.KeyworkFilter;
            this.ConfirmDeletes = feedMapping.ConfirmDeletes;
            this.EnableSSL = feedMapping.EnableSSL;
            this.DefaultOutlookVisibilityAllItems = feedMapping.DefaultOutlookVisibilityAllItems;
            this.DefaultOutlookStatusType = feedMapping.DefaultOutlookStatusType;
            this.DefaultOutlookStatusAllItems = feedMapping.DefaultOutlookStatusAllItems;

            this.DefaultGoogleStatusAllItems = feedMapping.DefaultGoogleStatusAllItems;
            this.DefaultGoogleVisibilityAllItems = feedMapping.DefaultGoogleVisibilityAllItems;

            this.DefaultStatusType = feedMapping.DefaultStatusType;
            this.FlagGoogleAsPrivate = feedMapping.FlagGoogleAsPrivate;
            this.SyncReminders = feedMapping.SyncReminders;

            this.SyncParticipants = feedMapping.SyncParticipants;

            this.PrimarySyncDirection = feedMapping.PrimarySyncDirection;

            this.SyncAppointmentStatus = feedMapping.SyncAppointmentStatus;

            this.DefaultReminderType = feedMapping.DefaultReminderType;

            this.TimeZoneName = feedMapping.TimeZoneName;
            this.FeedName = feedMapping.FeedName;
            this.SyncPrivateAppointments = feedMapping.SyncPrivateAppointments;
            this.SyncPublicAppointments = feedMapping.SyncPublicAppointments;
            this.FlagAsPrivate = feedMapping.FlagAsPrivate;
            this.ContinueOnError3 = feedMapping.ContinueOnError3;
            this.OnlySyncAcceptedMeetings = feedMapping.OnlySyncAcceptedMeetings;
            this.OverwriteOlderEntries = feedMapping.OverwriteOlderEntries;
            this.UseDefSyncRange = feedMapping.UseDefSyncRange;
            this.SyncStartRange = feedMapping.SyncStartRange;
            this.SyncEndRange = feedMapping.SyncEndRange;
            this.SyncUseDayRange = feedMapping.SyncUseDayRange;
            this.SyncByDayStart = feedMapping.SyncByDayStart;
            this.SyncByDayEnd = feedMapping.SyncByDayEnd;

            this.SyncUseAllItems = feedMapping.SyncUseAllItems;

            this.PubPrivateData = feedMapping.PubPrivateData;
            this.PubFreeBusy = feedMapping.PubFreeBusy;

            this.Password = feedMapping.Password;

            this.Username = feedMapping.Username;

            this.GoogleFeedPath = feedMapping.GoogleFeedPath;

            this.OutlookFolderId = feedMapping.OutlookFolderId;

            this.OutlookStoreId = feedMapping.OutlookStoreId;
            this.Sync2Google = feedMapping.Sync2Google;
            this.Sync2Outlook = feedMapping.Sync2Outlook;
            this.Enabled = feedMapping.Enabled;

            this.UseGAuth = feedMapping.UseGAuth;

            this.GoogleFeedName = feedMapping.GoogleFeedName;

            this.Categories = feedMapping.Categories;
            this.FilterByCategory = feedMapping.FilterByCategory;
            this.AssignCategores = feedMapping.AssignCategores;
            this.RestrictByCategory = feedMapping.RestrictByCategory;

            // These two must be copied before the checks below, which read this instance's copies
            // of the visibility types.
            this.DefaultOutlookVisibilityType = feedMapping.DefaultOutlookVisibilityType;
            this.DefaultGoogleVisibilityType = feedMapping.DefaultGoogleVisibilityType;

            // A source with FlagAsPrivate set and Outlook visibility "Default" ends up with
            // visibility "Private" and the flag cleared. Any other visibility leaves both values
            // as copied, so an explicit visibility choice is not overwritten.
            if (DefaultOutlookVisibilityType == "Default" && feedMapping.FlagAsPrivate)
            {
                this.FlagAsPrivate = false;
                this.DefaultOutlookVisibilityType = "Private";
            }

            // Applies the same conversion to the Google side, but it matches only the exact text
            // "Default"; the DefaultGoogleVisibilityType initializer is "(Default)", so a source
            // still holding that initial value keeps FlagGoogleAsPrivate as copied.
            if (DefaultGoogleVisibilityType == "Default" && feedMapping.FlagGoogleAsPrivate)
            {
                this.FlagGoogleAsPrivate = false;
                this.DefaultGoogleVisibilityType = "Private";
            }
        }

        /// <summary>
        /// Sets the defaults for a brand-new feed. SyncStartRange and SyncEndRange depend on
        /// DateTime.Now, so instances made at different moments differ in those fields as well as
        /// in FeedId. OutlookFolderId, OutlookStoreId and GoogleFeedName end up null here although
        /// their initializers are empty strings.
        /// </summary>
        public CalendarFeedMapping()
        {
            SyncRichText = false;
            CategoryColorMap = new ColorCategoryMap[0];
            SyncWithCategory = false;
            DefaultReminderType = "POP-UP";
            TimeZoneName = null;
            FeedName = "";
            SyncPrivateAppointments = true;
            RestrictByCategory = false;
            AssignCategores = true;
            FilterByCategory = false;
            AssignCategoresToNewItems = false;
            SyncAppointmentStatus = true;
            Categories = null;

            OnlySyncAcceptedMeetings = true;
            OverwriteOlderEntries = true;

            PubPrivateData = true;
            PubFreeBusy = false;

            Password = "";
            Username = "";

            GoogleFeedPath = "";

            OutlookFolderId = null;
            OutlookStoreId = null;
            Sync2Google = true;
            Sync2Outlook = true;
            Enabled = true;

            UseGAuth = true;

            GoogleFeedName = null;

            FlagAsPrivate = false;
            UseDefSyncRange = true;

            SyncUseAllItems = false;

            // Uses local time: an instance constructed at noon gets a window from noon 365 days
            // earlier to noon 365 days later.
            SyncStartRange = DateTime.Now.AddDays(-365);
            SyncEndRange = DateTime.Now.AddDays(365);

            SyncUseDayRange = true;
            SyncByDayStart = 30;
            SyncByDayEnd = 365;

            // Gives each instance a fresh random id; a deserialized or copied mapping replaces it
            // with the stored one.
            FeedId = Guid.NewGuid().ToString();
            SyncSubject = true;
        }

        /// <summary>
        /// Returns false for null. Otherwise it serializes both objects with Newtonsoft.Json's
        /// default settings and compares the two strings ordinally, so equality means every
        /// serialized member has the same JSON text, including FeedId, the sync window and the
        /// credential fields.
        /// </summary>
        public bool Compare(CalendarFeedMapping feedMapping)
        {
            if (feedMapping == null)
            {
                return false;
            }

            var json1 = Newtonsoft.Json.JsonConvert.SerializeObject(feedMapping);
            var json2 = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            return json1 == json2;
        }
    }
}

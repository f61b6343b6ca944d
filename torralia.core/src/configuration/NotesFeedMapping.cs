/*
 * Holds the settings of one notes sync feed as public fields for XmlSerializer, which writes them
 * under the root element name ContactFeedMapping. That is the same root name the contact mapping
 * class uses, so the root element alone does not tell the two apart. Two nested enums choose the
 * Google-side source (GDocs or GMail) and whether a category maps to a folder or a tag, and
 * CategoryCustomMap rows refine that mapping. The parameterless constructor sets defaults and a
 * fresh FeedId, the copy constructor copies each field, and Compare tests equality through JSON
 * text.
 */
using System;

namespace torralia.core.configuration
{
    [Serializable]
    [System.Xml.Serialization.XmlRoot("ContactFeedMapping")]
    public class NotesFeedMapping
    {
        public enum NotesSource
        {
            GDocs,
            GMail,
        }
        
        /// <summary>
        /// One row of AutoSyncCategoryCustomMap, holding an enabled switch, a matchChar string and
        /// the MappedField it applies to.
        /// </summary>
        [Serializable]
        public class CategoryCustomMap
        {
            public bool enabled;

            public string matchChar;

            public MappedField fieldType;
        }

        public enum MappedField
        {
            Folder,
            Tag
        }

        public bool ContinueOnError3;
        public string[] Categories;
        public bool FilterByCategory;
        public bool RestrictByCategory;
        public string FeedId;
        public String GoogleAccountType;

        public bool OnlySyncUncategorizedItems;

        public NotesSource GoogleNotesSource = NotesSource.GDocs;

        public bool AutoSyncCategoryWithFolder;

        public bool AssignCategoresToNewItems = false;

        public bool AutoSyncCategoryWithTags;
        /// <summary>
        /// AutoSyncCategoryWith and AutoSyncCategoryWithField sit beside the separate folder and
        /// tag flags above; the field enum chooses between those same two targets.
        /// </summary>
        public bool AutoSyncCategoryWith;
        public MappedField AutoSyncCategoryWithField;

        public bool PinNotes = false;

        public string Username = "";
        public string Password = "";

        public string Token = "";
        public string TokenSecret = "";

        public string OutlookFolderId = "";
        public string OutlookStoreId = "";
        public bool Sync2Google = true;
        public bool Sync2Outlook = true;
        public bool Enabled = true;
        public bool OverwriteOlderEntries = true;

        public string DocumentFolderName = "";
        public string DocumentFolderUri = "";

        public bool AssignCategores = true;
        public bool EnableSSL = true;
        public String FeedName = "";

        public bool ConfirmDeletes = true;

        public SyncDirection PrimarySyncDirection = SyncDirection.Outlook2Google;

        public bool AllowDeletes = true;

        /// <summary>
        /// 993 is the standard port for IMAP over TLS, which matches EnableSSL being true by
        /// default.
        /// </summary>
        public int IMAPPort = 993;

        public String IMAPServer = "imap.gmail.com";

        public bool IncludeTitleInContent2 = true;

        public bool AppendFileExt = true;

        public CategoryCustomMap[] AutoSyncCategoryCustomMap = new CategoryCustomMap[0];

        public bool AllowConversion = true;

        public bool AllowTagColorUpdates = true;

        /// <summary>
        /// Copies each field by plain assignment, so the AutoSyncCategoryCustomMap and Categories
        /// arrays are shared with the source. FeedId is copied as well, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        public NotesFeedMapping(NotesFeedMapping feedMapping)
        {
            this.PinNotes = feedMapping.PinNotes;
            this.ContinueOnError3 = feedMapping.ContinueOnError3;
            this.AllowTagColorUpdates = feedMapping.AllowTagColorUpdates;

            this.AutoSyncCategoryCustomMap = feedMapping.AutoSyncCategoryCustomMap;

            this.AutoSyncCategoryWith = feedMapping .AutoSyncCategoryWith;
            this.AutoSyncCategoryWithField = feedMapping.AutoSyncCategoryWithField;

            this.AppendFileExt = feedMapping .AppendFileExt;

            this.IncludeTitleInContent2 = feedMapping .IncludeTitleInContent2;

            this.AutoSyncCategoryWithTags = feedMapping.AutoSyncCategoryWithTags;

            this.AutoSyncCategoryWithFolder = feedMapping.AutoSyncCategoryWithFolder;

            this.AssignCategoresToNewItems = feedMapping.AssignCategoresToNewItems;

            this.IMAPPort = feedMapping .IMAPPort;
            this.IMAPServer = feedMapping .IMAPServer;
            this.GoogleNotesSource = feedMapping .GoogleNotesSource;

            this.OnlySyncUncategorizedItems = feedMapping .OnlySyncUncategorizedItems;

            this.AllowDeletes = feedMapping.AllowDeletes;

            this.GoogleAccountType = feedMapping.GoogleAccountType;

            this.FeedId = feedMapping.FeedId;

            this.ConfirmDeletes = feedMapping.ConfirmDeletes;
            this.FeedName = feedMapping.FeedName;
            this.EnableSSL = feedMapping.EnableSSL;

            this.PrimarySyncDirection = feedMapping.PrimarySyncDirection;

            this.DocumentFolderName = feedMapping.DocumentFolderName;


            this.OverwriteOlderEntries = feedMapping.OverwriteOlderEntries;

            this.Password = feedMapping.Password;

            this.Username = feedMapping.Username;

            this.Token = feedMapping.Token;
            this.TokenSecret = feedMapping.TokenSecret;

            this.OutlookFolderId = feedMapping.OutlookFolderId;

            this.OutlookStoreId = feedMapping.OutlookStoreId;
            this.Sync2Google = feedMapping.Sync2Google;
            this.Sync2Outlook = feedMapping.Sync2Outlook;
            this.Enabled = feedMapping.Enabled;

            this.Categories = feedMapping.Categories;
            this.FilterByCategory = feedMapping.FilterByCategory;
            this.AssignCategores = feedMapping.AssignCategores;
            this.RestrictByCategory = feedMapping.RestrictByCategory;

            this.DocumentFolderUri = feedMapping.DocumentFolderUri;

            this.AllowConversion = feedMapping.AllowConversion;
        }

        /// <summary>
        /// Sets OutlookFolderId and OutlookStoreId to null over their empty-string initializers and
        /// gives the feed a new random FeedId; the other assignments repeat values the fields
        /// already hold.
        /// </summary>
        public NotesFeedMapping()
        {
            DocumentFolderName = "";

            OverwriteOlderEntries = true;

            Password = "";
            Username = "";

            OutlookFolderId = null;
            OutlookStoreId = null;
            Sync2Google = true;
            Sync2Outlook = true;
            Enabled = true;

            RestrictByCategory = false;
            AssignCategores = true;
            FilterByCategory = false;

            FeedId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns false for null. Otherwise it returns true only when both mappings serialize to
        /// identical Newtonsoft.Json text, and since that text includes FeedId, two separately
        /// created mappings compare unequal.
        /// </summary>
        public bool Compare(NotesFeedMapping feedMapping)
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

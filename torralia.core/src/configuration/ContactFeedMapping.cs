/*
 * Holds the settings of one contact sync feed as public fields that XmlSerializer reads and writes
 * under the root element ContactFeedMapping. Small serializable structs describe distribution-list
 * entries, contact-group entries and per-field mappings, and the mapping stores them in arrays.
 * The parameterless constructor gives a new feed its defaults and a fresh FeedId, while the copy
 * constructor and ShallowCopy duplicate an existing mapping. Compare tests two mappings for equal
 * settings through their JSON text, and IsDomainDirectory and IsOtherContacts classify the feed by
 * its contact group path and name.
 */
using System;

namespace torralia.core.configuration
{
    /// <summary>
    /// XmlSerializer creates instances through the parameterless constructor and then sets the
    /// stored fields, so FeedId and the constructor defaults survive only where the XML holds no
    /// value. Fields are declared in two runs around the nested structs and methods, but all field
    /// initializers still run before the constructor body.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlRoot("ContactFeedMapping")]
    public class ContactFeedMapping
    {
        public bool ContinueOnError3;

        public string[] Categories;
        public bool FilterByCategory;

        public bool RestrictByCategory;

        public bool SyncContactPhoto;

        public bool LinkCategory2Groups;
        public bool AutoLinkCategory2Groups;

        public bool MapCompanyNameToFullname;

        public string FeedId;
        public String GoogleAccountType;

        public string ContactServer;

        public bool DefaultOutlookVisibilityAllItems;

        public bool DefaultOutlookMailingAddressAllItems;

        public bool RemoveDuplicates;

        public bool OnlySyncUncategorizedItems;

        public bool SyncUserDefinedProps;

        public bool PushToTalkRadioMap;

        public bool GoogleVoiceOtherMap;

        public bool AlwaysAssignGmailGroups;

        public bool SyncCategoriesAsField;

        public bool RemovePhoneNumberFormatting;

        public bool RemoveFromPrimaryGroupOnDeleteOnly;

        public string SyncPointOutlook;

        public bool UseMaxNoteLength;

        public bool SyncFileAsAsField;

        public bool SyncDistLists;

        public bool RemovePhoneNumberWhiteSpaces;

        public bool UseExtensionPrefix;

        public bool AllowGmailPhotoUpdates;

        public bool OnlySyncSelectedEmailTypes;

        public bool SyncDistListsAll;

        public bool PreservePrimaryGroupCategory;

        public bool UpgradeToPeople;

        public bool SyncFileAsField;

        public string RootAddressBook;

        public bool UseCustomSyncFieldMapping;

        /// <summary>
        /// A name and id pair; the constructor only stores both, and default(DistListEntry) leaves
        /// both null.
        /// </summary>
        [Serializable]
        public struct DistListEntry
        {
            public string name;
            public string id;

            public DistListEntry(string name, string id)
            {
                this.name = name;
                this.id = id;
            }
        }

        [Serializable]
        public struct ContactGroupEntry
        {
            public string name;
            public string uri;

            /// <summary>
            /// Takes the name from listItem.ToString() and the uri from listItem.StringValue; a
            /// null listItem gives two empty strings instead of nulls.
            /// </summary>
            public ContactGroupEntry(ListItem listItem)
            {
                name = "";
                uri = "";
                if (listItem != null)
                {
                    name = listItem.ToString();
                    uri = listItem.StringValue;
                }
            }
        }

        /// <summary>
        /// One row of DavFieldMap, holding an enabled switch and the strings vfieldType,
        /// vfieldLabel and oFieldName.
        /// </summary>
        [Serializable]
        public struct ContactFieldMap
        {
            public bool enabled;
            public string vfieldType;
            public string vfieldLabel;
            public string oFieldName;
        }

        /// <summary>
        /// MemberwiseClone copies every field without running a constructor, so the clone keeps
        /// FeedId and shares each array with the original: Categories, LinkGoogleGroups,
        /// AlwaysAssignGroupList, DistListOutlook, DistListGmail and DavFieldMap. Assigning a new
        /// array on one side leaves the other alone, but writing into an element changes both.
        /// </summary>
        public ContactFeedMapping ShallowCopy()
        {
            return (ContactFeedMapping) this.MemberwiseClone();
        }
        /// <summary>
        /// Returns true only when ContactGroupPath is exactly "__gal__", compared ordinally and
        /// case-sensitively.
        /// </summary>
        public bool IsDomainDirectory()
        {
            return ContactGroupPath == "__gal__";
        }

        /// <summary>
        /// Tests ContactGroupName by prefix, so a name such as "[Other Contacts] Work" also
        /// matches; the default empty name gives false, and a null name throws
        /// NullReferenceException.
        /// </summary>
        public bool IsOtherContacts()
        {
            return ContactGroupName.StartsWith("[Other Contacts]");
        }

        public string Username = "";
        public string Password = "";

        public string OutlookFolderId = "";
        public string OutlookStoreId = "";
        public bool Sync2Google = true;
        public bool Sync2Outlook = true;
        public bool Enabled = true;
        public bool OverwriteOlderEntries = true;

        public string ContactGroupName = "";
        public string ContactGroupPath = "";

        public bool AssignCategores = true;
        public bool SyncPrivateContacts = true;
        public bool SyncBirthdays = true;

        /// <summary>
        /// This array and the other array fields below start empty rather than null, so code can
        /// read their Length without a null check on a new instance.
        /// </summary>
        public string[] LinkGoogleGroups = new String[0];

        public bool IgnoreGroupSystemPrefix = true;

        public bool EnableSSL = true;
        public String FeedName = "";

        public bool ConfirmDeletes = true;

        public string DefWebsiteType = "home-page";

        public SyncDirection PrimarySyncDirection = SyncDirection.Outlook2Google;

        public bool SyncNotes = true;

        public string DefaultOutlookVisibilityType = "Default";
        public string DefaultOutlookAddressType = "None";

        public bool AllowDeletes = true;

        public bool SyncPhotos = true;

        public ContactGroupEntry[] AlwaysAssignGroupList = new ContactGroupEntry[0];

        /// <summary>
        /// Goes with UseMaxNoteLength, which is false by default.
        /// </summary>
        public int MaxGmailNoteLength = 10000;

        /// <summary>
        /// Starts at DateTime.MinValue, while the matching SyncPointOutlook is a string that starts
        /// out null.
        /// </summary>
        public DateTime SyncPointGmail = DateTime.MinValue;

        public DistListEntry[] DistListOutlook = new DistListEntry[0];
        public DistListEntry[] DistListGmail = new DistListEntry[0];

        public string Email1Type = "http://schemas.google.com/g/2005#home";

        public string Email2Type = "http://schemas.google.com/g/2005#home";

        public string Email3Type = "http://schemas.google.com/g/2005#home";

        public string ExtensionPrefix = ",,,,";

        public bool AllowOutlookNoteUpdates = true;

        public bool AllowDisplayAsFieldChange = true;

        public ContactFieldMap[] DavFieldMap = new ContactFieldMap[0];

        public bool AutoDiscover = true;


        public string RootAddressBookName = "Default";

        /// <summary>
        /// Default text of the custom field-mapping script. Lines starting with `#` are comments,
        /// and every sample mapping in the default is commented out. Each sample has the form
        /// Person.&lt;path&gt;=ContactItem.&lt;property&gt;, or leaves the right side empty.
        /// </summary>
        public string AdvancedFieldMappings = "# Custom Field mappings\n# Use `#` to ignore/comment\n# Use Person to reference the Google contact\n# Use ContactItem to reference the Outlook contact\n\n#Person.Names[0].MiddleName=\n#Person.Names[0].FamilyName=\n#Person.Names[0].HonorificSuffix=\n#Person.Names[0].HonorificPrefix=\n#Person.Names[0].GivenName=ContactItem.FileAs\n#Person.Names[0].PhoneticGivenName=ContactItem.FirstName\n#Person.Names[0].PhoneticFamilyName=ContactItem.LastName\n";

        /// <summary>
        /// Copies each field from feedMapping by plain assignment, changing nothing on the way.
        /// Arrays such as DavFieldMap, LinkGoogleGroups, AlwaysAssignGroupList and the two DistList
        /// arrays are therefore shared, not cloned. FeedId is copied too, so the result stands for
        /// the same feed, and a null argument throws NullReferenceException.
        /// </summary>
        public ContactFeedMapping(ContactFeedMapping feedMapping)
        {
            this.UseCustomSyncFieldMapping = feedMapping.UseCustomSyncFieldMapping;
            this.ContinueOnError3 = feedMapping.ContinueOnError3;
            this.MapCompanyNameToFullname = feedMapping.MapCompanyNameToFullname;
            this.IgnoreGroupSystemPrefix = feedMapping.IgnoreGroupSystemPrefix;
            this.RootAddressBookName = feedMapping.RootAddressBookName;
            this.RootAddressBook = feedMapping.RootAddressBook;

            this.AutoDiscover = feedMapping.AutoDiscover;
            this.UpgradeToPeople = feedMapping.UpgradeToPeople;
            this.PreservePrimaryGroupCategory = feedMapping.PreservePrimaryGroupCategory;
            this.DavFieldMap = feedMapping.DavFieldMap;

            this.ContactServer = feedMapping.ContactServer;
            this.SyncDistListsAll = feedMapping.SyncDistListsAll;
            this.AllowGmailPhotoUpdates = feedMapping.AllowGmailPhotoUpdates;
            this.AllowDisplayAsFieldChange = feedMapping.AllowDisplayAsFieldChange;
            this.OnlySyncSelectedEmailTypes = feedMapping.OnlySyncSelectedEmailTypes;
            this.AllowOutlookNoteUpdates = feedMapping.AllowOutlookNoteUpdates;
            this.UseExtensionPrefix = feedMapping.UseExtensionPrefix;
            this.ExtensionPrefix = feedMapping.ExtensionPrefix;

            this.RemovePhoneNumberWhiteSpaces = feedMapping.RemovePhoneNumberWhiteSpaces;
            this.Email1Type = feedMapping.Email1Type;
            this.Email2Type = feedMapping.Email2Type;
            this.Email3Type = feedMapping.Email3Type;

            this.DistListGmail = feedMapping.DistListGmail;
            this.DistListOutlook = feedMapping.DistListOutlook;
            this.SyncDistLists = feedMapping.SyncDistLists;
            this.SyncFileAsAsField = feedMapping.SyncFileAsAsField;
            this.UseMaxNoteLength = feedMapping.UseMaxNoteLength;
            this.SyncPointOutlook = feedMapping.SyncPointOutlook;
            this.SyncPointGmail =  feedMapping.SyncPointGmail;
            this.MaxGmailNoteLength = feedMapping.MaxGmailNoteLength;
            this.RemoveFromPrimaryGroupOnDeleteOnly = feedMapping.RemoveFromPrimaryGroupOnDeleteOnly;
            this.RemovePhoneNumberFormatting = feedMapping.RemovePhoneNumberFormatting;
            this.GoogleVoiceOtherMap = feedMapping.GoogleVoiceOtherMap;
            this.SyncCategoriesAsField = feedMapping.SyncCategoriesAsField;

            this.AlwaysAssignGroupList = feedMapping.AlwaysAssignGroupList;
            this.AlwaysAssignGmailGroups = feedMapping.AlwaysAssignGmailGroups;
            this.PushToTalkRadioMap = feedMapping.PushToTalkRadioMap;

            this.DefaultOutlookAddressType = feedMapping.DefaultOutlookAddressType;
            this.DefaultOutlookMailingAddressAllItems = feedMapping.DefaultOutlookMailingAddressAllItems;
            this.SyncUserDefinedProps = feedMapping.SyncUserDefinedProps;

            this.OnlySyncUncategorizedItems = feedMapping.OnlySyncUncategorizedItems;
            this.RemoveDuplicates = feedMapping.RemoveDuplicates;

            this.SyncPhotos = feedMapping.SyncPhotos;
            this.SyncBirthdays = feedMapping.SyncBirthdays;

            this.AllowDeletes = feedMapping.AllowDeletes;

            this.AutoLinkCategory2Groups = feedMapping.AutoLinkCategory2Groups;

            this.DefaultOutlookVisibilityAllItems = feedMapping.DefaultOutlookVisibilityAllItems;
            this.DefaultOutlookVisibilityType = feedMapping.DefaultOutlookVisibilityType;

            this.SyncNotes = feedMapping.SyncNotes;
            this.GoogleAccountType = feedMapping.GoogleAccountType;
            this.AdvancedFieldMappings = feedMapping.AdvancedFieldMappings;

            this.FeedId = feedMapping.FeedId;

            this.DefWebsiteType = feedMapping.DefWebsiteType;
            this.ConfirmDeletes = feedMapping.ConfirmDeletes;

            this.FeedName = feedMapping.FeedName;
            this.EnableSSL = feedMapping.EnableSSL;

            this.LinkGoogleGroups = feedMapping.LinkGoogleGroups;
            this.LinkCategory2Groups = feedMapping.LinkCategory2Groups;
            this.PrimarySyncDirection = feedMapping.PrimarySyncDirection;

            this.SyncPrivateContacts = feedMapping.SyncPrivateContacts;
            this.SyncContactPhoto = feedMapping.SyncContactPhoto;

            this.ContactGroupName = feedMapping.ContactGroupName;

            this.ContactGroupPath = feedMapping.ContactGroupPath;

            this.OverwriteOlderEntries = feedMapping.OverwriteOlderEntries;

            this.Password = feedMapping.Password;

            this.Username = feedMapping.Username;

            this.OutlookFolderId = feedMapping.OutlookFolderId;

            this.OutlookStoreId = feedMapping.OutlookStoreId;
            this.Sync2Google = feedMapping.Sync2Google;
            this.Sync2Outlook = feedMapping.Sync2Outlook;
            this.Enabled = feedMapping.Enabled;

            this.Categories = feedMapping.Categories;
            this.FilterByCategory = feedMapping.FilterByCategory;
            this.AssignCategores = feedMapping.AssignCategores;
            this.RestrictByCategory = feedMapping.RestrictByCategory;

            this.SyncFileAsField = feedMapping.SyncFileAsField;
        }

        /// <summary>
        /// Overrides several initializers: OutlookFolderId and OutlookStoreId become null instead
        /// of empty strings, and RootAddressBook is set to null explicitly. SyncContactPhoto is
        /// switched on here, while SyncFileAsField, SyncDistListsAll and UpgradeToPeople stay off.
        /// </summary>
        public ContactFeedMapping()
        {
            RootAddressBook = null;

            SyncFileAsField = false;

            SyncNotes = true;
            SyncPrivateContacts = true;
            SyncContactPhoto = true;

            ContactGroupName = "";
            ContactGroupPath = "";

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
            SyncDistListsAll = false;
            UpgradeToPeople = false;

            FeedId = Guid.NewGuid().ToString();

            // Converting an empty list gives a zero-length array, the same value the DavFieldMap
            // initializer already holds.
            var mapPair1 = new System.Collections.Generic.List<ContactFieldMap>();

            DavFieldMap = mapPair1.ToArray();
        }

        /// <summary>
        /// Returns false for null and otherwise compares the Newtonsoft.Json text of both mappings.
        /// Two separately constructed mappings differ at least in FeedId, while a result of either
        /// copy path serializes to the same text as its source.
        /// </summary>
        public bool Compare(ContactFeedMapping feedMapping)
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
